using FullSerializer;
using UnityEngine;

namespace Elnevel.Input
{
	/// <summary>
	/// Pairs a key binding with the action it triggers, tagged as version v1 for FullSerializer.
	/// </summary>
	[fsObject("v1")]
    public struct InputKeybindData
    {
		public InputKeybind bind;
		public InputActions action;

		public InputKeybindData(InputKeybind bind, InputActions action)
        {
			this.bind = bind;
			this.action = action;
        }
	}
}
