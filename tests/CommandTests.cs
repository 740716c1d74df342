/*
 * Drives the gravegoods console command and checks what it prints and changes. The status reply
 * shows the loot source, the chances, the legacy state and one row per rung. The sim subcommand
 * counts simulated chests, and report writes report.md. The legacy subcommand toggles a global
 * key. Bad arguments give a usage or range message instead of a result.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Gravegoods.Tests
{
    public class CommandTests : HostTest
    {
        [Fact]
        public void Status_ShowsTheSourceChancesLegacyAndEightRungRows()
        {
            Start();
            // Line endings are normalized so the exact-line checks pass whatever newline the
            // console writer uses.
            string[] lines = Run("gravegoods status").Replace("\r", "").Split('\n');

            Assert.Contains(lines, l => l.StartsWith("Loot tables: local file (") && l.EndsWith("loot.txt)"));
            Assert.Contains(lines, l => l.StartsWith("Chances per chest: resource 8"));
            Assert.Contains("Legacy rolls for old chests: off", lines);
            // Exactly eight indented rows mention resources, one for each rung from Meadows to
            // DeepNorth.
            Assert.Equal(8, lines.Count(l => l.StartsWith("  ") && l.Contains(" resources ")));
            Assert.Contains("  Swamp        resources   9, ammo   1, gear   3", lines);
            Assert.Contains("  Ashlands     resources  11, ammo   1, gear   2 + 1 enhanced", lines);
        }

        [Fact]
        public void Sim_CountsByKindAndPrefab_AndRejectsBadArguments()
        {
            Start(Generous);
            string sim = Run("gravegoods sim Mistlands 2000");

            Assert.Matches(@"2000 Mistlands chests: \d+ got something", sim);
            Assert.Matches(@"  resource: \d+ total\n( +\d+  \w+\n)+  ammo: \d+ total", sim.Replace("\r", ""));
            Assert.Matches(@"\n +\d+  BoltCarapace\n", sim.Replace("\r", ""));
            Assert.Matches(@"\n +\d+  AtgeirBlackmetal q[12]\n", sim.Replace("\r", ""));
            Assert.Contains("  enhanced gear: 0", sim);
            // The biome name is matched ignoring case, and leaving out the count simulates 1000
            // chests.
            Assert.StartsWith("1000 Swamp chests:", Run("gravegoods sim swamp"));

            string usage = "usage: gravegoods sim <Meadows|BlackForest|Swamp|Mountain|Plains|Mistlands|Ashlands|DeepNorth> [chests]";
            Assert.Contains(usage, Run("gravegoods sim Narnia"));
            Assert.Contains(usage, Run("gravegoods sim"));
            Assert.Contains("chests must be between 1 and 100000", Run("gravegoods sim Swamp 0"));
            // A count that is not a number gets the same range message as 0.
            Assert.Contains("chests must be between 1 and 100000", Run("gravegoods sim Swamp many"));
        }

        [Fact]
        public void Report_RewritesReportMd_AndSaysWhenItCannot()
        {
            Start();
            string path = Path.Combine(ConfigDir, "Gravegoods", "report.md");

            // Running status also rewrites the report.
            Assert.Contains("Wrote " + path, Run("gravegoods status"));
            File.Delete(path);
            // The subcommand word is matched ignoring case, so "REPORT" works.
            Assert.EndsWith("Wrote " + path + "\n", Run("gravegoods REPORT").Replace("\r", ""));
            Assert.StartsWith("# Gravegoods loot report", File.ReadAllText(path));

            // A report that can't be written is not reported as written.
            File.Delete(path);
            // With a directory at the report's path the write fails, and the reply must say so
            // instead of "Wrote".
            Directory.CreateDirectory(path);
            Assert.EndsWith("Could not write the report; see the log.\n", Run("gravegoods report").Replace("\r", ""));
        }

        [Fact]
        public void Legacy_ShowsAndTogglesTheWorldKey()
        {
            Start();
            Assert.Contains("Legacy rolls for old chests: off. Use 'gravegoods legacy on' or 'off'.", Run("gravegoods legacy"));

            Run("gravegoods legacy on");
            Assert.True(ZoneSystem.instance.GetGlobalKey("gravegoods_legacy"));
            Assert.Contains("Legacy rolls for old chests: ON.", Run("gravegoods legacy"));
            // An argument other than on or off prints the usage and leaves the key as it was.
            Assert.Contains("usage: gravegoods legacy on|off", Run("gravegoods legacy maybe"));
            Assert.True(ZoneSystem.instance.GetGlobalKey("gravegoods_legacy"));

            Assert.Contains("Legacy rolls off. Chests that already rolled keep their loot.", Run("gravegoods legacy OFF"));
            Assert.False(ZoneSystem.instance.GetGlobalKey("gravegoods_legacy"));
        }
    }
}
