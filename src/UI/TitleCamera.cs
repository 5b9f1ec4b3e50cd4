using Elnevel.Animation;
using UnityEngine;

namespace Elnevel.Cameras
{
    /// <summary>
    /// The title scene's camera. Its dolly moves it along a track when a new game starts.
    /// </summary>
    public class TitleCamera : MonoBehaviour
    {
        [SerializeField] private TransformAnimator dolly;

        public TransformAnimator Dolly => dolly;
    }
}
