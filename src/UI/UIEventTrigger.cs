/*
 * When Play is called, opens or closes one window, looked up by type from the UI manager. A
 * positive fade time uses the window's fade methods; otherwise the window opens or closes
 * directly. Nothing happens if no window is registered for the type.
 */
using UnityEngine;

namespace Elnevel.UI
{
    public class UIEventTrigger : MonoBehaviour
    {
        [SerializeField]
        private UIWindowTypes windowType;
        [SerializeField]
        private UIActions action = UIActions.Open;
        [SerializeField]
        private float fadeTime = 0f;

        private UIManager UIManager { get { return GameManager.UIManager; } }

        public void Play()
        {
            UIWindow window = UIManager.GetWindow<UIWindow>(windowType);

            // GetWindow returns null for an unregistered type, and Unity's bool conversion also
            // treats a destroyed window as missing.
            if (window)
            {
                switch (action)
                {
                    case UIActions.Open:
                        if(fadeTime > 0f)
                        {
                            window.FadeIn(fadeTime);
                        }
                        else
                        {
                            window.OpenWindow();
                        }
                        break;
                    case UIActions.Close:
                        if (fadeTime > 0f)
                        {
                            window.FadeOut(fadeTime);
                        }
                        else
                        {
                            window.CloseWindow();
                        }
                        break;
                }
            }
        }

        public enum UIActions
        {
            Open,
            Close
        }
    }
}
