using System;

namespace Elnevel.UI
{
    /// <summary>
    /// How far the crosshair blooms after a shot and how it settles back.
    /// </summary>
    [Serializable]
    public struct CrosshairBloomParameters
    {
        public float amount;
        public float delayTime;
        public float freezeTime;
        public float speed;
        public float resetSpeed;
    }
}
