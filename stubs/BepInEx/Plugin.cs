// Stand-in for BepInEx's plug-in base class and paths.
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public partial class BaseUnityPlugin
    {
        ConfigFile _config;
        ManualLogSource _logger;

        BepInPlugin Info => GetType().GetCustomAttribute<BepInPlugin>();

        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"));

        public ManualLogSource Logger => _logger ??= new ManualLogSource(Info.Name);
    }

    public static class Paths
    {
        /// <summary>
        /// This path is taken from the working directory, while BepInEx roots it at the game's own
        /// folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}
