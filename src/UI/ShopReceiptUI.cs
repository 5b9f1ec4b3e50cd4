/*
 * Builds a receipt from cloned item and value rows placed under two parallel list transforms, sets
 * a total line, and reports how far down the screen the list ends. Callers add listings and then
 * call UpdateCanvas so that the layout is rebuilt before GetReceiptLength is read. Clear destroys
 * every row that was added.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Elnevel.UI
{
    public class ShopReceiptUI : MonoBehaviour
    {
        [SerializeField] private Camera cam;
        [SerializeField] private GameObject itemTemplate;
        [SerializeField] private GameObject valueTemplate;
        [SerializeField] private RectTransform itemsList;
        [SerializeField] private RectTransform itemsFiller;
        [SerializeField] private RectTransform valuesList;
        [SerializeField] private RectTransform valuesFiller;
        [SerializeField] private TextMeshProUGUI totalText;
        private readonly List<GameObject> spawnedElements = new List<GameObject>();
        
        public float GetReceiptLength() {
            // Screen-space y of the items filler as seen by cam; it only reflects new rows after
            // UpdateCanvas.
            return cam.WorldToScreenPoint(itemsFiller.position).y;
        }

        public void Clear() {
            foreach (var e in spawnedElements) {
                // Unity destroys these at the end of the frame, so they still count in a layout
                // rebuilt during the same frame.
                Destroy(e);
            }
            
            spawnedElements.Clear();
        }

        public void AddListing(string itemText, string valueText) {
            // Clones are activated because they copy the template's active state, and a clone
            // without a TextMeshProUGUI keeps the template's text.
            var item = Instantiate(itemTemplate, itemsList);
            item.SetActive(true);
            if (item.TryGetComponent(out TextMeshProUGUI itemTextComponent)) {
                itemTextComponent.text = itemText;
            }
            
            var value = Instantiate(valueTemplate, valuesList);
            value.SetActive(true);
            if (value.TryGetComponent(out TextMeshProUGUI valueTextComponent)) {
                valueTextComponent.text = valueText;
            }
            
            spawnedElements.Add(item);
            spawnedElements.Add(value);
        }

        public void SetTotalValue(int value) {
            totalText.text = value.ToString();
        }

        public void UpdateCanvas() {
            LayoutRebuilder.ForceRebuildLayoutImmediate(itemsList);
            LayoutRebuilder.ForceRebuildLayoutImmediate(valuesList);
            Canvas.ForceUpdateCanvases();
        }
    }
}
