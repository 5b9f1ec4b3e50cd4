/*
 * Opens the configured address through the platform, pauses all audio while the application is out
 * of focus after that click, and resumes it when focus returns.
 */
using UnityEngine;

namespace Elnevel.UI
{
    public class OpenURL : MonoBehaviour
    {
        [SerializeField] private string url = "";

        private bool clicked;
        
        public void Open() {
            clicked = true; 
            Application.OpenURL(url);
        }
        
        private void OnApplicationFocus (bool focus)
        {
            if(clicked)
            {
                if (focus)
                {
                    AudioListener.pause = false;
                    clicked = false;
                }
                else
                    AudioListener.pause = true;
            }            
        }
    }
}
