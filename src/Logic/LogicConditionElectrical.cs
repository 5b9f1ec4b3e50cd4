/*
 * Checks the target's ElectricalBehaviour for the powerCondition flags.
 */
using UnityEngine;

namespace Elnevel.Logic
{
	public class LogicConditionElectrical : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private ElectricalConditionFlags powerCondition = ElectricalConditionFlags.Powered;

		private bool cached;
		private ElectricalBehaviour electrical;
		
		public override bool GetResult()
		{
			// The component is cached once found; while it is missing the condition fails, and the
			// lookup repeats on the next call.
			if(!cached)
			{
				if(target.TryGetComponent(out electrical))
					cached = true;
				else
					return GetResult(false);
			}

			return GetResult(electrical.HasConditions(powerCondition));
		}
	}
}
