namespace Elnevel.Host
{
    /// <summary>The start: stands in for Unity loading the game's first scene.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            return 0;
        }
    }
}
