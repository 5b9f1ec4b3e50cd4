/*
 * Moves a projector object and, if a Light is assigned, sets the light's range to the distance of
 * the first hit along the object's forward axis. When the ray hits nothing, the range is capped at
 * the projector's far clip plane.
 */
using UnityEngine;

namespace Elnevel.Rendering
{
    public class LightProjector : MonoBehaviour
    {
        [SerializeField] private Projector projector;
        [SerializeField] private Light light;
        [SerializeField] private LayerMask hitLayer;

        Transform tr;
        Transform lightTr;

        private void Awake()
        {
            tr = GetComponent<Transform>();

            if (light)
            {
                lightTr = light.GetComponent<Transform>();
            }
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            tr.SetPositionAndRotation(position, rotation);

            if (light)
            {
                // The ray uses the rotation applied just above. The hit is written into a shared
                // reusable buffer slot and read at once. With a hit at 3 and a far clip of 10, the
                // range becomes 3.
                if (UnityEngine.Physics.Raycast(position, tr.forward, out ReusableArrayHolder.RaycastHits[0], projector.farClipPlane, (int)hitLayer))
                {
                    light.range = ReusableArrayHolder.RaycastHits[0].distance;
                }
                else
                {
                    // When nothing is hit, the range matches the projector's full reach.
                    light.range = projector.farClipPlane;
                }
            }
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            tr.SetParent(parent, worldPositionStays);
        }
    }
}
