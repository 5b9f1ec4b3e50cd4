/*
 * Types for a task event, a task payload, and a three-way bool option.
 */
using System;
using UnityEngine;

namespace Elnevel.AI.Tasks
{
	[Serializable]
	public struct AITaskEvent
	{
		public Elnevel.Entity.AIEntity[]    targets;
		public float        time;
		public AITask       task;
	}

	public struct AITaskData
	{
		public string id;
		public object data;
		public string creatorId;
	}

	public enum AITaskConfigOptionBoolFlags
	{
		/// <summary>
		/// Default is 0, so an unset option reads as Default rather than False.
		/// </summary>
		Default,
		True,
		False
	}
}
