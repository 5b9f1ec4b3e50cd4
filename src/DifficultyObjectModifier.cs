/*
 * Applies a GameObject's difficulty modifiers to that object, either automatically in Start or
 * when called, and runs each modifier only if its ShouldApply check passes. A hasApplied flag
 * limits the full pass to one run until SkipApply(false) clears it. The per-type pass and the
 * query method ignore that flag.
 */
using UnityEngine;

namespace Elnevel
{
    public class DifficultyObjectModifier : MonoBehaviour
    {
        [SerializeField] private DifficultyModifier[] modifiers;
        [SerializeField] private bool applyOnStart = true;

        /// <summary>
        /// Set after the first full pass, so calling SkipApply(true) before Start runs suppresses
        /// the automatic pass.
        /// </summary>
        private bool hasApplied;

        private void Start()
        {
            if (applyOnStart) ApplyModifiers();
        }

        public void ApplyModifiers()
        {
            if (hasApplied) return;

            if (modifiers.Length > 0)
            {
                for (int i = 0; i < modifiers.Length; i++)
                {
                    if (modifiers[i].ShouldApply())
                    {
                        modifiers[i].ApplyModifier(gameObject);
                    }
                }
            }

            hasApplied = true;
        }


        /// <summary>
        /// Does not check or set hasApplied, so it can run repeatedly and re-apply matching
        /// modifiers.
        /// </summary>
        public void ApplyModifiersByType(DifficultyModifierTypes modifierType)
        {
            if (modifiers.Length > 0)
            {
                for (int i = 0; i < modifiers.Length; i++)
                {
                    if (modifiers[i].ModifierType == modifierType)
                    {
                        if (modifiers[i].ShouldApply())
                        {
                            modifiers[i].ApplyModifier(gameObject);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// validModifiers must hold at least modifiers.Length entries. Matches are written from
        /// index 0 and the return value counts the slots written, so later slots keep their old
        /// contents.
        /// </summary>
        public int GetValidModifiers (DifficultyModifier[] validModifiers)
        {
            int modlength = modifiers.Length;
            int validmodcount = 0;

            if (modlength > 0)
            {
                for (int i = 0; i < modlength; i++)
                {
                    if (modifiers[i].ShouldApply ())
                    {
                        validModifiers[validmodcount] = modifiers[i];
                        validmodcount++;
                    }
                }
            }

            return validmodcount;
        }

        public void SkipApply(bool shouldSkip)
        {
            hasApplied = shouldSkip;
        }
    }
}
