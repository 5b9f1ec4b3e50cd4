/*
 * Scrolls the main texture of one material on this renderer. Each frame the offset is set to a
 * fresh value rather than added to the old one: Time.time or its sine, times scrollSpeed, times
 * 0.1.
 */
using UnityEngine;

namespace Elnevel.World
{
    [RequireComponent(typeof(Renderer))]
    public class TextureScroll : MonoBehaviour
    {
        public enum AnimationMode { Linear, Sin };

        public int materialIndex;
        public Vector2 scrollSpeed = Vector2.one;
        public AnimationMode animationMode = AnimationMode.Linear;

        private Vector2 offset;

        new private Renderer renderer;
        private Material material;
        private const string mainTextureKey = "_MainTex";
        private const float speedCoefficient = 0.1f;

        void Awake()
        {
            renderer = GetComponent<Renderer>();
            // Reading renderer.materials gives this renderer its own copies of its materials, so
            // the scrolling leaves other objects alone. An out-of-range materialIndex throws here.
            material = renderer.materials[materialIndex];
        }

        void Update()
        {
            if (material)
            {
                // In Linear mode with a speed of 1, the offset at Time.time 20 is 2. In Sin mode
                // it swings between -0.1 and 0.1.
                offset.x = CalculateScroll() * scrollSpeed.x * speedCoefficient;
                offset.y = CalculateScroll() * scrollSpeed.y * speedCoefficient;

                material.SetTextureOffset(mainTextureKey, offset);
            }
        }

        float CalculateScroll()
        {
            switch (animationMode)
            {
                case AnimationMode.Linear: return Time.time;
                case AnimationMode.Sin: return Mathf.Sin(Time.time);
            }

            return 0f;
        }
    }
}
