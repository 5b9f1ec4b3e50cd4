/*
 * Asset holding one serialized blood color, exposed read-only through BloodColor for other
 * configs.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "BloodConfig", menuName = "Entity/BloodConfig")]
    public class EntityBloodConfig : ScriptableObject
    {
        [SerializeField] Color bloodColor;

        public Color BloodColor => bloodColor;
    }
}
