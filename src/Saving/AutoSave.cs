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

        /// <summary>
        /// Writes the autosave (its own folder), which also shows SaveManager's save message.
        /// </summary>
        public void Save()
        {
            saveManager.Save(SaveInfoType.Autosave);
        }
    }
}
