/*
 * Runs thunder. Near thunder makes claps at random intervals. Each clap flashes a shared light
 * along a curve and briefly shows a bolt mesh placed around the skybox camera. It also plays a
 * near sound after a delay that grows with the bolt's distance. Far thunder only starts the far
 * sound. OnSetup finds the camera and light and creates the bolt. SetThunder then picks the preset
 * and the location, and turns the component on for near thunder. Update runs separate countdowns
 * for the interval, the bolt, the clap light and the sound delay. From the flash until the delayed
 * sound plays, a global AI sense modifier stays applied.
 */
using UnityEngine;
using UnityEngine.Audio;
using Elnevel.AI;
using Elnevel.Cameras;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.World.Lighting;

namespace Elnevel.World.Weather
{
    public class ThunderController : MonoBehaviour
    {
        /// <summary>
        /// These bounds are the fallback, used when the preset's own interval bounds are not both
        /// above zero.
        /// </summary>
        [SerializeField]
        private float intervalTimeMin = 30f;
        [SerializeField]
        private float intervalTimeMax = 45f;

        [SerializeField]
        private float clapDuration = 1.5f;
        [SerializeField]
        private float boltDuration = 0.25f;
        /// <summary>
        /// The longest delay between the flash and the near sound.
        /// </summary>
        [SerializeField]
        private float clapSoundDelayMax = 3f;

        /// <summary>
        /// Both curves are read over normalized time from 0 to 1 across their duration; by default
        /// they stay at 1.
        /// </summary>
        [SerializeField]
        private AnimationCurve clapBrightnessCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        [SerializeField]
        private AnimationCurve boltBrightnessCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);

        [Header("Sound")]
        [SerializeField]
        private SoundSource nearSoundSource;
        [SerializeField]
        private SoundAsset nearThunderAsset;
        [SerializeField]
        private SoundSource farSoundSource;
        [SerializeField]
        private SoundAsset farThunderAsset;

        [SerializeField]
        private AudioMixerGroup indoorMixerGroup;
        [SerializeField]
        private AudioMixerGroup underwaterMixerGroup;

        [Header("Thunder bolt")]
        [SerializeField]
        private GameObject thunderboltPrefab;

        /// <summary>
        /// These default placement ranges are used when the preset does not set its own distances.
        /// They give the horizontal reach and the height, relative to the skybox camera. They are
        /// private with no SerializeField, so they do not appear in the Inspector.
        /// </summary>
        Vector2 planarDistanceInterval = new Vector2(2.5f, 15f);
        Vector2 heightInterval = new Vector2(5f, 10f);
        Vector3 offset = Vector3.zero;

        [Header("Other")]
        [SerializeField]
        private AISenseModifierConfig lightningSenseMod;

        private AIManager aiManager;
        private int colorPropId = Shader.PropertyToID("_Color");

        private MeshRenderer thunderBoltRenderer;
        private SkyboxCamera skyboxCamera;
        private LightSource lightSource;
        private ThunderPreset currentThunder;
        private WeatherLocation thunderLocation;

        private float intervalTimer;
        private float clapTimer;
        private float clapSoundTimer;
        private float boltTimer;
        private Color boltColor;
        private Material boltMat;

        /// <summary>
        /// The component starts turned off, so Update does nothing until SetThunder turns it on for
        /// near thunder. The light and the bolt are set up only when a skybox camera exists;
        /// otherwise they stay null and every flash step that checks for them is skipped.
        /// </summary>
        public void OnSetup()
        {
            this.enabled = false;

            intervalTimer = GetIntervalTime();

            aiManager = GameManager.AIManager;
            skyboxCamera = FindObjectOfType<SkyboxCamera>();

            if (skyboxCamera)
            {
                SetupThunderLight();
                SetupThunderBolt();
            }
        }

        private void SetupThunderLight()
        {
            ThunderLight thunderLightObj = FindObjectOfType<ThunderLight>();

            if (thunderLightObj)
            {
                lightSource = thunderLightObj.LightSource;
            }

            if (lightSource)
            {
                lightSource.SetLit(false);
            }
        }

        private void SetupThunderBolt()
        {
            // The bolt is created at the camera's position; every clap moves it again.
            GameObject boltObj = Instantiate(thunderboltPrefab, skyboxCamera.transform.position, Quaternion.identity);
            thunderBoltRenderer = boltObj.GetComponent<MeshRenderer>();

            if (thunderBoltRenderer)
            {
                // Reading renderer.material gives this bolt its own copy of the material, so
                // colour changes do not reach the prefab's shared material.
                boltMat = thunderBoltRenderer.material;
                thunderBoltRenderer.gameObject.SetActive(false);
            }
        }

        void Update()
        {
            // PlayClap runs once, on the frame the countdown crosses zero. The timer is set again
            // only when the clap light finishes.
            if (intervalTimer > 0f)
            {
                intervalTimer -= Time.deltaTime;

                if (intervalTimer <= 0f)
                {
                    PlayClap();
                }
            }

            // Bolt timer.
            if (thunderBoltRenderer != null && boltTimer > 0f)
            {
                boltTimer -= Time.deltaTime;
                // With boltDuration 0.25, after 0.1 s boltTimer is 0.15 and boltTime is 0.4. The
                // curve value at that point becomes the bolt's alpha.
                float boltTime = (boltDuration - boltTimer) / boltDuration;
                float brightness = boltBrightnessCurve.Evaluate(boltTime);
                boltColor.a = brightness;
                boltMat.SetColor(colorPropId, boltColor);

                if (boltTimer <= 0f)
                {
                    thunderBoltRenderer.gameObject.SetActive(false);
                }
            }

            // Clap timer.
            if (clapTimer > 0f)
            {
                clapTimer -= Time.deltaTime;
                // This uses the same normalized time as the bolt, stretched over clapDuration, and
                // drives the light brightness.
                float lightTime = (clapDuration - clapTimer) / clapDuration;

                if (lightSource)
                {
                    lightSource.BrightnessModifier = clapBrightnessCurve.Evaluate(lightTime);
                }

                if (clapTimer <= 0f)
                {
                    if (lightSource)
                    {
                        lightSource.SetLit(false);
                    }

                    // The next interval starts only after the flash ends, so the gap between claps
                    // is measured from the end of one clap.
                    intervalTimer = GetIntervalTime();

                    // Standalone claps stop executing until new trigger.
                    if (currentThunder.type == ThunderType.Far)
                    {
                        this.enabled = false;
                    }
                }
            }

            // Clap delay.
            if (clapSoundTimer > 0f)
            {
                // When the delay ends, the near sound plays and the AI sense modifier added by
                // PlayClap is removed.
                clapSoundTimer -= Time.deltaTime;

                if (clapSoundTimer <= 0f)
                {
                    nearSoundSource.Play(nearThunderAsset);

                    // Remove lightning flash sensory.
                    if (aiManager != null && lightningSenseMod != null)
                    {
                        aiManager.RemoveGlobalSenseModifier(lightningSenseMod);
                    }
                }
            }
        }

        /// <summary>
        /// If the preset has changed away from Near since this clap was scheduled, the component
        /// turns itself off and nothing plays.
        /// </summary>
        private void PlayClap()
        {
            if (currentThunder.type != ThunderType.Near)
            {
                this.enabled = false;
                return;
            }

            clapTimer = clapDuration;
            // This random delay remains only when no bolt is placed. RandomlyPlaceThunderBolt
            // replaces it with a delay based on distance.
            clapSoundTimer = Random.Range(0f, clapSoundDelayMax);

            if (thunderBoltRenderer && boltDuration > 0f)
            {
                RandomlyPlaceThunderBolt(currentThunder);

                // The bolt starts fully transparent and the bolt curve fades it in over the
                // following frames.
                boltColor = currentThunder.thunderColor;
                boltColor.a = 0f;
                boltMat.SetColor(colorPropId, boltColor);

                thunderBoltRenderer.gameObject.SetActive(true);
                boltTimer = boltDuration;
            }

            if (lightSource)
            {
                lightSource.SetLightColor(currentThunder.thunderLightColor);
                // Brightness starts at zero; from the next Update on, the clap curve sets it.
                lightSource.BrightnessModifier = 0f;
                lightSource.SetLit(true);
            }

            // A zero delay plays the sound right away. This happens when the random range or a
            // bolt at the near bound gives 0.
            if (clapSoundTimer <= 0f)
            {
                nearSoundSource.Play(nearThunderAsset);
            }

            // Add lightning flash sensory.
            if (aiManager != null && lightningSenseMod != null)
            {
                aiManager.AddGlobalSenseModifier(lightningSenseMod);
            }
        }

        /// <summary>
        /// Stops both thunder sounds, passing the fade flag on to each source, and removes the
        /// flash's AI sense modifier.
        /// </summary>
        public void StopThunderSFX(bool fadeOut)
        {
            nearSoundSource.Stop(fadeOut);
            farSoundSource.Stop(fadeOut);

            if (aiManager != null && lightningSenseMod != null)
            {
                aiManager.RemoveGlobalSenseModifier(lightningSenseMod);
            }
        }

        /// <summary>
        /// Zeroing all three timers means no further clap starts until SetThunder primes the
        /// interval again. clapSoundTimer is left alone, so a delayed near sound that is already
        /// pending still plays.
        /// </summary>
        public void StopThunderVFX()
        {
            if (lightSource)
            {
                lightSource.SetLit(false);
            }

            boltTimer = 0f;
            clapTimer = 0f;
            intervalTimer = 0f;

            if (thunderBoltRenderer)
            {
                thunderBoltRenderer.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// The preset's range is used only when both of its bounds are above zero. For example,
        /// bounds of 10 and 0 fall back to the component's own range, 30 to 45 by default.
        /// </summary>
        public float GetIntervalTime()
        {
            if (currentThunder.intervalTimeMin > 0f && currentThunder.intervalTimeMax > 0f)
            {
                return Random.Range(currentThunder.intervalTimeMin, currentThunder.intervalTimeMax);
            }
            else
            {
                return Random.Range(intervalTimeMin, intervalTimeMax);
            }
        }

        /// <summary>
        /// Works out a near length from the lower bounds and a far length from the upper bounds.
        /// With the defaults these are |(2.5, 2.5, 5)| ≈ 6.12 and |(15, 15, 10)| ≈ 23.45. An offset
        /// 14.8 long gives about 0.5, which means a sound delay of 1.5 s when the maximum is 3.
        /// InverseLerp clamps, so shorter offsets give 0 and longer ones give clapSoundDelayMax.
        /// </summary>
        private void RandomlyPlaceThunderBolt(ThunderPreset currentThunder)
        {
            if (thunderBoltRenderer)
            {
                float distance;
                float maxPlanarDistance;

                if (currentThunder.controlDistance)
                {
                    offset = 
                        GetThunderBoltOffset(currentThunder.limitAngle, currentThunder.planarDistanceInterval, currentThunder.heightInterval);

                    maxPlanarDistance = Vector3.Magnitude(new Vector3(currentThunder.planarDistanceInterval.x, currentThunder.planarDistanceInterval.x, currentThunder.heightInterval.x));
                    distance = Vector3.Magnitude(new Vector3(currentThunder.planarDistanceInterval.y, currentThunder.planarDistanceInterval.y, currentThunder.heightInterval.y));
                }
                else
                {
                    offset = 
                        GetThunderBoltOffset(currentThunder.limitAngle, planarDistanceInterval, heightInterval);

                    maxPlanarDistance = Vector3.Magnitude(new Vector3(planarDistanceInterval.x, planarDistanceInterval.x, heightInterval.x));
                    distance = Vector3.Magnitude(new Vector3(planarDistanceInterval.y, planarDistanceInterval.y, heightInterval.y));
                }

                // Where the offset length falls between the near and far bounds, as 0..1.
                float planarDistance = Mathf.InverseLerp(maxPlanarDistance, distance, Vector3.Magnitude(offset));

                // A bolt at the near bounds is heard at once, one at the far bounds after
                // clapSoundDelayMax.
                clapSoundTimer = Mathf.Lerp(0f, clapSoundDelayMax, planarDistance);
                thunderBoltRenderer.transform.position = skyboxCamera.transform.position + offset;

                // y is zeroed so the bolt turns toward the camera only around the vertical axis
                // and stays upright.
                Vector3 dirv = Vector3.Normalize(skyboxCamera.transform.position - thunderBoltRenderer.transform.position);
                dirv.y = 0f;
                thunderBoltRenderer.transform.forward = dirv;
            }
        }

        /// <summary>
        /// With limitAngle, a horizontal distance is chosen and rotated about the vertical axis by
        /// a random yaw between currentThunder's angleMin and angleMax, in degrees. Without it, x
        /// and z are each chosen from the range with a random sign, which places the bolt in a
        /// square band around the camera. In both cases the height is chosen separately.
        /// </summary>
        private Vector3 GetThunderBoltOffset(bool limitAngle, Vector2 planarDistanceInterval, Vector2 heightInterval)
        {
            Vector3 vec1;

            if (limitAngle)
            {
                float distance = Random.Range(planarDistanceInterval.x, planarDistanceInterval.y);
                Vector3 offsetResult = Quaternion.Euler(new Vector3(0, Random.Range(currentThunder.angleMin, currentThunder.angleMax), 0)) * Vector3.forward * distance;

                vec1.x = offsetResult.x;
                vec1.z = offsetResult.z;
            }
            else
            {
                vec1.x = (Random.Range(0f, 1f) > 0.5 ? 1 : -1) * Random.Range(planarDistanceInterval.x, planarDistanceInterval.y);
                vec1.z = (Random.Range(0f, 1f) > 0.5 ? 1 : -1) * Random.Range(planarDistanceInterval.x, planarDistanceInterval.y);
            }

            vec1.y = Random.Range(heightInterval.x, heightInterval.y);

            return vec1;
        }

        /// <summary>
        /// Near and Far both start the far sound if it is not already playing; any other type stops
        /// it. Only Near arms the clap loop and turns the component on. The preset is stored last,
        /// so the next Update's PlayClap sees the new one.
        /// </summary>
        public void SetThunder(ThunderPreset targetThunder, WeatherLocation location)
        {
            bool farSource = false;

            switch (targetThunder.type)
            {
                case ThunderType.Far:
                    farSource = true;
                    break;

                case ThunderType.Near:
                    farSource = true;

                    if (intervalTimer <= 0f && clapTimer <= 0f)
                    {
                        // Mathf.Epsilon is the smallest positive float, so the next Update's
                        // subtraction crosses zero and the first clap fires at once instead of
                        // after a full interval.
                        intervalTimer = Mathf.Epsilon;
                    }

                    this.enabled = true;
                    break;
            }

            // Far thunder SFX.
            if (farSource)
            {
                if (!farSoundSource.IsPlaying)
                {
                    farSoundSource.Play(farThunderAsset);
                }
            }
            else if (farSoundSource.IsPlaying)
            {
                farSoundSource.Stop(true);
            }

            // Set SFX mixer group depending on weather location.
            SetThunderMixer(location);
            thunderLocation = location;

            currentThunder = targetThunder;
        }

        private void SetThunderMixer(WeatherLocation location)
        {
            // OutOfRoom sends both sources to the indoor mixer group; any other location sets
            // their group to null.
            if (location == WeatherLocation.OutOfRoom)
            {
                nearSoundSource.SetOutputMixerGroup(indoorMixerGroup);
                farSoundSource.SetOutputMixerGroup(indoorMixerGroup);
            }
            else
            {
                nearSoundSource.SetOutputMixerGroup(null);
                farSoundSource.SetOutputMixerGroup(null);
            }
        }

        /// <summary>
        /// Underwater takes priority over location. Leaving the water restores the group for the
        /// location passed in the last SetThunder call.
        /// </summary>
        public void SetUnderwater(bool isUnderwater)
        {
            if (isUnderwater)
            {
                nearSoundSource.SetOutputMixerGroup(underwaterMixerGroup);
                farSoundSource.SetOutputMixerGroup(underwaterMixerGroup);
            }
            else
            {
                SetThunderMixer(thunderLocation);
            }
        }
    }
}
