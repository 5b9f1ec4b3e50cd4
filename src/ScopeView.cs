/*
 * Empty Unity component type that can be attached but adds no behaviour.
 */
using UnityEngine;

namespace Elnevel
{
    namespace World
    {
        public class ScopeView : MonoBehaviour
        {
        }
    }
}
