/*
 * Lists three desktop platforms as sequential values.
 */
namespace Elnevel
{
	public enum ApplicationPlatformType
	{
		Windows,
		OSX,
		Linux
	}
}
