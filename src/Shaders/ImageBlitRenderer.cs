/*
 * Runs the camera image through targetMat on every render, also in edit mode; with no material it
 * blits nothing.
 */
using UnityEngine;

namespace Elnevel.Shaders
{
    [ExecuteInEditMode]
    public class ImageBlitRenderer : MonoBehaviour
    {
        public Material targetMat;

        void OnRenderImage(RenderTexture source, RenderTexture destination)
        {
            if (targetMat != null)
                Graphics.Blit(source, destination, targetMat);
        }
    }
}
