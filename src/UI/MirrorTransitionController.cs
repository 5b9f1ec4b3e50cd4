/*
 * Runs a full-screen mirror effect. FadeIn points the player camera at a screen-sized render
 * texture shown on a RawImage and drives a shader progress value from 0 to 1. FadeOut drives it
 * from 1 back to 0, then frees the texture and clears the camera target. Update advances the
 * active fade after a one-frame wait and fires the stored completion callback. FadeIn also picks a
 * silhouette or a default look, and the silhouette is guaranteed until a finished fade out has
 * written a persistent flag. Awake must run before either fade, since both write to the material
 * copy it makes.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class MirrorTransitionController : MonoBehaviour
    {
        [SerializeField] private RawImage target;
        [Header("Events")]
        public UnityEvent OnFadeInDefault;
        public UnityEvent OnFadeInCountess;
        public UnityEvent OnFadeOut;
        /// <summary>
        /// Compared against a roll in 0..1, so 0.1 shows the silhouette on about one fade in out of
        /// ten once the first-use guarantee has ended.
        /// </summary>
        [Range(0, 1)] [SerializeField] private float countessSilhouetteChance = 0.1f;

        private readonly int shaderProgressId = Shader.PropertyToID("_Progress");
        private readonly int shaderSilhouetteStrengthId = Shader.PropertyToID("_SilhouetteStrength");
        private const string PersistentStateHasFastTraveledId = "has_fast_traveled";
        
        /// <summary>
        /// Number of Update calls skipped after each StartFade before the timer starts counting.
        /// </summary>
        private const int DelayFrameCount = 1;
        
        private Action onFadeInComplete;
        private Action onFadeOutComplete;
        private RenderTexture rt;
        private Material matClone;
        
        private float fadeTimer;
        private float fadeDuration;
        private int waitFrameCount;
        
        /// <summary>
        /// fading is true while the timer runs. fadingOut gives the direction and is cleared only
        /// when a fade out finishes. hasFadedIn stays true from StartFade until a fade out
        /// finishes, so IsInTransition reads false once a fade in is complete.
        /// </summary>
        private bool fading;
        private bool fadingOut;
        private bool hasFadedIn;
        
        public bool IsInTransition => fading || fadingOut;

        private UIManager UIManager => GameManager.UIManager;

        //fade to a rendered copy of the scene
        public void FadeIn(float duration, Action onComplete = null) {
            // A fade in is ignored while one runs or after one has finished, but it may interrupt
            // a running fade out, which then keeps the existing texture.
            if (!fadingOut && (fading || hasFadedIn))
                return;

            var isFirstTime = false;
            
            // A missing flag and a stored false both count as first use; the flag is only written
            // when a fade out completes.
            if (!GameManager.SaveLoadManager.PersistentState.TryGetGlobalValue(PersistentStateHasFastTraveledId, out bool value) || !value)
                isFirstTime = true;

            var countessSilhouetteProbability = isFirstTime ? float.MaxValue : countessSilhouetteChance;
            
            // Roll the dice. We set the probability ABOVE to max if it's the first time using the mirror--guarantee a silhouette.
            var showCountessSilhouette = UnityEngine.Random.Range(0f, 1f) <= countessSilhouetteProbability;
            // Strength is either 1 or 0, so the silhouette is fully on or fully off for the whole
            // fade.
            matClone.SetFloat(shaderSilhouetteStrengthId, showCountessSilhouette ? 1 : 0);

            if (showCountessSilhouette)
                OnFadeInCountess?.Invoke();
            else
                OnFadeInDefault?.Invoke();
            
            fadeDuration = duration;
            onFadeInComplete = onComplete;
            fadingOut = false;
            StartFade();
        }

        //fade from the scene to black
        public void FadeOut(float duration, Action onComplete = null) {
            fadeDuration = duration;
            onFadeOutComplete = onComplete;
            fadingOut = true;
            // Every fade out hides the silhouette before it starts.
            matClone.SetFloat(shaderSilhouetteStrengthId, 0);
            OnFadeOut?.Invoke();
            StartFade();
        }

        
        /// <summary>
        /// If there is no player, a fade in is not started; a fade out still runs, over what the
        /// player camera last drew.
        /// </summary>
        private void StartFade() {
            //don't start effect if there's no player camera, unless it fades out
            if (!GameManager.Player && !fadingOut) 
                return;
            
            //create the render texture first time we start fade (skip if we're just fading out)
            if (!hasFadedIn) {
                // Runs whenever hasFadedIn is false, so any fade started after an earlier
                // StartFade, and before a fade out has finished, reuses the same texture.
                CleanUpRenderTexture();
                // Sized to the screen at this moment, with a 24-bit depth buffer.
                rt = new RenderTexture(Screen.width, Screen.height, 24, RenderTextureFormat.RGB111110Float);
                target.texture = rt;
            }
            
            //draw the player camera to the render texture
            if (GameManager.Player)
                GameManager.Player.Camera.SetCameraTarget(rt);
            
            hasFadedIn = true;
            
            fading = true;
            fadeTimer = 0f;
            waitFrameCount = 0;
            // Fade out starts at progress 1 and fade in at 0, the opposite ends of the values
            // Update drives toward.
            matClone.SetFloat(shaderProgressId, fadingOut ? 1f : 0f);
            target.enabled = true;
        }

        private void Update() {
            if (!fading) return;
            if (waitFrameCount < DelayFrameCount) {
                waitFrameCount++;
                return;
            }
            
            fadeTimer += Time.deltaTime;
            // With fadeDuration 2 and 1 second elapsed, fade is 0.5 and progress is 0.5 in either
            // direction. A duration of 0 makes fade infinite on the first counted frame, which
            // clamps to the end value and finishes at once.
            var fade = fadeTimer / fadeDuration;

            if (fadingOut)
                matClone.SetFloat(shaderProgressId, Mathf.Clamp01(1 - fade));
            else
                matClone.SetFloat(shaderProgressId, Mathf.Clamp01(fade));

            if (fade >= 1) {
                fading = false;
                // Finishing a fade out undoes what StartFade set up, records the flag that ends
                // the guaranteed silhouette and then calls the callback. Both callbacks are
                // dropped afterwards, so a fade in callback left by an interrupted fade in is
                // never called.
                if (fadingOut) {
                    CleanUpRenderTexture();
                    target.enabled = false;
                    hasFadedIn = false;
                    fadingOut = false;
                    
                    if (GameManager.HasPlayer && GameManager.Player.Camera)
                        GameManager.Player.Camera.ClearCameraTargets();

                    GameManager.SaveLoadManager.PersistentState.SetGlobalValue(PersistentStateHasFastTraveledId, true);

                    onFadeOutComplete?.Invoke();
                    onFadeOutComplete = null;
                    onFadeInComplete = null;
                    
                } else {
                    onFadeInComplete?.Invoke();
                    onFadeInComplete = null;
                }
            }
        }

        private void Awake() {
            //store the mirror material instance
            matClone = new Material(target.material) { hideFlags = HideFlags.HideAndDontSave };
            target.material = matClone;
            target.enabled = false;
        }

        private void OnDestroy() {
            // Frees the texture and the material copy made in Awake.
            CleanUpRenderTexture();
            Destroy(matClone);
            matClone = null;
        }

        private void CleanUpRenderTexture() {
            if (rt != null) {
                rt.Release();
                Destroy(rt);
                rt = null;
            }
        }
    }
}
