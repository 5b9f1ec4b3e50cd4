/*
 * Receives animation events and, when an event references an EntityModelFXEvent asset, plays its
 * effects on the target model, passing the owner's game object if set, otherwise the model's.
 */
using UnityEngine;

namespace Elnevel
{
    namespace Entity
    {
        public class EntityModelAnimListener : MonoBehaviour
        {
            [SerializeField]
            protected EntitySkeletalModel target;

            // Called from animation events
            public void PlayAssetEvent(AnimationEvent animationEvent)
            {
                if (target)
                {
                    if (animationEvent.objectReferenceParameter is EntityModelFXEvent fxEvent)
                        target.PlayFXArray(fxEvent.FX, target.Owner ? target.Owner.gameObject : target.gameObject);
                }
            }
        }
    }
}
