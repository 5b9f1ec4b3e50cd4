namespace Elnevel.World.Rooms
{
    /// <summary>
    /// Raised by a RoomListener with the room it entered, made active or left.
    /// </summary>
    public delegate void OnRoomEvent(Room room);
}
