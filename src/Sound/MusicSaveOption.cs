namespace Elnevel.Sound
{
    /// <summary>
    /// Which track a save records: the one playing now, or the last one before it.
    /// </summary>
    public enum MusicSaveOption
    {
        Active,
        Last
    }
}
