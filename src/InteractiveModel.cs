/*
 * Turns a highlight on or off for a set of renderers by writing highlight brightness and color
 * into each renderer's MaterialPropertyBlock, leaving the shared materials untouched. Awake
 * gathers the renderers, falling back to this object's own Renderer, and Start then forces the
 * highlight off. Callers pass brightness and color directly or take the defaults from the
 * SettingsManager.
 */
using Elnevel.World;
using UnityEngine;

namespace Elnevel
{
    namespace World
    {
        public class InteractiveModel : MonoBehaviour
        {
            /// <summary>
            /// Starts true so that the SetHighlight(false) call in Start sees a change and writes
            /// zero brightness into every renderer.
            /// </summary>
            private bool isHighlighted = true;
            [SerializeField] private Renderer[] renderers;
            [SerializeField] private int materialIndex;

            private const float hlBrightnessMod = 0.3f;
            private float hlBrightness;
            private Color hlColor = Color.white;
            private Color[] startColors;
            private SettingsManager settingsManager;
            private MaterialPropertyBlock block;

            private static readonly int colorProp = Shader.PropertyToID("_Color");
            private static readonly int hlBrightnessProp = Shader.PropertyToID("_HighlightBrightness");
            private static readonly int hlColorProp = Shader.PropertyToID("_HighlightColor");

            public bool IsHighlighted => isHighlighted;

            void Awake()
            {
                block = new MaterialPropertyBlock();

                settingsManager = GameManager.SettingsManager;

                // With no renderers assigned in the inspector, the renderer on this same object is
                // used when one exists.
                if (renderers == null || renderers.Length == 0)
                {
                    if (TryGetComponent(out Renderer rend))
                    {
                        renderers = new Renderer[] { rend };
                    }
                }

                startColors = new Color[renderers.Length];
                for (int i = 0; i < renderers.Length; ++i)
                {
                    startColors[i] = renderers[i].sharedMaterial.GetColor(colorProp);
                }
            }

            void Start()
            {
                SetHighlight(false);
            }

            public void SetHighlight(bool show)
            {
                SetHighlight(show, settingsManager.HighlightBrightness, settingsManager.HighlightColor);
            }

            public void SetHighlight(bool show, float brightness, Color color)
            {
                // Calls that repeat the current state return without touching the property blocks.
                if (isHighlighted != show)
                {
                    if (show && show)
                    {
                        // Brightness is scaled by hlBrightnessMod, so a settings brightness of 2.0
                        // is written as 0.6.
                        hlBrightness = brightness * hlBrightnessMod;
                        hlColor = color;
                    }
                    else
                    {
                        // Hiding only zeroes the brightness; hlColor keeps the last highlight
                        // color and is written again below.
                        hlBrightness = 0.0f;
                    }

                    foreach (Renderer rend in renderers)
                    {
                        // Reading the block first keeps any other properties already set in the
                        // renderer's block.
                        rend.GetPropertyBlock(block);
                        block.SetFloat(hlBrightnessProp, hlBrightness);
                        block.SetColor(hlColorProp, hlColor);

                        rend.SetPropertyBlock(block);
                    }

                    isHighlighted = show;
                }
            }
        }
    }
}
