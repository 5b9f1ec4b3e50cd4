namespace Elnevel.UI.Journal
{
    /// <summary>
    /// Journal sections; a tab or window can hold several.
    /// </summary>
    [System.Flags]
    public enum JournalSectionFlags
    {
        None = 0,
        Status = 1 << 0,
        Research = 1 << 1,
        Anatomy = 1 << 2,
        Pathology = 1 << 3,
        Analysis = 1 << 4,
        Diagnosis = 1 << 5,
        Documents = 1 << 6,
        Files = 1 << 7,
        Keys = 1 << 8,
        Maps = 1 << 9
    }
}
