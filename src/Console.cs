using System;

namespace Elnevel
{
    /// <summary>
    /// Game-wide log sink for the runtime console. Anything logged here is raised through
    /// OnConsoleLog, which the console window listens to while it is enabled.
    /// </summary>
    public static class Console
    {
        /// <summary>
        /// Raised once per logged message, in the order messages are logged.
        /// </summary>
        public static event Action<string> OnConsoleLog;

        public static void Log(string message)
        {
            OnConsoleLog?.Invoke(message);
        }
    }
}
