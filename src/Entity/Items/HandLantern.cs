/*
 * Declares the serialized settings and runtime state of a hand lantern: config asset, weapon,
 * light source, animator, sound, fuel limits and timings. No behaviour is defined in the code
 * shown, so the fields only hold data for the inspector and whatever code reads them.
 */
using UnityEngine;
using Elnevel.Players;
using Elnevel.Sound;
using Elnevel.Rendering;
using Elnevel.Entity.Weapons;

namespace Elnevel.Entity.Items
{
    public class HandLantern : EntityComponent
    {
        [SerializeField] private HandLanternConfig config;

        [Header("Components")]
        [SerializeField, RequiredObject] private WeaponEntity weapon;
        /// <summary>
        /// Not serialized, unlike the surrounding components, so it stays null until something
        /// assigns it at runtime.
        /// </summary>
        private SkinnedMeshRenderer meshRenderer;
        [SerializeField, RequiredObject] private RendererGroup renderGroup;
        [SerializeField, RequiredObject] private Elnevel.World.Lighting.LightSource lightSource;

        [Header("Lantern")]
        public GameObject arm;
        public bool infiniteFuel = false;

        public GameObject controller;
        public Animator animator;
        public SoundSource soundSource;
        public Light light;

        public bool repelsFog = true;
        /// <summary>
        /// fuelCountMax is the ceiling of the fuel count, and fuelDrainRate and fuelDrainFrequency
        /// set how much is drained and how often.
        /// </summary>
        public float fuelCountMax = 100f;
        public float fuelDrainRate = 0.02f;
        public float fuelDrainFrequency = 1f;
        public float drawDuration = 1f;
        public float holsterDuration = 1f;
        public float igniteSpeed = 1f;
        public float extinguishSpeed = 1f;
        /// <summary>
        /// The default curve is flat at 1, so brightness is 1 for every input until the curve is
        /// edited.
        /// </summary>
        public AnimationCurve brightnessCurve = AnimationCurve.Linear(0.0f, 1.0f, 1.0f, 1.0f);

        /// <summary>
        /// The start fields keep the original light and transform values so that later changes can
        /// be scaled from them.
        /// </summary>
        private float startIntensity;
        private float startRange;
        private float drawTimer;
        private float holsterTimer;
        private float lightTimer;
        private Vector3 startLocalPosition;
        private Color lanternColor;
        private Color lanternColorStart;
        private int lanternColorProp;

        private PlayerEntity player;

        /// <summary>
        /// Static, so the shader property ID is looked up once per type rather than once per
        /// instance.
        /// </summary>
        private static readonly int emissionColorProp = Shader.PropertyToID("_EmissionColor");
    }
}
