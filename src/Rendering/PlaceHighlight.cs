/*
 * Tints a placement preview's renderers with one of two colors depending on whether placement is
 * valid, and can track trigger colliders that overlap it. Callers report validity through
 * SetValidState, which recolors only when the state changes, while Start applies the initial
 * color. When checkEncroach is set, trigger enter and exit events add and remove colliders in a
 * set that InCollider reads and Clear empties.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Elnevel.Rendering
{
    public class PlaceHighlight : MonoBehaviour
    {
        [SerializeField]
        private RendererGroup rendererGroup;
        [SerializeField]
        private Color validColor = Color.white;
        [SerializeField]
        private Color invalidColor = Color.red;
        [SerializeField]
        private bool checkEncroach;


        /// <summary>
        /// Shader property ID cached once for all instances and passed to the renderer group when
        /// setting the material color.
        /// </summary>
        private static readonly int colorProp = Shader.PropertyToID("_Color");
        private bool isValid;
        /// <summary>
        /// Created in Awake only when checkEncroach is set; holds colliders currently inside the
        /// trigger.
        /// </summary>
        private HashSet<Collider> touchSet;


        public bool InCollider
        {
            get
            {
                return touchSet.Count > 0;
            }
        }


        private void Awake()
        {
            if (checkEncroach)
            {
                touchSet = new HashSet<Collider>();
            }
        }

        // Start is called before the first frame update
        private void Start()
        {
            if (rendererGroup)
            {
                // isValid starts false, so unless SetValidState(true) ran before Start, the
                // preview begins in invalidColor.
                Color color = isValid ? validColor : invalidColor;
                rendererGroup.SetMaterialColor(colorProp, color);
            }
        }


        public void SetValidState(bool valid)
        {
            // Skips redundant recoloring when the state is unchanged.
            if (isValid == valid)
            {
                return;
            }

            if (rendererGroup)
            {
                Color color = valid ? validColor : invalidColor;
                rendererGroup.SetMaterialColor(colorProp, color);
            }
            isValid = valid;
        }


        public void Show()
        {
            gameObject.SetActive(true);
        }

        public void Hide()
        {
            gameObject.SetActive(false);
        }

        public void Clear()
        {
            // Forgets all tracked overlaps, so InCollider reads false until new trigger entries
            // arrive.
            if (checkEncroach)
            {
                touchSet.Clear();
            }
        }


        private void OnTriggerEnter(Collider other)
        {
            if (checkEncroach)
            {
                // Being a set, repeated enter events for the same collider count it once.
                touchSet.Add(other);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (checkEncroach)
            {
                touchSet.Remove(other);
            }
        }
    }
}
