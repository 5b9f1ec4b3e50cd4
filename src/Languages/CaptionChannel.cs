/*
 * Shows one caption line on a UI text and background, and tracks how long that caption counts as
 * playing. Play builds rich text from a speaker name and content, each wrapped in a gradient tag
 * named after a TMP_ColorGradient asset. It hands that text to the TextBehaviour and starts a
 * countdown, which Update runs down each frame until it switches the component off. CanOverride
 * compares the stored mode and priority of the playing caption with a new request, so callers
 * check it before calling Play on a busy channel. Owner is only stored here; Stop and
 * OnCaptionOwnerDeath end playback early by hiding the text.
 */
using TMPro;

using UnityEngine;
using UnityEngine.UI;

using Elnevel.UI;

namespace Elnevel.Languages
{
    public struct Caption
    {
        public string captionId;
        public string captionText;

        public float length;
        public float range;

        public int priority;

        /// <summary>
        /// When omitted, range becomes 20 and priority becomes 0.
        /// </summary>
        public Caption(string captionId, string captionText, float length, float range = 20f,
            int priority = 0)
        {
            this.captionId = captionId;
            this.captionText = captionText;

            this.length = length;
            this.range = range;

            this.priority = priority;
        }
    }

    public class CaptionChannel : MonoBehaviour 
    {
        [SerializeField]
        private TextBehaviour text;

        [SerializeField]
        private Image background;

        private const string nameFormat = "{0}:";
        private const string contentFormat = "{0} {1}";
        private const string colorHexFormat = "#{0}";
        /// <summary>
        /// The first argument is the gradient asset's name. For example, a gradient named Gold and
        /// the text Guard: give &lt;gradient=Gold&gt;Guard:&lt;/gradient&gt;.
        /// </summary>
        private const string gradientTagFormat = "<gradient={0}>{1}</gradient>";

        /// <summary>
        /// Play sets isPlaying and playTimer together, and Update or Stop clears them. playTimer
        /// counts down in seconds.
        /// </summary>
        private bool isPlaying;
        private float playTimer;

        private CaptionMode captionMode;
        private int priority;

        private GameObject owner;

        // Properties
        public bool IsPlaying
        {
            get
            {
                return isPlaying;
            }
        }

        public Transform Transform
        {
            get
            {
                return transform;
            }
        }

        public GameObject Owner
        {
            get
            {
                return owner;
            }
        }


        // MonoBehaviour methods
        #region MonoBehaviour

        private void Update()
        {
            if (isPlaying)
            {
                // Time.deltaTime is in seconds, so a duration of 3 ends the caption after about
                // three seconds of frames.
                playTimer -= Time.deltaTime;
                if (playTimer <= 0)
                {
                    // Unlike Stop, this does not call text.Hide; only the playing state and Update
                    // are switched off.
                    isPlaying = false;

                    // Disable after captions are complete
                    enabled = false;
                }
            }
        }

        #endregion


        // Public methods
        #region Public

        public void Show()
        {
            if (text)
            {
                text.Show();
            }

            if (background)
            {
                background.enabled = true;
            }
        }

        public void Hide()
        {
            if (text)
            {
                text.Hide();
            }

            if (background)
            {
                background.enabled = false;
            }
        }

        public void SetOwner(GameObject owner)
        {
            this.owner = owner;
        }

        public void ClearOwner()
        {
            owner = null;
        }

        /// <summary>
        /// An idle channel accepts any request. A playing caption with the Dialogue flag blocks any
        /// request without that flag. Otherwise the request wins on equal or higher priority: with
        /// a playing priority of 2, a priority 2 request returns true and a priority 1 request
        /// returns false.
        /// </summary>
        public bool CanOverride(CaptionMode captionMode, int priority)
        {
            if (isPlaying)
            {
                if ((this.captionMode & CaptionMode.Dialogue) != 0 && (captionMode & CaptionMode.Dialogue) == 0)
                {
                    return false;
                }

                if (this.priority > priority)
                {
                    return false;
                }
            }

            return true;
        }

        public void Play(string speakerName, TMP_ColorGradient speakerGradient, string speakerContent, TMP_ColorGradient speakerContentGradient,
            CaptionMode captionMode, int priority, float duration)
        {
            // The GameObject is activated first, so a channel that was deactivated can show and
            // update again.
            gameObject.SetActive(true);

            if (text)
            {
                string content = string.Empty;

                string fullName = string.Empty;
                // An empty speaker name leaves fullName empty, so the content starts with the
                // single space from contentFormat.
                if (speakerName != string.Empty)
                {
                    fullName = GetSpeakerNameContent(speakerName, speakerGradient);
                }

                // This reads the gradient's name, so speakerContentGradient must be set whenever
                // text is assigned.
                speakerContent = string.Format(gradientTagFormat, speakerContentGradient.name, speakerContent);
                content = string.Format(contentFormat, fullName, speakerContent);

                //Set text
                text.StopFade();
                text.SetString(content);
                text.Show(duration);
            }

            if (background)
            {
                background.enabled = true;
            }

            // These are stored so that CanOverride can judge later requests against this caption.
            this.captionMode = captionMode;
            this.priority = priority;

            playTimer = duration;
            isPlaying = true;

            // Re-enables Update, which the timer or Stop had turned off.
            enabled = true;
        }
        
        private string GetSpeakerNameContent(string name, TMP_ColorGradient gradient)
        {
            string baseName = string.Format(nameFormat, name);
            return string.Format(gradientTagFormat, gradient.name, baseName);
        }

        /// <summary>
        /// The damage event is ignored; any owner death simply stops the caption.
        /// </summary>
        public void OnCaptionOwnerDeath(DamageEventInfo damageEvent)
        {
            Stop();
        }

        /// <summary>
        /// Stop hides only the text. The background stays enabled and the GameObject stays active,
        /// whereas Hide also disables the background.
        /// </summary>
        public void Stop()
        {
            if (text)
            {
                text.Hide();
            }

            isPlaying = false;
            enabled = false;
        }

        #endregion
    }
}
