/*
 * Saves through the SaveLoadManager cached in Awake, so Save must not run before Awake, then opens
 * the action-log window and posts the manager's save message there.
 */
using Elnevel.Languages;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Saving
{
    public class AutoSave : MonoBehaviour
    {
        private SaveLoadManager saveManager;
        
        void Awake()
        {
            saveManager = GameManager.SaveLoadManager;
        }

        public void Save()
        {
            saveManager.SaveGame();
            ActionLogWindow w = GameManager.UIManager.GetWindow<ActionLogWindow>(UIWindowTypes.ActionLog);
            w.OpenWindow();
            w.AddMessage(saveManager.SaveMessage, LanguageDataTypes.Menus, 2, 1.5f);
        }
    }
}
