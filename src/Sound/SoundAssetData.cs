namespace Elnevel.Sound
{
    /// <summary>
    /// Per-asset playback state a SoundSource keeps for each asset it has played.
    /// </summary>
    public class SoundAssetData
    {
    }
}
