// Stand-in for UnityEngine.UI layout components, CanvasScaler, GraphicRaycaster and UnityEngine.RectOffset (Unity UI package): they hold their settings.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>Insets from the sides of a rectangle.</summary>
    [System.Serializable]
    public partial class RectOffset
    {
        public int top { get; set; }
        public int bottom { get; set; }
    }
}

namespace UnityEngine.UI
{
    public abstract partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
    }

    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
    }

    public partial class AspectRatioFitter : UIBehaviour
    {
        public float aspectRatio { get; set; } = 1f;
    }

    /// <summary>Layout is not computed here (nothing is drawn): rebuilding has nothing to do.</summary>
    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    public partial class CanvasScaler : UIBehaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    /// <summary>
    /// Finds the graphics of its canvas under a screen point: active, enabled, raycast targets not
    /// under a CanvasGroup that lets no raycasts through, whose rect holds the point (through the canvas's
    /// camera unless the canvas is a screen overlay). Nearest first.
    /// </summary>
    public partial class GraphicRaycaster : BaseRaycaster
    {
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            Canvas canvas = GetComponent<Canvas>();
            if (canvas == null) return;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var found = new List<RaycastResult>();
            foreach (Graphic g in GetComponentsInChildren<Graphic>())
            {
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null || BlockedByGroup(g.transform)) continue;
                RectTransform rt = g.rectTransform;
                if (!RectTransformUtility.ScreenPointToWorldPointInRectangle(rt, eventData.position, cam, out Vector3 world)) continue;
                Vector3 local = rt.InverseTransformPoint(world);
                if (!rt.rect.Contains(new Vector2(local.x, local.y))) continue;
                float distance = cam == null ? 0f : Vector3.Distance(cam.transform.position, world);
                found.Add(new RaycastResult
                {
                    gameObject = g.gameObject,
                    distance = distance,
                    worldPosition = world,
                    worldNormal = rt.rotation * Vector3.back
                });
            }
            found.Sort((a, b) => a.distance.CompareTo(b.distance));
            resultAppendList.AddRange(found);
        }

        bool BlockedByGroup(Transform t)
        {
            for (; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled && !group.blocksRaycasts) return true;
            }
            return false;
        }
    }
}
