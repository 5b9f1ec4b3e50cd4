/*
 * Base for menu screens owned by a MenuManager. Opening the window first opens its manager if that
 * is closed, then localizes the title and plays the open sound. Closing it asks the manager to
 * close as well. Subclasses reach the manager through menuManager, set by SetOwner or by their own
 * Awake, and share inTransition as a busy flag.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Elnevel.Sound;

namespace Elnevel.UI
{
    public class MenuWindow : UIWindow
    {
        [SerializeField] protected TextBehaviour titleText;
        [SerializeField] private string titleTagId;
        [SerializeField] private MenuButton selectButton;

        [Header("Window Sound")]
        [SerializeField] protected SoundSource soundSource;
        [SerializeField] protected SoundAsset selectSound;
        [SerializeField] protected SoundAsset openSound;
        [SerializeField] protected SoundAsset closeSound;

        protected bool inTransition;
        protected MenuManager menuManager;

        public bool InTransition => inTransition;
        public string TitleTagId => titleTagId;
        public MenuButton SelectButton => selectButton;

        public virtual void SetOwner(MenuManager menuManager)
        {
            this.menuManager = menuManager;
        }

        public void PlaySelectSound()
        {
            if (selectSound && soundSource)
            {
                soundSource.Play(selectSound);
            }
        }

        public virtual void SetTextColorScheme(Color color)
        {
            if (titleText)
            {
                titleText.SetColor(color);
            }
        }

        public override void OpenWindow()
        {
            // Opens the owning manager first when it is closed; a window with no owner skips this.
            if (menuManager && !menuManager.IsOpen)
            {
                menuManager.OpenWindow();
            }

            // The localized title tag is appended only when both a title text and a tag id are
            // set.
            if (titleText && titleTagId != string.Empty)
            {
                titleText.AppendLocalizedTag(titleTagId, true);
            }

            base.OpenWindow();

            if (openSound)
            {
                soundSource.Play(openSound);
            }
        }

        public override void CloseWindow()
        {
            // After the window closes, the manager is asked to close too; TryCloseWindow decides
            // whether it does.
            base.CloseWindow();
            if (menuManager && menuManager.IsOpen)
            {
                menuManager.TryCloseWindow();
            }
        }

        /// <summary>
        /// Called by Events
        /// </summary>
        public void OnPressBack()
        {
            if (closeSound)
            {
                // The close sound plays through the manager's sound source, not this window's.
                menuManager.SoundSource.Play(closeSound);
            }

            CloseWindow();
        }

    }
}
