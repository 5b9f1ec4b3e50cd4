/*
 * Console command that calls Unity's Shader.WarmupAllShaders to prewarm the shaders currently
 * loaded and returns a confirmation. Arguments are ignored.
 */
using UnityEngine;

namespace Elnevel.RuntimeConsole.Commands
{
    public static class ShaderWarmupCommand
    {
        public static readonly string name = "ShaderWarmup";
        public static readonly string description = "Warm up the shaders loaded into memory.";
        public static readonly string usage = "Shaderwarmup";

        public static ConsoleCommand GetCommand()
        {
            var command = new ConsoleCommand(name, description, usage, Execute);
            return command;
        }

        public static string Execute(params string[] args)
        {
            // The warmup runs synchronously, so a large set of loaded shaders can stall the frame
            // it runs in.
            Shader.WarmupAllShaders();
            return $"Warming up all active shaders in memory.";
        }
    }
}
