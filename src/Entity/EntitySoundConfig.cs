/*
 * Sound component asset storing a speaker id string, null until set in the inspector.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Sound", menuName = "Entity/Components/Sound")]
    public class EntitySoundConfig : EntityComponentConfig
    {
        // Fields
        [SerializeField] private string speakerId = null;

        // Properties

        public string SpeakerID => speakerId;
    }
}
