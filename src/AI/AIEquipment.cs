/*
 * Manages an AI entity's weapons on top of EntityEquipment. Start weapons are registered at
 * initialization; each is attached to a model bone, has its probe lighting linked to the owner's,
 * and is tracked in the inherited weaponList and weaponDict. The first weapon added becomes the
 * equipped one. Draw and holster requests act on it, playing animations when a model exists and
 * leaving the state change to animation events when the weapon is event-controlled. Weapons can
 * also be found by grip type or index, dropped, turned into spawned physics attachments on a
 * target entity such as a corpse, and updated from animation-event properties.
 */
using System;
using System.Collections.Generic;
using Elnevel.AI.Weapons;
using Elnevel.Entity;
using Elnevel.Entity.Actors;
using Elnevel.Entity.AI;
using Elnevel.Entity.Weapons;
using Elnevel.Rendering;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIEquipment : EntityEquipment
    {
        /// <summary>
        /// Inspector entry for one start weapon; OnEntityInitialize passes its weapon, attachment,
        /// drawState and hidden fields to AddWeapon.
        /// </summary>
        [Serializable]
        public class AIWeaponEntry
        {
            public AIWeapon weapon;
            public EntityBoneAttachParams attachment;
            public WeaponDrawStates drawState;
            public bool drawn;
            public bool hidden;
        }
        
        [SerializeField] private AIWeaponEntry[] startWeapons = Array.Empty<AIWeaponEntry>();
        
        private int gripType;

        private AIWeapon equippedWeapon;
        /// <summary>
        /// Maps each bone-attached weapon to the bone config it was attached to; created on first
        /// use in AddWeapon.
        /// </summary>
        private Dictionary<AIWeapon, EntityBoneConfig> attachments;
        private AIEntity self;
        
        /// <summary>
        /// Set by EquipWeapon; DrawWeapon and HolsterWeapon return early while it is false.
        /// </summary>
        private bool HasEquippedWeapon { get; set; }

        public int StartWeaponCount => startWeapons.Length;

        protected override void OnEntityInitialize()
        {
            // The inherited weapon collections must exist before the start weapons are added
            // below.
            if (!HasWeaponData) CreateWeaponData();

            // self must be set before AddWeapon runs, because AddWeapon passes it to SetOwner and
            // reads its Model.
            self = entityBehaviour as AIEntity;
            
            var startCount = startWeapons.Length;
            if (startCount > 0)
            {
                // Entries are added in array order, so the first start weapon becomes the equipped
                // weapon.
                for (int i = 0; i < startCount; i++)
                {
                    var startData = startWeapons[i];
                    AddWeapon(startData.weapon, startData.attachment, startData.drawState, startData.hidden);
                }
            }
        }

        /// <summary>
        /// Gives the weapon to self, attaches it, and registers it. Because it dereferences self,
        /// it should only run once OnEntityInitialize has set self.
        /// </summary>
        public void AddWeapon(AIWeapon weapon, EntityBoneAttachParams attachment, WeaponDrawStates drawState, bool hidden)
        {
            attachments ??= new Dictionary<AIWeapon, EntityBoneConfig>();

            weapon.SetOwner(self);
            if (attachment.TargetBone)
            {
                self.Model.AttachToBone(weapon.transform, attachment);
                // The indexer overwrites, so re-adding a weapon just replaces its recorded bone.
                attachments[weapon] = attachment.TargetBone;
            }
            
            if (self.Model)
            {
                // The link runs both ways: the owner's probe lists the weapon's probe, and the
                // weapon's probe takes the owner's probe as its master.
                if (self.Model.ProbeLighting && weapon.Model && weapon.Model.ProbeLighting)
                {
                    self.Model.ProbeLighting.AddLinkedProbe(weapon.Model.ProbeLighting);
                    weapon.Model.ProbeLighting.SetMasterProbe(self.Model.ProbeLighting);
                }
            }

            weaponList.Add(weapon);
            // weaponDict keeps one weapon per config. A second weapon with the same config
            // replaces the first there, while both remain in weaponList.
            if (weaponDict.ContainsKey(weapon.Config))
            {
                weaponDict[weapon.Config] = weapon;
            }
            else
            {
                weaponDict.Add(weapon.Config, weapon);
            }

            // Only a weapon added while nothing is equipped gets equipped automatically; later
            // additions leave the current choice alone.
            if (equippedWeapon == null)
            {
                EquipWeapon(weapon);
            }

            weapon.SetDrawnState(drawState,true);
            // Only ever sets the hidden state; a false argument leaves the current state
            // unchanged.
            if (hidden) weapon.SetHidden(hidden);
        }

        /// <summary>
        /// Switches the model's grip layer to the weapon's override id and resets the grip blend.
        /// It does not draw the weapon.
        /// </summary>
        public void EquipWeapon(AIWeapon weapon)
        {
            equippedWeapon = weapon;
            if (self.HasModel)
            {
                self.Model.SetGripLayerId(weapon.GripOverrideId);
                self.Model.ResetGripBlendPosition(true);
            }
            HasEquippedWeapon = true;
        }

        public void DrawWeapon(bool instant)
        {
            // No-op without an equipped weapon or when that weapon is already drawn.
            if (!HasEquippedWeapon || equippedWeapon.IsDrawn) return;
            
            // With instant, the animation is skipped and Draw is called directly. Otherwise an
            // event-controlled weapon is left for its animation to draw.
            if (self.Model && equippedWeapon.DrawAnimProperties != null && !instant)
                self.Model.PlayAnimationProperty(equippedWeapon.DrawAnimProperties);
            
            if(!equippedWeapon.AnimEventControlled || instant)
                equippedWeapon.Draw();

            // Drawing sets the combat component's DelayTime to 2 seconds whenever that component
            // exists.
            if (self.HasComponent(AIComponentFlags.Combat))
            {
                self.Combat.DelayTime = 2.00f;
            }
        }

        public void HolsterWeapon()
        {
            // Holstering has no instant path: the holster animation plays whenever a model and
            // animation properties exist.
            if (!HasEquippedWeapon || !equippedWeapon.IsDrawn) return;
            
            if (self.Model && equippedWeapon.HolsterAnimProperties != null)
                self.Model.PlayAnimationProperty(equippedWeapon.HolsterAnimProperties);

            if(!equippedWeapon.AnimEventControlled)
                equippedWeapon.Holster();
        }
        
        /// <summary>
        /// Returns the first drawn weapon in list order whose flags for the requested grip type
        /// overlap its own GripFlags. HandGripTypes.None never matches.
        /// </summary>
        public bool TryGetWeapon(HandGripTypes gripType, out WeaponEntity foundWeapon)
        {
            if (gripType != HandGripTypes.None)
            {
                if (weaponList.Count > 0)
                {
                    foreach (var weapon in weaponList)
                    {
                        var weaponFlags = weapon.GetGripFlags(gripType);
                        if (weapon.IsDrawn && (weaponFlags & weapon.GripFlags) != 0)
                        {
                            foundWeapon = weapon;
                            return true;
                        }
                    }
                }
            }

            foundWeapon = null;
            return false;
        }

        public override bool TryGetCurrentWeapon(out WeaponEntity weapon)
        {
            // Reports equippedWeapon, not the first entry of weaponList.
            weapon = equippedWeapon;
            return weapon != null;
        }

        public bool TryGetWeapon(int weaponIndex, out AIWeapon foundWeapon)
        {
            if (weaponIndex >= 0 && weaponIndex < weaponList.Count)
            {
                // Returns true for any valid index, but foundWeapon is null if that entry is not
                // an AIWeapon.
                foundWeapon = weaponList[weaponIndex] as AIWeapon;
                return true;
            }

            foundWeapon = null;
            return false;
        }

        public void Interrupt()
        {
            if (equippedWeapon) equippedWeapon.Interrupt();
        }

        public void DropWeapons()
        {
            if (weaponList.Count > 0)
            {
                // Walks backwards because DropWeapon removes each entry from weaponList as it
                // goes.
                for (int i = weaponList.Count - 1; i >= 0; i--)
                {
                    DropWeapon(weaponList[i] as AIWeapon);
                }
            }
        }

        /// <summary>
        /// Unparents the weapon and removes it from weaponList only; weaponDict, attachments and
        /// equippedWeapon are left as they are.
        /// </summary>
        public void DropWeapon(AIWeapon weapon)
        {
            weapon.Transform.SetParent(null);
            weaponList.Remove(weapon);
        }

        /// <summary>
        /// For each weapon whose config has a Spawner, this instantiates the spawner at the owner's
        /// pose and spawns an entity aimed at targetEntity's model. If that entity has physics, it
        /// is attached as a kinematic, non-colliding, gravity-free object, and the weapon's fire
        /// state moves onto its fire source.
        /// </summary>
        public void SpawnAttachments(EntityBehaviour targetEntity, GameObject instigator)
        {
            var weaponCount = weaponList.Count;
            if (weaponCount > 0)
            {
                for (int i = 0; i < weaponCount; i++)
                {
                    var weapon = weaponList[i];
                    var weaponConfig = weapon.Config;
                    if (weaponConfig && weaponConfig.Spawner)
                    {
                        bool fireSourceIsBurning = false;
                        bool validAttachment = false;
                        int fireSourceHealth = 0;
                        var fireSource = weapon.FireSource;
                        // The weapon's burning state and health are captured first, then its own
                        // fire is put out and made non-spreadable, so the fire continues only on
                        // the spawned copy.
                        if (fireSource)
                        {
                            fireSourceIsBurning = fireSource.IsBurning;
                            fireSourceHealth = fireSource.HealthAmount;
                            weapon.FireSource.SetBurning(false);
                            weapon.FireSource.SetSpreadable(false);
                        }
                        else
                        {
                            fireSourceIsBurning = false;
                            fireSourceHealth = 0;
                        }

                        var position = weapon.Transform.position;
                        var rotation = weapon.Transform.rotation;
                        
                        var spawn = Instantiate(weapon.Config.Spawner, self.Transform.position, self.Transform.rotation);
                        spawn.TargetModel = targetEntity.Model;
                        var newEntity = spawn.Spawn();
                        if (newEntity.TryGetComponent<PhysicsBehaviour>(
                            EntityComponentFlags.Physics, out var targetPhysics))
                        {
                            validAttachment = true;

                            // The copy takes over burning and health, is owned by targetEntity,
                            // ignores it as a target, spreads, and decays.
                            if (weapon.FireSource && targetPhysics.FireSource)
                            {
                                var targetFireSource = targetPhysics.FireSource;
                                targetFireSource.SetOwnerEntity(targetEntity);

                                if (instigator)
                                {
                                    targetFireSource.SetInstigator(instigator);
                                }
                                targetFireSource.SetIgnoreTarget(targetEntity.gameObject);
                                targetFireSource.SetBurning(fireSourceIsBurning);
                                targetFireSource.SetHealth(fireSourceHealth);
                                targetFireSource.SetSpreadable(true);
                                targetFireSource.SetDecaying(true);
                            }
                        }

                        // Only true when the spawned entity had a physics component, so
                        // targetPhysics is valid here.
                        if (validAttachment)
                        {
                            targetPhysics.SetAttached(spawn.TargetModel, spawn.Attachment);
                            targetPhysics.SetCollidable(false);
                            targetPhysics.SetGravity(false);
                            targetPhysics.SetKinematic(true);
                        }

                        // A corpse keeps each spawned entity, whether or not it had physics.
                        if (targetEntity is EntityCorpse corpse)
                        {
                            corpse.AssignAttachment(newEntity);
                        }

                        validAttachment = false;
                    }
                }
            }
        }

        public void ApplyWeaponEventProperty(WeaponAnimEventProperty property, GameObject instigator)
        {
            // Looks the weapon up by property.Weapon when that is set, and otherwise falls back to
            // property.WeaponIndex.
            if ((property.Weapon && TryGetWeapon(property.Weapon, out var weapon)) ||
                TryGetWeapon(property.WeaponIndex, out weapon))
            {
                // None values leave the show flags and draw action unchanged.
                if (property.ShowFlags != WeaponShowFlags.None)
                    weapon.SetShowFlags(property.ShowFlags);
                
                if (property.DrawState != WeaponDrawStates.None)
                    weapon.SetDrawAction(property.DrawState, false);

                if (weapon.Model)
                {
                    weapon.Model.SetHitboxParams(property.HitboxParams);
                    weapon.Model.PlayFXArray(property.ModelFX, instigator);
                }
            }
        }
    }
}
