// Stand-in for UnityEngine.RectTransform and UnityEngine.RectTransformUtility (Unity engine, UI layout).
namespace UnityEngine
{
    /// <summary>
    /// A Transform with a rectangle. The local position is the stored truth: anchoredPosition is the
    /// local position less the anchor reference point in the parent's rect; rect's size is the parent
    /// rect's size times the anchor spread plus sizeDelta. Changing anchors or pivot keeps anchoredPosition.
    /// </summary>
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        Vector2 m_anchorMin = new Vector2(0.5f, 0.5f), m_anchorMax = new Vector2(0.5f, 0.5f), m_pivot = new Vector2(0.5f, 0.5f);
        Vector2 m_sizeDelta = new Vector2(100f, 100f);

        Rect ParentRect => parent is RectTransform p ? p.rect : Rect.zero;

        Vector2 AnchorReference
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * Mathf.Lerp(m_anchorMin.x, m_anchorMax.x, m_pivot.x),
                                   pr.y + pr.height * Mathf.Lerp(m_anchorMin.y, m_anchorMax.y, m_pivot.y));
            }
        }

        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (m_anchorMax.x - m_anchorMin.x) + m_sizeDelta.x,
                                           pr.height * (m_anchorMax.y - m_anchorMin.y) + m_sizeDelta.y);
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 anchoredPosition
        {
            get { Vector3 lp = localPosition; Vector2 r = AnchorReference; return new Vector2(lp.x - r.x, lp.y - r.y); }
            set { Vector2 r = AnchorReference; localPosition = new Vector3(value.x + r.x, value.y + r.y, localPosition.z); }
        }

        public Vector2 sizeDelta { get => m_sizeDelta; set => m_sizeDelta = value; }
        public Vector2 anchorMin { get => m_anchorMin; set { Vector2 a = anchoredPosition; m_anchorMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => m_anchorMax; set { Vector2 a = anchoredPosition; m_anchorMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => m_pivot; set { Vector2 a = anchoredPosition; m_pivot = value; anchoredPosition = a; } }

        /// <summary>Makes the rect's size along the axis equal to size, keeping the anchors.</summary>
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            Rect pr = ParentRect;
            float parentSize = i == 0 ? pr.width : pr.height;
            Vector2 sd = m_sizeDelta;
            sd[i] = size - parentSize * (m_anchorMax[i] - m_anchorMin[i]);
            m_sizeDelta = sd;
        }

        /// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }

        /// <summary>Positions are computed when read, so there is nothing to bring up to date.</summary>
        public void ForceUpdateRectTransforms() { }
    }

    public static partial class RectTransformUtility
    {
        /// <summary>
        /// The point of the rect's plane under a screen point, in the rect's local space. With no camera
        /// (overlay canvas) screen space is world space; else the camera's ray meets the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            localPoint = rect.InverseTransformPoint(world);
            return true;
        }

        internal static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (cam == null)
            {
                worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
                return true;
            }
            Ray ray = cam.ScreenPointToRay(screenPoint);
            Plane plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) return false;
            worldPoint = ray.GetPoint(enter);
            return true;
        }
    }
}
