/*
 * Declares camera axis and effect bit flags, the kinds of camera, and two serializable parameter
 * groups for field-of-view kicks and view bucks; nothing here runs.
 */
using UnityEngine;

namespace Elnevel.Cameras
{
    public enum CameraAxisFlags
    {
        None = 0,
        Pitch = 1 << 0,
        Yaw = 1 << 1,
        Roll = 1 << 2
    }

    public enum CameraFXFlags
    {
        None = 0,
        Bob = 1 << 0,
        Tilt = 1 << 1,
        Sway = 1 << 2,
        /// <summary>
        /// All is the OR of the three effect bits, 1 | 2 | 4 = 7, so a new effect bit is only
        /// covered by All if it is added here too.
        /// </summary>
        All = Bob | Tilt | Sway
    }

    public enum CameraTypes
    {
        Main = 0,
        Viewmodel = 1,
        Flare = 2,
        UI = 3,
        WorldUI = 4,
        Skybox = 5,
    }

    [System.Serializable]
    public struct FOVKickParams
    {
        public float amount;
        public float delay;
        public float freeze;
        public float speed;
        public float resetSpeed;
    }

    [System.Serializable]
    public struct ViewBuckParams
    {
        public Vector3 amount;
        public float delayTime;
        public float freezeTime;
        public float speed;
        public float resetSpeed;
    }
}
