using UnityEngine;

namespace Elnevel.VFX
{
    /// <summary>
    /// Gives each listed rigidbody a random impulse on play.
    /// </summary>
    public class PhysicsFX : VFXComponent
    {
        [Header("Physics")]
        [SerializeField] Vector3                forceMin;
        [SerializeField] Vector3                forceMax;
        [SerializeField] Rigidbody[]            rigidbodies;

        protected override void OnPlay()
        {
            base.OnPlay();

            ApplyForce();
        }

        public void ApplyForce()
        {
            Vector3 r;

            foreach(Rigidbody rb in rigidbodies)
            {
                // X and Z follow targetDirection scaled by a random magnitude; Y ignores direction
                // and rises within the range. A zero direction gives only a vertical push.
                r.x = targetDirection.x * MathHelper.RandomFloat(forceMin.x, forceMax.x);
                r.y = MathHelper.RandomFloat(forceMin.y, forceMax.y);
                r.z = targetDirection.z * MathHelper.RandomFloat(forceMin.z, forceMax.z);
                rb.AddForce(r, ForceMode.Impulse);
            }
        }
    }
}
