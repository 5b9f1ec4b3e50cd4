/*
 * Fades a light shaft by the camera's viewing angle. Each update measures the angle between the
 * pivot-to-camera direction and the shaft's downward axis. Inside fadeAngle, the fade factor
 * angle/fadeAngle is written to a per-renderer property block. The tint is read from the shared
 * material in Awake, and SetColor overrides it through the property block. The object deactivates
 * itself when it has no Renderer.
 */
using UnityEngine;
using UnityEngine.Serialization;
using NewBlood.Rendering;

namespace Elnevel.Rendering
{
    public class LightShaftFX : LightFXRenderer
    {
        [SerializeField, FormerlySerializedAs("PivotPoint")] private Vector3 pivotOffset;
        [SerializeField, FormerlySerializedAs("FadeFOV")] public float fadeAngle = 0f;

        private static int shaftColorPropID = Shader.PropertyToID("_Tint");
        private static int shaftFadePropID = Shader.PropertyToID("_FadeFactor");

        private PropertyBlockGroup pBlock;

        private Renderer shaftRenderer;
        private Color shaftColor = Color.white;

        private Transform mainCameraTr;
        private Transform tr;

        public Color ShaftColor => shaftColor;


        private RenderManager RenderManager => GameManager.RenderManager;


        protected override void Awake()
        {
            tr = GetComponent<Transform>();

            if (TryGetComponent(out shaftRenderer))
            {
                // This is the default tint reported by ShaftColor. SetColor does not update it.
                shaftColor = shaftRenderer.sharedMaterial.GetColor(shaftColorPropID);
            }
            else
            {
                gameObject.SetActive(false);
            }
            //----
            pBlock = PropertyBlockGroup.GetOrCreate(shaftRenderer);

            // The base registers with RenderManager only after the renderer and property block are
            // set up.
            base.Awake();
        }

        private void Start()
        {
            // Resetting the world rotation makes -tr.up point straight down for GetFOVAngle.
            tr.rotation = Quaternion.identity;
        }


        /// <summary>
        /// This hides the base method and also requires the renderer to be visible to a camera.
        /// </summary>
        public bool ShouldUpdate => IsRendered && IsVisible;

        public override void OnUpdate(Vector3 viewPosition, float deltaTime)
        {
            float fovAngle = GetFOVAngle(viewPosition);

            // -1 means the camera is outside the fade cone, which leaves the last fade value in
            // place.
            if (fovAngle != -1)
            {
                SetFade(fovAngle);
            }
        }



        public void SetFade(float fov)
        {
            // With fadeAngle 30, a camera 15 degrees off axis gives 0.5, and one directly below
            // gives 0. A fadeAngle of 0 always gives 0.
            float fadeFactor = fadeAngle != 0f ? fov / fadeAngle : 0f;
            //----
            pBlock.SetFloat(shaftFadePropID, fadeFactor);
        }


        public void SetColor(Color color)
        {
            pBlock.SetColor(shaftColorPropID, color);
        }


        public float GetFOVAngle(Vector3 cameraPosition)
        {
            float cameraAngle = -1f;

            Vector3 pivotPosition = tr.position + pivotOffset;

            Vector3 direction = cameraPosition - pivotPosition;

            // Vector3.Angle returns an unsigned angle from 0 to 180 degrees.
            float angle = Vector3.Angle(direction, -tr.up);

            if (angle <= fadeAngle)
            {
                cameraAngle = angle;
            }

            return cameraAngle;
        }
    }
}
