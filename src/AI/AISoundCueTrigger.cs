/*
 * Component that plays a sound cue or sound asset on an AI entity when Play is called, after
 * resolving which entity to use and checking its alert level.
 */
using Elnevel.Entity;
using Elnevel.Entity.AI;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using UnityEngine;

namespace Elnevel.AI
{
    public class AISoundCueTrigger : MonoBehaviour
    {
        [SerializeField]
        private AIEntity target;
        [SerializeField]
        private AIEntityLink targetLink;
        [SerializeField]
        private EntitySoundCueParams soundCue;
        [SerializeField]
        private SoundAsset soundAsset;
        [SerializeField]
        private EntitySoundChannels soundChannel = EntitySoundChannels.Vocal;
        [SerializeField]
        private int priority;
        [SerializeField]
        private bool focused;
        [SerializeField]
        private AIAlertLevel alertLevelMax = AIAlertLevel.High;

        /// <summary>
        /// Resolves the entity in this order: serialized target, then targetLink, then the
        /// instigator's own entity if it is an AIEntity. The result is stored in target, so later
        /// calls skip resolution. A link without an entity ends the call without trying the
        /// instigator.
        /// </summary>
        public void Play(GameObject instigator)
        {
            if (!target)
            {
                if (targetLink)
                {
                    if (targetLink.HasEntity)
                    {
                        target = targetLink.AIEntity;
                    }
                    else
                    {
                        return;
                    }
                }
                else if (instigator.TryFindEntity(out EntityBehaviour instigatorEntity) && instigatorEntity is AIEntity aiEntity)
                {
                    target = aiEntity;
                }
                else
                {
                    return;
                }
            }

            if (target)
            {
                // Stops when the entity's alert level is strictly above alertLevelMax; an equal
                // level still plays. Entities without a Sense component skip this check.
                if (target.HasComponent(AIComponentFlags.Sense) && target.Sense.AlertLevel > alertLevelMax)
                {
                    return;
                }

                if (target.HasComponent(AIComponentFlags.Sound))
                {
                    SoundParams settings = SoundParams.Default;
                    settings.instigator = instigator;
                    settings.priority = priority;
                    settings.focused = focused;

                    // A cue id takes precedence over the asset; with neither, nothing plays.
                    if (soundCue.HasCueId)
                    {
                        target.Sounds.PlaySoundCue(soundCue, settings);
                    }
                    else if (soundAsset)
                    {
                        target.Sounds.PlaySound(soundAsset, soundChannel, settings);
                    }
                }
            }
        }
    }
}
