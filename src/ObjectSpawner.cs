/*
 * Instantiates a prefab at the target transform, or at its own when no target is set, parented to
 * that transform, up to spawnCountMax times in total. Each Spawn call either creates the object at
 * once or, with a positive delay, arms a timer that Update advances until it passes delay.
 */
using UnityEngine;

namespace Elnevel {
    public class ObjectSpawner : MonoBehaviour {
        public GameObject prefab;
        public Transform target;
        public int spawnCountMax = 1;
        public bool playOnStart;
        public float delay;

        private bool isSpawning;
        private float spawnTimer;
        private int spawnCount;
        private Transform tr;

        private void Awake() {
            tr = target ? target : GetComponent<Transform>();
        }

        private void Start() {
            if (playOnStart) {
                Spawn();
            }
        }

        private void Update() {
            if (isSpawning) {
                spawnTimer += Time.deltaTime;

                // Strictly greater, so with delay 0.5 the object appears in the first frame that
                // pushes the timer past 0.5, and the timer then disarms.
                if (spawnTimer > delay) {
                    Generate();
                    spawnCount++;

                    spawnTimer = 0f;
                    isSpawning = false;
                }
            }
        }

        public void Spawn() {
            if (prefab == null) {
                return;
            }

            // spawnCount is never reset, so once it reaches spawnCountMax every later call does
            // nothing. Calling Spawn while a delayed spawn is pending restarts the timer and still
            // yields one object.
            if (spawnCount >= spawnCountMax) {
                return;
            }

            if (delay > 0f) {
                spawnTimer = 0f;
                isSpawning = true;
            } else {
                Generate();
                spawnCount++;
            }
        }

        private GameObject Generate() {
            return GameObjectGenerator.Create(prefab, tr.position, tr.rotation, tr);
        }
    }
}
