/*
 * Asset that picks one of four modifier configs by level, 0 to 3, and applies it to a modifier
 * value.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISenseModifierSet", menuName = "Configs/AI/Sense/Sense Modifier Set", order = 40)]
    public class AISenseModifierSetConfig : ScriptableObject
    {
        [SerializeField]
        private AISenseModifierConfig zero;
        [SerializeField]
        private AISenseModifierConfig low;
        [SerializeField]
        private AISenseModifierConfig moderate;
        [SerializeField]
        private AISenseModifierConfig high;

        public AISenseModifiers ApplySenseModifiers(int level, AISenseModifiers modifiers)
        {
            // Any level outside 0..3, such as -1 or 7, falls back to the zero entry.
            var modifierConfig = level switch
            {
                0 => zero,
                1 => low,
                2 => moderate,
                3 => high,
                _ => zero,
            };
            // An unassigned slot passes the modifiers through unchanged.
            if (modifierConfig)
            {
                return modifierConfig.ApplySenseModifier(modifiers);
            }
            else
            {
                return modifiers;
            }
        }
    }
}
