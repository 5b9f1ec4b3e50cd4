/*
 * Music tracks. None, value 0, is the sole member and default.
 */
namespace Elnevel.Sound
{
    public enum MusicTracks
    {
        None
    }
}
