/*
 * Looks up effect assets by asset name. The first query builds a name-to-effect dictionary, and
 * editing the asset in the inspector discards it so the next lookup rebuilds from the current
 * array.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Entity.Effects
{
    [CreateAssetMenu(fileName = "EntityEffectLibrary", menuName = "Entity/Effect/Effect Library")]
    public class EntityEffectLibrary : ScriptableObject
    {
        private bool HasCachedEffects { get; set; }

        [SerializeField] private EntityEffect[] effects;

        private Dictionary<string, EntityEffect> effectDict;

        private void OnValidate()
        {
            if (HasCachedEffects)
            {
                effectDict?.Clear();
                HasCachedEffects = false;
            }
        }

        private void CacheEffects()
        {
            effectDict = new Dictionary<string, EntityEffect>();

            int count = effects.Length;
            if (count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    EntityEffect effect = effects[i];
                    // Keys are the asset object name, not effectId. Two effects with the same name
                    // make Dictionary.Add throw ArgumentException.
                    effectDict.Add(effect.name, effect);
                }
            }

            HasCachedEffects = true;
        }

        public bool TryGetEffect(string effectName, out EntityEffect effect)
        {
            // Only an exactly empty name is rejected here. A null name reaches TryGetValue, which
            // throws ArgumentNullException.
            if (effectName == string.Empty)
            {
                effect = null;
                return false;
            }
            
            if (!HasCachedEffects)
            {
                CacheEffects();
            }

            return effectDict.TryGetValue(effectName, out effect);
        }
    }
}
