// Stand-in for UnityEngine.EventSystems.EventSystem, UIBehaviour, BaseRaycaster and the event data types (Unity UI package).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public abstract partial class UIBehaviour : MonoBehaviour
    {
    }

    public abstract partial class BaseRaycaster : UIBehaviour
    {
    }

    /// <summary>
    /// Holds the selected object. The current one is the one set, else the first live EventSystem found.
    /// </summary>
    public partial class EventSystem : UIBehaviour
    {
        static EventSystem s_Current;
        GameObject m_Selected;

        public static EventSystem current
        {
            get
            {
                if (s_Current == null) s_Current = FindObjectOfType<EventSystem>();
                return s_Current;
            }
            set => s_Current = value;
        }

        public GameObject currentSelectedGameObject => m_Selected;
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting)
            {
                Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
                return;
            }
            alreadySelecting = true;
            m_Selected = selected;
            alreadySelecting = false;
        }

        // ---- host side: the input module's pointer, moved by the host ----
        PointerEventData m_Pointer;
        GameObject m_PointerOver;

        /// <summary>
        /// The pointer is now over OVER at the screen POSITION: as the hovered object changes, the
        /// objects it leaves (from the old one up to the parent both share) get OnPointerExit and
        /// the ones it enters get OnPointerEnter, each on every enabled handler of theirs.
        /// </summary>
        public void SetPointerOver(GameObject over, Vector2 position)
        {
            m_Pointer ??= new PointerEventData(this);
            m_Pointer.position = position;
            if (m_PointerOver == over) return;
            Transform shared = null;
            for (Transform t = over != null ? over.transform : null; t != null && shared == null; t = t.parent)
                if (m_PointerOver != null && m_PointerOver.transform.IsChildOf(t)) shared = t;
            for (Transform t = m_PointerOver != null ? m_PointerOver.transform : null; t != null && t != shared; t = t.parent)
                foreach (IPointerExitHandler h in Handlers<IPointerExitHandler>(t)) h.OnPointerExit(m_Pointer);
            m_PointerOver = over;
            for (Transform t = over != null ? over.transform : null; t != null && t != shared; t = t.parent)
                foreach (IPointerEnterHandler h in Handlers<IPointerEnterHandler>(t)) h.OnPointerEnter(m_Pointer);
        }

        static List<T> Handlers<T>(Transform t)
        {
            var list = new List<T>();
            foreach (Component c in t.GetComponents<Component>())
                if (c is T h && (!(c is Behaviour b) || b.isActiveAndEnabled)) list.Add(h);
            return list;
        }

        /// <summary>
        /// Whether a UI graphic lies under the mouse (Input.mousePosition) for any active
        /// GraphicRaycaster.
        /// </summary>
        public bool IsPointerOverGameObject()
        {
            var data = new PointerEventData(this) { position = Input.mousePosition };
            var results = new List<RaycastResult>();
            foreach (GraphicRaycaster raycaster in FindObjectsOfType<GraphicRaycaster>())
            {
                if (!raycaster.isActiveAndEnabled) continue;
                raycaster.Raycast(data, results);
                if (results.Count > 0) return true;
            }
            return false;
        }
    }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public partial class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
    }

    /// <summary>A graphic hit by a raycaster.</summary>
    public partial struct RaycastResult
    {
        public GameObject gameObject;
        public float distance;
        public Vector3 worldPosition;
        public Vector3 worldNormal;
    }

    public partial interface IEventSystemHandler { }
    public partial interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public partial interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }

    /// <summary>Named by src/ only in a `using static`; holds nothing yet.</summary>
    public partial class EventTrigger : MonoBehaviour
    {
    }
}
