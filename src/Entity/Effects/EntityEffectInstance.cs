/*
 * Runs one applied effect on an entity as a pooled object updated by the game loop. Setup binds it
 * to the owning EntityStatus and entity, fires an immediate tick for effects with no ticks, and
 * starts the model FX. OnUpdate then counts down the delay, issues ticks through
 * EntityStatus.Tick, and on expiry marks the instance Success and asks the manager to remove it.
 * SaveData and LoadData persist the timers, status and source/instigator ids. Clear removes
 * spawned FX before Return hands the GameObject back to its pool.
 */
using Elnevel.Saving;
using Elnevel.VFX;
using NewBlood;
using UnityEngine;

namespace Elnevel.Entity.Effects
{
    public class EntityEffectInstance : GameLoopComponent, IPoolRentHandler
    {
        /// <summary>
        /// Snapshot used for saving. Status is stored as the int value of EntityResult, and source
        /// and instigator are stored as save ids rather than object references.
        /// </summary>
        public struct StateData
        {
            public float delayTimer, runTimer, tickTimer;
            public int tickCount, status;
            public SaveObjectId sourceId, instigatorId;
        }

        [SerializeField] private EntityEffect effect;

        private float delayTimer;
        /// <summary>
        /// Elapsed running time after the delay has finished; it is saved as runTimer.
        /// </summary>
        private float updateTimer;
        private float tickTimer;
        private int tickCount;
        private EntityResult status;

        private EntityBehaviour entityBehaviour;
        private EntityStatus effectManager;
        private VFXSystem tickFX;
        private VFXSystem fxSystem;
        private GameObject source;
        private GameObject instigator;

        /// <summary>
        /// Set by OnRent. While it is null, Return only pauses the instance and resets nothing.
        /// </summary>
        private IPool<GameObject> ownerPool;

        // instant effects have a duration of 0
        public bool IsInstant => effect.Duration <= 0.0f;
        public bool IsComplete => status == EntityResult.Success;
        /// <summary>
        /// Counts only ticks issued by OnUpdate. The immediate tick from Setup leaves tickCount at
        /// 0.
        /// </summary>
        public bool HasTicked => tickCount > 0;

        public EntityEffect Effect => effect;
        public GameObject Source => source;
        public GameObject Instigator => instigator;

        public void OnRent(IPool<GameObject> pool)
        {
            ownerPool = pool;
        }

        public void Return()
        {
            // Pausing first stops OnUpdate from progressing, even when the instance was not rented
            // from a pool.
            Stop();
            
            if (ownerPool == null)
            {
                return;
            }

            delayTimer = 0.0f;
            updateTimer = 0.0f;
            tickTimer = 0.0f;
            tickCount = 0;
            // Reset to Running so the next rental starts active without calling Play.
            status = EntityResult.Running;
            entityBehaviour = null;
            effectManager = null;
            source = null;
            instigator = null;
            ownerPool.TryReturn(gameObject);
            // Cleared after returning, so a second Return only pauses the instance.
            ownerPool = null;
        }

        public object SaveData()
        {
            StateData data = new StateData()
            {
                delayTimer = delayTimer,
                runTimer = updateTimer,
                tickTimer = tickTimer,
                tickCount = tickCount,
                status = (int)status
            };

            // Any id that cannot be resolved keeps this default value.
            SaveObjectId id = new SaveObjectId();
            // When source and instigator are the same object, one lookup fills both ids; LoadData
            // recognises the equal ids. A destroyed object counts as missing through Unity's bool
            // conversion.
            if (source && source == instigator)
            {
                if (SaveLoadManager.TryGetGameObjectSaveId(source, out id))
                {
                    data.sourceId = id;
                    data.instigatorId = id;
                }
            }
            else
            {
                if (source && SaveLoadManager.TryGetGameObjectSaveId(source, out id))
                {
                    data.sourceId = id;
                }

                if (instigator && SaveLoadManager.TryGetGameObjectSaveId(instigator, out id))
                {
                    data.instigatorId = id;
                }
            }

            return data;
        }

        public void LoadData(object dataIn)
        {
            // Unboxing throws if dataIn is not a StateData.
            StateData data = (StateData)dataIn;
            
            delayTimer = data.delayTimer;
            updateTimer = data.runTimer;
            tickTimer = data.tickTimer;
            tickCount = data.tickCount;
            status = (EntityResult)data.status;

            // The shared-id path needs a valid id. Otherwise each id is looked up on its own, and
            // any object that is not found leaves the current field unchanged.
            if (data.sourceId.IsValid && data.sourceId == data.instigatorId)
            {
                if (SaveLoadManager.TryFindGameObject(data.sourceId, out GameObject idSource))
                {
                    source = idSource;
                    instigator = idSource;
                }
            }
            else
            {
                if (SaveLoadManager.TryFindGameObject(data.sourceId, out GameObject idSource))
                {
                    source = idSource;
                }

                if (SaveLoadManager.TryFindGameObject(data.instigatorId, out GameObject idInstigator))
                {
                    instigator = idInstigator;
                }
            }
        }

        public void Setup(EntityStatus effectManager, EntityBehaviour entityBehaviour, EntityEffect effect, GameObject source, GameObject instigator)
        {
            this.effectManager = effectManager;
            this.entityBehaviour = entityBehaviour;
            this.effect = effect;
            this.source = source;
            this.instigator = instigator;

            // OnUpdate spends this delay before any time counts toward ticks or duration.
            delayTimer = effect.Delay;
            tickCount = 0;

            // kick off the effect on first tick, regardless of delay
            if (effect.TickCount <= 0)
            {
                // Uses tick index 0. Effects that have ticks instead get their first tick from
                // OnUpdate once TickDelay has elapsed.
                effectManager.Tick(effect, this, 0, source, instigator);
            }

            // The model FX also starts at once, regardless of the delay.
            if (entityBehaviour.Model && effect.ModelFX.FXSystem)
            {
                fxSystem = entityBehaviour.Model.PlayFX(effect.ModelFX, 1.0f);
            }
        }

        protected override void OnUpdate(float deltaTime)
        {
            if (status == EntityResult.Running)
            {
                // Time left over when the delay runs out is discarded. With 0.5 s of delay and a
                // 0.6 s frame, the timer reaches -0.1 and the next frame adds its full deltaTime
                // to the running time.
                if (delayTimer > 0.0f)
                {
                    delayTimer -= deltaTime;
                    return;
                }

                updateTimer += deltaTime;

                if (effect.TickCount > 0 && tickCount < effect.TickCount)
                {
                    tickTimer += deltaTime;
                    // Spacing for every tick after the first. For example, a 3 s duration with 3
                    // ticks gives 1 s. The first tick waits TickDelay (reached with >=), and later
                    // ticks wait strictly more than tickTime.
                    float tickTime = effect.Duration / effect.TickCount;

                    if ((tickCount <= 0 && tickTimer >= effect.TickDelay) || (tickCount > 0 && tickTimer > tickTime))
                    {
                        OnTick(tickCount, true);
                        // The interval just used is subtracted instead of zeroing the timer, so
                        // overshoot carries forward. tickCount is read before the increment, so
                        // the first tick subtracts TickDelay: a timer of 1.2 with TickDelay 1
                        // leaves 0.2.
                        tickTimer -= tickCount > 0 ? tickTime : effect.TickDelay;
                        tickCount += 1;
                    }
                }
                else if (!effect.Permanent && updateTimer >= effect.Duration)
                {
                    // Expiry is checked only after every tick has been issued, so an effect with
                    // ticks outlives Duration until its last tick. Permanent effects never expire
                    // here.
                    status = EntityResult.Success;
                    // Status is already Success here, so IsComplete reads true while the manager
                    // removes the instance.
                    effectManager.RemoveInstance(this);
                }
            }
        }

        protected override bool ShouldSleep()
        {
            // Paused instances stay awake like running ones; only other states, such as Success,
            // let the game loop sleep this component.
            if (status == EntityResult.Running || status == EntityResult.Paused)
            {
                return false;
            }

            return true;
        }

        private void OnTick(int tickCount, bool playFX)
        {
            // The tick index is passed on so EntityStatus can tell ticks apart. playFX controls
            // only the model FX.
            effectManager.Tick(effect, this, tickCount, source, instigator);

            if (playFX && entityBehaviour.Model)
            {
                // tick FX repeats per tick, so the VFX system is repeatedly triggered
                if (tickFX)
                {
                    tickFX.Play();
                }
                else if (effect.TickFX != null && effect.TickFX.FXSystem)
                {
                    // The first tick spawns the tick FX system, and later ticks replay it through
                    // the branch above.
                    tickFX = entityBehaviour.Model.PlayFX(effect.TickFX, 1.0f);
                }
            }
        }

        // resumes updates within the instance, such as effect duration ticks
        public void Play()
        {
            status = EntityResult.Running;
        }

        // pauses updates within the instance
        public void Stop()
        {
            status = EntityResult.Paused;
        }

        // call before returning, to clean up any dangling effect objects
        public void Clear()
        {
            // FX are removed only when the entity still has a model; otherwise the references are
            // left as they are.
            if (entityBehaviour.Model)
            {
                if (tickFX)
                {
                    entityBehaviour.Model.RemoveFX(tickFX);
                }

                if (fxSystem)
                {
                    entityBehaviour.Model.RemoveFX(fxSystem);
                }
            }
        }
    }
}
