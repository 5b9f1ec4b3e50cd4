namespace Elnevel.World.Rooms
{
    /// <summary>
    /// The layer a room sits on.
    /// </summary>
    public enum RoomLayers
    {
        Global,
        Indoors,
        Outdoors
    }
}
