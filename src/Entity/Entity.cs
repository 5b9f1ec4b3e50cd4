/*
 * Declares the shared enums, flag sets and plain data structs used across entity code: area
 * effects, breakables, bones, components, damage, death, motion, sounds, stats, targets,
 * interaction reactions and markers. Nothing here runs; the meaning of each value lives in the
 * code that reads it. Members written as 1 << n are single bits meant to be OR-ed and tested with
 * masks, while members numbered 0, 1, 2 are exclusive choices. The structs hold values only, so
 * copying one copies its fields, while references such as the entity or mesh stay shared.
 */
using Elnevel.Saving;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.Entity
{
    public enum AreaEffectTargetConditionFlags
    {
        None = 0,
        LOS = 1 << 0,
        FOV = 1 << 1,
        FOVRange = 1 << 2,
    }

    /// <summary>
    /// The lowest member is 1 &lt;&lt; 1 = 2; no member has the value 1.
    /// </summary>
    public enum AreaEffectEmitterTriggerFlags
    {
        None = 0,
        Damage = 1 << 1,
        Death = 1 << 2,
        Burning = 1 << 3,
        Stim = 1 << 4,
    }

    public enum BreakableFlags
    {
        None = 0,
        Touch = 1 << 0,
        Pressure = 1 << 1,
        Damage = 1 << 2,
    }

    public enum BreakableGroupFlags
    {
        None = 0,
        ShareDamage = 1 << 0,
        ShareBreak = 1 << 1,
    }

    /// <summary>
    /// Everything is 1 | 2 | 4 = 7, which covers every type bit declared here.
    /// </summary>
    public enum DetectLifeTypeFlag
    {
        None = 0,
        Infected = 1 << 0,
        Electrical = 1 << 1,
        Food = 1 << 2,
        Everything = Infected | Electrical | Food,
    }

    public enum EntityAnimEventInstigatorFlags
    {
        None = 0,
        Self = 1 << 0,
        MostDetected = 1 << 1,
        CombatTarget = 1 << 2,
        DamageInstigator = 1 << 3,
    }

    /// <summary>
    /// ReceiveDamage is 1 and DamageEntity is 4; no member has the value 2.
    /// </summary>
    public enum EntityBeastFormFrenzyFlags
    {
        None = 0,
        ReceiveDamage = 1 << 0,
        DamageEntity = 1 << 2,
        KillEntity = 1 << 3,
    }

    public enum EntityBeastFormStageFlags
    {
        None = 0,
        Enter = 1 << 0,
        Active = 1 << 1,
        ExitWarning = 1 << 2,
        Exit = 1 << 3,
    }

    /// <summary>
    /// This struct is not marked serializable, so Unity does not store it when it is used as a
    /// field of a serialized object.
    /// </summary>
    public struct EntityBoneAttachInfo
    {
        public EntityBehaviour entity;
        public string boneId;
        public bool snap;
        public Vector3 position;
        public Vector3 rotation;
        public bool parented;
    }

    /// <summary>
    /// No member is 0, so a default value names no bone. All is a fixed literal rather than an OR
    /// of the members, so adding a bone does not change it.
    /// </summary>
    public enum EntityBoneFlags
    {
        Root = 1 << 0,
        Head = 1 << 1,
        Eyes = 1 << 2,
        Neck = 1 << 3,
        Torso = 1 << 4,
        ArmUpperR = 1 << 5,
        ArmLowerR = 1 << 6,
        HandR = 1 << 7,
        GripR = 1 << 8,
        FingersR = 1 << 9,
        ArmUpperL = 1 << 10,
        ArmLowerL = 1 << 11,
        HandL = 1 << 12,
        GripL = 1 << 13,
        FingersL = 1 << 14,
        Spine = 1 << 15,
        Pelvis = 1 << 16,
        LegUpperR = 1 << 17,
        LegLowerR = 1 << 18,
        FootR = 1 << 19,
        ToesR = 1 << 20,
        LegUpperL = 1 << 21,
        LegLowerL = 1 << 22,
        FootL = 1 << 23,
        ToesL = 1 << 24,
        Slot = 1 << 25,
        All = 67108863
    }

    public enum EntityComponentFlags
    {
        None = 0,
        Health = 1 << 0,
        Physics = 1 << 1,
        Flammable = 1 << 2,
        Sound = 1 << 3,
        Combat = 1 << 4,
        Inventory = 1 << 5,
        Equipment = 1 << 6,
        Status = 1 << 7,
        StimActor = 1 << 8,
        StimReceiver = 1 << 9,
        Mobility = 1 << 10,
        BeastForm = 1 << 11
    }

    /// <summary>
    /// String keys for components, a narrower set than EntityComponentFlags: only five of the
    /// twelve flag components have an id here.
    /// </summary>
    public static class EntityComponentIds
    {
        public const string Health = "health";
        public const string Physics = "physics";
        public const string Inventory = "inventory";
        public const string Flammable = "flammable";
        public const string Sound = "sound";
    }

    /// <summary>
    /// Bits let one result report several outcomes at once, for example Damage | Dead = 3.
    /// </summary>
    public enum EntityDamageResult
    {
        None = 0,
        Damage = 1 << 0,
        Dead = 1 << 1,
        Destroyed = 1 << 2,
    }

    public enum EntityDeathTypes
    {
        None = 0,
        Hide = 1,
        Destroy = 2,
        HideModel = 3,
        Unchain = 4,
    }

    public enum EntityFlinchStrengthFlags
    {
        None = 0,
        Low = 1 << 0,
        Medium = 1 << 1,
        High = 1 << 2,
    }

    public enum EntityFXFlag
    {
        None = 0,
        VFX = 1 << 0,
        SFX = 1 << 1,
    }

    public enum EntityGroupFlags
    {
        None = 0,
        Players = 1 << 0,
        AI = 1 << 1,
        Physics = 1 << 2,
        Other = 1 << 3,
        Projectile = 1 << 4,
    }

    /// <summary>
    /// Fine is 0, so an unset field reads as Fine.
    /// </summary>
    public enum EntityHealthCondition
    {
        Fine = 0,
        Caution = 1,
        Danger = 2,
    }

    /// <summary>
    /// Groups visual, collision and sound-blocking settings; the mesh is a reference, so copies of
    /// this struct share the same mesh.
    /// </summary>
    public struct EntityHealthStateInfo
    {
        public Color colorTint;
        public Mesh mesh;
        public bool convexCollider;
        public bool occlude;
        public SoundBlockerFlags soundBlocking;
    }

    [System.Serializable]
    public struct EntityHitboxParams
    {
        public int hitboxIndex;
        public bool colliding;
        public float activeTime;
    }

    /// <summary>
    /// This struct is not serializable; a default value has a null id and name and type None.
    /// </summary>
    public struct EntityInfo
    {
        public string id;
        public string name;
        public EntityTypes type;
    }

    /// <summary>
    /// Underwater is 1 &lt;&lt; 4 = 16; no member has the value 8.
    /// </summary>
    public enum EntityMobilityWaterFlags
    {
        None = 0,
        Touch = 1 << 0,
        Wade = 1 << 1,
        Swim = 1 << 2,
        Underwater = 1 << 4,
    }

    public enum EntityModelBoundsFlags
    {
        None = 0,
        Renderer = 1 << 0,
        Collider = 1 << 1,
        Hitbox = 1 << 2,
        Selection = 1 << 3,
    }

    public enum EntityModelFXTickFlags
    {
        None = 0,
        Tick = 1 << 0,
        Time = 1 << 1,
        Percentage = 1 << 2,
    }

    public enum EntityModelPhysicsCacheFlags
    {
        None = 0,
        List = 1 << 0,
        Flags = 1 << 1,
        Ids = 1 << 2,
        Bone = 1 << 3,
    }

    /// <summary>
    /// The lowest bit is Head at 2, and 0 has no name, so a cleared value means no region.
    /// </summary>
    public enum EntityModelPhysicsFlags
    {
        Head = 1 << 1,
        Torso = 1 << 2,
        Body = 1 << 3,
        Legs = 1 << 4,
        Feet = 1 << 5,
    }

    /// <summary>
    /// Sideway is Left | Right = 2 | 4 = 6, so (flags &amp; Sideway) != 0 matches either side,
    /// while equality with Sideway needs both.
    /// </summary>
    public enum EntityMotionDirectionFlags
    {
        None = 0,
        Forward = 1 << 0,
        Left = 1 << 1,
        Right = 1 << 2,
        Sideway = Left | Right,
        Backward = 1 << 3,
        Upward = 1 << 4,
        Downward = 1 << 5,
    }

    public enum EntityMotionFlags
    {
        None = 0,
        Jump = 1 << 0,
        Crouch = 1 << 1,
        Run = 1 << 2,
        Sneak = 1 << 3,
        Slide = 1 << 4,
        Lean = 1 << 5,
        Swim = 1 << 6,
        Mantle = 1 << 7,
        Climb = 1 << 8,
        Fly = 1 << 9
    }

    public enum EntityMotionGroundFlags
    {
        None = 0,
        Grounded = 1 << 0,
        NearGrounded = 1 << 1,
        Platform = 1 << 2,
        SlopeSlide = 1 << 3,
        Falling = 1 << 4,
    }

    public enum EntityObjectFlags
    {
        None = 0,
        Spawned = 1 << 0,
    }

    /// <summary>
    /// Counted values choose one comparison. The order differs from LogicEqualOperation, where 1 is
    /// EqualOrGreaterThan, so casting one to the other swaps those meanings.
    /// </summary>
    public enum EntityPropertyOperators
    {
        Equal = 0,
        GreaterThan = 1,
        EqualOrGreaterThan = 2,
        LessThan = 3,
        EqualOrLessThan = 4,
    }

    /// <summary>
    /// Running is 0, so a default result is Running rather than Failure.
    /// </summary>
    public enum EntityResult
    {
        Running = 0,
        Paused = 1,
        Success = 2,
        Failure = 3
    }

    /// <summary>
    /// No member is 0; each channel is one bit, so a request can address several channels at once,
    /// for example SFX | Vocal = 33.
    /// </summary>
    public enum EntitySoundChannels
    {
        SFX = 1 << 0,
        Ambient = 1 << 1,
        MotionHead = 1 << 2,
        MotionBody = 1 << 3,
        MotionGround = 1 << 4,
        Vocal = 1 << 5,
    }

    /// <summary>
    /// Add is 0, so an unset modify type adds.
    /// </summary>
    public enum EntityStatModifyType
    {
        Add = 0,
        Replace = 1,
        Multiply = 2,
    }

    public enum EntityStats
    {
        LifeAmount = 0,
        Damage = 1,
        Mobility = 2,
        Sense = 3
    }

    public enum EntityStimPropertyOperators
    {
        Enable = 0,
        Disable = 1,
        Activate = 2,
        Deactivate = 3,
        Add = 4,
        Set = 5,
        Remove = 6,
    }

    /// <summary>
    /// Self starts at 2 and the value 1 has no name.
    /// </summary>
    public enum EntityTargetFlags
    {
        None = 0,
        Self = 1 << 1,
        Target = 1 << 2,
        Allied = 1 << 3,
        Hostile = 1 << 4,
    }

    /// <summary>
    /// Serializable so Unity can store it; the entity is held as a save id rather than an object
    /// reference.
    /// </summary>
    [System.Serializable]
    public struct EntityTimerSaveData
    {
        public SaveObjectId entityId;
        public float timer;
        public int count;
    }

    /// <summary>
    /// None is 0; the values are exclusive entity kinds, unlike EntityGroupFlags, whose bits can be
    /// combined.
    /// </summary>
    public enum EntityTypes
    {
        None = 0,
        AI = 1,
        Corpse = 2,
        Items = 3,
        Weapons = 4,
        Pickups = 5,
        Props = 6,
        Player = 7,
        Projectile = 8,
        Giblets = 9,
        Readables = 10,
        Effect = 11
    }

    public enum FrobMotionFlags
    {
        None = 0,
        Push = 1 << 0,
        Pull = 1 << 1,
        Turn = 1 << 2,
        Release = 1 << 3
    }

    public enum FrobReactionFlags
    {
        None = 0,
        On = 1 << 0,
        Off = 1 << 1,
        Toggled = 1 << 2,
        Hold = 1 << 3,
    }

    public enum FrobTypeFlags
    {
        None = 0,
        Press = 1 << 0,
        Hold = 1 << 1,
        Release = 1 << 2,
        Reverse = 1 << 3
    }

    public enum MarkerFlags
    {
        None = 0,
        Start = 1 << 0,
        Transition = 1 << 1,
        Runtime = 1 << 2,
        Editor = 1 << 3,
    }
}
