using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    /// <summary>
    /// Image that inverts the stencil test of its rendering material, so it only draws outside its mask.
    /// </summary>
    public class CutoutMaskUI : Image
    {
        private Material cutoutBase;
        private Material cutoutMaterial;

        public override Material materialForRendering
        {
            get
            {
                // Copies the base material once, and again only when the base changes. The stencil
                // compare is flipped to NotEqual so the image draws outside the mask.
                Material baseMaterial = base.materialForRendering;
                if (cutoutMaterial == null || cutoutBase != baseMaterial)
                {
                    if (cutoutMaterial != null) Destroy(cutoutMaterial);
                    cutoutBase = baseMaterial;
                    cutoutMaterial = new Material(baseMaterial);
                    cutoutMaterial.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
                }
                return cutoutMaterial;
            }
        }
    }
}
