using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    /// <summary>
    /// Image that inverts the stencil test of its rendering material, so it only draws outside its mask.
    /// </summary>
    public class CutoutMaskUI : Image
    {
        public override Material materialForRendering
        {
            get
            {
                // Allocates a new Material on every get, copying the base one. The stencil compare
                // is flipped to NotEqual so the image draws outside the mask.
                Material material = new Material(base.materialForRendering);
                material.SetInt("_StencilComp", (int)UnityEngine.Rendering.CompareFunction.NotEqual);
                return material;
            }
        }
    }
}
