/*
 * A component whose Show asks the UI manager to display the title card for the configured
 * duration.
 */
using UnityEngine;

namespace Elnevel.UI
{
    public class TitleCardController : MonoBehaviour
    {
        [SerializeField] private float duration = 10f;
        [SerializeField] private bool fadeIn = true;
        [SerializeField] private bool fadeOut = true;

        private UIManager UIManager { get { return GameManager.UIManager; } }

        public void Show()
        {
            UIManager.ShowTitleCard(duration);
        }
    }
}
