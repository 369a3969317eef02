/*
 * Checks the log World captured once while the mod loaded: no patch failures, a patch-class count
 * that matches a reflection count over the plugin assembly, the loaded and registered lines, and a
 * help listing that names every lh_ command.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LeviathanHall.Tests
{
    public class LoadTests
    {
        [Fact]
        public void PluginLoadsWithEveryPatchAndCommand()
        {
            string log = World.LoadLog;
            Assert.DoesNotContain("PATCH FAILED", log);
            // A type counts once if the class carries HarmonyPatch or any of its static methods
            // does; inherited attributes are ignored.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0
                || t.GetMethods(System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Any(m => m.GetCustomAttributes(typeof(HarmonyLib.HarmonyPatch), false).Length > 0));
            Assert.Contains("Applied " + patchClasses + " patch class(es).", log);
            Assert.Contains("Leviathan Hall 0.4.3 loaded.", log);
            Assert.Contains("Registered 6 of 6 hall processing structure(s).", log);
            Assert.Contains("Registered item 'LH_binding_horn'.", log);
            string help = World.Run("help");
            // The Multiline regex anchors each command at the start of a help line, followed by "
            // - ".
            foreach (string c in new[] { "lh_summon", "lh_anchor", "lh_adopt", "lh_tame", "lh_check", "lh_ripen", "lh_racetest", "lh_rescue",
                "lh_dump", "lh_catalogue", "lh_recover", "lh_bridge", "lh_survey", "lh_holes", "lh_probe" })
                Assert.Matches(new Regex("^" + c + " - ", RegexOptions.Multiline), help);
        }
    }
}
