/*
 * Launches one instance of a physics prefab from this object's transform, optionally after a
 * random delay. Spawn stores the impact-mute time, then either creates the object immediately or
 * arms a timer that Update counts down. CreatePrefab picks a random point in a local box and
 * creates the object through GameObjectGenerator under its dynamic parent. It then applies a
 * random impulse force and torque and wakes the object. The file also declares a serializable
 * UnityEvent type that carries a GameObject.
 */
using Elnevel.Entity;
using Elnevel.Players;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.World
{
    public class PhysicsSpawner : MonoBehaviour
    {
        public PhysicsBehaviour prefab;
        /// <summary>
        /// These are half-extents in local space; zero spawns exactly at the transform's position.
        /// </summary>
        public Vector3 spawnShape = Vector3.zero;
        public float spawnStrengthMin = 1f;
        public float spawnStrengthMax = 1f;
        public Vector3 spawnTorqueMin = Vector3.zero;
        public Vector3 spawnTorqueMax = Vector3.zero;
        [SerializeField]
        private bool pool;
        /// <summary>
        /// The delay applies only when the minimum is above zero.
        /// </summary>
        public float spawnDelayMin;
        public float spawnDelayMax;
        public Vector3 spawnDirectionOffset;
        public Vector3 rotationOffset;
        /// <summary>
        /// Only one pending spawn exists, so calling Spawn again before it fires restarts the timer
        /// and overwrites the mute time instead of queuing a second object.
        /// </summary>
        private bool isSpawning;
        private float spawnTimer;
        private float impactMuteTime;
        private Transform tr;

        private void Awake()
        {
            tr = GetComponent<Transform>();
        }

        private void Update()
        {
            if (isSpawning)
            {
                spawnTimer -= Time.deltaTime;
                if (spawnTimer <= 0f)
                {
                    CreatePrefab();
                    spawnTimer = 0f;
                    isSpawning = false;
                }
            }
        }

        public void Spawn()
        {
            Spawn(0f);
        }

        public void Spawn(float impactMuteTime)
        {
            this.impactMuteTime = impactMuteTime;

            // With a minimum of 0, the spawn is immediate even if the maximum is larger.
            if (spawnDelayMin > 0f)
            {
                spawnTimer = MathHelper.RandomFloat(spawnDelayMin, spawnDelayMax);
                isSpawning = true;
            }
            else
            {
                CreatePrefab();
            }
        }

        private void CreatePrefab()
        {
            if (prefab == null)
            {
                return;
            }

            Vector3 spawnPos = tr.position;
            if (spawnShape != Vector3.zero)
            {
                spawnPos = new Vector3(
                        MathHelper.RandomFloat(-spawnShape.x, spawnShape.x),
                        MathHelper.RandomFloat(-spawnShape.y, spawnShape.y),
                        MathHelper.RandomFloat(-spawnShape.z, spawnShape.z));
                // TransformPoint applies scale as well, so a half-extent of 1 on an axis scaled by
                // 2 reaches 2 world units.
                spawnPos = tr.TransformPoint(spawnPos);
            }

            Transform parent = GameObjectGenerator.DynamicTransform;
            Quaternion spawnRotation = tr.rotation * Quaternion.Euler(rotationOffset);
            PhysicsBehaviour spawnedObj = GameObjectGenerator.Create(prefab, spawnPos, spawnRotation, parent, pool);

            float spawnStrength = MathHelper.RandomFloat(spawnStrengthMin, spawnStrengthMax);

            Vector3 forceDir = MathHelper.RandomVector3(-spawnDirectionOffset, spawnDirectionOffset);
            // The random offset tilts local forward before normalizing; an offset of 0.5 on x
            // tilts by up to about 26.6°. TransformDirection ignores scale.
            forceDir = tr.TransformDirection(Vector3.forward + forceDir).normalized;
            spawnedObj.AddForce(forceDir * spawnStrength, ForceMode.Impulse);

            Vector3 torqueDir = MathHelper.RandomVector3(spawnTorqueMin, spawnTorqueMax);
            // Torque limits are given in local axes and converted to world space.
            torqueDir = tr.TransformDirection(torqueDir);
            spawnedObj.AddTorque(torqueDir, ForceMode.Impulse);

            spawnedObj.transform.SetParent(parent);

            spawnedObj.SetAwake(true);
            spawnedObj.ImpactMuteTimer = impactMuteTime;
            if (impactMuteTime == 0f)
            {
                spawnedObj.ImpactSoundFrames = 1;
            }
            // A recycle component, if present, is started on each spawned object.
            if (spawnedObj.TryGetComponent(out ObjectRecycle recycle))
            {
                recycle.Play();
            }
        }
    }

    /// <summary>
    /// A concrete subclass of the generic UnityEvent, so Unity can serialize it and show it in the
    /// inspector.
    /// </summary>
    [System.Serializable]
    public class PlatformEvent : UnityEvent<GameObject>
    {
    }
}
