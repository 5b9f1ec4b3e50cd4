/*
 * Passes when the counter value lies in the inclusive range minValue to maxValue, which with both
 * defaults at 1 means exactly 1; a missing counter fails.
 */
using UnityEngine;

namespace Elnevel.Logic
{
	public class LogicConditionCompare : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private LogicCounter counter;
		[SerializeField]
		private int minValue = 1;
		[SerializeField]
		private int maxValue = 1;

		public override bool GetResult()
		{
			if(counter)
			{
				bool isEqual = counter.Value >= minValue && counter.Value <= maxValue;
				return GetResult(isEqual);
			}
			
			return GetResult(false);
		}
	}
}
