/*
 * Fades the alpha of a list of mesh materials toward a target taken from an outside alpha value,
 * moving one step per call instead of jumping.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Rendering
{
    public class LightBasedMesh : MonoBehaviour
{
    [SerializeField] private List<MeshRenderer> meshes;
    [SerializeField] private float startIntensity = 0;
    [SerializeField, Range(0f, 1f)] private float alphaMax = 1;
    [SerializeField] private float fadeInSpeed = 1;
    [SerializeField] private float fadeOutSpeed = 1;
    private float currentFadeTime = 0f;
    private float currentIntensity = 0f;
    void Awake()
    {

    }

    /// <summary>
    /// The target is startIntensity scaled by alpha / alphaMax. The fade time then steps by
    /// deltaTime times the fade speed toward it. With startIntensity 1, alpha 0.5 and a deltaTime
    /// of 0.02, intensity rises 0.02 per call and can overshoot 0.5 by one step. Only the alpha
    /// channel of each material changes.
    /// </summary>
    public void SetAlpha(float alpha)
    {
        if (meshes.Count > 0)
        {
            float alpha100 = Mathf.Lerp(0, startIntensity, alpha / alphaMax);
            if (alpha100 > currentIntensity)
            {
                currentFadeTime += Time.deltaTime * fadeInSpeed;
                currentFadeTime = Mathf.Clamp(currentFadeTime, 0f, 1f);
                currentIntensity = Mathf.Lerp(0, startIntensity, currentFadeTime);
            }
            else if (alpha100 < currentIntensity)
            {
                currentFadeTime -= Time.deltaTime * fadeOutSpeed;
                currentFadeTime = Mathf.Clamp(currentFadeTime, 0f, 1f);
                currentIntensity = Mathf.Lerp(0, startIntensity, currentFadeTime);
            }

            foreach (var mesh in meshes)
            {
                mesh.material.color = new Color(
                    mesh.material.color.r,
                    mesh.material.color.g,
                    mesh.material.color.b,
                    currentIntensity);
            }
        }
    }
}
    
}
