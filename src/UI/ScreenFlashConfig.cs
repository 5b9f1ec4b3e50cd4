using UnityEngine;

namespace Elnevel.UI
{
    /// <summary>
    /// A screen flash played by effects, weapons and beast forms. The channel picks the flash
    /// controller: 0 the main one, 1 the HUD's.
    /// </summary>
    [CreateAssetMenu(menuName = "Game/UI/Screen Flash", fileName = "Screen Flash")]
    public class ScreenFlashConfig : ScriptableObject
    {
        [SerializeField] private int flashChannelIndex;
        [SerializeField] private FlashParams flash = new FlashParams();

        public int FlashChannelIndex => flashChannelIndex;
        public FlashParams Flash => flash;
    }
}
