using System;
using System.Collections.Generic;
using Elnevel.Entity.Weapons;
using Elnevel.Rendering;
using Elnevel.Rendering.Cameras;
using UnityEngine;

namespace Elnevel.Entity {
    public class EntityViewmodel : WeaponModel {
        [Serializable]
        public struct BeastFormViewmodelVariant {
            public string id;
            public GameObject[] viewmodelObjects;

            public void SetActive(bool active) {
                foreach (var viewmodelObj in viewmodelObjects) {
                    viewmodelObj.SetActive(active);
                }
            }
        }
        
        [SerializeField] ViewmodelMotionController motionController;
        [SerializeField] BeastFormViewmodelVariant[] beastFormVariants;
        
        private HashSet<string> beastFormVariantIds;
        private string defaultBeastVariantId;
        private string currentBeastVariantId;
        
        public bool HasViewmodelVariants => beastFormVariants.Length > 0;

        protected override void OnInitialize() {
            base.OnInitialize();
            
            if (HasViewmodelVariants) {
                // We set a default variant that will be the fallback for missing id's
                // or unset variants
                defaultBeastVariantId = beastFormVariants[0].id;
                
                // Fetch all ID's from variants and cache them in a hashset
                InitializeBeastFormVariants();
                
                // Set first variant
                SetBeastFormVariant(defaultBeastVariantId);
            }

            // Since all viewmodels are animated manually through script, we
            // can safely set the animator to always animate
            if (animator) {
                // Viewmodels are animated from script, so the animator always animates even when
                // culling would stop it.
                SetAnimationCullMode(AnimatorCullingMode.AlwaysAnimate);
            }

            // Turning off since most viewmodels are static and don't need
            // shadow updates every frame
            SetDynamicOcclusion(false);
        }

        public override void SetOwner(EntityBehaviour owner) {
            base.SetOwner(owner);

            switch (owner) {
                case WeaponEntity weapon:
                    // In cases where the owner of the weapon is removing ownership,
                    // we need to use the weapon framework to determine the players fps camera
                    if (weapon.Owner) {
                        if (weapon.Owner is Elnevel.Players.PlayerEntity weaponPlayer) {
                            if (motionController)
                                motionController.SetOwner(weaponPlayer);
                    
                            if (probeLighting)
                                probeLighting.SetAnchorOverride(weaponPlayer.viewmodelCameraTr);
                        }
                    }
                    break;
                case Elnevel.Players.PlayerEntity player: // keeping for legacy reasons
                    if (motionController)
                        motionController.SetOwner(player);
                    
                    if (probeLighting)
                        probeLighting.SetAnchorOverride(player.viewmodelCameraTr);
                    break;
            }
        }
        
        /// <summary>
        /// Used for legacy viewmodels that don't use the weapon framework
        /// </summary>
        public void OnLandGround(float fallHeight) {
            if(motionController)
                motionController.OnLandGround(fallHeight);
        }

        public void SetBeastFormVariant(string beastFormId) {
            if (HasViewmodelVariants) {
                // An unknown id falls back to the default variant, so exactly one variant id is
                // active after every call.
                if (!beastFormVariantIds.Contains(beastFormId)) {
                    beastFormId = defaultBeastVariantId;
                }

                for (int i = 0; i < beastFormVariants.Length; i++) {
                    // Variants that share an id all activate together. currentBeastVariantId holds
                    // that id.
                    bool active = beastFormVariants[i].id == beastFormId;
                    beastFormVariants[i].SetActive(active);

                    if (active) {
                        currentBeastVariantId = beastFormVariants[i].id;
                    }
                }
            }
        }

        private void InitializeBeastFormVariants() {
            beastFormVariantIds = new HashSet<string>(beastFormVariants.Length);
            
            for (int i = 0; i < beastFormVariants.Length; i++) {
                // Duplicate ids are added once; the first variant listed still supplies the
                // default.
                if (!beastFormVariantIds.Contains(beastFormVariants[i].id)) {
                    beastFormVariantIds.Add(beastFormVariants[i].id);
                }
            }
        }
    }
}
