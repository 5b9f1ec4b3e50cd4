namespace Elnevel.Sound
{
    /// <summary>
    /// Who a sound listener hears for.
    /// </summary>
    public enum SoundListenerType
    {
        None,
        AI,
        Player,
        AISenseAlarm,
        Other
    }
}
