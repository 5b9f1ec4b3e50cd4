namespace Elnevel.World.Rooms
{
    /// <summary>
    /// The layer a room sits on. Room.CompareTo sorts by this value and the lower one wins, so
    /// Global comes last: a listener inside a room's cell picks that room over the global room,
    /// which every listener counts as a candidate.
    /// </summary>
    public enum RoomLayers
    {
        Indoors,
        Outdoors,
        Global
    }
}
