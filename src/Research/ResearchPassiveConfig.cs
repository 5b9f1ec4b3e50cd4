/*
 * Editor asset pairing a research passive id with the effect applied when it unlocks; the id also
 * forms the localization keys for its name and description, read from the Journal table.
 */
using UnityEngine;

using Elnevel.Entity.Effects;
using Elnevel.Languages;

namespace Elnevel.Research
{
    [CreateAssetMenu(fileName="ResearchPassiveConfig", menuName="Research/ResearchPassiveConfig")]
    public class ResearchPassiveConfig : ScriptableObject
    {
        [SerializeField]
        string researchPassiveId;
        public string ResearchPassiveId { get { return researchPassiveId; } }

        [SerializeField]
        EntityEffect passiveEffect;
        public EntityEffect PassiveEffect { get { return passiveEffect; } }


        /// <summary>
        /// Example: id swift gives swift_NAME, which is upper-cased to SWIFT_NAME before lookup.
        /// </summary>
        const string passiveNameFormat = "{0}_NAME";
        const string passiveDescriptionFormat = "{0}_DESC";

        public string GetLocalizedName()
        {
            var name = string.Empty;
            var key  = string.Format(passiveNameFormat, researchPassiveId);
            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, key.ToUpper(), out string localizedName))
            {
                name = localizedName;
            }

            // A missing key gives an empty string rather than the key itself.
            return name;
        }
        public string GetLocalizedEffect()
        {
            var name = string.Empty;
            var key  = string.Format(passiveDescriptionFormat, researchPassiveId);
            if (GameManager.LanguageManager.TryGetLocalizedContent(LanguageDataTypes.Journal, key.ToUpper(), out string localizedName))
            {
                name = localizedName;
            }

            return name;
        }
    }
}
