/*
 * Provides an editor-created animation library for AI that splits its clip entries into motion,
 * state, flinch, condition and attack groups in the inspector and adds every group to the base
 * library when clips are registered.
 */
using Elnevel.Animation;
using UnityEngine;

namespace Elnevel.Entity.AI
{
    [CreateAssetMenu(fileName = "AIAnimLibrary", menuName = "Animation/AI/Animation Library")]
    public class AIAnimationLibrary : AnimationLibrary
    {
        [Header("Motion")]
        [SerializeField] private AnimationClipEntry[] motion         = new AnimationClipEntry[0];
        [Header("States")]
        [SerializeField] private AnimationClipEntry[] states          = new AnimationClipEntry[0];
        [Header("Conditions")]
        [SerializeField] private AnimationClipEntry[] flinches      = new AnimationClipEntry[0];
        [SerializeField] private AnimationClipEntry[] conditions    = new AnimationClipEntry[0];
        [Header("Attacks")]
        [SerializeField] private AnimationClipEntry[] attacks       = new AnimationClipEntry[0];

        protected override void RegisterClips()
        {
            AddClips(motion);
            AddClips(states);
            AddClips(flinches);
            AddClips(conditions);
            AddClips(attacks);

            // The base call comes last, so these five groups are added before anything the base
            // implementation registers.
            base.RegisterClips();
        }
    }
}
