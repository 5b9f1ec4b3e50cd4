using System;
using Elnevel.Input;

namespace Elnevel
{
    /// <summary>
    /// One input an interactive listens for, and the event it raises when that input is active.
    /// </summary>
    [Serializable]
    public class InteractionAction
    {
        public InputParams input;
        public InteractionEvent OnAction;

        public InteractionAction(InputParams input, InteractionEvent OnAction)
        {
            this.input = input;
            this.OnAction = OnAction;
        }
    }
}
