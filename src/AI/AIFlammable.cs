/*
 * Adds AI-specific fire behaviour on top of EntityFlammable. While burning, it repeats a fire
 * vocal cue after a random 0.75 to 1.5 second delay, and stays awake while a cue is pending or due
 * to repeat. When touched by another burning flammable it may ignite, and certainly does if the
 * toucher is carried or thrown and that flammable allows such touches. A touch from an enemy
 * source is reported as an attack through the AI's attack event; any other touch applies touch
 * damage directly to health. Igniting and dousing adjust flinch sound priority, sense, ambient
 * sound and the alert animation layers.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Players;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.AI
{
    public class AIFlammable : EntityFlammable
    {
        public AIEntity AIBehaviour => entityBehaviour as AIEntity;

        private const float soundCueDelayMin = 0.75f;
        private const float soundCueDelayMax = 1.50f;

        private float soundCueDelayTimer;
        
        protected override void OnUpdate(float deltaTime)
        {
            // The cue plays once when the delay expires. A new delay starts only on a later frame
            // when the timer is not positive, the AI is burning with RepeatOnFireCue, and the
            // vocal channel is silent, so cues never overlap.
            if (soundCueDelayTimer > 0.00f)
            {
                soundCueDelayTimer -= deltaTime;
                if (soundCueDelayTimer <= 0.00f)
                {
                    AIBehaviour.Sounds.PlaySoundCue(AISoundCues.Vocal_Condition_Fire, EntitySoundChannels.Vocal, lastInstigator);
                }
            }
            else if (isBurning && Config.RepeatOnFireCue && !AIBehaviour.Sounds.IsChannelPlaying(EntitySoundChannels.Vocal))
            {
                soundCueDelayTimer = MathHelper.RandomFloat(soundCueDelayMin, soundCueDelayMax);
            }
            base.OnUpdate(deltaTime);
        }

        protected override bool ShouldSleep()
        {
            // Keeps the component awake while a cue is pending or a repeating fire cue may still
            // be needed.
            if (soundCueDelayTimer > 0.00f) return false;
            if (Config.RepeatOnFireCue && isBurning) return false;
            return base.ShouldSleep();
        }

        public override void OnFlammableTouch(EntityBehaviour targetEntity, EntityFlammable flammable, bool ignoreTouchTimer)
        {
            // Since | binds tighter than &&, this reads (touchTimer <= 0 or ignoreTouchTimer) and
            // not already burning and the toucher is burning.
            if (touchTimer <= 0.00f | ignoreTouchTimer && !isBurning && flammable.IsBurning)
            {
                var igniteChance = flammable.TouchIgniteChance;
                var sourceObj = flammable.Instigator;
                
                // A carried or thrown toucher is credited to its carrier or last carrier. If the
                // flammable has the matching physics touch flag, ignition becomes certain.
                if (targetEntity && targetEntity.TryGetComponent<PhysicsBehaviour>(out var physics))
                {
                    if (physics.IsCarried || physics.WasThrown)
                    {
                        if (physics.IsCarried) sourceObj = physics.Carrier;
                        else if (physics.WasThrown) sourceObj = physics.LastCarrier;
                        
                        if ((physics.IsCarried && flammable.HasTouchPhysicsFlag(FlammablePhysicsTouchFlags.Carry)) ||
                            (physics.WasThrown && flammable.HasTouchPhysicsFlag(FlammablePhysicsTouchFlags.Thrown)))
                        {
                            igniteChance = 1.00f;
                        }
                    }
                }
                
                if (igniteChance > 0.00f)
                {
                    // A chance of 1 or more ignites without rolling.
                    if (igniteChance >= 1.00f || MathHelper.RandomChance(igniteChance))
                    {
                        Ignite(sourceObj);
                    }
                }
                
                // The cooldown restarts after every qualifying touch, whether or not it ignited.
                touchTimer = touchCooldown;
                if (sourceObj)
                {
                    // Without a Targeting component the relation is None, so the touch is never
                    // handled as an enemy attack.
                    var senseFlags = AIBehaviour.HasComponent(AIComponentFlags.Targeting)
                        ? AIBehaviour.Targeting.GetRelationship(sourceObj)
                        : AIRelationType.None;
                    if (senseFlags == AIRelationType.Enemy)
                    {
                        var hitFlags = AISenseHitFlags.Indirect;
                        // Direct only when the source resolves to a player who is carrying this
                        // AI's game object; every other enemy touch is Indirect.
                        if (sourceObj.TryFindPlayer(out var player))
                        {
                            if (player.Interact.HasCarryObject(gameObject))
                            {
                                hitFlags = AISenseHitFlags.Direct;
                            }
                        
                        }

                        // Enemy touches go through OnAttacked instead of health, and the return
                        // below is unconditional. Direct TakeDamage and Wake are skipped even when
                        // no attack event is available.
                        if (AIBehaviour.TryGetAttackEvent(out var attackHitInfo))
                        {
                            var damageEvent = attackHitInfo.DamageEvent;
                            if (Config.TouchDamage)
                                damageEvent.SetConfiguration(Config.TouchDamage);
                        
                            damageEvent.source = flammable.gameObject;
                            damageEvent.instigator = sourceObj;
                            damageEvent.origin = flammable.Position;
                            damageEvent.point = flammable.Position;
                            attackHitInfo.source = damageEvent.source;
                            attackHitInfo.instigator = damageEvent.instigator;
                            attackHitInfo.origin = damageEvent.origin;
                            attackHitInfo.point = damageEvent.point;
                            attackHitInfo.senseFlags = hitFlags;

                            AIBehaviour.OnAttacked(attackHitInfo);
                        }
                        return;
                    }
                }

                if (Config.TouchDamage && health) health.TakeDamage(Config.TouchDamage, sourceObj);
                Wake();
            }
        }

        /// <summary>
        /// Raises flinch sound priority to 1 (OnDouse sets it back to 0), reports the instigator to
        /// sense as an indirect hit, and stops ambient sound. It also switches the motion and grip
        /// layers to alert and starts the first fire-cue delay.
        /// </summary>
        protected override void OnIgnite(GameObject instigator)
        {
            if (AIBehaviour.TryGetComponent<AIHealth>(EntityComponentFlags.Health, out var health))
            {
                health.SetFlinchSoundPriority(1);    
            }
            
            if (instigator)
            {
                if (AIBehaviour.HasComponent(AIComponentFlags.Sense))
                    AIBehaviour.Sense.OnSenseHit(gameObject, instigator, AISenseHitFlags.Indirect);
            }

            if (AIBehaviour.HasComponent(AIComponentFlags.Sound))
            {
                AIBehaviour.Sounds.StopChannel(EntitySoundChannels.Ambient);
            }

            if (AIBehaviour.HasModel)
            {
                AIBehaviour.Model.SetMotionLayerPosition(AIAnimationIDs.Motion_Alert);
                AIBehaviour.Model.SetGripBlendPosition(AIAnimationIDs.Grip_Alert);
            }

            soundCueDelayTimer = MathHelper.RandomFloat(soundCueDelayMin, soundCueDelayMax);
            Wake();
        }

        protected override void OnDouse()
        {
            if (AIBehaviour.TryGetComponent<AIHealth>(EntityComponentFlags.Health, out var health))
            {
                health.SetFlinchSoundPriority(0);    
            }
            // Ambient sound returns only while the entity is still alive.
            if (entityBehaviour.Health.IsAlive)
                AIBehaviour.Sounds.UnmuteChannel(EntitySoundChannels.Ambient);
        }
    }
}
