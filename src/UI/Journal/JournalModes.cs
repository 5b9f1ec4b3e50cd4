namespace Elnevel.UI.Journal
{
    /// <summary>
    /// What the journal is open for, which decides the layout its windows and panels apply.
    /// </summary>
    public enum JournalModes
    {
        Open,
        Diagram,
        Animation,
        ExamineItem,
        ExamineReadable
    }
}
