/*
 * An empty MonoBehaviour component with no fields or methods.
 */
using UnityEngine;

namespace Elnevel.Editor
{
  public class GizmosHelper : MonoBehaviour
  {
  }
}
