/*
 * Asset mapping each surface type to an effect config, with a generic config as fallback, plus
 * optional screen shake settings. TryGetContactFX picks the per-material config and falls back to
 * generic when that slot is empty. It fails only when both are unset. The screen shake range,
 * falloff curve and config are exposed for callers to apply.
 */
using UnityEngine;
using Elnevel.Cameras;

namespace Elnevel.World
{
    [CreateAssetMenu(fileName = "SurfaceTable", menuName = "Configs/Physics/Surface Contact Table", order = 40)]
    public class SurfaceContactFXTable : ScriptableObject
    {
        [SerializeField] private float screenShakeRange = 10f;
        /// <summary>
        /// The default curve falls linearly from 1 at time 0 to 0 at time 1.
        /// </summary>
        [SerializeField] private AnimationCurve screenShakeCurve = AnimationCurve.Linear(0, 1, 1, 0);

        public SurfaceContactTypes contactType;
        public int contactIndex;

        [Header("Surfaces")]
        [SerializeField] private SurfaceContactFXConfig generic;

        [Header("FX")]
        [SerializeField] private bool hasViewFX;
        [SerializeField] private ScreenShakeConfig screenShakeFX;

        [Header("Per Material")]
        [SerializeField] private SurfaceContactFXConfig wood;
        [SerializeField] private SurfaceContactFXConfig stone;
        [SerializeField] private SurfaceContactFXConfig metal;
        [SerializeField] private SurfaceContactFXConfig tile;
        [SerializeField] private SurfaceContactFXConfig carpet;
        [SerializeField] private SurfaceContactFXConfig gravel;
        [SerializeField] private SurfaceContactFXConfig shingle;
        /// <summary>
        /// Filled for SurfaceTypes.Water; no other type maps here.
        /// </summary>
        [SerializeField] private SurfaceContactFXConfig liquid;
        [SerializeField] private SurfaceContactFXConfig glass;
        [SerializeField] private SurfaceContactFXConfig glassShards;
        [SerializeField] private SurfaceContactFXConfig flesh;
        [SerializeField] private SurfaceContactFXConfig magic;
        [SerializeField] private SurfaceContactFXConfig hay;
        [SerializeField] private SurfaceContactFXConfig chain;
        [SerializeField] private SurfaceContactFXConfig rope;
        [SerializeField] private SurfaceContactFXConfig armor;
        [SerializeField] private SurfaceContactFXConfig leaves;
        [SerializeField] private SurfaceContactFXConfig mud;
        [SerializeField] private SurfaceContactFXConfig bone;
        [SerializeField] private SurfaceContactFXConfig blood;

        /// <summary>
        /// The hasViewFX flag is separate from screenShakeFX, which is returned whether or not it
        /// is set.
        /// </summary>
        public bool HasViewFX
        {
            get { return hasViewFX; }
        }

        public float ScreenShakeRange
        {
            get { return screenShakeRange; }
        }

        public AnimationCurve ScreenShakeCurve
        {
            get { return screenShakeCurve; }
        }

        public ScreenShakeConfig ScreenShakeFX
        {
            get { return screenShakeFX; }
        }

        public bool TryGetContactFX(SurfaceTypes surfaceType, out SurfaceContactFXConfig contactFX)
        {
            // For example, Stone with stone unassigned and generic set returns true with generic.
            // If both are unset, it returns false with contactFX null.
            contactFX = GetConfig(surfaceType);
            if (contactFX)
            {
                return true;
            }
            else if (generic)
            {
                contactFX = generic;
                return true;
            }

            return false;
        }

        private SurfaceContactFXConfig GetConfig(SurfaceTypes surfaceType)
        {
            // Any surface type without an explicit case returns generic, so for those types the
            // fallback in TryGetContactFX gives the same result.
            return surfaceType switch
            {
                SurfaceTypes.Wood => wood,
                SurfaceTypes.Stone => stone,
                SurfaceTypes.Metal => metal,
                SurfaceTypes.Tile => tile,
                SurfaceTypes.Carpet => carpet,
                SurfaceTypes.Gravel => gravel,
                SurfaceTypes.Shingle => shingle,
                SurfaceTypes.Water => liquid,
                SurfaceTypes.Glass => glass,
                SurfaceTypes.GlassShards => glassShards,
                SurfaceTypes.Flesh => flesh,
                SurfaceTypes.Magic => magic,
                SurfaceTypes.Hay => hay,
                SurfaceTypes.Chain => chain,
                SurfaceTypes.Rope => rope,
                SurfaceTypes.Armor => armor,
                SurfaceTypes.Leaves => leaves,
                SurfaceTypes.Mud => mud,
                SurfaceTypes.Bone => bone,
                SurfaceTypes.Blood => blood,
                _ => generic
            };
        }
    }
}
