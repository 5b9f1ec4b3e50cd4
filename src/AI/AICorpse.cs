/*
 * Extends the entity corpse for AI characters. When it takes over from a living AI, it copies that
 * AI's grip layer and vision-cone state onto the corpse model. It then switches the cone off when
 * the corpse is posed, or fades it out when the death animation plays. On landing from a fall it
 * advances the layered animation action, spawns a widened blood stain, plays the configured fall
 * sound on the body channel and stops the vocal channel. Each use of the model is gated on
 * HasModel, and the model property is an "as" cast of the base model.
 */
using System;

using UnityEngine;
using UnityEngine.AI;

using Elnevel.Animation;
using Elnevel.Entity;
using Elnevel.Entity.Sound;
using Elnevel.FX;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;

namespace Elnevel.AI
{
    public class AICorpse : EntityCorpse
    {
        /// <summary>
        /// Inspector-serialized settings group holding a fade, a vision cone, spawners and a
        /// release block with delay, force and sound.
        /// </summary>
        [Serializable]
        public class ModelSettings
        {
            public FadeOverTime fade;
            public VisionConeFX visionCone;
            public EntitySpawn[] spawners;

            [Header("Release Objects")]
            public bool release;
            public float releaseDelay;
            public Vector3 releaseForce;
            public SoundClip releaseSound;
        }

        private float releaseTimer;
        private bool allowBloodStains;
        private bool wasSelectable;
        private Mesh corpseMesh;

        private int animState;
        private bool hasReleasedHeld;
        private AICorpseStates corpseState;

        private AimTarget aimTarget;

        /// <summary>
        /// An "as" cast, so it is null whenever the base model is not an AIModel.
        /// </summary>
        private AIModel model => base.model as AIModel;

        public override void SetOwner(EntityBehaviour entityBehaviour)
        {
            // The base call runs before the early return below, so non-AI owners still get the
            // base handling.
            base.SetOwner(entityBehaviour);

            // Nothing is copied unless the corpse and the living AI both have models; the pattern
            // variable entityAI is only usable past this check.
            if (!HasModel || !(entityBehaviour is AIEntity entityAI) || !entityAI.HasModel)
            {
                return;
            }

            // Copy data from character
            model.SetGripLayerId(entityAI.Model.GetGripLayerId());

            // Set vision cone
            if (model.VisionCone && entityAI.Model.VisionCone)
            {
                var visionConeFX = model.VisionCone;
                var entityVisionConeFX = entityAI.Model.VisionCone;

                // The cone state index and colours are copied so the corpse cone matches the
                // living cone. The default cone colour is taken from the source's emitter colour,
                // while the current cone colour is taken from its cone colour.
                visionConeFX.SetStateIndex(entityVisionConeFX.StateIndex);
                visionConeFX.SetDefaultEmitterColor(entityVisionConeFX.EmitterColor);
                visionConeFX.SetEmitterColor(entityVisionConeFX.EmitterColor);
                visionConeFX.SetDefaultConeColor(entityVisionConeFX.EmitterColor);
                visionConeFX.SetConeColor(entityVisionConeFX.ConeColor);
            }
        }

        public override void SetCorpsePose(int poseIndex)
        {
            base.SetCorpsePose(poseIndex);

            // Like the other overrides, this checks HasModel before using the model.
            if (HasModel && model.VisionCone)
            {
                // A posed corpse gets an unlit cone straight away, with no fade.
                model.VisionCone.SetLit(false);
            }
        }

        public override void PlayDeathAnimation(DamageEventInfo damageEvent)
        {
            if (HasModel && model.VisionCone)
            {
                // The cone fade starts before the base death animation is played.
                model.VisionCone.FadeOut();
            }

            base.PlayDeathAnimation(damageEvent);
        }
        public override void OnImpact(SurfaceContact surfaceContact)
        {
            // Only the first impact during a fall does anything. isFalling is cleared at the end,
            // so later contacts are ignored until it is set again.
            if (isFalling)
            {
                if (HasModel && model.TryGetAnimationGraph(out AIAnimationPlayableGraph animationService))
                {
                    animationService.ProgressLayerAction();
                }

                if (TryCreateBloodStain(out BloodStain bloodStain))
                {
                    var scale = bloodStain.transform.localScale;
                    // The stain is widened five times on X and Z, with Y unchanged; for example, a
                    // local scale of (1,1,1) becomes (5,1,5).
                    scale.x *= 5.0f;
                    scale.z *= 5.0f;
                    bloodStain.transform.localScale = scale;
                }

                if (TryGetComponent(EntityComponentFlags.Sound, out EntitySound entitySound))
                {
                    if(config.FallSound && entitySound.TryGetChannelSource(EntitySoundChannels.MotionBody, out SoundSource soundSource))
                    {
                        // The sound room is cleared and then recomputed, so the fall sound uses
                        // the corpse's current room before it plays with the instigator.
                        soundSource.ClearSoundRoom();
                        soundSource.UpdateSoundRoom();
                        soundSource.Play(config.FallSound, instigator);
                    }
                    if(entitySound.TryGetChannelSource(EntitySoundChannels.Vocal, out soundSource))
                    {
                        // The vocal channel is stopped whether or not a fall sound was configured.
                        soundSource.Stop();
                    }
                }

                isFalling = false;
            }
        }
    }
}
