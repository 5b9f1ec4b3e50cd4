/*
 * Model asset whose only content is an optional VisibilityConfig, which GetVisibilityLevel
 * delegates to.
 */
using UnityEngine;

namespace Elnevel.Entity
{
    [CreateAssetMenu(fileName = "Model", menuName = "Entity/Model")]
    public class EntityModelConfig : ScriptableObject
    {
        #region VISIBILITY

        [SerializeField] private VisibilityConfig visibility = null;

        public VisibilityConfig VisibilityConfig => visibility;

        public VisibilityLevel GetVisibilityLevel(float value)
        {
            if (visibility)
            {
                return visibility.GetVisibilityLevel(value);
            }
            // Without an assigned VisibilityConfig, every value maps to VisibilityLevel.None.
            return VisibilityLevel.None;
        }
        #endregion
    }
}
