namespace Elnevel.Sound
{
    /// <summary>
    /// How a sound asset picks the next of its clips.
    /// </summary>
    public enum SoundClipOrder
    {
        Ordered,
        Linear,
        RandomPick,
        RandomOrder,
        RandomNoRepeat
    }
}
