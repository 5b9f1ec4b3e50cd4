// Stand-in for FullSerializer.fsResult (FullSerializer JSON library): success or failure with messages.
using System;
using System.Collections.Generic;

namespace FullSerializer
{
    /// <summary>Outcome of a serializer call; a default value is a success without messages.</summary>
    public struct fsResult
    {
        private bool failed;
        private List<string> messages;

        public static readonly fsResult Success = new fsResult();

        public static fsResult Warn(string warning) => new fsResult { messages = new List<string> { warning } };
        public static fsResult Fail(string warning) => new fsResult { failed = true, messages = new List<string> { warning } };

        /// <summary>
        /// A default fsResult counts as succeeded here; in FullSerializer only Success and Warn set
        /// success, so a default value reads as failed.
        /// </summary>
        public bool Failed => failed;
        public bool Succeeded => !failed;
        /// <summary>
        /// FullSerializer counts any held message as a warning, even on a failed result.
        /// </summary>
        public bool HasWarnings => !failed && messages != null && messages.Count > 0;
        public IEnumerable<string> RawMessages => messages ?? (IEnumerable<string>)Array.Empty<string>();
        public string FormattedMessages => string.Join(",\n", RawMessages);

        public void AddMessage(string message)
        {
            messages ??= new List<string>();
            messages.Add(message);
        }

        public fsResult Merge(fsResult other)
        {
            failed |= other.failed;
            if (other.messages != null)
            {
                messages ??= new List<string>();
                messages.AddRange(other.messages);
            }
            return this;
        }

        public static fsResult operator +(fsResult a, fsResult b) => new fsResult().Merge(a).Merge(b);

        public fsResult AssertSuccess()
        {
            if (failed) throw new Exception(FormattedMessages);
            return this;
        }

        public fsResult AssertSuccessWithoutWarnings()
        {
            if (failed || HasWarnings) throw new Exception(FormattedMessages);
            return this;
        }
    }
}
