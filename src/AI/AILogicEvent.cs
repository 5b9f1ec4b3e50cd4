/*
 * Applies a list of serialized property sets to the global AI state held by the game manager's
 * AIManager whenever Apply is called.
 */
using UnityEngine;

namespace Elnevel.AI
{
    public class AILogicEvent : MonoBehaviour
    {
        [SerializeField] private AILogicEventProperty[] properties;
        private AIManager AIManager => GameManager.AIManager;


        public void Apply(GameObject instigator)
        {
            int propertyCount = properties.Length;
            if (propertyCount > 0)
            {
                // Properties run in array order, so a later entry overrides an earlier one that
                // sets the same global value.
                for (int i = 0; i < propertyCount; i++)
                    ApplyProperty(properties[i], instigator);
            }
        }

        private void ApplyProperty(AILogicEventProperty property, GameObject instigator)
        {
            if (property.SetGlobalAlertLevel)
                AIManager.SetGlobalAlertLevel(property.GlobalAlertLevel);

            if (property.SetGlobalLostContactTime)
                AIManager.SetGlobalLostContactTime(property.GlobalLostContactTime);
        }
    }
}
