/*
 * Displays an inventory item up close, with a 3D copy of its model turning on a rotator in front
 * of the camera. Localized name, description, quantity, loaded ammo, health condition and research
 * status are shown beside it. SetTargetItem hides the item's own model and calls SetExamineItem,
 * which sets up the model through SetExamineModel and then fills the text fields. Models are
 * created once per item config, kept in examineModels, and hidden and shown again rather than
 * destroyed. With an item filter set, left and right step through the filtered items; otherwise
 * the movement keys turn the model, and OnClose undoes the hiding and stops the loop sound.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Weapons;
using Elnevel.Languages;
using Elnevel.Rendering;
using Elnevel.Input;
using Elnevel.Sound;
using Elnevel.Research;

namespace Elnevel.UI
{
    public class ItemExamineWindow : InventoryWindow
    {
        [SerializeField] private InventoryConfig config = default;

        [SerializeField] private Transform modelRotator = default;
        [SerializeField] private Vector3 centerOffset = default;
        [SerializeField] private Vector3 cameraOffset = default;

        [SerializeField] private TextElementResizer nameResizer = default;
        [SerializeField] private Canvas statusPanel = default;
        [SerializeField] private TextBehaviour nameField = default;
        [SerializeField] private TextBehaviour actionField = default;
        [SerializeField] private TextBehaviour descriptionField = default;
        [SerializeField] private TextBehaviour quantityField = default;
        [SerializeField] private TextBehaviour loadedTypeField = default;
        [SerializeField] private TextBehaviour loadedQuantityField = default;
        [SerializeField] private TextBehaviour conditionNameField = default;
        [SerializeField] private TextBehaviour conditionDescField = default;
        [SerializeField] private TextBehaviour researchField = default;

        [SerializeField] private DynamicProbeLightingConfig itemProbeLighting = default;

        [SerializeField] private SoundSource rotatorSound = default;
        [SerializeField] private SoundSource loopSound = default;

        [Header("Backgrounds")]
        [SerializeField] private Image nameBackgroundBorder = default;
        [SerializeField] private Sprite weaponBorderSprite = default;
        [SerializeField] private Sprite itemBorderSprite = default;

        // FORMATS:

        private const string nameFormat = "{0}_NAME";
        private const string descriptionFormat = "{0}_DESC";
        private const string actionFormat = "{0}_ACTIVATE";

        private const string quantityId = "ITEM_QUANTITY";
        private const string quantityFormat = ": {0}";

        private const string loadedTypeId = "ITEM_LOADEDTYPE";
        private const string loadedTypeName = "{0}_NAME";
        private const string loadedTypeFormat = "{0}: {1}";

        private const string loadedQuantityId = "ITEM_LOADEDQUANTITY";
        private const string ammoFormat = ": {0} | {1}";

        private const string ammoTypeFormat = "{0}: {1}";

        private const string conditionFormat = "CONDITION_{0}";
        private const string researchFormat = "({0})";
        private const string researchAvailableId = "RESEARCH_AVAILABLE";
        private const string researchCompleteId = "RESEARCH_COMPLETE";
        private const string researchSubstanceId = "RESEARCH_SUBSTANCE";

        private const string keyFormat = "KEY_{0}";
        private const string noneId = "NONE";

        /// <summary>
        /// Cleared by any manual rotation input and set again whenever an item is shown.
        /// </summary>
        private bool automaticRotate;
        private bool manualRotate;

        /// <summary>
        /// Per-item multiplier from ExamineRotationSpeed, applied to both automatic and manual
        /// turning.
        /// </summary>
        private float rotateSpeedMod = 1f;

        /// <summary>
        /// Position of the shown item in itemList while a filter is active.
        /// </summary>
        private int itemIndex;

        private ItemGroups itemFilter;

        private InventoryItem examineItem;
        private List<InventoryItem> itemList;

        private EntityModel examineModel;
        private Transform examineModelTr;
        /// <summary>
        /// Keyed by item config, so items sharing a config share one model that is repositioned
        /// each time it is shown.
        /// </summary>
        private Dictionary<InventoryItemConfig, EntityModel> examineModels;

        public int ItemCount => itemList.Count;
        public ItemGroups ItemFilter => itemFilter;
        public InventoryItem TargetItem => targetItem;
        public EntityModel ExamineModel { get => examineModel; set => examineModel = value; }

        private ResearchManager ResearchManager => GameManager.ResearchManager;

        protected override void Awake()
        {
            base.Awake();

            itemList = new List<InventoryItem>();
            examineModels = new Dictionary<InventoryItemConfig, EntityModel>();

            // Unsubscribed again in OnDestroy.
            OnCloseWindow += OnClose;
        }

        private void Update()
        {
            if (GameManager.IsPaused || !controller.CanControl)
                return;

            if (isOpen)
            {
                // Exit:
                if (
                    InputManager.WasPressed(InputActions.Inventory)
                    || InputManager.WasPressed(InputActions.PrimaryFire)
                    || InputManager.WasPressed(InputActions.AlternateFire)
                    || InputManager.WasPressed(InputActions.Interact)
                    || InputManager.WasPressed(InputActions.LastWeapon)
                    || InputManager.WasPressed(InputActions.ReloadWeapon)
                    || InputManager.WasPressed(InputActions.Jump)
                    || InputManager.WasPressed(InputActions.ChangeAmmoType))
                {
                    // Each of these inputs closes the window through the controller rather than
                    // directly.
                    Controller.CloseWindow(this);
                }

                // Cycle items:
                if (itemList.Count > 1)
                {
                    // The same left and right keys only rotate the model when TurnRotator sees no
                    // list to cycle, so one press never does both.
                    if (InputManager.WasPressed(InputActions.MoveLeft))
                        MoveToPreviousItem();
                    else if (InputManager.WasPressed(InputActions.MoveRight))
                        MoveToNextItem();
                }

                // Control direct rotation:
                TurnRotator(Time.deltaTime);
            }
        }

        public override void SetTargetCamera(Camera camera)
        {
            // Set camera:

            base.SetTargetCamera(camera);

            // Set rotator position:

            if (camera && modelRotator)
            {
                // Uses the rotator offset from the shared config, expressed in the camera's space.
                Vector3 targetPosition = cameraTr.TransformPoint(config.rotator.cameraOffset);

                // The model faces the viewer by turning the active panel's rotation 180° about Y;
                // without an active panel, the identity rotation is used.
                Quaternion targetRotation = controller.ActivePanel ? controller.ActivePanel.RectTransform.rotation * Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
                modelRotator.SetPositionAndRotation(targetPosition, targetRotation);

                // Unparent without modifying global scale:

                Vector3 rotatorScale = modelRotator.localScale;
                // SetParent with worldPositionStays keeps the world pose but recomputes
                // localScale. Writing the saved localScale back afterward keeps the rotator's
                // previous local scale under the camera.
                modelRotator.SetParent(cameraTr, true);
                modelRotator.localScale = rotatorScale;
            }
        }

        public void TurnRotator(float deltaTime)
        {
            Vector3 rotateDirection = Vector3.zero;
            float rotateAngle = config.rotator.rotateAngle;

            // Manual rotation input is read only when there is no item list to cycle through.
            if (itemFilter == ItemGroups.None || itemList.Count <= 1)
            {
                if (InputManager.IsPressed(InputActions.MoveForward))
                    rotateDirection.x = rotateAngle;
                else if (InputManager.IsPressed(InputActions.MoveBackward))
                    rotateDirection.x = -rotateAngle;

                if (InputManager.IsPressed(InputActions.MoveLeft))
                    rotateDirection.y = rotateAngle;
                else if (InputManager.IsPressed(InputActions.MoveRight))
                    rotateDirection.y = -rotateAngle;

                if (InputManager.IsPressed(InputActions.LeanLeft))
                    rotateDirection.z = rotateAngle;
                else if (InputManager.IsPressed(InputActions.LeanRight))
                    rotateDirection.z = -rotateAngle;
            }

            // Any manual input switches automatic rotation off until the next item is shown.
            bool doManual = rotateDirection != Vector3.zero;

            // Automatic rotation, or manual:

            if (doManual)
            {
                automaticRotate = false;
            }
            else if (automaticRotate)
            {
                rotateDirection = config.rotator.rotationAmount;
            }

            // The speed follows the automatic flag, so the frame that switches it off already uses
            // the manual speed.
            float speed = automaticRotate ? config.rotator.autoRotateSpeed : config.rotator.manualRotateSpeed;

            // Rotate transform:

            if (rotateDirection != Vector3.zero)
            {
                // The direction is in camera space and is converted to world space, so forward and
                // backward always tilt the model around the camera's right axis. Example:
                // rotateAngle 1, manual speed 90, rotateSpeedMod 1 and a 0.02 s frame give 1.8
                // degrees.
                Vector3 rotateAmount = cameraTr.TransformDirection(rotateDirection * rotateSpeedMod * speed * deltaTime);
                modelRotator.Rotate(rotateAmount, Space.World);

                // The rotate sound starts only for manual turning and is not restarted while it is
                // still playing.
                if (doManual && !rotatorSound.IsPlaying)
                    rotatorSound.Play(config.rotator.rotateSound);
            }
        }

        public override void SetTargetItem(InventoryItem item)
        {
            base.SetTargetItem(item);
            {
                // The item's own model is hidden while examined; moving to another item or OnClose
                // shows it again.
                item.ShowModel(false);
                SetExamineItem(item, item.EntityId);
            }
            automaticRotate = true;
        }

        public void SetItemFilter(ItemGroups itemGroup)
        {
            itemFilter = itemGroup;

            if (itemGroup != ItemGroups.None)
            {
                // FilterItems fills itemList through the ref parameter, and the first entry is
                // shown at once.
                inventory.Items.FilterItems(itemGroup, ref itemList);
                itemIndex = 0;

                if (itemList.Count > 0)
                    SetTargetItem(itemList[itemIndex]);
            }
            else
            {
                // With no filter the list is emptied, which keeps cycling off and manual rotation
                // on.
                itemList.Clear();
            }
        }

        private void SetExamineItem(InventoryItem item, string id)
        {
            // Hides the previous item's model; when the same item is shown again, its model stays
            // active.
            if (examineItem && examineItem != item && examineModel)
                examineModel.gameObject.SetActive(false);

            examineItem = item;

            LocalizedText stringBuilder;
            InventoryItemConfig examineItemType = item.ItemType;

            // Set text:

            string itemId = item.GetLocalizationId().ToUpper();

            // Set model:

            SetExamineModel(item);

            // Name:
            {
                // Ids are built from the upper-cased localization id, e.g. PISTOL gives
                // PISTOL_NAME and PISTOL_DESC.
                nameField.SetLocalizedID(string.Format(nameFormat, itemId));
            }

            // Description:
            {
                descriptionField.SetLocalizedID(string.Format(descriptionFormat, itemId));
            }

            // Quantity field:
            {
                quantityField.SetLocalizedID(quantityId);
                // The count is appended after the localized label, e.g. ": 5".
                quantityField.AppendStringTag(string.Format(quantityFormat, item.Quantity));
            }

            // Refreshed after the name changes so the resizer measures the new text.
            if (nameResizer)
                nameResizer.Refresh();

            // Loaded item:

            bool hasLoadedField = false;
            // Only item types that can hold a load get the loaded type and ammo fields; all others
            // hide both.
            if (examineItemType.LoadedCountMax > 0)
            {
                stringBuilder = loadedTypeField.Localizer;
                if (stringBuilder)
                {
                    string loadedName;
                    // An unset or empty load shows the NONE id instead of a type name.
                    if (item.LoadedItemType && item.LoadedQuantity > 0)
                        loadedName = string.Format(loadedTypeName, item.LoadedItemType.GetLocalizationId());
                    else
                        loadedName = string.Format(noneId);

                    loadedName = loadedName.ToUpper();

                    // Set localized text field:
                    stringBuilder.SetContentFormat(loadedTypeFormat, false);
                    // Slot 0 receives the label id and slot 1 the type name, which the {0}: {1}
                    // format joins. RefreshContent is called once after all three settings.
                    stringBuilder.SetContentID(loadedTypeId, 0, false);
                    stringBuilder.SetContentID(loadedName, 1, false);
                    stringBuilder.RefreshContent();
                }

                // Ammo count field:
                loadedQuantityField.SetLocalizedID(loadedQuantityId);
                // Shows the loaded and maximum counts, e.g. ": 3 | 8".
                loadedQuantityField.AppendStringTag(string.Format(ammoFormat, item.LoadedQuantity, item.LoadedCountMax));

                hasLoadedField = true;
            }

            // Show/hide ammo fields:
            {
                loadedTypeField.gameObject.SetActive(hasLoadedField);
                loadedQuantityField.gameObject.SetActive(hasLoadedField);
            }

            // status text...
            bool showCondition = examineItemType.showHealthCondition;
            // The condition comes from the inventory owner's health, not from the item. The panel
            // is shown whenever the item type asks for it, even if the owner has no EntityHealth
            // and the text is left unchanged.
            if (showCondition && inventory.Owner.TryGetComponent(out EntityHealth health))
            {
                EntityHealthConditionInfo conditionInfo = health.GetConditionInfo();
                conditionDescField.SetLocalizedID(string.Format(conditionFormat, conditionInfo.condition.ToString().ToUpper()));
                conditionDescField.SetColor(conditionInfo.color);
            }
            statusPanel.gameObject.SetActive(showCondition);

            // Research text:

            bool showResearch = false;
            string localizationId = string.Empty;

            // Researchable items show completed or available, substances show the substance id,
            // and anything else hides the field.
            if (ResearchManager.IsValidResearchItemType(examineItemType))
            {
                if (ResearchManager.HasResearchedItem(examineItemType))
                    localizationId = researchCompleteId;
                else
                    localizationId = researchAvailableId;

                showResearch = true;
            }
            else if (ResearchManager.IsValidResearchSubstance(examineItemType))
            {
                localizationId = researchSubstanceId;
                showResearch = true;
            }

            if (showResearch)
            {
                // The localized string is read back and wrapped in parentheses, e.g. a text T
                // becomes (T).
                researchField.SetLocalizedID(localizationId, true);
                researchField.SetString(string.Format(researchFormat, researchField.GetString()));
            }

            researchField.gameObject.SetActive(showResearch);

            // Update the background border type:

            if (nameBackgroundBorder)
            {
                ItemGroups itemGroup = item.ItemGroup;

                Sprite targetBorder = itemBorderSprite;
                // Weapons and ammo use the weapon border; every other group uses the item border.
                if (itemGroup == ItemGroups.Weapons || itemGroup == ItemGroups.Ammo)
                    targetBorder = weaponBorderSprite;

                if (nameBackgroundBorder.sprite != targetBorder)
                    nameBackgroundBorder.sprite = targetBorder;
            }

            automaticRotate = true;
        }

        private void SetExamineModel(InventoryItem item)
        {
            EntityModel examineModel;
            InventoryItemConfig itemType = item.ItemType;
            InventoryItemConfig.ModelParameters modelParams = itemType.ExamineModelOffsets;

            // Set position and rotation:
            Vector3 targetPosition = cameraTr.TransformPoint(config.rotator.cameraOffset);
            // The rotator is reset to face the camera on every item change, so rotation from the
            // previous item does not carry over.
            Quaternion targetRotation = Quaternion.LookRotation(-cameraTr.forward);
            modelRotator.SetPositionAndRotation(targetPosition, targetRotation);
            rotateSpeedMod = itemType.ExamineRotationSpeed;

            // Model placement comes from the item type's offsets, measured in the rotator's space.
            Vector3 modelPosition = modelRotator.TransformPoint(modelParams.positionOffset);
            Quaternion modelRotation = modelRotator.rotation * Quaternion.Euler(modelParams.rotationOffset);

            // Find or create model:
            if (examineModels.TryGetValue(item.ItemType, out examineModel))
            {
                // Show pre-created model:
                examineModel.gameObject.SetActive(true);
                // A cached model is moved to the new pose and then recentered.
                examineModel.Transform.SetPositionAndRotation(modelPosition, modelRotation);

                // Shifting by the gap between modelPosition and the bounds center puts the visual
                // center on modelPosition; a center 0.1 above it moves the model down by 0.1.
                Vector3 examineCenter = examineModel.GetBounds().center;
                examineModel.Transform.position += modelPosition - examineCenter;
            }
            else if (item.ItemType.Model)
            {
                // Create a new model:
                examineModel = item.ItemType.CreateModel(modelPosition, modelRotation, modelRotator);

                // New models take the window's layer and the rotator's probe lighting before being
                // scaled and recentered.
                examineModel.gameObject.SetLayerRecursively(Layer);
                examineModel.SetLightProbeConfig(config.rotator.modelLighting);

                examineModel.Transform.localScale = Vector3.one * modelParams.scaleModifier;

                // Reset the model's position so that it sits neatly on the ground:

                Vector3 examineCenter = examineModel.GetBounds().center;
                examineModel.Transform.position += modelPosition - examineCenter;

                examineModel.SetOwner(item);
                // Cached under the config so later items of the same type reuse this model.
                examineModels[item.ItemType] = examineModel;
            }

            // Some #extra configuration#:

            if (item.LoadedItemType)
            {
                // Only item models of weapons that accept the loaded type show that ammo, with the
                // chamber shown as loaded when any ammo is left.
                if (examineModel is ItemModel itemModel && itemModel)
                {
                    if (itemType.Weapon && itemType.Weapon.TryGetAmmoType(item.LoadedItemType, out WeaponAmmoTypeConfig ammoType))
                    {
                        itemModel.SetLoadedType(ammoType);
                        itemModel.SetLoadedState(item.LoadedQuantity > 0 ? WeaponChamberStates.Loaded : WeaponChamberStates.Empty);
                    }
                }
            }

            // The model's sound source 0, if it has one, plays each time the model is shown.
            if (examineModel && examineModel.TryGetSoundSource(0, out SoundSource soundSource) && soundSource != null)
            {
                soundSource.Play();
            }

            // Object's looping sound
            if (loopSound)
            {
                // The window's loop sound follows the item type: its examine loop plays, or the
                // loop stops for types without one.
                if (itemType.ExamineLoopSound)
                {
                    loopSound.Play(itemType.ExamineLoopSound);
                }
                else
                {
                    loopSound.Stop();
                }
            }

            // When the type has no model, the local stays null, so the field is cleared as well.
            this.examineModel = examineModel;
        }

        private void MoveToPreviousItem()
        {
            int prevIndex = itemIndex;
            // Steps back with wrap-around, e.g. from 0 to 2 in a list of three.
            itemIndex--;

            if (itemIndex < 0)
                itemIndex = itemList.Count - 1;

            if (itemIndex != prevIndex)
            {
                // The item being left gets its own model back before the next one hides its own.
                if (targetItem)
                    targetItem.ShowModel(true);

                SetTargetItem(itemList[itemIndex]);
            }
        }

        private void MoveToNextItem()
        {
            int prevIndex = itemIndex;
            itemIndex++;

            // Steps forward and wraps past the end back to 0.
            if (itemIndex > itemList.Count - 1)
                itemIndex = 0;

            if (itemIndex != prevIndex)
            {
                if (targetItem)
                    targetItem.ShowModel(true);

                SetTargetItem(itemList[itemIndex]);
            }
        }

        private void OnClose()
        {
            // Undoes what SetTargetItem and SetExamineModel did: the item's own model reappears,
            // the examine copy is hidden but kept in the cache, and the loop stops.
            if (targetItem)
                targetItem.ShowModel(true);

            if (examineModel)
                examineModel.gameObject.SetActive(false);

            if (loopSound)
                loopSound.Stop();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            OnCloseWindow -= OnClose;
        }
    }
}
