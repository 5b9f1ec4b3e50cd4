/*
 * Asset that groups sight cone configs into one array, so they can be assigned as a set.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISightConeSet", menuName = "Configs/AI/Sense/Sight Cone Set", order = 40)]
    public class AISightConeSet : ScriptableObject
    {
        public AISightConeConfig[] cones;
    }
}
