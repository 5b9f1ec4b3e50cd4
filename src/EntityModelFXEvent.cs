/*
 * ScriptableObject asset, made from the Animation/Model menu, holding a list of EntityModelFX
 * entries that starts empty rather than null.
 */
using System;
using UnityEngine;

namespace Elnevel
{
    namespace Entity
    {
        [CreateAssetMenu(fileName = "EntityModelFXEvent", menuName = "Animation/Model/Model FX Event")]
        public  class EntityModelFXEvent : ScriptableObject
        {
            [SerializeField]
            private EntityModelFX[] fx = Array.Empty<EntityModelFX>();

            public EntityModelFX[] FX => fx;
        }
    }
}
