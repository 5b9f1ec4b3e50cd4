namespace Elnevel.World.Rooms
{
    /// <summary>
    /// The side of a room portal, as the int direction RoomPortal.SetRoom takes: room1 sits on the
    /// positive side and room2 on the negative side.
    /// </summary>
    public static class TraversalDirection
    {
        public const int Positive = 1;
        public const int Negative = -1;
    }
}
