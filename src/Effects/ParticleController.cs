/*
 * Keeps a particle system's start Y rotation matched to the yaw of another transform plus a fixed
 * offset while the system plays, and wraps its Play and Stop. Awake caches the ParticleSystem and
 * its main module. Update rewrites startRotationY every frame, and Play clears the hit counter
 * before starting the system.
 */
#region

using System.Collections.Generic;
using Elnevel.Sound;
using UnityEngine;

#endregion

namespace Elnevel.Effects
{
    public class ParticleController : MonoBehaviour
    {
        public int hitSoundPerPlay = 1;
        public Transform orientRoot;
        public Vector3 offsetRotation;
        public SoundSource soundSource;

        private int hitCount;
        private List<ParticleSystem.Particle> collidedParticles;
        private List<ParticleCollisionEvent> collisionEvents;
        private ParticleSystem ps;
        private ParticleSystem.MainModule psMain;
        
        #region Management
        void Awake()
        {
            ps = GetComponent<ParticleSystem>();
            // MainModule is a struct, but Unity's module structs forward property writes to the
            // system, so the cached copy stays usable in Update.
            psMain = ps.main;
            
            soundSource = GetComponent<SoundSource>();
            collidedParticles = new List<ParticleSystem.Particle>();
            collisionEvents = new List<ParticleCollisionEvent>();
        }

        void Update()
        {
            if(ps.isPlaying)
            {
                Vector3 rotation = orientRoot.transform.eulerAngles;
                // startRotationY is in radians. A root yaw of 90 with an offset of 0 gives about
                // 1.571, and it only affects particles emitted after the change.
                psMain.startRotationY = (rotation.y + offsetRotation.y) * Mathf.Deg2Rad;
            }
        }
        #endregion

        #region Methods
        public void Play()
        {
            hitCount = 0;
            ps.Play();
        }

        public void Stop()
        {
            ps.Stop();
        }
        #endregion
    }
}
