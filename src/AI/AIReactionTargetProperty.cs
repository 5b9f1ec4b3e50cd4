/*
 * Serializable settings bundle for a reaction target: the config to use, a faction group, whether
 * it starts reactive, an alert-level range and a cooldown, all exposed read-only.
 */
using System;
using UnityEngine;

namespace Elnevel.AI
{
    [Serializable]
    public class AIReactionTargetProperty
    {
        [SerializeField]
        AIReactionTargetConfig reaction;
        [SerializeField]
        AIFactionGroup factionGroup;
        [SerializeField]
        bool startReactive;
        [SerializeField]
        AIAlertLevel alertLevelMin;
        /// <summary>
        /// The upper bound defaults to High, while the lower bound starts at the enum's zero value.
        /// </summary>
        [SerializeField]
        AIAlertLevel alertLevelMax = AIAlertLevel.High;
        [SerializeField]
        float cooldown;

        public AIReactionTargetConfig Reaction => reaction;
        public AIFactionGroup FactionGroup => factionGroup;
        public bool StartActive => startReactive;
        public AIAlertLevel AlertLevelMin => alertLevelMin;
        public AIAlertLevel AlertLevelMax => alertLevelMax;
        public float Cooldown => cooldown;
    }
}
