/*
 * Places decals on surfaces, either from collisions of spawnerSystem's particles or from direct
 * CreateDecal calls. CreateDecal jitters the point horizontally, casts back along the normal to
 * find the surface, and picks a random roll, size and color. Unless overhang is allowed, it drops
 * any decal whose corners (and, optionally, edge midpoints) lack a surface beneath them. It then
 * creates a DecalRenderer under the hit collider, applies the group, size and color, and starts
 * its recycler.
 */
using System.Collections.Generic;
using NewBlood;
using UnityEngine;

namespace Elnevel.Rendering
{
    public class DecalGenerator : MonoBehaviour
    {
        [SerializeField] private DecalRenderer decalPrefab;
        [SerializeField] private ParticleSystem decalSystem;
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private float sizeMin = 1f;
        [SerializeField] private float sizeMax = 1f;
        [SerializeField] private Color colorMin = Color.white;
        [SerializeField] private Color colorMax = Color.white;
        [SerializeField] private float offsetXZ = 0f;
        [SerializeField] private bool allowOverhang = false;
        [SerializeField] private bool checkMidpoints = false;
        [SerializeField] private float rotationMin;
        [SerializeField] private float rotationMax;

        [SerializeField] private LayerMask hitLayers;
        
        [SerializeField] private ParticleSystem spawnerSystem;
        private Transform decalSystemTr;
        private List<ParticleCollisionEvent> particleCollisionEvents;
        private RaycastHit hit;

        private void Awake()
        {
            if (spawnerSystem)
            {
                // The list exists only when a spawner is assigned; OnParticleCollision returns
                // early otherwise.
                particleCollisionEvents = new List<ParticleCollisionEvent>();
            }
        }

        /// <summary>
        /// parent.transform is read every time a decal is actually spawned.
        /// </summary>
        public void CreateDecal(Collider parent, Vector3 point, Vector3 normal)
        {
            RaycastHit hit = new RaycastHit();
            // Only world X and Z are offset, so the jitter stays in the world horizontal plane
            // whatever the normal is.
            point.x += MathHelper.RandomFloat(offsetXZ);
            point.z += MathHelper.RandomFloat(offsetXZ);
            // Starts 0.02 units out along the normal and casts back up to 12 units on hitLayers; a
            // miss spawns nothing.
            if (UnityEngine.Physics.Raycast(point + normal * 0.02f, -normal, out hit, 12f, hitLayers))
            {
                // The decal is lifted 0.02 units off the surface along the hit normal.
                Vector3 spawnPos = hit.point + hit.normal * 0.02f;
                float deltaRot = MathHelper.RandomFloat(rotationMin, rotationMax);
                float size = MathHelper.RandomFloat(sizeMin, sizeMax);
                // LookRotation points local +Z along the surface normal, then the decal is rolled
                // about that axis by deltaRot degrees.
                Quaternion rot = Quaternion.LookRotation(hit.normal) * Quaternion.Euler(0f, 0f, deltaRot);
                if (!allowOverhang)
                {
                    // Unit scale keeps the half-size offsets in world units; local z of 0.1 puts
                    // each sample 0.1 units out along the normal.
                    Matrix4x4 matrix = Matrix4x4.TRS(spawnPos, rot, Vector3.one);
                    Vector3[] points = new Vector3[checkMidpoints ? 8 : 4];
                    float halfSize = size * 0.5f;
                    points[0] = matrix.MultiplyPoint3x4(new Vector3(halfSize, halfSize, 0.1f));
                    points[1] = matrix.MultiplyPoint3x4(new Vector3(-halfSize, halfSize, 0.1f));
                    points[2] = matrix.MultiplyPoint3x4(new Vector3(halfSize, -halfSize, 0.1f));
                    points[3] = matrix.MultiplyPoint3x4(new Vector3(-halfSize, -halfSize, 0.1f));
                    if (checkMidpoints)
                    {
                        points[4] = matrix.MultiplyPoint3x4(new Vector3(halfSize, 0f, 0.1f));
                        points[5] = matrix.MultiplyPoint3x4(new Vector3(-halfSize, 0f, 0.1f));
                        points[6] = matrix.MultiplyPoint3x4(new Vector3(0f, halfSize, 0.1f));
                        points[7] = matrix.MultiplyPoint3x4(new Vector3(0f, -halfSize, 0.1f));
                    }

                    for (int i = 0; i < points.Length; i++)
                    {
                        // Each sample sits about 0.12 units from the surface (0.1 plus the 0.02
                        // lift), within the 0.125 probe. Any sample that misses rejects the whole
                        // decal.
                        if (!HasSurfaceContact(points[i], -hit.normal)) { return; }
                    }
                }

                if (decalPrefab)
                {
                    DecalRenderer decal = GameObjectGenerator.Create(decalPrefab, spawnPos, rot, parent.transform, true);
                    if (rendererGroup)
                    {
                        decal.SetRendererGroup(rendererGroup);
                    }
                    
                    decal.SetSize(size);
                    // Each channel, including alpha, is picked independently between colorMin and
                    // colorMax.
                    Color color = new Color(MathHelper.RandomFloat(colorMin.r, colorMax.r), MathHelper.RandomFloat(colorMin.g, colorMax.g), MathHelper.RandomFloat(colorMin.b, colorMax.b), MathHelper.RandomFloat(colorMin.a, colorMax.a));
                    decal.SetColor(color);

                    if (decal.TryGetComponent(out ObjectRecycle recycler))
                    {
                        recycler.Play();
                    }
                }
            }
        }

        private bool HasSurfaceContact(Vector3 point, Vector3 direction)
        {
            return UnityEngine.Physics.Raycast(point, direction, 0.125f, hitLayers);
        }

        public void Clear()
        {
            if (decalSystem)
            {
                decalSystem.Clear();
            }
        }

        private void OnParticleCollision(GameObject other)
        {
            if (!spawnerSystem) { return; }
            // Fills the reused list with this particle system's hits on other and returns how many
            // there were.
            int count = spawnerSystem.GetCollisionEvents(other, particleCollisionEvents);
            for (int i = 0; i < count; i++)
            {
                Vector3 position = particleCollisionEvents[i].intersection;
                Vector3 normal = particleCollisionEvents[i].normal;
                CreateDecal(particleCollisionEvents[i].colliderComponent as Collider, position, normal);
            }
        }
    }
}
