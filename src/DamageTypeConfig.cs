/*
 * Asset naming one damage type by a string id. DamageHelper.Contains matches these assets with ==,
 * not by typeId.
 */
using UnityEngine;

namespace Elnevel
{
    [CreateAssetMenu(fileName = "DamageType", menuName = "Entity/Effects/Damage Type")]
    public class DamageTypeConfig : ScriptableObject
    {
        [SerializeField] private string typeId;
        
        public string TypeId => typeId;
    }
}
