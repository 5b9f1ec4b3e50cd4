/*
 * Music presets. None, value 0, is the sole member and default.
 */
namespace Elnevel.Sound
{
    public enum MusicPreset
    {
        None
    }
}
