/*
 * Supplies the light range, intensity, color and distance falloff that a probe contributes, taking
 * them from a linked LightSource when one is set and from its own serialized values otherwise. The
 * transform and the source-to-probe distance are cached lazily by Awake, the Position getter or
 * SetLightSource, whichever runs first. OnDestroy removes the probe from the render manager.
 */
using UnityEngine;
using Elnevel.World.Lighting;

namespace Elnevel.Rendering
{
    public class DynamicLightProbe : MonoBehaviour
    {
        public bool HasUpdated
        {
            get
            {
                // Without a source there is nothing to report, so the flag is false. Otherwise it
                // forwards the source's own flag.
                if (!HasLightSource) return false;
                return lightSource.HasUpdated;
            }
        }

        public float LightRange => lightRange;
        public float LightRangeSq => lightRange * lightRange;
        /// <summary>
        /// brightnessMod scales both branches. For example, a source brightness of 2 with a mod of
        /// 0.5 gives 1.
        /// </summary>
        public float LightIntensity => (HasLightSource ? lightSource.Brightness : lightIntensity) * brightnessMod;
        public Color LightColor => HasLightSource ? lightSource.LightColor : lightColor;

        public Vector3Int CellCoordinate
        {
            get => cellCoordinate;
            set => cellCoordinate = value;
        }
        public Vector3Int CellCoordinateMin { get; set; }
        public Vector3Int CellCoordinateMax { get; set; }

        public Vector3 Position
        {
            get
            {
                // Position can be read before Awake has run, so the transform is cached on demand
                // here.
                if (!HasCached)
                {
                    Cache();
                }
                return tr.position;
            }
        }

        private bool HasCached { get; set; }
        private bool HasLightSource { get; set; }

        [SerializeField] private LayerMask renderLayers = ~0;
        [SerializeField] private float lightRange = 5.0f;
        [SerializeField] private float lightIntensity = 1.0f;
        [SerializeField] private float brightnessMod = 1.0f;
        [SerializeField] private Color lightColor = Color.white;
        [SerializeField] private LightSource lightSource;

        private float lightDistanceSq;

        private Vector3Int cellCoordinate;

        private Transform tr;

        private void Awake()
        {
            if (!HasCached)
            {
                Cache();
            }
        }

        private void Cache()
        {
            tr = GetComponent<Transform>();

            HasCached = true;
            // Unity's null comparison also treats a destroyed LightSource as missing.
            HasLightSource = lightSource != null;

            if (HasLightSource)
            {
                // The distance is measured once, when Cache runs. If the source or the probe moves
                // afterwards, the stored value stays the same until Cache runs again.
                lightDistanceSq = (lightSource.transform.position - tr.position).sqrMagnitude;
            }
        }

        public bool ShouldLight(int layer)
        {
            // A source at zero or negative brightness turns lighting off whatever the layer.
            if (HasLightSource && lightSource.Brightness <= 0)
            {
                return false;
            }
            //----
            return LayerHelper.Contains(renderLayers, layer);
        }

        /// <summary>
        /// HasLightSource and the cached distance are recomputed here for the new source.
        /// </summary>
        public void SetLightSource(LightSource lightSource)
        {
            this.lightSource = lightSource;
            Cache();
        }

        public float GetAttenuationFactor(Vector3 position)
        {
            float attenuation = 1f;

            if (HasLightSource)
            {
                // With a source, only point lights fall off, and other light types keep 1. The
                // position argument is not used in this branch, because the falloff comes from the
                // cached source-to-probe distance.
                if (lightSource.LightType == LightType.Point)
                {
                    attenuation = LightExtensions.GetPointLightDistanceFalloff(lightDistanceSq, LightRangeSq);
                }
            }
            else
            {
                // Without a light source the probe is the light, so it falls off with the
                // distance from the probe to the given position.
                attenuation = LightExtensions.GetPointLightDistanceFalloff((position - Position).sqrMagnitude, LightRangeSq);
            }
            //----
            return attenuation;
        }

        public void OnDestroy()
        {
            // Unregisters so the render manager no longer holds this destroyed probe.
            GameManager.RenderManager.RemoveLightProbe(this);
        }
    }
}
