/*
 * Compares the target object's own activeSelf flag with activeState; None falls to the default arm
 * and behaves like Active.
 */
using UnityEngine;

namespace Elnevel.Logic
{
	public class LogicConditionActive : LogicCondition
	{
		public enum ActiveStates
		{
			None,
			Active,
			Inactive
		}

		[Header("Conditions")]
		[SerializeField]
		private ActiveStates activeState;

		public override bool GetResult()
		{
			bool hasValue = activeState switch
			{
				ActiveStates.Active => target.activeSelf,
				ActiveStates.Inactive => !target.activeSelf,
				_ => target.activeSelf
			};
			return GetResult(hasValue);
		}
	}
}
