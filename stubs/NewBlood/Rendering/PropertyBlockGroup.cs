// Stand-in for NewBlood.Rendering.PropertyBlockGroup (NewBlood shared library).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace NewBlood.Rendering
{
    /// <summary>
    /// The property blocks of one renderer, one per material slot, shared by every caller that asks
    /// for that renderer. Each change is applied to the renderer at once. Values not set on a block
    /// read back from the slot's material.
    /// </summary>
    public sealed partial class PropertyBlockGroup
    {
        static readonly ConditionalWeakTable<Renderer, PropertyBlockGroup> groups = new ConditionalWeakTable<Renderer, PropertyBlockGroup>();

        readonly Renderer renderer;
        MaterialPropertyBlock[] blocks = new MaterialPropertyBlock[0];

        PropertyBlockGroup(Renderer renderer)
        {
            this.renderer = renderer;
        }

        public static PropertyBlockGroup GetOrCreate(Renderer renderer)
        {
            return groups.GetValue(renderer, r => new PropertyBlockGroup(r));
        }

        /// <summary>The renderer's material slot count.</summary>
        public int MaterialCount => renderer ? renderer.GetMaterialCount() : 0;

        MaterialPropertyBlock Block(int materialIndex)
        {
            if (blocks.Length < MaterialCount)
            {
                System.Array.Resize(ref blocks, MaterialCount);
            }
            return blocks[materialIndex] ??= new MaterialPropertyBlock();
        }

        Material SharedMaterial(int materialIndex)
        {
            Material[] materials = renderer.sharedMaterials;
            return materialIndex < materials.Length ? materials[materialIndex] : null;
        }

        void Apply(int materialIndex)
        {
            renderer.SetPropertyBlock(blocks[materialIndex], materialIndex);
        }

        public bool HasProperty(int nameID, int materialIndex)
        {
            if (materialIndex < 0 || materialIndex >= MaterialCount)
            {
                return false;
            }
            if (Block(materialIndex).HasProperty(nameID))
            {
                return true;
            }
            Material material = SharedMaterial(materialIndex);
            return material && material.HasProperty(nameID);
        }

        public Color GetColor(int nameID, int materialIndex)
        {
            MaterialPropertyBlock block = Block(materialIndex);
            if (block.HasProperty(nameID))
            {
                return block.GetColor(nameID);
            }
            Material material = SharedMaterial(materialIndex);
            return material ? material.GetColor(nameID) : default;
        }

        public int GetInt(int nameID, int materialIndex)
        {
            MaterialPropertyBlock block = Block(materialIndex);
            if (block.HasProperty(nameID))
            {
                return block.GetInt(nameID);
            }
            Material material = SharedMaterial(materialIndex);
            return material ? material.GetInt(nameID) : 0;
        }

        public void SetColor(int nameID, int materialIndex, Color value)
        {
            Block(materialIndex).SetColor(nameID, value);
            Apply(materialIndex);
        }

        /// <summary>Sets the value on every material slot.</summary>
        public void SetColor(int nameID, Color value)
        {
            for (int i = 0; i < MaterialCount; i++)
            {
                SetColor(nameID, i, value);
            }
        }

        public void SetFloat(int nameID, int materialIndex, float value)
        {
            Block(materialIndex).SetFloat(nameID, value);
            Apply(materialIndex);
        }

        /// <summary>Sets the value on every material slot.</summary>
        public void SetFloat(int nameID, float value)
        {
            for (int i = 0; i < MaterialCount; i++)
            {
                SetFloat(nameID, i, value);
            }
        }

        public void SetInteger(int nameID, int materialIndex, int value)
        {
            Block(materialIndex).SetInteger(nameID, value);
            Apply(materialIndex);
        }

        public void SetVector(int nameID, int materialIndex, Vector4 value)
        {
            Block(materialIndex).SetVector(nameID, value);
            Apply(materialIndex);
        }

        /// <summary>Sets the value on every material slot.</summary>
        public void SetVector(int nameID, Vector4 value)
        {
            for (int i = 0; i < MaterialCount; i++)
            {
                SetVector(nameID, i, value);
            }
        }

        public void SetTexture(int nameID, int materialIndex, Texture value)
        {
            Block(materialIndex).SetTexture(nameID, value);
            Apply(materialIndex);
        }

        /// <summary>Copies probe lighting coefficients onto every material slot.</summary>
        public void CopySHCoefficientArraysFrom(SphericalHarmonicsL2[] lightProbes, int sourceStart, int destStart, int count)
        {
            for (int i = 0; i < MaterialCount; i++)
            {
                Block(i).CopySHCoefficientArraysFrom(lightProbes, sourceStart, destStart, count);
                Apply(i);
            }
        }
    }
}
