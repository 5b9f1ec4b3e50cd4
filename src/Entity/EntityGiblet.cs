/*
 * Entity component for a gib piece. It passes an instigator to an optional reaction target, plays
 * an optional vocal sound, and plays optional blood effects. Each call skips any part left
 * unassigned in the inspector, so a giblet can carry any subset of them.
 */
using Elnevel.AI;
using Elnevel.Sound;
using Elnevel.VFX;
using Elnevel.World;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityGiblet : EntityComponent
    {
        private static PropertyName componentId = "component_giblet";
        
        [SerializeField] private AIReactionTarget reactionTarget;
        [SerializeField] private BloodSplatGenerator bloodSplatGenerator;
        [SerializeField] private VFXSystem bloodFX;
        [SerializeField] private SoundSource vocalSource;
        
        public SoundSource VocalSource => vocalSource;
        
        /// <summary>
        /// Returns the one static id shared by every giblet instance.
        /// </summary>
        public override PropertyName GetComponentId() => componentId;

        public void SetInstigator(GameObject instigator)
        {
            // Without a reaction target the instigator is dropped and nothing becomes reactive.
            if (reactionTarget)
            {
                reactionTarget.TrySetInstigator(instigator);
                reactionTarget.SetReactive(true);
            }
        }

        public void PlayVocalSound(GameObject owner, SoundAsset soundAsset, GameObject instigator)
        {
            if (vocalSource)
            {
                // Owner and sound room are updated on the source before it plays, so the sound
                // uses the current owner and room.
                vocalSource.SetOwner(owner);
                vocalSource.UpdateSoundRoom();
                vocalSource.Play(soundAsset, instigator);
            }
        }

        public void PlayBloodFX()
        {
            if (bloodFX)
            {
                bloodFX.Play();
            }
            
            // The particle effect and the splat generator are independent, so either one plays
            // even when the other is missing.
            if (bloodSplatGenerator)
            {
                bloodSplatGenerator.Play();
            }
        }
    }
}
