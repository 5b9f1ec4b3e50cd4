/*
 * Adds an editor-created entity config asset with a faction setting that defaults to civilian.
 */
using UnityEngine;
using Elnevel.AI;

namespace Elnevel.Entity.AI
{
    [CreateAssetMenu(fileName = "AI Template", menuName = "Entities/AI/AI Template", order = 1)]
    public class AITemplate : EntityConfig
    {
        public AIFactionFlags faction   = AIFactionFlags.Civilian;
    }
}
