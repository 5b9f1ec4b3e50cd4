/*
 * Immutable record of a console command's name, help strings and callback, which the console
 * controller keys by name.
 */
using UnityEngine;

namespace Elnevel.RuntimeConsole { 
    public struct ConsoleCommand { 
        public string name { get; private set; }
        public string description { get; private set; }
        public string usage { get; private set; }
        public ConsoleCommandCallback callback { get; private set; }

        public ConsoleCommand(string name, string description, string usage, ConsoleCommandCallback callback) { 
            this.name = name;
            // Trim is called on both help strings, so they must be non-null; whitespace-only text
            // is replaced by a default message.
            this.description = string.IsNullOrEmpty(description.Trim()) ? "No description provided" : description;
            this.usage = string.IsNullOrEmpty(usage.Trim()) ? "No usage information provided" : usage;
            this.callback = callback;
        }

    }
}
