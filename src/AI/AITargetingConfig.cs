/*
 * Asset holding targeting options: the aim target setup, the lost-target time and the betrayal
 * settings.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AITargeting", menuName = "Entity/AI/Targeting")]
    public class AITargetingConfig : ScriptableObject
    {
        [SerializeField] AimTargetConfig targetConfig;
        [SerializeField] float lostTargetTime = 10.0f;

        [Header("Betrayal System")]
        [SerializeField][EnumMask][Tooltip("Which entities is betrayal allowed for")] AIBetrayalEntityFlag betrayalEntityFlag;
        [SerializeField] float friendlyHitBetrayalIncrement = 0.5f;
        [SerializeField] float friendlyPlayerHitBetrayalIncrement = 1.0f;
        [SerializeField] float defaultBetrayalDecayTime = 15.0f;

        public AimTargetConfig TargetConfig => targetConfig;
        public float LostTargetTime => lostTargetTime;
        public float FriendlyHitBetrayalIncrement => friendlyHitBetrayalIncrement;
        public AIBetrayalEntityFlag BetrayalEntityFlag => betrayalEntityFlag;
        public float FriendlyPlayerHitBetrayalIncrement => friendlyPlayerHitBetrayalIncrement;
        public float DefaultBetrayalDecayTime => defaultBetrayalDecayTime;
    }
}
