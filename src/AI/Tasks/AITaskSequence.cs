/*
 * Holds a serialized array of task events alongside a runtime task list filled by AddTask, and
 * TaskCount counts only that list.
 */
using System.Collections.Generic;

namespace Elnevel.AI.Tasks {
	[System.Serializable]
	public class AITaskSequence {
		public AITaskEvent[] tasks;
		private List<AITask> taskList = new List<AITask>();
		private int currentTaskIndex;

		public int TaskCount => taskList.Count;

		public void AddTask(AITask task) {
			taskList.Add(task);
		}

		public void Update(float deltaTime) {

		}
	}
}
