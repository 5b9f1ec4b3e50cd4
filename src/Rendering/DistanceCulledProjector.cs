/*
 * Lets the detail culler show or hide a Projector, together with an optional SourceProjectorShadow
 * on its parent. Awake caches the transform, links to that parent shadow and subscribes to
 * settings changes. Start caches the projector's ignore mask and orthographic flag. Enabling and
 * disabling add and remove the projector from the culler's list.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.Rendering
{
    [RequireComponent(typeof(Projector))]
    public class DistanceCulledProjector : MonoBehaviour
    {
        [NonSerialized]
        public Projector Projector;
        [NonSerialized]
        public Transform Transform;
        [NonSerialized]
        public bool Orthographic;

        private SourceProjectorShadow shadow;
        private bool hasShadow;
        
        private int defaultIgnoreLayers;
        private int ignoreLayers;

        public void ClearShadowProjector()
        {
            shadow = null;
            hasShadow = false;
        }

        /// <summary>
        /// Hiding sets the ignore mask to int.MaxValue, which sets every layer bit except bit 31.
        /// The Projector is written only when the mask changes, and the null check covers calls
        /// made before Start has cached it.
        /// </summary>
        public void SetVisibility(bool visible)
        {
            if (hasShadow)
                shadow.ShouldRender = visible;

            int ignoreLayer = visible ? defaultIgnoreLayers : int.MaxValue;

            if (ignoreLayers != ignoreLayer)
            {
                if (Projector)
                    Projector.ignoreLayers = ignoreLayer;

                ignoreLayers = ignoreLayer;   
            }
        }

        private void Start()
        {
            Projector = GetComponent<Projector>();
            defaultIgnoreLayers = Projector.ignoreLayers;
            ignoreLayers = defaultIgnoreLayers;
            Orthographic = Projector.orthographic;
            UpdateState();
        }

        /// <summary>
        /// With no parent shadow, the object stays active only at shadow quality 1. Deactivating it
        /// fires OnDisable, which removes it from the culler's list.
        /// </summary>
        private void UpdateState()
        {
            if (hasShadow)
                return;
            
            bool canRender = GameManager.SettingsManager.ProjectedShadowQuality == 1;
            gameObject.SetActive(canRender);
        }

        private void Awake()
        {
            Transform = transform;

            if (Transform.parent)
            {
                hasShadow = Transform.parent.TryGetComponent(out shadow);
                
                if (hasShadow)
                    shadow.SetDistanceCulledProjector(this);
            }

            GameManager.SettingsManager.SettingsChanged.AddListener(UpdateState);
        }

        private void OnEnable()
        {
            DetailDistanceCuller.AddShadowProjector(this);
        }

        private void OnDisable()
        {
            DetailDistanceCuller.RemoveShadowProjector(this);
        }

        private void OnDestroy()
        {
            if (GameManager.SettingsManager)
            {
                GameManager.SettingsManager.SettingsChanged.RemoveListener(UpdateState);
            }
        }
    }
}
