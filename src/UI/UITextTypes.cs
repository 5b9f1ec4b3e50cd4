namespace Elnevel.UI
{
    /// <summary>
    /// The text windows UIManager keeps by type.
    /// </summary>
    public enum UITextTypes
    {
        Tutorial,
        Credit,
        ActionLog,
        Version,
        Narrative,
        Interact,
        AlphaDisclaimer,
        Action
    }
}
