// Stand-in for Jotunn's entry point and logger: the hook the world setup calls once the game's prefabs exist.
using System;
using Jotunn.Managers;

namespace Jotunn
{
    public partial class Main
    {
        static bool _vanillaAnnounced;

        /// <summary>Call once a world's prefabs, ObjectDB and ZNetScene exist (every fresh world).</summary>
        public static void OnWorldReady()
        {
            GUIManager.MakeFront();
            if (!_vanillaAnnounced)
            {
                _vanillaAnnounced = true;
                PrefabManager.AnnounceVanillaPrefabs();
            }
            ItemManager.Instance.AddToWorld();
            PieceManager.Instance.AddToWorld();
        }
    }

    public static partial class Logger
    {
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        static void Write(string level, object data)
        {
            System.Console.Out.WriteLine("[" + level.PadRight(7) + ":Jotunn] " + data);
            System.Console.Out.Flush();
        }
    }
}
