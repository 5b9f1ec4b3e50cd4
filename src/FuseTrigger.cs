/*
 * Unity component whose only state is a private MountedTurret reference.
 */
using UnityEngine;

namespace Elnevel
{
    namespace World
    {
        public class FuseTrigger : MonoBehaviour
        {
            private MountedTurret turret;
        }
    }
}
