namespace Elnevel.World
{
    /// <summary>
    /// The lines a merchant speaks.
    /// </summary>
    public enum MerchantSoundCues
    {
        Enter,
        Exit,
        BuySuccess,
        BuyFailure,
        SellSuccess,
        SellFailure,
        Hostile,
        Kill
    }
}
