namespace Elnevel.Players
{
    /// <summary>
    /// The stages of a teleport trigger's sequence, in the order they run.
    /// </summary>
    public enum PlayerTeleportState
    {
        Entering,
        Teleporting,
        Exiting
    }
}
