// Stand-in for BepInEx's plug-in attributes, and the declarations of its base class, configuration and log,
// whose members live in the files beside this one.
namespace BepInEx { public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour {}
  [System.AttributeUsage(System.AttributeTargets.Class)] public class BepInPlugin : System.Attribute { public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; } public string GUID; public string Name; public string Version; }
  [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)] public class BepInDependency : System.Attribute { public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 } public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) {} } }
namespace BepInEx.Configuration { public partial class ConfigEntry<T> {} public partial class ConfigFile {} public partial class ConfigDescription {} }
namespace BepInEx.Logging { public partial class ManualLogSource {} }
