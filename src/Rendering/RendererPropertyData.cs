/*
 * Snapshots a renderer's base and emission colors for each material slot through its
 * PropertyBlockGroup at construction. A slot without the property gets white for the base color
 * and black for emission.
 */
using System;
using NewBlood.Rendering;
using UnityEngine;

namespace Elnevel.Rendering
{
    [Serializable]
    public struct RendererPropertyData
    {
        public Renderer renderer;
        public PropertyBlockGroup block;
        public Color[] startColor;
        public Color[] emissiveStartColor;

        private static readonly int colorProp = Shader.PropertyToID("_Color");
        private static readonly int emissionColorProp = Shader.PropertyToID("_EmissionColor");
        
        public RendererPropertyData(Renderer renderer)
        {
            // Both arrays get one entry per material slot, indexed the same as the materials.
            int count = renderer.GetMaterialCount();
            this.renderer = renderer;
            block = PropertyBlockGroup.GetOrCreate(renderer);
            startColor = new Color[count];
            emissiveStartColor = new Color[count];
            for (int i = 0; i < count; i++)
            {
                // White and black are the fallbacks for slots whose block lacks the property.
                startColor[i] = block.HasProperty(colorProp, i) ? block.GetColor(colorProp, i) : Color.white;
                emissiveStartColor[i] = block.HasProperty(emissionColorProp, i) ? block.GetColor(emissionColorProp, i) : Color.black;
            }
        }
    }
}
