/*
 * Passes only when the target AI has a Think component with a converse task that is in a
 * conversation.
 */
using UnityEngine;
using Elnevel.AI;
using Elnevel.AI.Tasks;
using Elnevel.Entity;

namespace Elnevel.Logic
{
	public class LogicConditionAIConverse : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private bool inConversation;
		[SerializeField]
		[EnumMask]
		private AIConverseActions converseActions;

		public override bool GetResult()
		{
			if(target.TryFindEntity(out AIEntity entity) && entity.HasComponent(Entity.AI.AIComponentFlags.Think) && entity.Think.TryGetConverseTask(out AIConverseTask converseTask))
			{
				if(converseTask.InConversation)
				{
					// With inConversation set, any conversation passes; otherwise the task must be
					// in one of the masked converseActions.
					if(this.inConversation)
						return GetResult(true);
					
					if(converseTask.InAction(converseActions))
						return GetResult(true);
				}
			}
			
			return GetResult(false);
		}
	}
}
