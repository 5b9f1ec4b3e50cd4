/*
 * Shows a vertical menu of the actions an inventory item allows and turns a choice into a call to
 * the controller's ApplyAction. One button per ItemActionFlags value is created on the first open
 * and kept for every later item. SetTargetItem relabels the Use button, and SetButtonList picks
 * which buttons are active, stacks them and sizes the background to fit. The selection is a
 * position in activeButtons moved by keys, mouse wheel or pointer hover, with isPointerSelecting
 * telling which mode is in charge. On close the chosen action is remembered so the next open can
 * select it again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using Elnevel.Input;
using Elnevel.Entity.Items;
using Elnevel.Sound;

namespace Elnevel.UI
{
    public class ItemActionWindow : InventoryWindow, IPointerEnterHandler, IPointerExitHandler
    {
        [SerializeField] private MenuButton buttonPrefab = default;
        [SerializeField] private RectTransform background = default;
        [SerializeField] private SoundAsset selectSound = default;

        /// <summary>
        /// Minimum seconds between two mouse-wheel steps while the wheel keeps turning; keyboard
        /// steps are not throttled.
        /// </summary>
        private const float scrollDelay = 0.1f;
        private const float buttonPadding = 0.1f;
        /// <summary>
        /// Vertical spacing of the stacked buttons in the window's local units, and also the height
        /// each active button adds to the background.
        /// </summary>
        private const float buttonHeight = 0.6f;

        /// <summary>
        /// Prefix of every label localization id, e.g. the Split action's label id is ITEM_SPLIT.
        /// </summary>
        private const string itemPrefix = "ITEM_";

        // LOCALIZATION IDS (avoids repeated allocation):

        private const string itemUseId = "USE";
        private const string itemEquipId = "EQUIP";
        private const string itemUnequipId = "UNEQUIP";

        private bool generatedButtons;
        private bool isPointerSelecting;
        private float scrollTimer;
        /// <summary>
        /// Holds the ItemActionFlags value of the button that was selected when the window last
        /// closed, not a list position.
        /// </summary>
        private int lastSelectedIndex;
        /// <summary>
        /// Position in activeButtons of the selected button; -1 when no button is active.
        /// </summary>
        private int selectIndex = -1;

        private Vector2 backgroundStartSize;

        private List<MenuButton> buttons;
        private List<MenuButton> activeButtons;
        private Dictionary<ItemActionFlags, MenuButton> buttonDict;

        private SoundSource soundSource;

        public InventoryItem TargetItem => targetItem;

        protected override void Awake()
        {
            base.Awake();

            buttons = new List<MenuButton>();
            buttonDict = new Dictionary<ItemActionFlags, MenuButton>();
            activeButtons = new List<MenuButton>();

            backgroundStartSize = background.sizeDelta;

            soundSource = GetComponent<SoundSource>();
        }

        private void Update()
        {
            // No input is read while the game is paused or while the controller has taken control
            // away.
            if (GameManager.IsPaused || !controller.CanControl)
                return;

            if (isOpen)
            {
                // Selecting:
                if (activeButtons.Count > 0)
                {
                    // Scroll:
                    if (activeButtons.Count > 1)
                    {
                        int scrollAmount = 0;

                        // Timer is for when mouse scroll is held:
                        if (scrollTimer > 0f)
                            scrollTimer -= Time.deltaTime;

                        // The wheel is only read once the wait from the previous wheel step has
                        // run out.
                        if (scrollTimer <= 0f)
                        {
                            float mouseScroll = InputManager.MouseWheelScroll;

                            // A positive wheel value moves the selection up the list (index -1)
                            // and a negative one moves it down; each wheel step restarts the 0.1 s
                            // wait.
                            if (mouseScroll != 0f)
                            {
                                // For mouse scrolling:

                                if (mouseScroll > 0f)
                                    scrollAmount = -1;
                                else if (mouseScroll < 0f)
                                    scrollAmount = 1;

                                scrollTimer = scrollDelay;
                            }
                        }

                        // A forward or backward key press in the same frame overrides any wheel
                        // step.
                        if (InputManager.WasPressed(InputActions.MoveForward))
                            scrollAmount = -1;
                        else if (InputManager.WasPressed(InputActions.MoveBackward))
                            scrollAmount = 1;

                        if (scrollAmount != 0)
                        {
                            // Leaving pointer mode clears every hover state, because the hovered
                            // button was not tracked through DeselectButton. The move then starts
                            // from the index the pointer left in selectIndex.
                            if (isPointerSelecting)
                            {
                                ClearButtons();
                                isPointerSelecting = false;
                            }
                            else
                            {
                                DeselectButton(selectIndex);
                            }

                            // SelectButton wraps the result, so stepping down from the last button
                            // reaches the first.
                            SelectButton(selectIndex + scrollAmount);

                            if (soundSource && selectSound)
                                soundSource.Play(selectSound);
                        }
                    }

                    // Pressing:
                    if (InputManager.WasPressed(InputActions.Interact))
                    {
                        // ButtonIndex is the action's flag value, which PressButton casts back to
                        // ItemActionFlags.
                        PressButton(activeButtons[selectIndex].ButtonIndex);
                    }
                }

                // Quick equip option:
                if (InputManager.WasPressed(InputActions.ReloadWeapon))
                {
                    // Quick equip closes every window and hands the target item to the controller
                    // for placing, starting from the grid it sits in.
                    controller.CloseWindows();
                    controller.PickItemToPlace(targetItem, targetItem.ItemGrid);
                }
                // Exit from pointer-selection:
                else if (InputManager.WasPressed(InputActions.LeanLeft) || InputManager.WasPressed(InputActions.LeanRight))
                {
                    controller.CloseWindows();
                    controller.SetHoverMode();
                }

                // Alternate fire is back (after pointing to select an action):
                if (InputManager.WasPressed(InputActions.AlternateFire) && isPointerSelecting)
                {
                    controller.CloseWindows();
                    controller.SetHoverMode();
                }
            }
        }

        private void CreateButtons()
        {
            // Create buttons for each action.
            // This assumes every action has a corresponding menu button.

            int index = 0;
            MenuButton menuButton;
            // Every enum value gets a button. Each button is reachable by its flag through
            // buttonDict and in creation order through buttons.
            foreach (ItemActionFlags action in Enum.GetValues(typeof(ItemActionFlags)))
            {
                menuButton = CreateButton(action, index);
                buttonDict[action] = menuButton;
                buttons.Add(menuButton);
                index++;
            }

            generatedButtons = true;
        }

        private MenuButton CreateButton(ItemActionFlags action, int index)
        {
            // This starting position is only provisional: SetButtonList moves every active button
            // before it is shown.
            Vector3 buttonPosition = rectTransform.TransformPoint(new Vector3(0, buttonPadding + (buttonHeight * index)));
            Quaternion buttonRotation = rectTransform.rotation;

            // Create button:
            MenuButton button = Instantiate(buttonPrefab, buttonPosition, buttonRotation, transform);

            TextBehaviour label = button.Label;
            string id = itemPrefix + action.ToString().ToUpper();
            label.SetLocalizedID(id);

            // Storing the flag value lets the single PressButton handler serve every button
            // through OnPressIndex.
            button.ButtonIndex = (int)action;
            button.OnPressIndex += PressButton;

            // Buttons stay hidden until SetButtonList activates them.
            button.gameObject.SetActive(false);

            return button;
        }

        public void UpdateButtonList()
        {
            if (targetItem)
            {
                // Uses the current item's state, so a change in its loaded quantity, quantity or
                // equip state changes which buttons appear.
                SetButtonList(targetItem.ItemType.Actions);
            }
        }

        /// <summary>
        /// Requires targetItem to be set, since the Unload, Split and Draw checks read it.
        /// </summary>
        public void SetButtonList(ItemActionFlags actions)
        {
            // Disable buttons and reset the list:

            foreach (MenuButton button in buttons)
            {
                button.SetHoverState(false);
                button.gameObject.SetActive(false);
            }

            activeButtons.Clear();

            // Activate appropriate buttons:

            foreach (var action in buttonDict)
            {
                // Only actions present in the flags are considered; the switch below then drops
                // some that the item's current state rules out.
                if (actions.HasFlag(action.Key) == false)
                    continue;

                switch (action.Key)
                {
                    case ItemActionFlags.Unload:
                        if (targetItem.LoadedQuantity == 0)
                            continue;

                        break;

                    case ItemActionFlags.Split:
                        // Split is hidden only when splitting yields the same item type and there
                        // is at most one unit to split off.
                        if (targetItem.ItemType.SplitItem == targetItem.ItemType && targetItem.Quantity <= 1)
                            continue;

                        break;

                    case ItemActionFlags.Draw:
                        if (targetItem.IsEquipped == false)
                            continue;

                        break;
                }

                // activeButtons keeps buttonDict's enumeration order, which becomes the
                // top-to-bottom order on screen.
                activeButtons.Add(action.Value);
            }

            // Set button positions and enable them:

            if (activeButtons.Count > 0)
            {
                Vector3 buttonOffset = Vector3.zero;
                Vector3 buttonPosition;
                TextBehaviour buttonText;
                RectTransform buttonRT;

                int activePosition = 0;
                string stringId;

                // Go backwards because the RectTranform will be set starting from the bottom:
                for (int i = activeButtons.Count - 1; i >= 0; i--)
                {
                    // Walking backwards puts the last active button at offset 0 and each earlier
                    // one a buttonHeight higher, so list index 0 is the top. With three buttons at
                    // 0.6, index 2 sits at y 0, index 1 at 0.6 and index 0 at 1.2.
                    MenuButton button = activeButtons[i];
                    buttonText = button.Label;
                    buttonRT = button.RectTransform;

                    buttonOffset.y = buttonHeight * activePosition;
                    buttonPosition = rectTransform.TransformPoint(buttonOffset);

                    buttonRT.position = buttonPosition;
                    button.gameObject.SetActive(true);

                    activePosition++;

                    // The Draw button's label switches between the unequip and equip ids depending
                    // on whether the item is equipped.
                    if (button.ButtonIndex == (int)ItemActionFlags.Draw)
                    {
                        stringId = itemPrefix + (targetItem.IsEquipped ? itemUnequipId : itemEquipId);
                        buttonText.SetLocalizedID(stringId);
                    }
                }

                // The background keeps its original width and grows to the stacked height, e.g. 3
                // × 0.6 = 1.8 for three buttons.
                background.sizeDelta = new Vector2(backgroundStartSize.x, buttonHeight * activePosition);

                // Select first active button:
                if (!isPointerSelecting)
                    SelectButton(0);
            }
            else
            {
                // With no active buttons, selectIndex is set to -1 so nothing counts as selected.
                selectIndex = -1;
            }
        }

        public override void OpenWindow()
        {
            base.OpenWindow();

            // Buttons are built on the first open and reused for every later item.
            if (!generatedButtons)
                CreateButtons();

            // Remember the selected function:

            if (!isPointerSelecting && targetItem)
            {
                // In pointer mode the pointer decides the selection, so the remembered action is
                // only restored in keyboard mode.
                ItemActionFlags actions = targetItem.ItemType.Actions;

                // Do we have the last selected option available:
                if (actions.HasFlag((ItemActionFlags)lastSelectedIndex))
                {
                    // The remembered action can be allowed by the flags yet filtered out by
                    // SetButtonList. In that case no match is found and selectIndex keeps the
                    // value SetButtonList gave it.
                    for (int i = 0; i < activeButtons.Count; i++)
                    {
                        if (activeButtons[i].ButtonIndex == lastSelectedIndex)
                        {
                            selectIndex = i;
                            activeButtons[i].SetHoverState(true);
                            break;
                        }
                    }
                }
                else
                {
                    // Select the top item instead:
                    SelectButton(0);
                }
            }
        }

        public override void CloseWindow()
        {
            if (activeButtons.Count > 0)
            {
                // Saves the action value rather than the position, because the next item may list
                // its actions at other positions.
                MenuButton selectedButton = activeButtons[selectIndex];
                lastSelectedIndex = selectedButton.ButtonIndex;
            }

            // De-select buttons:

            foreach (MenuButton button in activeButtons)
            {
                button.SetHoverState(false);
            }

            // Reset before base.CloseWindow so the next open starts in keyboard mode.
            isPointerSelecting = false;

            base.CloseWindow();
        }

        public override void SetTargetItem(InventoryItem item)
        {
            targetItem = item;

            InventoryItemConfig itemType = item.ItemType;
            ItemActionFlags actions = itemType.Actions;

            // Set name of 'use' action, if one is set:

            if (actions.HasFlag(ItemActionFlags.Use))
            {
                // Looks up the Use button in buttonDict, which CreateButtons fills on the first
                // OpenWindow.
                TextBehaviour buttonText = buttonDict[ItemActionFlags.Use].Label;
                string actionId;

                // A custom use name such as drink gives the label id ITEM_DRINK; without one the
                // label is ITEM_USE.
                if (!string.IsNullOrEmpty(itemType.UseActionName))
                    actionId = itemPrefix + itemType.UseActionName.ToUpper();
                else
                    actionId = itemPrefix + itemUseId;

                buttonText.SetLocalizedID(actionId);
            }

            SetButtonList(actions);
        }

        private void SelectButton(int index)
        {
            if (activeButtons.Count == 0)
                return;

            // Out-of-range indices wrap: with three buttons, 3 becomes 0 and -1 becomes 2.
            if (index > activeButtons.Count - 1)
                index = 0;
            else if (index < 0)
                index = activeButtons.Count - 1;

            activeButtons[index].SetHoverState(true);
            selectIndex = index;
        }

        private void PressButton(int index)
        {
            // The index is a flag value taken from MenuButton.ButtonIndex, not a position in
            // activeButtons.
            ItemActionFlags action = (ItemActionFlags)index;

            controller.ApplyAction(targetItem, action);
        }

        private void DeselectButton(int index)
        {
            if (activeButtons.Count == 0)
                return;

            // Unlike SelectButton there is no wrap here, so the index must already be a valid
            // position.
            activeButtons[index].SetHoverState(false);
        }

        private void ClearButtons()
        {
            foreach (MenuButton button in activeButtons)
            {
                button.SetHoverState(false);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (activeButtons.Count > 0)
            {
                for (int i = 0; i < activeButtons.Count; i++)
                {
                    // The hovered button becomes the selection and every other button loses its
                    // hover state; the hovered one is left as it is.
                    if (activeButtons[i].IsPointerOver)
                        selectIndex = i;
                    else
                        activeButtons[i].SetHoverState(false);
                }
            }

            isPointerSelecting = true;
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            // Select the last button hovered:
            SelectButton(selectIndex);

            // SelectButton has just re-highlighted the last hovered button; returning to keyboard
            // mode lets keys continue from where the pointer was.
            isPointerSelecting = false;
        }
    }
}
