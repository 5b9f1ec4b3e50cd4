/*
 * Asset of expo options: post-demo screen, user settings reset and a difficulty switch.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "Expo Config", menuName = "ScriptableObject/Game/Expo Config", order = 1)]
    public class ExpoConfig : ScriptableObject
    {
        public bool showPostDemoScreen;
        public bool resetUserSettings;
        public DifficultySwitch difficulties;
    }
}
