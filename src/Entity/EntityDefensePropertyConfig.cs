/*
 * An asset wrapping an array of EntityDefenseProperty rules. Properties returns the serialized
 * array itself, so changes made through it alter the asset's data.
 */
using System;
using UnityEngine;
using UnityEngine.Pool;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "EntityDefenseProperty", menuName = "Entity/Modifiers/Defense Type Property")]
    public class EntityDefensePropertyConfig : ScriptableObject
    {
        [SerializeField]
        private EntityDefenseProperty[] properties;

        public int PropertyCount
        {
            get
            {
                return properties.Length;
            }
        }

        public EntityDefenseProperty[] Properties
        {
            get
            {
                return properties;
            }
        }
    }
}
