using Elnevel.Entity;
using Elnevel.Entity.Items;
using Elnevel.Input;
using Elnevel.Saving;
using Elnevel.Sound;
using Elnevel.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    /// <summary>
    /// Represents an entity that can be locked or unlocked from an instigator entity via a key lock.
    /// </summary>
    /// <remarks>
    /// It can play sounds when locking or unlocking and optionally control doors.
    /// </remarks>
    public class KeyLock : LockEntity, ISaveComponent
    {
        /// <summary>
        /// The different/individual keys that can lock or unlock the lock entity.
        /// </summary>
        [SerializeField] string[] keyIds;
        /// <summary>
        /// Should the instigator have all valid keys, or can having one suffice?
        /// </summary>
        [SerializeField] bool requireAllKeys = false;
        /// <summary>
        /// Should the entity automatically unlock for AI if they are trying to pass/unlock?
        /// </summary>
        [SerializeField] bool autoUnlockForAI;

        /// <summary>
        /// The sound source component attached to the entity.
        /// </summary>
        [Header("Components")]
        [SerializeField] SoundSource soundSource;

        /// <summary>
        /// Should the entity attempt to activate its target?
        /// </summary>
        [Header("Targets")]
        [SerializeField] bool tryActivateTarget = false;
        /// <summary>
        /// The target door(s) to activate.
        /// </summary>
        [SerializeField] Door[] doors;
        /// <summary>
        /// Locks across the level that are linked to this lock, and synced with it when locked/unlocked.
        /// </summary>
        [SerializeField] KeyLock[] linkedLocks;

        /// <summary>
        /// Should the entity generate input/interact events for player interaction?
        /// </summary>
        [Header("Events")]
        [SerializeField] bool createInteractEvents = false;
        /// <summary>
        /// Called when the lock is unlocked.
        /// </summary>
        [SerializeField] UnityEvent<GameObject> OnUnlock;
        /// <summary>
        /// Called when the lock is locked.
        /// </summary>
        [SerializeField] UnityEvent<GameObject> OnLock;

        /// <summary>
        /// Should both key handles be required instead of either or?
        /// </summary>
        public bool needAllKeys = false;
        /// <summary>
        /// Should the key be consumed upon use?
        /// </summary>
        public bool consumeKey;
        /// <summary>
        /// The ID used to identify this lock, and links it to a key(s).
        /// </summary>
        public string lockID;
        /// <summary>
        /// The transform the instantiated key model is attached to.
        /// </summary>
        public KeyModelSlot keySlot;
        /// <summary>
        /// The text prompt configurations for locks.
        /// </summary>
        public TextPrompts prompts;
        /// <summary>
        /// Should the entity start locked?
        /// </summary>
        [SerializeField] bool startLocked = true;

        /// <summary>
        /// Is the lock currently locked?
        /// </summary>
        bool isLocked = false;

        /// <summary>
        /// The last entity to have locked or unlocked the entity.
        /// </summary>
        GameObject lastInstigator;
        /// <summary>
        /// The currently equipped inventory item, such as a key.
        /// </summary>
        InventoryItem insertedItem;
        /// <summary>
        /// The sound channel source for non-ambient sound effect playback.
        /// </summary>
        SoundSource sfxSoundSource;

        /// <summary>
        /// List of active key IDs for locking/unlocking the lock.
        /// </summary>
        List<string> activeKeyIds;
        /// <summary>
        /// Temporary cached item types for when consuming items upon use.
        /// </summary>
        List<InventoryItemConfig> itemTypeList;

        /// <summary>
        /// Can be used to determine which instigators should be checked for keys during lock/unlock attempts.
        /// </summary>
        [SerializeField, EnumMask] KeyLockInstigatorFlags instigatorCheckFlags = KeyLockInstigatorFlags.Players;
        /// <summary>
        /// Can be used to specify which types of instigators (entities) should have a key consumed if both instigator checking and key consumption is enabled.
        /// </summary>
        [SerializeField, EnumMask] KeyLockInstigatorFlags keyConsumeFlags = KeyLockInstigatorFlags.Players;

        public bool IsLocked => isLocked;
        public bool AutoUnlockForAI => autoUnlockForAI;
        public Door[] Doors { get => doors; set => doors = value; }
        /// <summary>
        /// Reads as zero until a key list exists, so loops over activeKeyIds never touch a null
        /// list when the lock was set up with no key IDs.
        /// </summary>
        public int ActiveKeyIdCount => HasActiveKeyIds ? activeKeyIds.Count : 0;
        public int LinkedLockCount => linkedLocks.Length;
        public GameObject LastInstigator => lastInstigator;

        private KeyLockConfig config => base.config as KeyLockConfig;

        bool HasActiveKeyIds { get; set; }
        bool HasSetLockState { get; set; }

        private const string loadId = "keylock";
        public string LoadID => loadId;

        /// <summary>
        /// Saved only when the state differs from the scene default or a key list exists; a lock
        /// still in its start state with no keys is left out of the save file.
        /// </summary>
        public bool ShouldSave => HasActiveKeyIds || isLocked != startLocked;

        static SaveVersion saveVersion = new SaveVersion(0, 0, 0);
        public SaveVersion SaveVersion => saveVersion;

        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        public object SaveData()
        {
            var saveData = new StateData
            {
                locked = isLocked,
                keyName = insertedItem ? insertedItem.name : string.Empty
            };

            // The instigator is stored by save ID rather than by reference, and is left unset when
            // the object has no save ID.
            if (lastInstigator && SaveLoadManager.TryGetGameObjectSaveId(lastInstigator, out var saveId))
            {
                saveData.lastInstigatorId = saveId;
            }

            if (HasActiveKeyIds)
            {
                saveData.keyIds = activeKeyIds.ToArray();
            }
            else
            {
                // An empty array is written instead of null, so on load it clears the key list
                // rather than falling back to the serialized keyIds.
                saveData.keyIds = new string[] { };
            }

            return saveData;
        }

        public void LoadData(object dataIn)
        {
            var loadData = (StateData)dataIn;

            // The list is rebuilt from the save, so keys added at runtime through AddKeyId are
            // restored and stale ones are dropped.
            if (HasActiveKeyIds)
            {
                activeKeyIds.Clear();
            }
            else
            {
                activeKeyIds = new List<string>();
                HasActiveKeyIds = true;
            }

            int keyCount = 0;

            // A null array falls back to the inspector keyIds, which keeps saves without key data
            // usable.
            if (loadData.keyIds != null)
            {
                keyCount = loadData.keyIds.Length;

                if (keyCount > 0)
                {
                    for (int i = 0; i < keyCount; i++)
                    {
                        activeKeyIds.Add(loadData.keyIds[i]);
                    }
                }
            }
            else
            {
                keyCount = keyIds.Length;

                if (keyCount > 0)
                {
                    for (int i = 0; i < keyCount; i++)
                    {
                        activeKeyIds.Add(keyIds[i]);
                    }
                }
            }

            if (SaveLoadManager.TryFindGameObject(loadData.lastInstigatorId, out GameObject instigator))
            {
                lastInstigator = instigator;
            }

            // Applied instantly, silently and without touching linked locks; each linked lock
            // restores its own saved state, and SetLockState marks the state as set so Start does
            // not overwrite it with startLocked.
            SetLockState(loadData.locked, lastInstigator, true, false, false);
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            int keyCount = keyIds.Length;

            if (keyCount > 0)
            {
                // With no serialized keys the list stays unset and HasActiveKeyIds stays false
                // until AddKeyId or LoadData creates it.
                activeKeyIds = new List<string>();

                for (int i = 0; i < keyCount; i++)
                {
                    activeKeyIds.Add(keyIds[i]);
                }

                HasActiveKeyIds = true;
            }

            // Reused on every unlock attempt to avoid allocating a new list each time.
            itemTypeList = new List<InventoryItemConfig>();

            InitializeHandles();

            if (HasComponent(EntityComponentFlags.Sound))
            {
                sound.TryGetChannelSource(EntitySoundChannels.SFX, out sfxSoundSource);
            }

            if (createInteractEvents)
            {
                CreateInteractEvents();
            }

            SaveLoadManager.AddSaveComponent(this, this);
        }

        void Start()
        {
            // Skipped when LoadData (or any other SetLockState call) already ran before Start, so
            // loaded state wins over startLocked.
            if (!HasSetLockState)
            {
                // isLocked starts false, so a startLocked of false changes nothing here; only a
                // true value runs Lock, instantly and silently.
                SetLockState(startLocked, gameObject, true, false, false);
                HasSetLockState = true;
            }
        }

        public void AddKeyId(string keyId)
        {
            if (!HasActiveKeyIds)
            {
                activeKeyIds = new List<string>();
                HasActiveKeyIds |= true;
            }

            activeKeyIds.Add(keyId);
        }

        public void OnActivate(GameObject instigator) => TryUnlock(instigator);

        /// <summary>
        /// Attempts to find a key item with valid key ID for locking/unlocking on an instigator entity's inventory.
        /// </summary>
        /// <param name="instigator">The instigating entity to check for keys</param>
        /// <param name="keyItem">Out parameter for the key, if one is found</param>
        /// <returns>If the instigator has any of the required keys</returns>
        public bool TryGetKey(GameObject instigator, out InventoryItem keyItem)
        {
            // Initializes the key list on demand, since this can be called on a lock whose own
            // initialization has not run yet.
            TryInitialize();

            bool hasKey = false;

            if (instigator.TryFindEntity(out var entity))
            {
                var instigatorFlags = GetInstigatorFlags(entity);

                if (HasInstigatorCheckFlags(instigatorFlags))
                {
                    if (entity.TryGetComponent(EntityComponentFlags.Inventory, out EntityInventory entityInventory))
                    {
                        int count = ActiveKeyIdCount;

                        if (count > 0)
                        {
                            // Returns the first matching key in activeKeyIds order, even when
                            // requireAllKeys is set.
                            for (int i = 0; i < count; ++i)
                            {
                                if (entityInventory.TryGetKeyItem(activeKeyIds[i], out keyItem))
                                {
                                    hasKey = true;
                                    return hasKey;
                                }
                            }
                        }
                    }
                }
            }

            keyItem = null;
            return hasKey;
        }

        /// <summary>
        /// Checks if an inventory item is a valid key that should be used to lock/unlock this lock.
        /// </summary>
        /// <param name="keyItem">The key item to validate.</param>
        /// <returns>If the given key is valid for locking/unlocking the lock</returns>
        public bool IsValidKey(InventoryItem keyItem)
        {
            int count = ActiveKeyIdCount;

            for (int i = 0; i < count; ++i)
            {
                if (string.Equals(keyItem.KeyID, activeKeyIds[i]))
                    return true;
            }

            return false;
        }

        public void ToggleLock(GameObject instigator) => ToggleLock(instigator, false, true, true, true);

        public void ToggleLock(GameObject instigator, bool instant, bool playSound, bool includeLinked, bool requireKeys)
        {
            if (isLocked)
            {
                TryUnlock(instigator, instant, playSound, includeLinked, requireKeys);
            }
            else
            {
                TryLock(instigator, instant, playSound, includeLinked, requireKeys);
            }
        }

        /// <summary>
        /// Checks if the given instigator entity can lock the lock entity.
        /// </summary>
        /// <param name="instigator">The entity attempting to lock the lock</param>
        /// <returns>If the given instigator can lock the lock (checks keys if enabled)</returns>
        public bool CanLock(GameObject instigator)
        {
            TryInitialize();

            // Already locked counts as success, and the key checks are skipped.
            bool canLock = isLocked;

            if (!canLock && CanLockState())
            {
                if (instigator.TryFindEntity(out EntityBehaviour entity))
                {
                    var instigatorFlags = GetInstigatorFlags(entity);
                    bool isThief = entity.EntityType == EntityTypes.Player && GameManager.CheatsManager.ThiefMode;

                    // Instigators outside instigatorCheckFlags, and players in thief mode, may
                    // lock without keys.
                    if (HasInstigatorCheckFlags(instigatorFlags) && !isThief)
                    {
                        if (entity.TryGetComponent(EntityComponentFlags.Inventory, out EntityInventory entityInventory))
                        {
                            int count = ActiveKeyIdCount;

                            // With no active key IDs and key checks enabled, canLock stays false,
                            // so an instigator that has to be checked can never lock a keyless
                            // lock.
                            if (count > 0)
                            {
                                for (int i = 0; i < count; ++i)
                                {
                                    if (entityInventory.TryGetKeyItem(activeKeyIds[i], out _))
                                    {
                                        canLock = true;
                                    }
                                    else if (requireAllKeys)
                                    {
                                        canLock = false;
                                        // One missing key fails at once under requireAllKeys;
                                        // otherwise any single held key is enough.
                                        return canLock;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        canLock = true;
                    }
                }
            }

            return canLock;
        }

        public bool TryLock(GameObject instigator) => TryLock(instigator, false, true, true, true);

        public bool TryLock(GameObject instigator, bool instant, bool playSound, bool includeLinked, bool requireKeys)
        {
            TryInitialize();

            // Already locked returns true without running Lock or playing the fail sound.
            bool canLock = isLocked;

            if (!canLock && CanLockState())
            {
                if (instigator)
                {
                    // Starts as allowed, so an instigator that is not an entity, or a call with
                    // requireKeys false, locks with no key check.
                    canLock = true;

                    if (instigator.TryFindEntity(out EntityBehaviour entity))
                    {
                        var instigatorFlags = GetInstigatorFlags(entity);
                        bool isThief = entity.EntityType == EntityTypes.Player && GameManager.CheatsManager.ThiefMode;
                        bool hasRequiredKeys = requireKeys && HasInstigatorCheckFlags(instigatorFlags) && !isThief;

                        // AI never uses keys here; autoUnlockForAI alone decides whether it may
                        // lock.
                        if (entity is AIEntity)
                        {
                            canLock = autoUnlockForAI;
                        }
                        else if (hasRequiredKeys)
                        {
                            canLock = false;

                            if (entity.TryGetComponent(EntityComponentFlags.Inventory, out EntityInventory entityInventory))
                            {
                                int keyCount = ActiveKeyIdCount;

                                if (ActiveKeyIdCount > 0)
                                {
                                    for (int i = 0; i < keyCount; ++i)
                                    {
                                        if (entityInventory.TryGetKeyItem(activeKeyIds[i], out _))
                                        {
                                            canLock = true;
                                        } 
                                        else if (requireAllKeys)
                                        {
                                            canLock = false;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (canLock)
                {
                    Lock(instigator, instant, playSound, includeLinked);
                }
                else
                {
                    OnLockFail(instigator, playSound);
                }
            }

            return canLock;
        }

        public override void Lock(GameObject instigator, bool instant, bool playSound, bool includeLinked)
        {
            TryInitialize();

            lastInstigator = instigator;
            isLocked = true;
            OnChangeLockStateEvent?.Invoke(isLocked);
            OnLock?.Invoke(instigator);

            // Visual
            SetHandleRotationAmount(0f, instigator, instant, playSound);

            // Sound
            if (playSound && HasComponent(EntityComponentFlags.Sound) && sfxSoundSource && config.Sounds.LockSound)
            {
                sfxSoundSource.Play(config.Sounds.LockSound, instigator);
            }

            // Linked Locks
            if (includeLinked)
            {
                int linkedCount = LinkedLockCount;

                if (linkedCount > 0)
                {
                    for (int i = 0; i < linkedCount; ++i)
                    {
                        linkedLocks[i].Lock(instigator, instant, false, false);
                    }
                }
            }

            // Target
            if (tryActivateTarget)
            {
                int doorCount = doors.Length;

                if (doorCount > 0)
                {
                    for (int i = 0; i < doorCount; ++i)
                    {
                        if (instant)
                        {
                            doors[i].SetOpenAmount(0);
                        }
                        else
                        {
                            doors[i].Close(instigator);
                        }
                    }
                }
            }
        }

        protected override void OnLockFail(GameObject instigator, bool playSound)
        {
            if (playSound && HasComponent(EntityComponentFlags.Sound) && sfxSoundSource && config.Sounds.LockFailSound)
            {
                sfxSoundSource.Play(config.Sounds.LockFailSound, instigator);
            }
        }

        /// <summary>
        /// Checks if the given instigator entity can unlock the lock entity.
        /// </summary>
        /// <param name="instigator">The entity attempting to unlock the lock</param>
        /// <returns>If the given instigator can unlock the lock (checks keys if enabled)</returns>
        public bool CanUnlock(GameObject instigator)
        {
            TryInitialize();

            bool canUnlock = !isLocked;

            if (!canUnlock)
            {
                if (instigator.TryFindEntity(out EntityBehaviour entity))
                {
                    var instigatorFlags = GetInstigatorFlags(entity);
                    // Thief mode only covers entities of the Player type.
                    bool isThief = entity.EntityType == EntityTypes.Player && GameManager.CheatsManager.ThiefMode;

                    if (HasInstigatorCheckFlags(instigatorFlags) && !isThief)
                    {
                        if (entity.TryGetComponent(EntityComponentFlags.Inventory, out EntityInventory entityInventory))
                        {
                            int count = ActiveKeyIdCount;

                            if (count > 0)
                            {
                                for (int i = 0; i < count; ++i)
                                {
                                    // This uses HasKeyItem while the other checks use
                                    // TryGetKeyItem; both are looked up by the same key IDs.
                                    if (entityInventory.HasKeyItem(activeKeyIds[i]))
                                    {
                                        canUnlock = true;
                                    }
                                    else if (requireAllKeys)
                                    {
                                        canUnlock = false;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        canUnlock = true;
                    }
                }
            }

            return canUnlock;
        }

        public bool TryUnlock(GameObject instigator) => TryUnlock(instigator, false, true, true, true);

        public bool TryUnlock(GameObject instigator, bool instant, bool playSound, bool includeLinked, bool requireKeys)
        {
            TryInitialize();

            bool canUnlock = !isLocked;

            if (!canUnlock)
            {
                if (instigator)
                {
                    canUnlock = true;

                    if (instigator.TryFindEntity(out EntityBehaviour entity))
                    {
                        var instigatorFlags = GetInstigatorFlags(entity);
                        int keyCount = ActiveKeyIdCount;

                        bool isThief = entity.EntityType == EntityTypes.Player && GameManager.CheatsManager.ThiefMode;

                        // Unlike TryLock, a lock with no key IDs is not key-checked, so anyone may
                        // unlock it.
                        bool hasRequiredKeys = requireKeys && HasInstigatorCheckFlags(instigatorFlags) &&
                            !isThief && keyCount > 0;

                        if (entity is AIEntity)
                        {
                            canUnlock = autoUnlockForAI;
                        }
                        else if (hasRequiredKeys)
                        {
                            canUnlock = false;

                            if (entity.TryGetComponent(EntityComponentFlags.Inventory, out EntityInventory entityInventory))
                            {
                                if (keyCount > 0)
                                {
                                    // Keys are consumed only when consumeKey is set and for
                                    // instigator types in keyConsumeFlags.
                                    bool canConsume = consumeKey && HasKeyConsumeFlags(instigatorFlags);

                                    if (canConsume)
                                    {
                                        itemTypeList.Clear();
                                    }

                                    for (int i = 0; i < keyCount; ++i)
                                    {
                                        if (entityInventory.TryGetKeyItem(activeKeyIds[i], out var keyItem))
                                        {
                                            canUnlock = true;

                                            if (canConsume)
                                            {
                                                // Item types are only collected during the scan and
                                                // removed after it, so a failed requireAllKeys check
                                                // takes nothing from the inventory.
                                                itemTypeList.Add(keyItem.ItemType);
                                            }
                                        }
                                        else if (requireAllKeys)
                                        {
                                            canUnlock = false;
                                            break;
                                        }
                                    }

                                    if (canConsume)
                                    {
                                        int count = itemTypeList.Count;

                                        if (canUnlock && count > 0)
                                        {
                                            for (int i = 0; i < count; ++i)
                                            {
                                                // Takes one of each matched item type, e.g. holding
                                                // keys A and B for a lock accepting both uses up one
                                                // A and one B even when requireAllKeys is false.
                                                entityInventory.ModifyItemQuantity(itemTypeList[i], -1);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                if (canUnlock)
                {
                    Unlock(instigator, instant, playSound, includeLinked);
                }
                else
                {
                    OnUnlockFail(instigator, playSound);
                }
            }

            return canUnlock;
        }

        public override void Unlock(GameObject instigator, bool instant, bool playSound, bool includeLinked)
        {
            TryInitialize();

            // The state changes before events, handle animation and sound, so listeners already
            // see the lock as unlocked.
            lastInstigator = instigator;
            isLocked = false;
            OnChangeLockStateEvent?.Invoke(isLocked);
            OnUnlock?.Invoke(instigator);

            // Visual
            SetHandleRotationAmount(1f, instigator, instant, playSound);

            // Sound
            if (playSound && HasComponent(EntityComponentFlags.Sound) && sfxSoundSource && config.Sounds.UnlockSound)
            {
                sfxSoundSource.Play(config.Sounds.UnlockSound, instigator);
            }

            // Linked Locks
            if (includeLinked)
            {
                int linkedCount = LinkedLockCount;

                if (linkedCount > 0)
                {
                    for (int i = 0; i < linkedCount; ++i)
                    {
                        // Linked locks are driven directly, with no key checks or sound and
                        // includeLinked false, so two locks that list each other do not recurse
                        // forever.
                        linkedLocks[i].Unlock(instigator, instant, false, false);
                    }
                }
            }

            // Target
            if (tryActivateTarget)
            {
                int doorCount = doors.Length;

                if (doorCount > 0)
                {
                    for (int i = 0; i < doorCount; ++i)
                    {
                        if (instant)
                        {
                            // Instant mode sets the doors fully open; otherwise they animate open
                            // through Open.
                            doors[i].SetOpenAmount(1);
                        }
                        else
                        {
                            doors[i].Open(instigator);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A failed unlock always jiggles the handle, even when playSound is false; only the sound
        /// depends on it.
        /// </summary>
        protected override void OnUnlockFail(GameObject instigator, bool playSound)
        {
            PlayHandleAnimation(handleJiggleAnimId, instigator);

            if (playSound && HasComponent(EntityComponentFlags.Sound) && sfxSoundSource && config.Sounds.UnlockFailSound)
            {
                sfxSoundSource.Play(config.Sounds.UnlockFailSound, instigator);
            }
        }

        /// <summary>
        /// Does nothing when the state already matches, so events and sounds fire only on a real
        /// change.
        /// </summary>
        public override void SetLockState(bool locked, GameObject instigator,
            bool instant, bool playSound, bool includeLinked)
        {
            TryInitialize();

            if (isLocked && !locked)
            {
                Unlock(instigator, instant, playSound, includeLinked);
            } 
            else if (!isLocked & locked)
            {
                Lock(instigator, instant, playSound, includeLinked);
            }

            // Set even when nothing changed, which stops Start from applying startLocked
            // afterwards.
            HasSetLockState |= true;
        }

        /// <summary>
        /// True when any of the given flag bits is in the mask; None (zero) never matches, so
        /// instigators that are neither AI nor players are never key-checked or consumed from.
        /// </summary>
        private bool HasInstigatorCheckFlags(KeyLockInstigatorFlags flags) => (instigatorCheckFlags & flags) != 0;
        private bool HasKeyConsumeFlags(KeyLockInstigatorFlags flags) => (keyConsumeFlags & flags) != 0;

        KeyLockInstigatorFlags GetInstigatorFlags(EntityBehaviour entity)
        {
            return entity.EntityType switch
            {
                EntityTypes.AI => KeyLockInstigatorFlags.AI,
                EntityTypes.Player => KeyLockInstigatorFlags.Players,
                _ => KeyLockInstigatorFlags.None,
            };
        }

        void CreateInteractEvents()
        {
            AddInputEvent(InputActions.Interact, InputActivateTypes.Press, OnInputInteractPress);
            // Alternate fire acts exactly like interact, toggling the lock with the default key
            // checks.
            AddInputEvent(InputActions.AlternateFire, InputActivateTypes.Press, OnInputAlternateFirePress);
        }

        public void OnInputInteractPress(GameObject instigator)
        {
            if (isLocked)
            {
                TryUnlock(instigator);
            }
            else
            {
                TryLock(instigator);
            }
        }

        private void OnInputAlternateFirePress(GameObject instigator)
        {
            if (isLocked)
            {
                TryUnlock(instigator);
            }
            else
            {
                TryLock(instigator);
            }
        }

        protected override void OnPreDestroy()
        {
            // Removes this object from the save manager so it is not saved after being destroyed.
            SaveLoadManager.RemoveSaveObject(gameObject);
        }

        [Serializable]
        public class TextPrompts
        {
            /// <summary>
            /// The interact prompt/hint to show on the UI when hovering the key lock, but only if the player entity
            /// does not currently have the right key.
            /// </summary>
            public TextPrompt lockedPrompt;
            /// <summary>
            /// The interact prompt/hint to show on the UI when hovering the key lock and the player entity
            /// currently has the right key.
            /// </summary>
            public TextPrompt unlockPrompt;
        }

        [Serializable]
        public class KeyModelSlot
        {
            /// <summary>
            /// The transform instantiated keys should be parented to.
            /// </summary>
            public Transform transform;
            /// <summary>
            /// The scaled amount for each instantiated key model while inserted.
            /// </summary>
            public float keyModelScale = 1f;
        }

        private struct StateData
        {
            /// <summary>
            /// Is the entity locked?
            /// </summary>
            public bool locked;
            /// <summary>
            /// The name of the keyname that is inserted into the lock.
            /// </summary>
            public string keyName;
            /// <summary>
            /// Active key IDs at save time; an empty array clears the list on load, while null
            /// falls back to the serialized keyIds.
            /// </summary>
            public string[] keyIds;
            /// <summary>
            /// The last entity to have locked or unlocked the entity.
            /// </summary>
            public SaveObjectId lastInstigatorId;
        }
    }
}
