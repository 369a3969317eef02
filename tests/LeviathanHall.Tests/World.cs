using System;
using System.IO;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LeviathanHall.Tests
{
    /// <summary>The host's world for a test: the mod loaded once, as the host loads it; a fresh world each time.</summary>
    internal static class World
    {
        /// <summary>What the mod printed while it loaded.</summary>
        internal static readonly string LoadLog;

        static World() { LoadLog = Capture(() => { Host.Load(); Host.StartWorld(); }); }

        internal static string Fresh() => Capture(() => Host.StartWorld());

        /// <summary>Runs lines as typed into the host and returns what they printed.</summary>
        internal static string Run(params string[] lines) => Capture(() => { foreach (string l in lines) Host.Run(l); });

        static string Capture(Action a)
        {
            TextWriter old = System.Console.Out;
            var sw = new StringWriter();
            System.Console.SetOut(sw);
            try { a(); } finally { System.Console.SetOut(old); }
            return sw.ToString();
        }
    }
}
