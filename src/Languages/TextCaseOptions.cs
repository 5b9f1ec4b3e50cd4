namespace Elnevel.Languages
{
    /// <summary>
    /// Case applied to localized text: as written, lower case or upper case.
    /// </summary>
    public enum TextCaseOptions
    {
        Input,
        Lower,
        Upper
    }
}
