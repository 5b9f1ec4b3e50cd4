/*
 * Types VERSION through Game.Console and checks that the lines logged meanwhile include the
 * version answer.
 */
using System.Linq;
using Xunit;

namespace Elnevel.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void TypedCommandIsAnswered()
        {
            var log = Game.Console("VERSION");
            Assert.Contains(log, l => l.StartsWith("Elnevel Development v"));
        }
    }
}
