/*
 * Declares caption modes, language data categories, text element kinds, token kinds and available
 * languages, all as counted enums.
 */
namespace Elnevel.Languages
{
    public enum CaptionMode
    {
        None = 0,
        Dialogue = 1,
        Bark = 2
    }

    public enum LanguageDataTypes
    {
        Menus = 0,
        Items = 1,
        Journal = 2,
        Documents = 3,
        Dialogue = 4,
        Prompts = 5,
        Credits = 6,
        Areas = 7
    }

    public enum LanguageElementTypes
    {
        None = 0,
        Title = 1,
        Body = 2,
    }

    /// <summary>
    /// Unknown is 0, so a token that was never set reads as Unknown; EndOfData is 5.
    /// </summary>
    public enum LanguageToken
    {
        Unknown = 0,
        Equals = 1,
        String = 2,
        Identifier = 3,
        Semicolon = 4,
        EndOfData = 5
    }

    public enum LanguageTypes
    {
        English = 0
    }
}
