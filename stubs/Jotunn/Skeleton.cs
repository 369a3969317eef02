// Stand-in for Jotunn's main class, logger, compatibility attribute and the declarations of its managers,
// entities and configs, whose members live in the files beside this one.
namespace Jotunn { public partial class Main { public const string ModGuid = "com.jotunn.jotunn"; } public static partial class Logger {} }
namespace Jotunn.Utils { public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod } public enum VersionStrictness { None, Major, Minor, Patch }
  /// <summary>
  /// The constructor drops both arguments, so nothing can read the levels back, unlike Jotunn's
  /// attribute, which keeps them.
  /// </summary>
  [System.AttributeUsage(System.AttributeTargets.Class)] public class NetworkCompatibility : System.Attribute { public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) {} } }
namespace Jotunn.Managers { public partial class CommandManager {} public partial class PrefabManager {} public partial class PieceManager {} public partial class ItemManager {} public partial class GUIManager {} public partial class SynchronizationManager {} }
namespace Jotunn.Entities { public abstract partial class ConsoleCommand { public abstract string Name { get; } public abstract string Help { get; } public virtual bool IsCheat => false; public abstract void Run(string[] args); public virtual System.Collections.Generic.List<string> CommandOptionList() => new System.Collections.Generic.List<string>(); } public partial class CustomPiece {} public partial class CustomItem {} }
namespace Jotunn.Configs { public partial class PieceConfig {} public partial class ItemConfig {} public partial class RequirementConfig {} }
namespace Jotunn.Extensions { internal class Placeholder {} } namespace Jotunn.Logging { internal class Placeholder {} }
