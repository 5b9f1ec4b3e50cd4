/*
 * A defense asset for an entity. It holds armor values, critical immunity, a flinch toggle, impact
 * FX settings, and a list of EntityDefenseProperty entries. TryGetDefenseProperty builds a lookup
 * from damage type to property on its first call, then answers from that table. Edits to
 * defenseProperties after that first call are not picked up. Properties with an empty damageTypes
 * list are never added to the table, so a lookup by type cannot return them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Elnevel.VFX;
using Elnevel.Sound;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntityDefense", menuName = "Entity/Components/Defense")]
    public class EntityDefenseConfig : ScriptableObject
    {
        // Properties

        [Header("Properties")]

        [SerializeField]
        private EntityDefenseProperty[] defenseProperties = Array.Empty<EntityDefenseProperty>();

        // Armor

        [SerializeField]
        private bool indestructible;

        [SerializeField]
        private float armorProtection;

        /// <summary>
        /// Checked with any-overlap logic in HasCriticalImmunity, not all-bits.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private DamageCriticalFlags criticalImmunity;

        // Animation

        [Header("Animation")]

        [SerializeField]
        private bool flinchOnCritical;

        // FX

        [Header("FX")]

        [SerializeField]
        [EnumMask]
        private SurfaceContactFlags surfaceContactFXFlags = SurfaceContactFlags.All;

        [SerializeField]
        private EntityModelFX[] impactFX = Array.Empty<EntityModelFX>();

        [SerializeField]
        private VFXSystem fxCriticalFail;

        [SerializeField]
        private SoundAsset sfxCriticalFail;

        // Properties

        private Dictionary<DamageTypeConfig, EntityDefenseProperty> damageTypePropertyDict;

        public bool Indestructible
        {
            get
            {
                return indestructible;
            }
        }

        public int DefensePropertyCount
        {
            get
            {
                return defenseProperties.Length;
            }
        }

        public float ArmorProtection
        {
            get
            {
                return armorProtection;
            }
        }

        public bool ShouldFlinch
        {
            get
            {
                return flinchOnCritical;
            }
        }

        public SurfaceContactFlags SurfaceContactFXFlags
        {
            get
            {
                return surfaceContactFXFlags;
            }
        }

        public EntityModelFX[] ImpactFX
        {
            get
            {
                return impactFX;
            }
        }

        public VFXSystem FXCriticalFail
        {
            get
            {
                return fxCriticalFail;
            }
        }

        public SoundAsset SFXCriticalFail
        {
            get
            {
                return sfxCriticalFail;
            }
        }

        // Initializable

        private bool HasInitialized
        {
            get;
            set;
        }

        private int DamageTypePropertyCount
        {
            get;
            set;
        }

        // Initialize

        private void Initialize()
        {

            // Collect damage properties

            DamageTypePropertyCount = defenseProperties.Length;
            if (DamageTypePropertyCount > 0)
            {
                damageTypePropertyDict = new Dictionary<DamageTypeConfig, EntityDefenseProperty>();

                int damageTypeCount = 0;

                for (int p = 0; p < DamageTypePropertyCount; p++)
                {

                    EntityDefenseProperty defenseProperty = defenseProperties[p];
                    damageTypeCount = defenseProperty.DamageTypeCount;

                    if (damageTypeCount > 0)
                    {
                        for (int i = 0; i < damageTypeCount; i++)
                        {
                            DamageTypeConfig damageType = defenseProperty.GetDamageType(i);
                            if (damageTypePropertyDict.ContainsKey(damageType))
                            {
                                damageTypePropertyDict[damageType] = defenseProperty;
                            }
                            else
                            {
                                damageTypePropertyDict.Add(damageType, defenseProperty);
                            }
                        }
                    }
                }
            }

            HasInitialized = true;
        }

        // Critical Immunity

        public bool HasCriticalImmunity(DamageCriticalFlags criticalFlags)
        {
            return (criticalFlags & criticalImmunity) != 0;
        }

        // Properties

        public EntityDefenseProperty GetDefenseProperty(int index)
        {
            return defenseProperties[index];
        }

        /// <summary>
        /// Initializes on demand, so no setup call is needed before the first lookup.
        /// </summary>
        public bool TryGetDefenseProperty(DamageTypeConfig damageType, out EntityDefenseProperty property)
        {

            if (!HasInitialized)
            {
                Initialize();
            }

            if (DamageTypePropertyCount > 0)
            {
                return damageTypePropertyDict.TryGetValue(damageType, out property);
            }

            property = null;
            return false;
        }

        /// <summary>
        /// Needs a non-None request whose bits are all enabled. Example: with the default All, any
        /// single flag passes. With only one flag enabled, a request for two flags fails.
        /// </summary>
        public bool HasSurfaceContactFXFlags(SurfaceContactFlags flags)
        {
            return flags != SurfaceContactFlags.None && (surfaceContactFXFlags & flags) == flags;
        }
    }
}
