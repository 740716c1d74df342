/*
 * Checks what starting and stopping the plug-in does. A first start writes the default config and
 * loot files, binds three Harmony targets and answers the console command. Stopping the host
 * removes the patches. Hand-edited settings are read back and clamped, and an existing loot file
 * is kept, with each rejected line named in the log.
 */
using System.IO;
using HarmonyLib;
using Xunit;

namespace Gravegoods.Tests
{
    public class LoadTests : HostTest
    {
        [Fact]
        public void Load_WritesFiles_BindsTheThreeTargets_AnswersTheCommand_AndUnpatchesOnDestroy()
        {
            Start();

            // A fresh config folder gets the default resource chance of 8%.
            Assert.Contains("ResourceChance = 0.08", File.ReadAllText(Path.Combine(ConfigDir, "com.lorrovio.gravegoods.cfg")));
            Assert.StartsWith("# Gravegoods loot tables", File.ReadAllText(Path.Combine(ConfigDir, "Gravegoods", "loot.txt")));
            Assert.Contains("Harmony bound 3 target(s):", Output);
            Assert.Contains("bound  Container.AddDefaultItems", Output);
            Assert.Contains("bound  Container.RPC_RequestOpen", Output);
            Assert.Contains("bound  ZNet.Awake", Output);
            Assert.Contains("Gravegoods v0.2.0 ready.", Output);
            Assert.Contains("Gravegoods v0.2.0 — enabled", Run("gravegoods"));
            // An unknown subcommand prints only the one-line summary of the subcommands.
            Assert.Equal("Bonus chest loot: status | sim <biome> [n] | report | legacy on|off\n", Run("gravegoods bogus").Replace("\r", ""));

            Host.Dispose();
            // After Dispose no postfix remains on AddDefaultItems, which shows the patch was
            // removed.
            HarmonyLib.Patches left = Harmony.GetPatchInfo(AccessTools.Method(typeof(Container), "AddDefaultItems"));
            Assert.True(left == null || left.Postfixes.Count == 0);
        }

        [Fact]
        public void HandEditedSettings_AreReadBack_AndClampedToTheirRange()
        {
            // ResourceChance 0.9 is above its cap and comes back as 0.75, which is also written
            // back to the file. AmmoChance 0.1 is within range and kept, and the absent GearChance
            // keeps its default of 2%.
            Start("[General]\nEnabled = false\n[Chances]\nResourceChance = 0.9\nAmmoChance = 0.1\n");

            string status = Run("gravegoods");
            Assert.Contains("DISABLED", status);
            Assert.Matches(@"resource 75 ?%, ammo 10 ?%, gear 2 ?%", status);
            Assert.Contains("ResourceChance = 0.75", File.ReadAllText(Path.Combine(ConfigDir, "com.lorrovio.gravegoods.cfg")));
        }

        [Fact]
        public void ExistingLootFile_IsKept_AndItsWarningsNameTheirLines()
        {
            Start(loot: "Flint 3-6\n[resources Meadows]\nFlint 6-3\nResin 2-4\n");

            Assert.Contains("resources   1,", Run("gravegoods status"));
            Assert.Contains("[Warning:Gravegoods] [Gravegoods] loot.txt line 1: line outside any known section, ignored.", Output);
            Assert.Contains("loot.txt line 3: amounts must be at least 1, max >= min, and weight above 0.", Output);
        }
    }
}
