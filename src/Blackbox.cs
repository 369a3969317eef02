/*
 * Appends timestamped lines to trace.log in a LeviathanHall folder under the BepInEx config path,
 * opening the file lazily on first use. Open rotates an oversized existing file to trace.prev.log
 * and writes a session header. Line formats each entry, appends it under the Gate lock and
 * forwards it to Ledger. Any failure in Line sets _failed, after which Line and CurrentPath do
 * nothing for the rest of the session.
 */
using System;
using System.IO;
using BepInEx;

namespace LeviathanHall
{
    // ============================================================
    //  THE TRACE — a side log file beside the mod's config folder.
    //
    //  Each line is timestamped with the wall clock and the frame
    //  number, appended to trace.log, and forwarded to the ledger.
    //  The file is rotated once it grows past its cap. If the file
    //  cannot be written, tracing is switched off for the session.
    // ============================================================
    internal static class Blackbox
    {
        private static string _path;
        private static bool _failed;

        internal static string Folder
        {
            get
            {
                string dir = Path.Combine(Paths.ConfigPath, "LeviathanHall");
                // CreateDirectory does nothing when the folder already exists, so running it on
                // every access is harmless.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        internal static string CurrentPath
        {
            get
            {
                if (_failed) return null;
                // An exception from Open makes this return null without setting _failed.
                try { lock (Gate) { if (_path == null) Open(); return _path; } }
                catch { return null; }
            }
        }

        internal static void Line(string text)
        {
            if (_failed) return;
            try
            {
                // The frame number is left-aligned in a field eight characters wide, so frame 42
                // is written as f42 followed by six spaces.
                string line = string.Format("{0:HH:mm:ss.fff} f{1,-8} {2}\n",
                    DateTime.Now, UnityEngine.Time.frameCount, text);
                lock (Gate)
                {
                    if (_path == null) Open();
                    File.AppendAllText(_path, line);
                }
                // Forwarding happens outside the lock; an exception thrown here also switches
                // tracing off, because it is caught by the same handler.
                Ledger.Forward(line);
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Trace file unavailable, carrying on without it: " + e.Message);
            }
        }

        private static void Open()
        {
            string dir = Folder;
            _path = Path.Combine(dir, "trace.log");

            // Only the side channel we own is rotated; never the mod's Config data.
            try
            {
                FileInfo info = new FileInfo(_path);
                // The cap is 2,000,000 bytes. Only one previous file is kept: an older
                // trace.prev.log is deleted first.
                if (info.Exists && info.Length > 2000000L)
                {
                    string previous = Path.Combine(dir, "trace.prev.log");
                    if (File.Exists(previous)) File.Delete(previous);
                    File.Move(_path, previous);
                }
            }
            catch { }   // a busy file is still a logging file this session: append to it

            bool dedicated = ZNet.instance != null && ZNet.instance.IsDedicated();
            // The header is written even when rotation failed, so every session's lines start
            // after a marked boundary.
            File.AppendAllText(_path,
                "\n===== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  "
                + Plugin.NAME + " " + Plugin.VERSION + "  "
                + (dedicated ? "DEDICATED SERVER" : "client") + " =====\n");
        }

        private static readonly object Gate = new object();
    }
}
