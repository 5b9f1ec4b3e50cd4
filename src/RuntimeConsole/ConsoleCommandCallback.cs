namespace Elnevel.RuntimeConsole
{
    /// <summary>
    /// Runs a console command with the words typed after its name and returns the text to log.
    /// </summary>
    public delegate string ConsoleCommandCallback(params string[] args);
}
