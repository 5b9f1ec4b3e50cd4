/*
 * Copies the root transform's yaw, plus offsetRotation.y, into the particle system's start Y
 * rotation each frame while it plays, converting degrees to radians; Awake caches the system and
 * its main module for Update.
 */
using UnityEngine;

namespace Elnevel.Effects
{
    public class ParticleOffset : MonoBehaviour
    {
        public Transform root;
        public Vector3 offsetRotation;
        private Transform tr;
        private ParticleSystem.MainModule main;
        private ParticleSystem ps;

        private void Awake()
        {
            tr = GetComponent<Transform>();
            ps = GetComponent<ParticleSystem>();
            main = ps.main;
        }

        private void Update()
        {
            if (ps.isPlaying)
            {
                Vector3 rotation = root.rotation.eulerAngles;
                // Only the Y component of offsetRotation is used, so X and Z have no effect here.
                main.startRotationY = (rotation.y + offsetRotation.y) * Mathf.Deg2Rad;
            }
        }
    }
}
