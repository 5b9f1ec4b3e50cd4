/*
 * Dialogue run state, per-dialogue progress through sequence index, run time and state,
 * look-target bits and node ordering.
 */
namespace Elnevel.AI.Dialogue
{
    public enum DialogueStates
    {
        None,
        Running,
        Interrupted,
        Completed
    }

    public struct DialogueData
    {
        public int sequenceIndex;
        public float runTime;
        public DialogueStates state;
    }

    /// <summary>
    /// Bits start at 1 &lt;&lt; 1, so Speaker is 2.
    /// </summary>
    public enum DialogueLookFlags
    {
        None            = 0,
        Speaker         = 1 << 1,
        Listeners       = 1 << 2,
        HeadOnly        = 1 << 3
    }

    public enum DialogueNodeOrder
    {
        Linear,
        Random,
        RandomOrder
    }
}
