// The start: loads the plug-in as BepInEx would, starts a world and runs frames, reading console commands
// (and the few player actions the host offers) from standard input, one per line.
using System;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.Load();
            Host.StartWorld();
            System.Console.WriteLine("Ready. Type console commands (help lists them), host actions (see README), or quit.");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                Host.Run(line);
            }
            Host.Unload();
            return 0;
        }
    }
}
