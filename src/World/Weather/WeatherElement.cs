/*
 * Switches a group of sounds, particle systems, game objects and renderers on or off so they match
 * the weather manager's current state, strength and location. When controlColor is set, it also
 * tints them with the manager's element colour. Start collects the targets, records each
 * renderer's base colour, subscribes to the death events of the listed dependents, and runs a
 * first check. After that, RefreshWeatherElement re-evaluates on demand. The component's own
 * enabled flag records whether the element is currently active. An element that lists dependents
 * only stays valid while at least one of them is alive.
 */
using Elnevel.Entity;
using Elnevel.Sound;
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.World.Weather
{
    public class WeatherElement : MonoBehaviour
    {
        [Header("Conditions")]
        [SerializeField, EnumMask] private WeatherState statesWhereActive;
        [SerializeField, EnumMask] private WeatherStrength strengthWhereActive;
        [SerializeField, EnumMask] private WeatherLocation locationWhereActive;

        [Header("Settings")]
        [SerializeField, Tooltip("Use this if you want the weather element to enable and disable only the gameObject for which it is a component.")] private bool actOnThisObjectOnly;

        [SerializeField, Tooltip("Should this element control the color based off the weather preset color.")]
        private bool controlColor;

        private List<GameObject> childObjects;
        private List<SoundSource> childSources;
        private List<ParticleSystem> childParticles;
        // RENDERERS
        private List<Renderer> childRenderers;
        private Color[] childRendererBaseColor;

        // COLOR
        private Color weatherColor;

        private WeatherManager weatherManager;
        private bool hasNoChildren;

        [SerializeField] private EntityHealth[] dependents;

        private bool hasDependents;

        private void Start()
        {
            // If the static manager is not set yet, the scene is searched for one. If none is
            // found, the element stays inactive and RefreshWeatherElement returns early.
            weatherManager = GameManager.WeatherManager;

            if (weatherManager == null)
            {
                weatherManager = GameObject.FindObjectOfType<WeatherManager>();
            }

            // Starting as disabled means enabled reads as "not active" until TryToActivate turns
            // it on.
            enabled = false;

            if (transform.childCount == 0)
            {
                hasNoChildren = true;
            }

            childSources = new List<SoundSource>();
            childParticles = new List<ParticleSystem>();

            childObjects = new List<GameObject>();

            childRenderers = new List<Renderer>();

            // In this mode only this object and its renderer are collected. Sound sources and
            // particle systems on it are not played or stopped; the object is simply shown or
            // hidden.
            if (actOnThisObjectOnly)
            {
                childObjects.Add(gameObject);

                if (gameObject.TryGetComponent(out Renderer renderer))
                {
                    childRenderers.Add(renderer);
                }
            }
            else
            {
                Allocate(transform);

                // Allocate also adds the root object itself. Removing it here keeps the element
                // from hiding its own GameObject along with its children. With no children, the
                // root stays in the list and is toggled itself.
                if (!hasNoChildren)
                {
                    childObjects.Remove(gameObject);
                }
            }

            // This array is indexed in parallel with childRenderers, and only its alpha is used
            // later. Entries whose material has no _Color stay as the default all-zero colour.
            childRendererBaseColor = new Color[childRenderers.Count];

            for (int i = 0; i < childRenderers.Count; i++)
            {
                // Because sharedMaterial is used, colour writes affect every renderer that uses
                // the same material.
                Material material = childRenderers[i].sharedMaterial;

                if (material.HasColor("_Color"))
                {
                    childRendererBaseColor[i] = material.GetColor("_Color");
                }
            }

            if (dependents.Length > 0)
            {
                for (int i = 0; i < dependents.Length; i++)
                {
                    dependents[i].OnEntityKilled += OnDependentDeath;
                }

                hasDependents = true;
            }

            // CHECK ON START
            if (weatherManager != null && IsWeatherElementValid())
            {
                UpdateColor();
                TryToActivate();
            }
            else
            {
                TryToDeactivate();
            }
        }

        /// <summary>
        /// Walks the hierarchy depth-first. Each object goes into exactly one of three lists, with
        /// a SoundSource taking priority over a ParticleSystem and anything else becoming a plain
        /// GameObject. Renderers are collected separately. For example, a child with a
        /// ParticleSystem and its ParticleSystemRenderer lands in both childParticles and
        /// childRenderers. Objects holding a source or particles are never deactivated; they are
        /// only played and stopped.
        /// </summary>
        private void Allocate(Transform element)
        {
            if (element.TryGetComponent(out SoundSource source))
            {
                childSources.Add(source);
            }
            else if (element.TryGetComponent(out ParticleSystem particles))
            {
                childParticles.Add(particles);
            }
            else
            {
                childObjects.Add(element.gameObject);
            }

            if (element.TryGetComponent(out Renderer renderer))
            {
                childRenderers.Add(renderer);
            }

            if (element.childCount > 0)
            {
                for (int i = 0; i < element.childCount; i++)
                {
                    Allocate(element.GetChild(i));
                }
            }
        }

        public void RefreshWeatherElement()
        {
            if (weatherManager == null)
            {
                return;
            }

            // Dependents are recounted first, so the validity check below sees any deaths since
            // the last refresh.
            if (hasDependents)
            {
                UpdateDependents();
            }

            bool validElement = IsWeatherElementValid();

            // Recolouring only happens when the manager's colour differs from the cached one,
            // which avoids repeated material writes on unchanged refreshes.
            if (validElement && weatherColor != weatherManager.WeatherElementColor)
            {
                UpdateColor();
            }

            // ACTIVATE ELEMENT IF IT'S VALID BUT IT'S NOT ALREADY ACTIVATED
            if (!enabled & validElement)
            {
                TryToActivate();
            }
            // DEACTIVATE THE ELEMENT IF THE CURRENT WEATHER CONDITIONS DON'T ALLOW IT TO ACTIVATE
            else if (enabled && !validElement)
            {
                TryToDeactivate();
            }
        }

        /// <summary>
        /// Every condition must pass: there are live dependents or none listed, the state mask
        /// overlaps the manager's state, the strength mask overlaps, and the location mask overlaps
        /// either the rain or the snow location. For example, a mask of Rain|Snow passes when the
        /// manager's state is Rain. Once all listed dependents are dead, this always returns false.
        /// </summary>
        private bool IsWeatherElementValid()
        {
            if (hasDependents || dependents.Length == 0)
            {
                // CHECK CONDITIONS
                if ((statesWhereActive & weatherManager.WeatherState) != 0)
                {
                    // CHECK STRENGTH
                    if ((strengthWhereActive & weatherManager.WeatherStrength) != 0)
                    {
                        // CHECK IF IT SHOULD REMAIN ACTIVE BASED OFF LOCATION
                        if ((locationWhereActive & weatherManager.RainLocation) != 0 || (locationWhereActive & weatherManager.SnowLocation) != 0)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        private bool IsRain()
        {
            return ((statesWhereActive & WeatherState.Rain) != 0);
        }

        private bool IsSnow()
        {
            return ((statesWhereActive & WeatherState.Snow) != 0);
        }

        private void UpdateColor()
        {
            if (!controlColor)
            {
                // WE DON'T WANT TO CONTROL COLOR, EXIT..
                return;
            }

            weatherColor = weatherManager.WeatherElementColor;

            // UPDATE RENDERER
            for (int i = 0; i < childRenderers.Count; i++)
            {
                // Each renderer keeps its own alpha and takes only the RGB from the weather. For
                // example, a base alpha of 0.4 with a weather colour of (1, 1, 1, 1) sets (1, 1,
                // 1, 0.4).
                weatherColor.a = childRendererBaseColor[i].a;
                Material material = childRenderers[i].sharedMaterial;

                if (material.HasColor("_Color"))
                {
                    material.SetColor("_Color", weatherColor);
                }
            }

            // UPDATE PARTICLES
            foreach (ParticleSystem particles in childParticles)
            {
                // MainModule is a handle, so setting startColor on this local copy still changes
                // the particle system.
                ParticleSystem.MainModule main = particles.main;
                main.startColor = weatherColor;
            }
        }

        private void TryToActivate()
        {
            // LOOP THROUGH SOURCES
            foreach (SoundSource source in childSources)
            {
                // Sources that have been destroyed, or that sit under an inactive parent, are
                // skipped rather than played.
                if (source && source.gameObject.activeInHierarchy)
                {
                    source.Play();
                }
            }

            // LOOP THROUGH PARTICLES
            foreach (ParticleSystem particles in childParticles)
            {
                particles.Play();

                // The colour is reapplied on play, so newly emitted particles use the colour
                // cached by the last UpdateColor.
                if (controlColor)
                {
                    ParticleSystem.MainModule main = particles.main;
                    main.startColor = weatherColor;
                }
            }

            // LOOP THROUGH GAMEOBJECTS ASSIGNED
            foreach (GameObject obj in childObjects)
            {
                obj.SetActive(true);
            }

            enabled = true;
        }

        private void TryToDeactivate()
        {
            // LOOP THROUGH SOURCES
            foreach (SoundSource source in childSources)
            {
                // Sources are stopped whether or not they are active in the hierarchy.
                source.Stop();
            }

            // LOOP THROUGH PARTICLES
            foreach (ParticleSystem particles in childParticles)
            {
                // Stopping with true also stops child particle systems. With the default stop
                // behaviour, particles already emitted live out their lifetime.
                particles.Stop(true);
            }

            // LOOP THROUGH GAMEOBJECTS ASSIGNED
            foreach (GameObject obj in childObjects)
            {
                obj.SetActive(false);
            }

            enabled = false;
        }

        /// <summary>
        /// This is subscribed in Start for each dependent, and the entity passed in is not used. A
        /// refresh happens only once no dependent is left alive, and that refresh deactivates the
        /// element.
        /// </summary>
        public void OnDependentDeath(EntityBehaviour entityBehaviour)
        {
            UpdateDependents();

            if (!hasDependents)
            {
                RefreshWeatherElement();
            }
        }

        /// <summary>
        /// Counts the dependents that are still alive and unsubscribes from each dead one.
        /// Unsubscribing a handler that is already removed does nothing. For example, with 3
        /// dependents of which 2 are dead, liveDependents is 1 and hasDependents stays true.
        /// </summary>
        private void UpdateDependents()
        {
            int liveDependents = 0;

            // CHECK LIVE ENTITIES
            for (int i = 0; i < dependents.Length; i++)
            {
                if (dependents[i].IsDead)
                {
                    dependents[i].OnEntityKilled -= OnDependentDeath;
                    continue;
                }

                liveDependents++;
            }

            hasDependents = (liveDependents > 0);
        }
    }
}
