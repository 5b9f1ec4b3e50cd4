/*
 * Represents one save-slot row. The owning menu fills its labels, version color and thumbnail
 * through the setters and records its slot index. Pointer events track hovering, the menu sets the
 * selected flag, and UpdateHighlight, which the menu calls every frame, fades the highlight image
 * toward the color for the current state. Colors come from whichever of the two menu references is
 * assigned, with the load menu used first when both are.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Elnevel.UI
{
    [RequireComponent(typeof(Canvas))]
    public class SaveSlotPanel : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Raised only when the pointer enters a panel that isn't already hovered; the save menu
        /// attaches its hover sound here.
        /// </summary>
        public System.Action OnHoverSelect;

        [SerializeField] LoadGameMenu loadGameMenu;
        [SerializeField] SaveGameMenu saveGameMenu;

        [SerializeField] TextBehaviour slotLabel;
        [SerializeField] TextBehaviour slotIndex;
        [SerializeField] TextBehaviour fileName;
        [SerializeField] TextBehaviour fileDescription;
        [SerializeField] TextBehaviour fileDifficulty;
        [SerializeField] TextBehaviour fileVersion;
        [SerializeField] TextBehaviour compatibilityText;
        [SerializeField] RawImage thumbnailImage;
        [SerializeField] CanvasRenderer highlightImage;

        /// <summary>
        /// Stays -1 until SetSlotIndex runs; a quicksave row resets it to -1.
        /// </summary>
        private int slot = -1;
        private bool highlighted = false;
        private bool selected = false;

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!highlighted)
                OnHoverSelect?.Invoke();
            highlighted = true;
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            highlighted = false;
        }
        public void SetSelected(bool selected)
        {
            this.selected = selected;
        }
        public void UpdateHighlight()
        {
            if ((loadGameMenu == null && saveGameMenu == null) || highlightImage == null)
                return;
            ColorBlock colors = loadGameMenu != null ?
                loadGameMenu.HighlightColors :
                saveGameMenu.HighlightColors;
            
            // Find the color for this slot.
            Color targetColor = colors.normalColor;
            // Selected outranks hovered, so a selected row keeps its color while under the
            // pointer.
            if (selected) targetColor = colors.selectedColor;
            else if (highlighted) targetColor = colors.highlightedColor;

            // Compute fade amount.
            float deltaTime = Mathf.Min(0.1f, Time.unscaledDeltaTime) / colors.fadeDuration;
            Color fadeColor = highlightImage.GetColor();
            fadeColor.r = Mathf.MoveTowards(fadeColor.r, targetColor.r, deltaTime);
            fadeColor.g = Mathf.MoveTowards(fadeColor.g, targetColor.g, deltaTime);
            fadeColor.b = Mathf.MoveTowards(fadeColor.b, targetColor.b, deltaTime);
            fadeColor.a = Mathf.MoveTowards(fadeColor.a, targetColor.a, deltaTime);
            highlightImage.SetColor(fadeColor);
        }

        public int GetSlot() => slot;
        public void SetSlotIndex(int index)
        {
            slot = index;
            slotIndex.SetString(index.ToString());
        }
        public void SetFileName(string name)
        {
            fileName.SetString(name);
        }
        public void SetFileDescription(string description)
        {
            fileDescription.SetString(description);
        }
        public void SetFileDifficulty(string difficulty, Color color)
        {
            fileDifficulty.SetString(difficulty);
            fileDifficulty.SetColor(color);
        }
        public void SetFileVersion(string version, Color color)
        {
            if (fileVersion)
            {
                fileVersion.SetString(version);
                fileVersion.SetColor(color);
            }
        }
        public void ShowCompatibilityText(bool show)
        {
            if (compatibilityText)
                compatibilityText.gameObject.SetActive(show);
        }
        public void SetThumbnailImage(Texture2D texture)
        {
            if (thumbnailImage)
                thumbnailImage.texture = texture;
        }
        public void SetAsQuicksaveSlot()
        {
            slot = -1;
            slotLabel.SetString("Quick Save");
            slotIndex.SetString("");
        }

        private void OnEnable()
        {
            // Hover and selection are cleared whenever the panel is enabled again, so a reused row
            // doesn't keep its old state.
            highlighted = false;
            selected = false;
        }
        private void OnDisable()
        {
            // Disabling the panel, which also happens when its object is destroyed, destroys the
            // assigned thumbnail texture, so each texture passed to SetThumbnailImage belongs to
            // this panel.
            if (thumbnailImage != null)
                Destroy(thumbnailImage.texture);
        }
        private void Awake()
        {
            // Starts the highlight at the normal color; when both menus are assigned, the save
            // menu's color is applied last and wins.
            if (!highlightImage)
                return;
            if (loadGameMenu)
                highlightImage.SetColor(loadGameMenu.HighlightColors.normalColor);
            if (saveGameMenu)
                highlightImage.SetColor(saveGameMenu.HighlightColors.normalColor);
        }
    }
}
