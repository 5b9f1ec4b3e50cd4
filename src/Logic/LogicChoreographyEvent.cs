/*
 * Per-node hooks: events at a dialogue node's start and completion, plus an extra exit delay.
 */
namespace Elnevel.Logic
{
    [System.Serializable]
    public class LogicChoreographyEvent
    {
        public int sequenceIndex;
        public float exitTimeDelay;
        public LogicEvent OnStart;
        public LogicEvent OnComplete;
        public LogicEvent OnActivate;
    }
}
