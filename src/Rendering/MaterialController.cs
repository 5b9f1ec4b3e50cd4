/*
 * Applies optional randomized emission settings to a RendererGroup, either once on Start or
 * whenever Apply is called. Time offset and speed are each drawn independently from their own
 * min/max range and sent to renderer index 0, material index 0.
 */
using UnityEngine;
using Elnevel.Entity;

namespace Elnevel.Rendering
{
    /// <summary>
    /// A component which sends values to a RendererGroup.
    /// These are stored in a RendererValue to be applied to
    /// material properties.
    /// </summary>
    public class MaterialController : MonoBehaviour
    {
        [SerializeField] private RendererGroup rendererGroup;
        [SerializeField] private bool applyOnStart = true;

        [Header("Emission")]
        [SerializeField] private bool randomizeEmissionTimeOffset;
        [SerializeField] private float emissionTimeOffsetMin;
        [SerializeField] private float emissionTimeOffsetMax;
        [SerializeField] private bool randomizeEmissionSpeed;
        [SerializeField] private float emissionSpeedMin = 1f;
        [SerializeField] private float emissionSpeedMax = 1f;

        //+====================================================================+
        // Functions
        //+====================================================================+

        private void Start()
        {
            if (applyOnStart)
            {
                Apply();
            }
        }

        /// <summary>
        /// Each call draws fresh random values; nothing happens when no renderer group is assigned.
        /// </summary>
        public void Apply()
        {
            if (rendererGroup)
            {
                // Offset and speed are independent toggles, so either can be randomized without
                // the other.
                if (randomizeEmissionTimeOffset)
                {
                    // The offset is sent to renderer 0, material 0 of the group.
                    float offset = MathHelper.RandomFloat(emissionTimeOffsetMin, emissionTimeOffsetMax);
                    rendererGroup.SetMaterialEmissionTimeOffset(0, 0, offset);
                }
                if (randomizeEmissionSpeed)
                {
                    float speed = MathHelper.RandomFloat(emissionSpeedMin, emissionSpeedMax);
                    // Targets the same renderer 0 and material 0 as the offset.
                    rendererGroup.SetMaterialEmissionSpeed(0, 0, speed);
                }
            }
        }
    }
}
