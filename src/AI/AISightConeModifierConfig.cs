/*
 * Asset form of the sight cone settings: cone flags, two angles, two ranges and acuity. All are
 * private serialized fields, and this class has no accessors for them.
 */
using UnityEngine;

namespace Elnevel.AI
{
    [CreateAssetMenu(fileName = "AISightConeModifier", menuName = "AI/Sense/Sight Cone Modifier")]
    public class AISightConeModifierConfig : ScriptableObject
    {
        [EnumMask] [SerializeField] private AISightConeTypes coneFlags;
        [SerializeField] private float angleXZ;
        [SerializeField] private float angleY;
        [SerializeField] private float rangeXZ;
        [SerializeField] private float rangeY;
        [SerializeField] private float acquity;
    }
}
