/*
 * Passes on the call in which the last outstanding listed action is pressed; actions may be
 * pressed in any order and on separate calls.
 */
using System.Collections.Generic;
using UnityEngine;
using Elnevel.Input;

namespace Elnevel.Logic
{
	public class LogicConditionInput : LogicCondition
	{
		[Header("Conditions")]
		[SerializeField]
		private InputActions[] actions;

		private bool initialized;
		private List<InputActions> actionList;

		private void SetActions(InputActions[] actions)
		{
			if(this.actionList == null)
				this.actionList = new List<InputActions>();
			
			this.actionList.Clear();
			// The list is copied on the first call, and pressed actions are removed from the copy,
			// so progress carries over between calls while the serialized array stays intact.
			this.actionList.AddRange(actions);
		}

		public override bool GetResult()
		{
			if(!initialized)
			{
				SetActions(actions);
				initialized = true;
			}

			if (actionList.Count > 0)
			{
				// Iterating backwards keeps the remaining indices valid while removing.
				for(int i = actionList.Count - 1; i >= 0; i--)
				{
					if(InputManager.WasPressed(actionList[i]))
						actionList.RemoveAt(i);
				}

				if (actionList.Count > 0)
					return GetResult(false);
				else
					return GetResult(true);
			}

			// An empty list fails here, so an empty array never passes and calls after completion
			// fail too.
			return GetResult(false);
		}
	}
}
