/*
 * Inspector-configured fade: Play asks the UI manager's fade effect to go from startColor to
 * targetColor over duration, then invoke OnComplete. The defaults fade from black to clear.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Elnevel.UI {
    public class FadeController : MonoBehaviour {
        [SerializeField] private float duration;
        [SerializeField] private Color startColor = Color.black;
        [SerializeField] private Color targetColor = Color.clear;
        [SerializeField] private UnityEvent OnComplete;

        public void Play() {
            GameManager.UIManager.FadeFX.FadeFromColorToColor( startColor, targetColor, duration, OnComplete );
        }
    }
}
