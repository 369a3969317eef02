// Stand-in for the one Harmony member the mod uses that Lib.Harmony 2.4.3 lacks.
namespace HarmonyLib
{
    public static class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
