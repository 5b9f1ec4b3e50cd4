/*
 * Extension helpers: a membership test for damage type asset arrays, and flag operations that
 * DamageEventInfo uses to add, remove or replace critical and condition flags.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using CreateAssetMenuAttribute = UnityEngine.CreateAssetMenuAttribute;

namespace Elnevel
{
    public static class DamageHelper
    {
        /// <summary>
        /// Linear scan using Unity's == on assets. An empty array returns false, and a null array
        /// throws on Length.
        /// </summary>
        public static bool Contains(this DamageTypeConfig[] damageTypes, DamageTypeConfig damageType)
        {
            int damageTypeCount = damageTypes.Length;
            if (damageTypeCount > 0)
            {
                for (int i = 0; i < damageTypeCount; i++)
                {
                    if (damageType == damageTypes[i])
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        
        /// <summary>
        /// Add and Remove modify flags1 through the ref and return the new value. Equal and any
        /// unlisted operation return flags2. Example: Add with flags1 A and flags2 B stores and
        /// returns A|B.
        /// </summary>
        public static DamageCriticalFlags ApplyOperation(this ref DamageCriticalFlags flags1, DamageCriticalFlags flags2, MathEnumOperationFlags operation)
        {
            return operation switch
            {
                MathEnumOperationFlags.Equal => flags2,
                MathEnumOperationFlags.Add => flags1 |= flags2,
                MathEnumOperationFlags.Remove => flags1 &= ~flags2,
                _ => flags2
            };
        }
        
        public static DamageConditionFlags ApplyOperation(this ref DamageConditionFlags flags1, DamageConditionFlags flags2, MathEnumOperationFlags operation)
        {
            return operation switch
            {
                MathEnumOperationFlags.Equal => flags2,
                MathEnumOperationFlags.Add => flags1 |= flags2,
                MathEnumOperationFlags.Remove => flags1 &= ~flags2,
                _ => flags2
            };
        }
    }
}
