using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

// Harmony's patches and the plugin's statics hold for the whole process, so one host runs at a
// time and each test disposes of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    internal static class Start
    {
        // The plugin as the loader starts it, in the example's host, with a config folder of its
        // own unless one is given; what it logs goes to log.
        internal static Host Launch(out StringWriter log, int players = 2, bool cardBarPatch = false, bool jeustice = false, string config = null)
        {
            log = new StringWriter();
            Console.SetOut(log);
            return new Host(players, cardBarPatch, jeustice, config ?? Folder());
        }

        // Two cards for player 0 and one for player 1, and a second for the rows to settle.
        internal static Host Dealt()
        {
            var host = Launch(out _);
            host.AddCard(0, "A");
            host.AddCard(0, "B");
            host.AddCard(1, "C");
            host.Frames(60);
            return host;
        }

        internal static string Folder() => Directory.CreateTempSubdirectory("cardbarcollapse").FullName;

        internal static Vector2 Centre(Transform t) => Host.ScreenRect(t).center;

        internal static void Hover(Host host, Transform t, int frames)
        {
            var c = Centre(t);
            host.Mouse(c.x, c.y);
            host.Frames(frames);
        }
    }
}
