/*
 * Counts down a lifetime on a game object and, when it runs out, removes the object: it goes back
 * to the pool it was rented from, or is destroyed, and a replacement can be spawned first. Play
 * starts the countdown from delay. OnUpdate decrements it, starts a fade as the end nears, fires a
 * one-time pre-recycle event and finally calls Recycle. OnRent resets the state whenever the
 * object comes out of a pool, and Return hands it back and forgets that pool. When shouldSave is
 * set, the remaining time is saved and restored through the save system, and a loaded timer
 * resumes counting.
 */
using Elnevel.Saving;
using NewBlood;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel {
    public class ObjectRecycle : GameLoopComponent, ISaveComponent, IPoolRentHandler {
        public System.Action OnRecycle;

        [SerializeField] private float delay = 10f;
        [SerializeField] private bool playOnStart;
        [SerializeField] private bool pool = true;
        [SerializeField] private VFX.FadeOverTime fadeOverTime;
        [SerializeField] private GameObject replaceObject;
        [SerializeField] private bool shouldSave;

        [Header("Event")]
        [SerializeField] private float preRecycleDelay = 8f;

        [SerializeField] private UnityEvent OnPoolRent;
        [SerializeField] private UnityEvent OnPreRecycle;

        private bool isPlaying;
        private bool hasFaded;
        private bool didPreRecycle;
        private float lifeTimer;
        private Material mat;

        private const string loadId = "recycler";

        private static SaveVersion saveVersion = new SaveVersion(0, 0, 0);

        private IPool<GameObject> ownerPool;

        public bool IsPlaying => isPlaying;

        public string LoadID => loadId;
        /// <summary>
        /// Only reports itself as saveable while counting down, so an idle recycler adds no save
        /// entry even with shouldSave on.
        /// </summary>
        public bool ShouldSave => shouldSave && isPlaying;
        public SaveVersion SaveVersion => saveVersion;
        public SaveComponentFlags SaveFlags => SaveComponentFlags.None;

        protected struct StateData {
            public float timer;
        }

        public object SaveData() {
            return new StateData() {
                timer = lifeTimer
            };
        }

        /// <summary>
        /// Expects the boxed StateData produced by SaveData, and any other object fails the cast.
        /// It sets isPlaying directly instead of calling Play, so lifeTimer keeps the saved
        /// remaining time rather than being reset to delay.
        /// </summary>
        public void LoadData(object dataIn) {
            StateData data = (StateData)dataIn;

            lifeTimer = data.timer;
            isPlaying = true;
        }

        /// <summary>
        /// Runs when the object is taken from a pool. It stores the pool so Recycle can return to
        /// it, undoes any earlier fade and rearms the timer. Play runs only if the object is not
        /// already counting down.
        /// </summary>
        public void OnRent(IPool<GameObject> pool) {
            ownerPool = pool;

            if (fadeOverTime) {
                fadeOverTime.Revert();
            }

            lifeTimer = delay;
            didPreRecycle = false;
            OnPoolRent?.Invoke();

            if (playOnStart && !isPlaying) {
                Play();
            }
        }

        /// <summary>
        /// Stop runs first so a returned object is inert. Without an owner pool the call only stops
        /// the countdown.
        /// </summary>
        public void Return() {
            Stop();

            if (ownerPool == null) {
                return;
            }

            ownerPool.TryReturn(gameObject);
            // Forgetting the pool means a second Return only stops, and a later Recycle destroys
            // the object unless it is rented again.
            ownerPool = null;
        }

        protected override void OnInitialize() {
            if (shouldSave) {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            }
        }

        private void Start() {
            if (playOnStart) {
                Play();
            }
        }

        /// <summary>
        /// Example with delay 10 and preRecycleDelay 8: OnPreRecycle fires once lifeTimer is at or
        /// below |10 - 8| = 2, which is 8 seconds after Play. The fade starts once lifeTimer is
        /// within the fade Duration plus 0.1 seconds.
        /// </summary>
        protected override void OnUpdate(float deltaTime) {
            if (isPlaying) {
                lifeTimer -= deltaTime;

                if (fadeOverTime && !hasFaded && lifeTimer <= fadeOverTime.Duration + 0.1f) {
                    fadeOverTime.FadeOut();
                    hasFaded = true;
                }

                // Mathf.Abs keeps the threshold non-negative when preRecycleDelay exceeds delay.
                // With delay 5 and preRecycleDelay 8 it fires at 3 seconds left, 2 seconds after
                // Play.
                if (!didPreRecycle && lifeTimer <= Mathf.Abs(delay - preRecycleDelay)) {
                    OnPreRecycle?.Invoke();
                    didPreRecycle = true;
                }

                if (lifeTimer <= 0f) {
                    Recycle(false);
                }
            }
        }

        /// <summary>
        /// A stopped recycler sleeps, and Play or a fading Recycle calls Wake to resume updates.
        /// </summary>
        protected override bool ShouldSleep() {
            if (isPlaying)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Only takes effect at the next Play or OnRent, since a running countdown keeps its
        /// current lifeTimer.
        /// </summary>
        public void SetDelayTime(float time) {
            delay = time;
        }

        /// <summary>
        /// Restarts from delay even if already playing. It also registers or unregisters the object
        /// with the save system to match shouldSave.
        /// </summary>
        public void Play() {
            lifeTimer = delay;

            if (fadeOverTime) {
                fadeOverTime.Stop();
            }

            if (shouldSave) {
                SaveLoadManager.AddSaveComponent(gameObject, this);
            } else {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }

            didPreRecycle = false;
            isPlaying = true;
            Wake();
        }

        /// <summary>
        /// With fadeOut and a fade component, the first call does not remove the object. It rearms
        /// lifeTimer to the fade duration and keeps playing, so OnUpdate calls Recycle(false) when
        /// the fade ends. hasFaded stops OnUpdate from starting the fade a second time.
        /// </summary>
        public void Recycle(bool fadeOut) {
            isPlaying = false;

            if (fadeOut && fadeOverTime) {
                lifeTimer = fadeOverTime.Duration;
                fadeOverTime.FadeOut();
                hasFaded = true;
                isPlaying = true;
                Wake();
                return;
            }

            // OnRecycle fires before the replacement is created and before the object is returned
            // or destroyed.
            OnRecycle?.Invoke();

            if (replaceObject) {
                CreateReplaceObject();
            }

            // Only a pooled object that knows its owner pool is returned. Every other case
            // destroys the object.
            if (pool) {
                if (ownerPool != null) {
                    if (shouldSave) {
                        SaveLoadManager.RemoveSaveObject(gameObject);
                    }

                    Return();
                    return;
                }

                Destroy(gameObject);
            } else {
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Spawns the replacement at this object's position and rotation under the dynamic parent.
        /// When both entities have models, light data is copied from this model to the new one. If
        /// the replacement has its own recycler, that recycler is started.
        /// </summary>
        private GameObject CreateReplaceObject() {
            Transform parent = GameObjectGenerator.DynamicTransform;
            GameObject obj = GameObjectGenerator.Create(replaceObject, transform.position, transform.rotation, parent, true);

            if (obj) {
                if (gameObject.TryFindEntity(out var selfEntity)) {
                    if (selfEntity.Model) {
                        if (obj.TryFindEntity(out var objEntity)) {
                            if (objEntity.Model) {
                                selfEntity.Model.TransferLightData(objEntity.Model);
                            }
                        }
                    }
                }

                if (obj.TryGetComponent(out ObjectRecycle recycle)) {
                    recycle.Play();
                }
            }

            return obj;
        }

        /// <summary>
        /// Stop, Revert and Clear all end the countdown and reset the flags the same way, and
        /// differ only in which fade method they call. hasFaded is reset only when a fade component
        /// exists.
        /// </summary>
        public void Stop() {
            lifeTimer = 0f;
            didPreRecycle = false;
            isPlaying = false;

            if (fadeOverTime) {
                fadeOverTime.Stop();
                hasFaded = false;
            }
        }

        public void Revert() {
            lifeTimer = 0f;
            didPreRecycle = false;
            isPlaying = false;

            if (fadeOverTime) {
                fadeOverTime.Revert();
                hasFaded = false;
            }
        }

        public void Clear() {
            lifeTimer = 0f;
            didPreRecycle = false;
            isPlaying = false;

            if (fadeOverTime) {
                fadeOverTime.Clear();
                hasFaded = false;
            }
        }

        /// <summary>
        /// Unregisters from saving so a destroyed object leaves no save entry behind.
        /// </summary>
        protected override void OnPreDestroy() {
            if (shouldSave) {
                SaveLoadManager.RemoveSaveObject(gameObject);
            }
        }
    }
}
