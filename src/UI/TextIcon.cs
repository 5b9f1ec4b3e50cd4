/*
 * Counter icon on its own Canvas that shows a non-negative integer, or a dash while marked
 * infinite. An optional background widens as the number gains digits. SetRendered shows or hides
 * the canvas, either instantly or by fading the text. SetValue clamps and stores the value even
 * while infinite, so turning infinite off shows the last count again.
 */
using UnityEngine;
using UnityEngine.Animations;

namespace Elnevel.UI {
    [RequireComponent(typeof(Canvas))]
    public class TextIcon : GameLoopComponent {
        #region SERIALIZED_VARIABLES
        [SerializeField] private TextBehaviour counterText;
        [SerializeField] private int decimalPlaces;
        [SerializeField] private RectTransform background;
        [SerializeField] private float backgroundCharWidth = 1f;
        [SerializeField] private ParentConstraint constraint;
        [SerializeField] private bool debug;
        #endregion
        #region PRIVATE_VARIABLES
        private const string infiniteSymbol = "-";
        private bool isRendered = true;
        private bool infinite; // used for infinite resources
        private int value;
        private Canvas canvas;
        private RectTransform rectTr;
        private Vector2 backgroundSizeDelta;
        private OrdinalDirection anchor;
        #endregion

        #region GETTERS
        public bool IsRendered => isRendered;
        public Canvas Canvas { get => canvas; set => canvas = value; }
        public RectTransform RectTransform { get => rectTr; set => rectTr = value; }
        public ParentConstraint ParentConstraints => constraint;
        public Vector3 Position { get => tr.position; set => tr.position = value; }
        public Vector3 LocalPosition { get => tr.localPosition; set => tr.localPosition = value; }
        public OrdinalDirection Anchor { get => anchor; set => anchor = value; }
        public TextBehaviour Text => counterText;
        #endregion
        #region MONOBEHAVIOUR_METHODS
        protected override void OnInitialize() {
            canvas = GetComponent<Canvas>();
            rectTr = GetComponent<RectTransform>();
            // Position and LocalPosition read and write through tr, assigned here.
            tr = GetComponent<Transform>();
            if( background ) {
                // Starting size, kept as the base that SetValue widens from.
                backgroundSizeDelta = background.sizeDelta;
            }
        }
        #endregion
        #region PUBLIC_METHODS
        public void SetRendered( bool isRendered ) {
            SetRendered( isRendered, false );
        }
        /// <summary>
        /// Instant mode toggles the canvas directly and cancels any running fade, restoring the
        /// text color. Otherwise the canvas is activated before fading in, and hiding only fades
        /// the text, leaving the canvas active.
        /// </summary>
        public void SetRendered( bool isRendered, bool instant ) {
            this.isRendered = isRendered;
            if( instant ) {
                canvas.gameObject.SetActive( isRendered );
                if( counterText && counterText.IsFading ) {
                    counterText.StopFade();
                    counterText.ResetColor();
                }
            } else {
                if( isRendered ) {
                    canvas.gameObject.SetActive( true ); // Always set it to active
                }
                if( counterText ) {
                    if( isRendered ) {
                        counterText.FadeIn();
                    } else {
                        counterText.FadeOut();
                    }
                }
            }
        }
        /// <summary>
        /// Turning infinite off redraws the stored value; turning it on replaces the text with the
        /// dash.
        /// </summary>
        public void SetInfinite( bool infinite ) {
            this.infinite = infinite;
            if( !infinite ) {
                SetValue( this.value );
                return;
            }
            if( counterText ) {
                counterText.SetString( infiniteSymbol );
            }
        }
        public void SetValue( int value ) {
            // Negative input becomes 0; ModifyValue(-5) on a value of 3 stores 0.
            if( value < 0 ) { value = 0; }
            this.value = value;
            if( infinite ) { return; }

            // Check for supplied text string
            if( counterText ) {
                counterText.SetString( value.ToString() );
            }

            // Scale the background if there is one
            if( background ) {
                // Counts extra characters beyond the first: 0–9 adds none, 10–99 adds one, 100 and
                // above adds two. Example: backgroundCharWidth 8 and value 42 widen the background
                // by 8.
                int digits = 2;
                if( value < 10 ) {
                    digits = 0;
                } else if( value < 100 ) {
                    digits = 1;
                }
                float backgroundAddedWidth = backgroundCharWidth * digits;
                background.sizeDelta = new Vector2( backgroundSizeDelta.x + backgroundAddedWidth, backgroundSizeDelta.y );
            }
        }
        public void ModifyValue( int value ) {
            // Relative change that goes through SetValue's clamp and redraw.
            SetValue( this.value + value );
        }
        #endregion
    }
}
