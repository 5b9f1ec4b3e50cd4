/*
 * Asset holding one set of crosshair bloom values, created from the Configs/UI/Crosshair Bloom
 * menu. Crosshair.BloomCrosshair reads it through the read-only properties.
 */
using UnityEngine;

namespace Elnevel.UI {
    [CreateAssetMenu( fileName = "CrosshairBloom", menuName = "Configs/UI/Crosshair Bloom", order = 40 )]
    public class CrosshairBloomConfig : ScriptableObject {
        [SerializeField] private float amount;
        [SerializeField] private float delayTime;
        [SerializeField] private float freezeTime;
        [SerializeField] private float speed;
        [SerializeField] private float resetSpeed;

        public float Amount => amount;
        public float DelayTime => delayTime;
        public float FreezeTime => freezeTime;
        public float Speed => speed;
        public float ResetSpeed => resetSpeed;
    }
}
