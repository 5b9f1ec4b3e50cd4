/*
 * A ScriptableObject asset holding SoundPropagation's settings: which layers occlude sound, how
 * much volume occlusion keeps, whether the nearest-portal heuristic is used, and which mixer
 * groups are used for normal, muffled and underwater sound.
 */
using UnityEngine;

namespace Elnevel.Sound
{
    [CreateAssetMenu(fileName = "SoundPropagation", menuName = "Sound/Sound Propagation")]
    public class SoundPropagationConfig : ScriptableObject
    {
        public float OccludeVolumeMod => occludeVolumeMod;
        public UnityEngine.Audio.AudioMixerGroup MixerGroup => mixerGroup;
        public UnityEngine.Audio.AudioMixerGroup MuffleMixerGroup => muffleMixerGroup;
        public UnityEngine.Audio.AudioMixerGroup UnderwaterMixerGroup => underwaterMixerGroup;
        public LayerMask OccludeLayer => occludeLayer;
        public bool UseOptimizationHeuristic => useOptimisationHeuristic;
        
        [Header("Occlusion")]
        [SerializeField] private LayerMask occludeLayer = LayerHelper.CreateMask(LayerTypes.World, LayerTypes.Translucent, LayerTypes.Door);
        /// <summary>
        /// SeekListeners sets occlusion to 1 minus this value; the default of 1 gives no occlusion.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float occludeVolumeMod = 1f;
      
        [Header("Optimisation")]
        [SerializeField] private bool useOptimisationHeuristic = true;
        
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup mixerGroup;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup muffleMixerGroup;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup underwaterMixerGroup;
        [SerializeField] private UnityEngine.Audio.AudioMixerGroup occludeMixerGroup;
    }
}
