/*
 * A ScriptableObject asset configuring one beast form mode: its weapon and skin, what it permits,
 * frenzy scoring, AI faction, camera and sound effects, a journal property id and stage-tagged
 * property modifiers. Most members are read-only accessors over inspector fields. The computed
 * values are the two allow checks, the random bark time and the frenzy amount. The frenzy amount
 * is handed to FrenzyVariables, which sums it over each matching target property. The nested
 * serializable classes only group related fields.
 */
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "BeastFormMode", menuName = "Entity/Components/Beast Form Mode")]
    public class EntityBeastFormMode : ScriptableObject
    {
        /// <summary>
        /// Bit values, so one mask can allow equipment, corpse carrying, both (value 3) or neither
        /// (0).
        /// </summary>
        public enum EntityBeastFormAllowFlags
        {
            None = 0,
            Equipment = 1 << 0,
            CorpseCarry = 1 << 1
        }

        [SerializeField]
        private string modeId;

        [Header("Equipment")]
        [SerializeField]
        private Weapons.WeaponConfig weaponType;

        [SerializeField]
        private Rendering.MaterialSkinGroup skinGroup;

        [SerializeField]
        private int skinIndex;
        
        /// <summary>
        /// Combined bits, read only through AllowEquipment and AllowCorpseCarry; a mask of 3 makes
        /// both return true.
        /// </summary>
        [SerializeField]
        [EnumMask]
        private EntityBeastFormAllowFlags allowFlags;

        [Header("Frenzy")]
        [SerializeField]
        private FrenzyVariables frenzy;

        [Header("AI")]
        [SerializeField]
        private AIVariables AI;

        [Header("FX")]
        [SerializeField]
        private CameraVariables camera;

        [SerializeField]
        private SoundVariables sound;

        [Header("UI")]
        [SerializeField]
        private string journalLifeConditionPropertyId;

        [Header("Properties")]
        [SerializeField]
        private EntityBeastFormModeProperty[] properties;

        public string ModeId => modeId;

        public Weapons.WeaponConfig WeaponType => weaponType;

        public Rendering.MaterialSkinGroup SkinGroup => skinGroup;

        public int SkinIndex => skinIndex;

        public bool AllowEquipment => allowFlags.HasFlag(EntityBeastFormAllowFlags.Equipment);
        
        public bool AllowCorpseCarry => allowFlags.HasFlag(EntityBeastFormAllowFlags.CorpseCarry);

        /// <summary>
        /// Used with GetProperty to walk the properties by index; GetProperty does no bounds check,
        /// so an index outside 0 to PropertyCount - 1 throws.
        /// </summary>
        public int PropertyCount => properties.Length;

        public FrenzyVariables Frenzy => frenzy;

        /// <summary>
        /// Reads the public faction field of AIVariables directly; its Faction property returns the
        /// same value.
        /// </summary>
        public Elnevel.AI.AIFaction AIFaction => AI.faction;

        public CameraVariables Camera => camera;

        public SoundVariables Sound => sound;

        public string JournalLifeConditionPropertyId => journalLifeConditionPropertyId;

        public EntityBeastFormModeProperty GetProperty(int index)
        {
            return properties[index];
        }

        /// <summary>
        /// Returns 0 when frenzy is disabled for this mode; otherwise it is the sum over all
        /// matching targets.
        /// </summary>
        public int GetFrenzyAmount(EntityBehaviour entity, EntityBeastFormFrenzyFlags frenzyFlags)
        {
            return frenzy.GetFrenzyAmount(entity, frenzyFlags);
        }

        [System.Serializable]
        public class FrenzyVariables
        {
            [SerializeField]
            private bool enabled;

            /// <summary>
            /// New assets start with a cap of 100; this class only exposes it and applies no
            /// clamping itself.
            /// </summary>
            [SerializeField]
            private int frenzyAmountMax = 100;

            [SerializeField]
            private int frenzyDecayTickAmount;

            [SerializeField]
            private float frenzyDecayTickTime;

            [Header("Targets")]
            [SerializeField]
            private EntityBeastFormFrenzyTargetProperty[] targetProperties = System.Array.Empty<EntityBeastFormFrenzyTargetProperty>();

            [Header("Events")]
            [SerializeField]
            private int tauntAmount;
            [SerializeField]
            private float tauntDelay;
            [SerializeField]
            private float tauntCooldown;

            public int FrenzyAmountMax => frenzyAmountMax;
            
            public float TauntDelay => tauntDelay;
            
            public int TauntAmount => tauntAmount;
            
            public float TauntCooldown => tauntCooldown;

            public int GetFrenzyAmount(EntityBehaviour entity, EntityBeastFormFrenzyFlags frenzyFlags)
            {
                int amount = 0;
                if(!enabled)
                {
                    return amount;
                }
                // Every matching target adds its amount, so overlapping targets stack: an entity
                // matching two targets worth 10 and 15 for the same flags yields 25. No cap is
                // applied here.
                int targetPropertyCount = targetProperties.Length;
                if(targetPropertyCount > 0)
                {
                    for(int i = 0; i < targetPropertyCount; i++)
                    {
                        EntityBeastFormFrenzyTargetProperty frenzyProperty = targetProperties[i];
                        if(frenzyProperty.IsValidEntity(entity))
                        {
                            amount += frenzyProperty.GetFrenzyAmount(frenzyFlags);
                        }
                    }
                }
                return amount;
            }
        }

        [System.Serializable]
        public class AIVariables
        {
            [SerializeField]
            public Elnevel.AI.AIFaction faction;

            public Elnevel.AI.AIFaction Faction => faction;
        }

        [System.Serializable]
        public class CameraVariables
        {
            /// <summary>
            /// Screen flash and water configs reached through the mode's Camera accessor.
            /// </summary>
            [SerializeField]
            private ScreenFlashConfig screenFlash;

            [SerializeField]
            private Elnevel.Physics.WaterConfig water;

            public ScreenFlashConfig ScreenFlash => screenFlash;

            public Elnevel.Physics.WaterConfig Water => water;
        }

        [System.Serializable]
        public class SoundVariables
        {
            [SerializeField]
            private Elnevel.Entity.Sound.EntitySoundLibrary soundLibrary;
            
            [SerializeField]
            private string speakerId;

            [Header("Barks")]
            [SerializeField]
            private float barkTimeMin = 15.00f;
            [SerializeField]
            private float barkTimeMax = 20.00f;
            [SerializeField]
            private SoundAmbientBark[] barks;

            [Header("Events")]
            [SerializeField]
            private Elnevel.Sound.SoundAssetEvent enterSound;
            [SerializeField]
            private Elnevel.Sound.SoundAssetEvent exitSound;

            public Elnevel.Entity.Sound.EntitySoundLibrary SoundLibrary => soundLibrary;

            public string SpeakerId => speakerId;

            /// <summary>
            /// Draws a fresh random value between the two bounds on every read, so cache it if the
            /// same delay is needed twice.
            /// </summary>
            public float BarkTime => MathHelper.RandomFloat(barkTimeMin, barkTimeMax);

            public int BarkCount => barks.Length;

            /// <summary>
            /// Returns the asset's own array, not a copy, so changes made through it alter the
            /// asset's data.
            /// </summary>
            public SoundAmbientBark[] Barks => barks;

            public Elnevel.Sound.SoundAssetEvent EnterSoundEvent => enterSound;

            public Elnevel.Sound.SoundAssetEvent ExitSoundEvent => exitSound;
        }

        [System.Serializable]
        public class SoundAmbientBark
        {
            [SerializeField]
            private Elnevel.Sound.SoundAsset soundAsset;

            [SerializeField]
            private Elnevel.Entity.Sound.EntitySoundChannelKey soundChannel;

            [SerializeField]
            private float cooldown;

            public Elnevel.Sound.SoundAsset SoundAsset => soundAsset;

            public Elnevel.Entity.Sound.EntitySoundChannelKey SoundChannel => soundChannel;

            public float Cooldown => cooldown;
        }
    }
}
