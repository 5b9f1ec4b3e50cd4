/*
 * Writes a progress string into the settings manager, then saves settings so the change persists.
 */
using UnityEngine;

namespace Elnevel
{
    public class SettingsTrigger : MonoBehaviour
    {
        public void SetProgress(string value)
        {
            GameManager.SettingsManager.MyGameProgress = value;
            GameManager.SettingsManager.SaveSettings();
        }
    }
}
