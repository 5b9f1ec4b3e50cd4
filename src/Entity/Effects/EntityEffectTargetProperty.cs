/*
 * Groups what an effect's tick does to its target: damage, physics force, stim actions, and sound,
 * model, screen and camera feedback. It is serialized inline inside EntityEffect as its tick
 * target property. The public getters give read-only access to part of these fields.
 */
using System;
using Elnevel.Cameras;
using Elnevel.Entity.Sound;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity.Effects
{
    [Serializable]
    public class EntityEffectTargetProperty
    {
        [SerializeField] private DamageConfig damage;
        [SerializeField] private PhysicsForceConfig force;
        [SerializeField] private EntityStimAction[] stimActions;

        [Header("FX")]
        [SerializeField] private SoundAsset soundAsset;
        [SerializeField] private EntitySoundCue soundCue;
        [SerializeField] private EntitySoundChannelKey soundChannel;
        [SerializeField] private EntityModelFX[] modelFX;
        [SerializeField] private ScreenFlashConfig screenFlash;
        [SerializeField] private ScreenShakeConfig screenShake;
        [SerializeField] private ViewBuckConfig cameraViewBuck;

        public DamageConfig DamageConfig => damage;
        /// <summary>
        /// Returns 0 when the array is null, so callers can loop over the count without checking
        /// for null.
        /// </summary>
        public int StimActionCount => stimActions != null ? stimActions.Length : 0;
        public EntityStimAction[] StimActions => stimActions;
        public SoundAsset SoundAsset => soundAsset;
        public EntitySoundCue SoundCue => soundCue;
        public EntitySoundChannelKey SoundChannel => soundChannel;
        public ViewBuckConfig CameraViewBuck => cameraViewBuck;
    }
}
