/*
 * An entity component holding a list of damage target modifiers and trying each one against a
 * damage target. The list is created lazily on the first add and filled from the serialized start
 * configs at initialization. At runtime it changes either through direct add and remove calls or
 * through the targetModifier entity property. That property's setter adds or removes by arithmetic
 * operation, and its getter reports 1 when any modifier is present.
 */
using System.Collections.Generic;
using Elnevel.Entity.Effects;
using Elnevel.Rendering;
using Elnevel.Sound;
using Elnevel.UI;
using UnityEngine;

namespace Elnevel.Entity
{
    public class EntityCombat : EntityComponent
    {
        private static readonly PropertyName componentId = "component_combat";

        private static readonly PropertyName targetModifierPropertyId = "targetModifier";

        [SerializeField]
        private EntityDamageTargetConfig[] startModifiers;

        /// <summary>
        /// Null until the first add; every access checks HasCreatedTargetModifierList or goes
        /// through GetOrCreateTargetModifierList first.
        /// </summary>
        protected List<EntityDamageTargetProperty> targetModifierList;

        protected bool HasCreatedTargetModifierList { get; private set; }

        public override PropertyName GetComponentId()
        {
            return componentId;
        }

        override protected void OnEntityInitialize()
        {
            // Each config's property goes through AddTargetModifier, so a property returned by two
            // configs is stored only once.
            int startModifierCount = startModifiers.Length;
            if(startModifierCount > 0)
            {
                for(int i = 0; i < startModifierCount; i++)
                {
                    AddTargetModifier(startModifiers[i].GetOrCreateProperty());
                }
            }
        }

        override protected void AddProperties()
        {
            // Routes writes of this entity property to SetTargetModifierValue and reads to
            // GetTargetModifierResult.
            AddProperty(new EntityProperty(targetModifierPropertyId, SetTargetModifierValue, GetTargetModifierResult));
        }

        public void AddTargetModifier(EntityDamageTargetProperty property)
        {
            GetOrCreateTargetModifierList();
            
            // Duplicates are ignored, so a single Remove is enough to take a property back out.
            if(!targetModifierList.Contains(property))
            {
                targetModifierList.Add(property);
            }
        }

        private bool GetOrCreateTargetModifierList()
        {
            if(!HasCreatedTargetModifierList)
            {
                targetModifierList = new List<EntityDamageTargetProperty>();
                HasCreatedTargetModifierList = true;
            }
            return HasCreatedTargetModifierList;
        }

        public bool TryApplyModifiers(EntityBehaviour target, EntityBehaviour instigator, DamageEventInfo damageEvent)
        {
            bool applied = false;

            if(HasCreatedTargetModifierList && target)
            {
                int targetModifierCount = targetModifierList.Count;
                if(targetModifierCount > 0)
                {
                    // Does not stop at the first success: every modifier gets a try, and the
                    // result is true if at least one applied. Without a list or a target nothing
                    // runs and false is returned.
                    for(int i = 0; i < targetModifierCount; i++)
                    {
                        if(targetModifierList[i].TryApplyModifier(target, instigator, damageEvent))
                        {
                            applied = true;
                        }
                    }
                }
            }

            return applied;
        }

        public void RemoveTargetModifier(EntityDamageTargetProperty property)
        {
            if(HasCreatedTargetModifierList && targetModifierList.Contains(property))
            {
                targetModifierList.Remove(property);
            }
        }

        private EntityPropertyResult GetTargetModifierResult()
        {
            EntityPropertyResult result = EntityPropertyResult.Default;
            // Reports presence, not count: 0 for no list or an empty list, and 1 otherwise, so
            // three modifiers still give 1.
            result.intValue = (!HasCreatedTargetModifierList || targetModifierList.Count <= 0) ? 0 : 1;
            return result;
        }

        private void SetTargetModifierValue(EntityPropertyParams propertyParams)
        {
            MathArithmeticOperation operation = propertyParams.operation;
            // Only an EntityDamageTargetConfig is acted on; any other object, and any operation
            // other than Add or Subtract, is ignored.
            if(propertyParams.objectValue)
            {
                if(propertyParams.objectValue is EntityDamageTargetConfig targetModifierConfig)
                {
                    // Subtract can only remove what Add stored if the config returns a property
                    // that the list's Contains check sees as equal.
                    EntityDamageTargetProperty targetModifier = targetModifierConfig.GetOrCreateProperty();
                    if(operation == MathArithmeticOperation.Add)
                    {
                        AddTargetModifier(targetModifier);
                    }
                    else if(operation == MathArithmeticOperation.Subtract)
                    {
                        RemoveTargetModifier(targetModifier);
                    }
                }
            }
        }
    }
}
