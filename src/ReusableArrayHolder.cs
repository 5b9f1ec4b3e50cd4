/*
 * Keeps static, preallocated buffers for calls that fill a caller-supplied array or list, so
 * repeated calls reuse memory instead of allocating. Each array's fixed length caps how many
 * results fit in one fill. Because every buffer is shared program-wide, its contents last only
 * until the next code that fills the same buffer, and callers must finish reading before handing
 * control elsewhere.
 */
using System;
using System.Collections.Generic;
using Elnevel.AI;
using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using Elnevel.World;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace Elnevel {
    /// <summary>
    /// Reusable array pools to avoid the cost of allocating new arrays on the heap and triggering garbage collection.
    /// </summary>
    public static class ReusableArrayHolder {
        /// <summary>
        /// Fills every slot with a new instance, for buffers whose entries must already be objects.
        /// A plain new T[] leaves class entries null. A length of 0 returns an empty array.
        /// </summary>
        public static T[] NewArray<T>(int length) where T : new() {
            T[] array = new T[length];

            for (int i = 0; i < length; i++) {
                array[i] = new T();
            }

            return array;
        }

        /// <summary>
        /// Resets every element across the full length to its default, such as null or zero, not
        /// just the part a caller used.
        /// </summary>
        public static void Clear(Array array) {
            Array.Clear(array, 0, array.Length);
        }

        #region Arrays

        // Global
        public static readonly Vector3[] PathCorners = new Vector3[128];
        public static readonly Collider[] ColliderHits = new Collider[128];
        public static readonly Ray[] Rays = new Ray[8];
        public static readonly RaycastHit[] RaycastHits = new RaycastHit[10];
        public static readonly NavMeshHit[] NavMeshHits = new NavMeshHit[8];
        public static readonly SurfaceContact[] SurfaceHits = new SurfaceContact[8];

        // Inventory and Items
        public static readonly InventoryItem[] Items = new InventoryItem[64];
        /// <summary>
        /// Unlike the arrays, these collections grow as needed, and their contents persist between
        /// uses until a caller clears them.
        /// </summary>
        public static readonly HashSet<InventoryItem> ItemHash = new HashSet<InventoryItem>();
        public static readonly List<InventoryItem> ItemList = new List<InventoryItem>();

        // Lights
        public static readonly SphericalHarmonicsL2[] Sh2 = new SphericalHarmonicsL2[12];

        // Difficulty
        public static readonly DifficultyModifier[] DifficultyModifiers = new DifficultyModifier[16];

        // Damage
        public static readonly DamageEventInfo[] DamageEvents = new DamageEventInfo[8];
        /// <summary>
        /// The only buffer prefilled through NewArray, so its entries are instances from the start
        /// rather than defaults.
        /// </summary>
        public static readonly EntityDamageModifierGroup[] DamageModifiers = NewArray<EntityDamageModifierGroup>(8);

        // Materials
        public static readonly Material[] Materials = new Material[32];

        // Animators
        public static readonly List<AnimatorClipInfo> AnimatorClips = new List<AnimatorClipInfo>();

        // AI
        public static readonly List<AIEntity> AIList = new List<AIEntity>();
        public static readonly AIDetectParams[] AIDetectParams = new AIDetectParams[12];
        public static readonly AISoundInfo[] AISoundInfo = new AISoundInfo[32];
        public static readonly AISoundCue[] AISoundCues = new AISoundCue[12];
        public static readonly AIQueuedSound[] AIQueuedSound = new AIQueuedSound[8];

        // Sound
        public static readonly SoundParams[] SoundParams = new SoundParams[16];
        public static readonly EntitySoundCue[] SoundCues = new EntitySoundCue[16];
        public static readonly EntitySoundCueData[] SoundCueData = new EntitySoundCueData[16];
        public static readonly EntitySoundCueParams[] SoundCueParams = new EntitySoundCueParams[8];

        #endregion
    }
}
