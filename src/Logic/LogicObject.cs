/*
 * Declares the logic vocabulary: an interface that yields a yes or no result, arithmetic, boolean
 * and comparison operations, startup and run states, touch bits and variable kinds. Structs pair a
 * key with a comparison and value, or a delay with an event.
 */
namespace Elnevel.Logic
{
    public interface ILogicResult
    {
        bool GetResult();
    }

    public enum LogicArithmeticOperation
    {
        Equal = 0,
        Add = 1,
        Subtract = 2,
        Multiply = 3,
        Divide = 4,
    }

    public enum LogicBooleanOperation
    {
        And = 0,
        Or = 1,
        Xor = 2,
    }

    /// <summary>
    /// The order differs from EntityPropertyOperators: here 1 is EqualOrGreaterThan and 2 is
    /// GreaterThan.
    /// </summary>
    public enum LogicEqualOperation
    {
        Equal = 0,
        EqualOrGreaterThan = 1,
        GreaterThan = 2,
        EqualOrLesserThan = 3,
        LesserThan = 4
    }

    public enum LogicStartupTypes
    {
        None = 0,
        Awake = 1,
        Start = 2
    }

    public struct LogicKeyVariableOperation
    {
        public string keyId;
        public LogicEqualOperation operation;
        public float floatValue;
    }

    /// <summary>
    /// None is 0, so a default state is None rather than Running.
    /// </summary>
    public enum LogicStates
    {
        None = 0,
        Running = 1,
        Paused = 2,
        Interrupted = 3,
        Completed = 4,
    }

    [System.Serializable]
    public struct LogicTask
    {
        public float delay;
        public LogicEvent OnActivate;
    }

    /// <summary>
    /// No member is 0; each bit selects one kind of toucher, so Player | AI is 3.
    /// </summary>
    public enum LogicTouchFlags
    {
        Player = 1 << 0,
        AI = 1 << 1,
        Physics = 1 << 2,
    }

    public enum LogicVariableTypes
    {
        Bool = 0,
        Int = 1,
        Float = 2,
        Vector3 = 3,
        String = 4,
    }
}
