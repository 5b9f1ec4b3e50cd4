/*
 * Game startup modes as bits and as a plain list, and pause bits, with All equal to 7.
 */
namespace Elnevel
{
    public enum GameStartupFlags
	{
        None			= 0,
        TitleMenu		= 1 << 0,
        NewGame			= 1 << 1,
        LoadTransition	= 1 << 2,
		LoadSave		= 1 << 3,
		Developer		= 1 << 4,
		PostDemo		= 1 << 5,
		Splash			= 1 << 6,
        Loading         = 1 << 7
    }
	/// <summary>
	/// Each method n from 1 upward maps to flag 1 &lt;&lt; (n - 1); for example, LoadSave is 4 and
	/// its flag is 8.
	/// </summary>
	public enum GameStartupMethods
	{
        None,
        TitleMenu,
        NewGame,
        LoadTransition,
		LoadSave,
		Developer,
		PostDemo,
		Splash,
        Loading
    }

	public enum GamePauseFlags
	{
		None			= 0,
		Timescale		= 1 << 0,
		Sound			= 1 << 1,
		Music			= 1 << 2,
		All				= Timescale | Sound | Music
	}
}
