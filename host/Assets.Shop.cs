using Elnevel.UI;
using TMPro;
using UnityEngine;
using static Elnevel.Host.Build;

namespace Elnevel.Host
{
    /// <summary>
    /// The merchant scale's assets: the texture its receipt paper shows, and the receipt printer
    /// prefab, a camera drawing a canvas of listings into that texture.
    /// </summary>
    internal sealed partial class Assets
    {
        private RenderTexture receiptTexture;

        /// <summary>The receipt paper: 256 pixels wide, 1024 high for its full length.</summary>
        public RenderTexture ReceiptTexture => receiptTexture ??= new RenderTexture(256, 1024, 0) { name = "Receipt" };

        /// <summary>
        /// The receipt printer under <paramref name="parent"/>: a camera rendering into the receipt
        /// texture, and a canvas before it with the item and value columns, their row templates
        /// (inactive, copied for each listing) and fillers below the last row, and the total; its
        /// lines are the game's text lines, which the host's readout reads.
        /// </summary>
        public ShopReceiptUI ReceiptPrinter(Transform parent)
        {
            GameObject go = Go("Receipt Printer", parent, new Vector3(0f, -10f, 0f));
            Camera cam = Go("Receipt Camera", go.transform, new Vector3(0f, 0f, -1f)).AddComponent<Camera>();
            cam.orthographic = true;
            cam.targetTexture = ReceiptTexture;
            GameObject canvasGo = Go("Receipt Canvas", go.transform);
            canvasGo.AddComponent<RectTransform>();
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = cam;
            RectTransform items = Widget<RectTransform>(canvasGo.transform, "Items"), values = Widget<RectTransform>(canvasGo.transform, "Values");
            return Add<ShopReceiptUI>(canvasGo, ("cam", cam), ("itemTemplate", Row(items, "Receipt Item")), ("valueTemplate", Row(values, "Receipt Value")),
                ("itemsList", items), ("itemsFiller", Widget<RectTransform>(items, "Filler")),
                ("valuesList", values), ("valuesFiller", Widget<RectTransform>(values, "Filler")),
                ("totalText", TextLine(canvasGo.transform, "Receipt Total").GetComponent<TextMeshProUGUI>()));
        }

        /// <summary>A row template: a line of text, inactive until copied.</summary>
        private static GameObject Row(Transform list, string name)
        {
            GameObject row = TextLine(list, name).gameObject;
            row.SetActive(false);
            return row;
        }
    }
}
