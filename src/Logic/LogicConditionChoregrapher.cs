/*
 * Passes when the target has a LogicChoreographer that has played while requirePlayed is set, or
 * whose current state equals logicState; otherwise it fails.
 */
using UnityEngine;

namespace Elnevel.Logic
{
	public class LogicConditionChoregrapher : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private bool requirePlayed;
		[SerializeField]
		private LogicStates logicState;

		public override bool GetResult()
		{
			if(target.TryGetComponent<LogicChoreographer>(out LogicChoreographer choregrapher))
			{
				if(requirePlayed && choregrapher.HasPlayed)
					return GetResult(true);

				if(logicState == choregrapher.CurrentState)
					return GetResult(true);
			}

			return GetResult(false);
		}
	}
}
