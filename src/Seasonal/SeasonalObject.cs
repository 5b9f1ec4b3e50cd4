/*
 * Switches a set of target objects between their default and seasonal appearance. It registers
 * with the DateTimeManager on initialize, decides through IsAllowed whether any of its modifiers'
 * events are active, and then, in Refresh, enables or disables each target's GameObject and
 * Renderer, swaps materials and updates RendererGroups. When the seasonal-content preference
 * changes, OnChangeSeasonalContent first removes or releases the owning entity from player
 * inventories and carrying, and only then refreshes.
 */
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Players;
using Elnevel.Rendering;
using UnityEngine;

namespace Elnevel.Seasonal
{
    public class SeasonalObject : GameLoopComponent
    {
        /// <summary>
        /// Flags stating in which states a target is shown; All (3) shows it in both the default
        /// and the seasonal state.
        /// </summary>
        [System.Flags]
        public enum TargetObjectEnableFlags
        {
            Default = 1 << 0,
            Seasonal = 1 << 1,
            All = Default | Seasonal
        }

        /// <summary>
        /// One object controlled by this component, with optional renderer, renderer group, bone
        /// attacher and seasonal material.
        /// </summary>
        [System.Serializable]
        private class TargetObject
        {
            [Header("Required")]
            [Tooltip("Determines the states in which this object to be active.")]
            [SerializeField]
            private TargetObjectEnableFlags enableFlags = TargetObjectEnableFlags.Seasonal;
            public TargetObjectEnableFlags EnableFlags { get { return enableFlags; } }

            [SerializeField]
            private GameObject gameObject;

            [SerializeField]
            private Renderer renderer;

            [SerializeField]
            private RendererGroup rendererGroup;

            [Header("Optional")]
            [Tooltip("Bone attacher this object should use.")]
            [SerializeField]
            private EntityBoneAttacher boneAttacher;

            [Tooltip("Desired seasonal material to switch to. Optional.")]
            [SerializeField]
            private Material seasonalMaterial;

            public EntityBoneAttacher BoneAttacher
            {
                get
                {
                    return boneAttacher;
                }
            }

            public GameObject GameObject
            {
                get
                {
                    return gameObject;
                }
            }

            public RendererGroup RendererGroup
            {
                get
                {
                    return rendererGroup;
                }
            }

            public Renderer Renderer
            {
                get
                {
                    return renderer;
                }
            }

            public Material SeasonalMaterial
            {
                get
                {
                    return seasonalMaterial;
                }
            }

            /// <summary>
            /// Set during OnInitialize from the renderer's shared material, so Refresh can switch
            /// back to it.
            /// </summary>
            public Material DefaultMaterial { get; set; }
        }

        [SerializeField]
        private TargetObject[] targetObjects;

        [SerializeField]
        private bool applyOnStart;

        [SerializeField]
        private SeasonalModifier[] modifiers;

        private DateTimeManager DateTimeManager { get { return GameManager.DateTimeManager; } }

        /// <summary>
        /// Registration here is paired with deregistration in OnPreDestroy. Default materials are
        /// captured before any Refresh can swap them, and bone attachers are attached once.
        /// </summary>
        protected override void OnInitialize()
        {
            DateTimeManager.RegisterSeasonalObject(this);
            
            int length = targetObjects.Length;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    TargetObject targetObject = targetObjects[i];

                    if (targetObject.Renderer)
                    {
                        targetObject.DefaultMaterial = targetObject.Renderer.sharedMaterial;
                    }

                    if (targetObject.BoneAttacher)
                    {
                        targetObject.BoneAttacher.Attach();
                    }
                }
            }
        }

        private void Start()
        {
            if (applyOnStart)
            {
                // Refresh seasonal content
                Refresh();
            }
        }

        protected override bool ShouldSleep()
        {
            return true;
        }

        private void Refresh(bool attachBoneAttachers = false)
        {
            TryInitialize();

            // Only one of the two single flags is ever used here, never All. For example, with an
            // active event the value is Seasonal (2): a target flagged Default (1) gives 1 & 2 = 0
            // and is hidden, while a target flagged All (3) gives 3 & 2 = 2 and stays shown.
            TargetObjectEnableFlags enableFlags = IsAllowed() ? TargetObjectEnableFlags.Seasonal : TargetObjectEnableFlags.Default;

            int length = targetObjects.Length;

            if (length > 0)
            {
                for (int i = 0; i < length; i++)
                {
                    TargetObject targetObject = targetObjects[i];

                    bool shouldBeActive = (targetObject.EnableFlags & enableFlags) != 0;

                    // toggle on/off
                    if (targetObject.GameObject.activeSelf != shouldBeActive)
                    {
                        targetObject.GameObject.SetActive(shouldBeActive);
                    }

                    // toggle renderer
                    if (targetObject.Renderer)
                    {
                        targetObject.Renderer.enabled = shouldBeActive;

                        // toggle seasonal material
                        if (targetObject.SeasonalMaterial != null && targetObject.DefaultMaterial != null)
                        {
                            if (enableFlags == TargetObjectEnableFlags.Default)
                            {
                                targetObject.Renderer.sharedMaterial = targetObject.DefaultMaterial;
                            }
                            else if (enableFlags == TargetObjectEnableFlags.Seasonal)
                            {
                                targetObject.Renderer.sharedMaterial = targetObject.SeasonalMaterial;
                            }
                        }
                    }

                    // Re-attaching only happens when the caller asks for it, which
                    // OnChangeSeasonalContent does. A refresh on Start relies on the attach done
                    // in OnInitialize.
                    if (attachBoneAttachers && targetObject.BoneAttacher)
                    {
                        targetObject.BoneAttacher.Attach();
                    }

                    // A target is kept in its RendererGroup only while it should be active, so
                    // hidden targets are removed and not just disabled.
                    if (targetObject.RendererGroup && targetObject.Renderer)
                    {
                        if (shouldBeActive)
                        {
                            targetObject.RendererGroup.AddRenderer(targetObject.Renderer);
                        }
                        else
                        {
                            targetObject.RendererGroup.RemoveRenderer(targetObject.Renderer, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the DateTimeManager reports that an event named by this object's modifiers is
        /// active. It does not consider the seasonal-content preference.
        /// </summary>
        public bool IsAllowed()
        {
            return DateTimeManager.IsActiveSeasonalEvent(modifiers);
        }

        /// <summary>
        /// Method gets called when displaying seasonal content is toggled via preferences. For base seasonal events see <see cref="SeasonalObject.IsAllowed"/>.
        /// </summary>
        /// <param name="enabled">Whether seasonal content is enabled in the preferences.</param>
        public void OnChangeSeasonalContent(bool enabled)
        {
            // check if user enables seasonal content, and event is active
            bool isAllowed = false;
            // Seasonal content counts as allowed only when the preference is enabled and an event
            // is active. If either is false, the entity is cleaned up below.
            if (enabled && DateTimeManager.IsActiveSeasonalEvent(modifiers))
            {
                isAllowed = true;
            }

            // handle picked up items, which should be dropped or removed 
            if (gameObject.TryFindEntity(out EntityBehaviour entity))
            {
                // Pickups or stockpiles with no quantity left return here without any cleanup or
                // refresh.
                if (entity is ItemPickup itemPickup && itemPickup.Quantity <= 0)
                {
                    return;
                }
                if (entity is ItemStockpile itemStockpile && itemStockpile.Quantity <= 0)
                {
                    return;
                }

                if (!isAllowed)
                {
                    // items
                    if (entity is InventoryItem item && item.Owner)
                    {
                        if (item.Owner is PlayerEntity player)
                        {
                            // deselect any selected item
                            if (player.Inventory.Controller.SelectedItem == item)
                            {
                                player.Inventory.Controller.ClearSelect();
                                player.Inventory.Controller.ClearControlMode();
                            }

                            player.Inventory.ClearShortcuts(item);

                            if (item.IsEquipped)
                            {
                                player.Inventory.UnequipItem(item);
                            }

                            player.Inventory.DestroyItem(item);
                            return;
                        }
                    }
                }

                // physics objects
                if (!isAllowed && entity.TryGetComponent(out PhysicsBehaviour physics))
                {
                    // A carried physics object is released first, so that hiding it does not leave
                    // it held.
                    if (physics.IsCarried)
                    {
                        physics.StopCarry();
                    }
                }

                // disable the renderer if it existed
                if (!isAllowed)
                {
                    // Every target's renderer is removed from its group before Refresh runs.
                    for (int i = 0; i < targetObjects.Length; i++)
                    {
                        TargetObject targetObject = targetObjects[i];

                        if (targetObject.RendererGroup)
                            targetObject.RendererGroup.RemoveRenderer(targetObject.Renderer, true);
                    }
                }
            }

            // refresh seasonal content
            Refresh(true);
        }

        /// <summary>
        /// Undoes the registration made in OnInitialize, so that the DateTimeManager does not keep
        /// a reference to a destroyed object.
        /// </summary>
        protected override void OnPreDestroy()
        {
            DateTimeManager.DeregisterSeasonalObject(this);
        }
    }
}
