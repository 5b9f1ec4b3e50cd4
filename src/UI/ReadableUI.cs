/*
 * Base for the panels that show one readable inside a ReadableWindow: it keeps the owning window
 * and current ReadableConfig for subclasses, activates its GameObject when either is set, and
 * routes its close button to the window's Close.
 */
using Elnevel.Entity;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ReadableUI : MonoBehaviour
    {
        protected ReadableWindow Window { get; private set; }
        protected ReadableConfig Readable { get; private set; }

        [SerializeField] private Button closeButton;

        public virtual void SetReadableWindow(ReadableWindow window)
        {
            gameObject.SetActive(true);

            Window = window;

            if (closeButton)
            {
                closeButton.onClick.AddListener(window.Close);
            }
        }

        public virtual void SetReadableTarget(string contentId, ReadableConfig readable)
        {
            gameObject.SetActive(true);

            Readable = readable;
        }
    }
}
