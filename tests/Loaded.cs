using System;
using System.IO;
using ModsPatch.Example;
using Xunit;

// Harmony's patches are process-wide: the plug-in is loaded once and the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModsPatch.Tests
{
    /// <summary>Loads the plug-in once, through the example's host part, and keeps the start log.</summary>
    internal static class Loaded
    {
        internal static readonly string StartLog = Capture(() => Host.Start());

        internal static void Ensure() => GC.KeepAlive(StartLog);

        internal static string Capture(Action action)
        {
            TextWriter previous = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(previous); }
            return log.ToString();
        }
    }
}
