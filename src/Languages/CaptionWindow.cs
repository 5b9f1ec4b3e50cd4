/*
 * Window that holds the caption channel objects. Closing it stops all captions through the
 * CaptionManager before the base close runs, and ClearChannels forwards to the same call.
 */
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Languages {
    public class CaptionWindow : UIWindow {
        #region GLOBAL_VARIABLES
        [SerializeField] private RectTransform channelParentTr;
        #endregion
        #region GETTERS
        private CaptionManager CaptionManager => GameManager.CaptionManager;
        #endregion
        public void AttachChannel( CaptionChannel channel ) {
            if( channelParentTr ) {
                channel.Transform.SetParent( channelParentTr );
                // Scale is reset to one because reparenting keeps world scale, which could leave
                // the channel scaled oddly under the UI parent.
                channel.Transform.localScale = Vector3.one;
            }
        }
        public void ClearChannels() {
            CaptionManager.ClearChannels();
        }
        public override void CloseWindow() {
            CaptionManager.ClearChannels();
            base.CloseWindow();
        }
    }
}
