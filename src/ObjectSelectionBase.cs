/*
 * Carries Unity's SelectionBase attribute, so clicking a child in the Scene view selects this
 * object.
 */
using UnityEngine;

namespace Elnevel {
    [SelectionBase]
    public class ObjectSelectionBase : MonoBehaviour {

    }
}
