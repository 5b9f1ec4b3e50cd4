namespace Elnevel.Players
{
    /// <summary>
    /// What PlayerInteract is doing: selecting interactives (the default), frobbing, carrying,
    /// placing or examining.
    /// </summary>
    public enum InteractMode
    {
        Select,
        Frob,
        Carry,
        Place,
        Examine
    }
}
