/*
 * Status bar whose fill and color are written to the shader properties _Fill and _FillColor on a
 * copy of the image's material, one copy per bar. SetFillAmount and SetFillColor call
 * TryInitialize first, so the copy exists even if they run before the element initializes. If the
 * image has no material, only FillAmount is updated.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI {
    public class StatusBar : ScreenElement {
        #region GLOBAL_VARIABLES
        [SerializeField] private Image image;
        [SerializeField] private float dampening = 5f;
        #endregion
        #region PRIVATE_VARIABLES
        private const string deltaId = "_Delta", fillId = "_Fill", fillColorId = "_FillColor";
        private float fillValue;
        private float delta, fillTarget, fillTimer, lastFill;
        private Material materialInstance;
        #endregion
        #region GETTERS
        public float FillAmount => fillValue;
        #endregion
        #region MONOBEHAVIOUR_METHODS
        protected override void OnInitialize() {
            // Each bar draws with its own copy of the material, so fill changes show only on
            // this image.
            if( image && image.material ) {
                materialInstance = new Material( image.material );
                image.material = materialInstance;
            }
        }
        #endregion
        public void SetFillAmount( float value ) {
            TryInitialize();
            // Stored and sent as given, without clamping.
            fillValue = value;
            if( materialInstance )
                materialInstance.SetFloat( fillId, value );
        }

        public void SetFillColor( Color value ) {
            TryInitialize();
            if( materialInstance )
                materialInstance.SetColor( fillColorId, value );
        }
    }
}
