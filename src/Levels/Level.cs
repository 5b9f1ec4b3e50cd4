/*
 * Declares spawn lists as untyped object arrays, a transition record and a parameterless delegate
 * type; the arrays are null until assigned.
 */
namespace Elnevel.Levels
{
    public struct LevelSpawnData
    {
        public object[] ai;
        public object[] corpses;
        public object[] pickups;
        public object[] props;
    }

    public struct LevelTransitionInfo
    {
        public string targetLevel;
        public int connectionId;
        public int doorType;
        public int direction;
    }

    public delegate void OnLevelLoaded();
}
