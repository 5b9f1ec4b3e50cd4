/*
 * Entity that forwards rotate-loop requests to an optional TransformRotate and ignores them when
 * none is assigned.
 */
using Elnevel.Entity;
using UnityEngine;

namespace Elnevel.World
{
    public class WheelEntity : EntityBehaviour
    {
        [SerializeField]
        private TransformRotate rotator;

        public void SetRotateLoop(bool loop, GameObject instigator, bool instant, bool playSound) {
            if(rotator) rotator.SetRotateLoop(loop, instigator, instant, playSound);
        }
    }
}
