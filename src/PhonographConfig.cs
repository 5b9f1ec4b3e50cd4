/*
 * Entity config asset, creatable from the editor's asset menu, carrying the sound Phonograph plays
 * after a successful quick save.
 */
using Elnevel.Entity;
using UnityEngine;
using Elnevel.Sound;

namespace Elnevel
{
    namespace World
    {
        [CreateAssetMenu(fileName = "PhonographConfig", menuName = "Entity/Saving/Phonograph")]
        public class PhonographConfig : EntityConfig
        {
            [SerializeField] SoundAsset saveSuccessfulSound;

            public SoundAsset SaveSuccessfulSound => saveSuccessfulSound;
        }
    }
}
