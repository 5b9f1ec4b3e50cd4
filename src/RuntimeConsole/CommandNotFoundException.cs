/*
 * Exception raised when a console command lookup fails, carrying the command text alongside the
 * message. The serialization constructor and GetObjectData restore and store that text under the
 * same "command" key, so the two must stay in step.
 */
using System;
using System.Runtime.Serialization;

namespace Elnevel.RuntimeConsole {
    public class CommandNotFoundException : Exception {
        /// <summary>
        /// Null when built with the parameterless or message-only constructors.
        /// </summary>
        public string command { get; private set; }

        public CommandNotFoundException() {
        }

        public CommandNotFoundException(string message) : base(message) {
        }

        public CommandNotFoundException(string message, string command) : base(message) {
            this.command = command;
        }

        protected CommandNotFoundException(SerializationInfo info, StreamingContext context) : base(info, context) {
            if (info != null) {
                command = info.GetString("command");
            }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
            if (info != null) {
                info.AddValue("command", command);
            }
        }
    }
}
