/*
 * Plays a builder-defined animation sequence on a target Transform and advances it from Update.
 * The first Play builds the sequence and later calls reuse it. Play enables the component, and
 * Update disables it once the sequence stops running.
 */
using UnityEngine;

namespace Elnevel.Animation
{
    public class TransformAnimator : MonoBehaviour
    {
        [SerializeField]
        private Transform target;
        [SerializeField]
        private TransformAnimationBuilder animationBuilder;
        private TransformAnimationSequence animationSequence;

        public bool InAnimation { get; set; }
        private bool HasCachedAnimation { get; set; }

        private void Update()
        {
            if (HasCachedAnimation && animationSequence.IsRunning)
            {
                animationSequence.Update(Time.deltaTime);
            }
            else
            {
                // Disabling stops Update calls until the next Play re-enables the component.
                this.enabled = false;
            }
        }

        public void Play()
        {
            if (!HasCachedAnimation)
            {
                // The target is read only at the first Play; later changes to the target field are
                // not picked up.
                this.animationSequence = new TransformAnimationSequence(this.target, animationBuilder);
                HasCachedAnimation = true;
            }
            this.animationSequence.Play();
            this.enabled = true;
        }
    }
}
