/*
 * Tests that loot pools sort the game's items onto per-tier rungs of gear, enhanced gear and ammo,
 * or into exclusions with a reason. It also checks how loot.txt overrides and extra recipes move
 * items, and what the markdown report contains. Each pool test calls Start, sometimes with
 * loot.txt text, then LootPools.Get, and reads each item's placement back through Rung. The parser
 * test calls LootFile.Parse directly and never starts a host.
 */
using System.IO;
using System.Linq;
using Gravegoods.Loot;
using Xunit;

namespace Gravegoods.Tests
{
    public class PoolTests : HostTest
    {
        /// <summary>
        /// Walks tiers 0 to 7 in order and, within each tier, checks gear, then enhanced, then
        /// ammo, so the lowest hit wins. It falls back to the item's exclusion reason, or null when
        /// the item is neither pooled nor excluded.
        /// </summary>
        private static string Rung(LootPools pools, string prefab)
        {
            for (int i = 0; i < 8; i++)
            {
                // (Tier)i formats as the enum name, giving strings such as "Swamp gear".
                if (pools.Gear[i].Any(p => p.Prefab == prefab)) return (Tier)i + " gear";
                if (pools.GearEnhanced[i].Any(p => p.Prefab == prefab)) return (Tier)i + " enhanced";
                if (pools.Ammo[i].Any(p => p.Prefab == prefab)) return (Tier)i + " ammo";
            }
            return pools.Excluded.FirstOrDefault(e => e.Prefab == prefab)?.Reason;
        }

        [Fact]
        public void Pools_SortTheGamesItemsIntoRungs_AndTheReportIsWritten()
        {
            Start();
            LootPools pools = LootPools.Get();

            Assert.Equal("Meadows gear", Rung(pools, "Club"));
            Assert.Equal("BlackForest gear", Rung(pools, "AtgeirBronze"));     // Bronze only through its recipe
            Assert.Equal("BlackForest gear", Rung(pools, "SwordBronze"));      // its Silver is upgrade-only
            Assert.Equal("Swamp gear", Rung(pools, "SledgeIron"));
            Assert.Equal("Mistlands gear", Rung(pools, "CrossbowArbalest"));
            Assert.Equal("Plains ammo", Rung(pools, "BoltBlackmetal"));
            Assert.Equal("Mountain ammo", Rung(pools, "ArrowObsidian"));
            // TurretBolt is neither pooled nor excluded, so Rung returns null.
            Assert.Null(Rung(pools, "TurretBolt"));
            Assert.Equal("Ashlands enhanced", Rung(pools, "SwordNiedhoggBlood"));
            // Single also asserts that Ashlands holds exactly one enhanced item.
            Assert.Equal("GemstoneRed", pools.GearEnhanced[(int)Tier.Ashlands].Single().Enhancer);
            // The plain Niedhogg sword stays in gear while its blood variant goes to the enhanced
            // pool.
            Assert.Equal("Ashlands gear", Rung(pools, "SwordNiedhogg"));
            Assert.Equal("listed in [never]", Rung(pools, "Tankard"));
            Assert.Equal("DLC item", Rung(pools, "ShieldKnight"));
            Assert.Equal("no enabled crafting recipe", Rung(pools, "HelmetDverger"));
            Assert.Equal("no enabled crafting recipe", Rung(pools, "KnifeChitin"));
            Assert.Equal("needs boss material HardAntler", Rung(pools, "PickaxeAntler"));
            Assert.Equal("unknown ingredient Ectoplasm", Rung(pools, "MaceGhost"));
            // With the default file, Ectoplasm is the only ingredient with no rung, and every name
            // in the file matches an item.
            Assert.Equal(new[] { "Ectoplasm" }, pools.UnknownMaterials);
            Assert.Empty(pools.MissingNames);

            // The report is written under ConfigDir, in a Gravegoods folder.
            string report = File.ReadAllText(Path.Combine(ConfigDir, "Gravegoods", "report.md"));
            Assert.Contains("| `SwordIron` | Iron sword | Iron (Swamp) |", report);
            Assert.Contains("| `SwordNiedhoggBlood` | Nidhogg the bleeding | FlametalNew (Ashlands) | GemstoneRed |", report);
            Assert.Contains("**needs a boss material** (1)", report);
            Assert.Contains("- `MaceGhost` (gear) — unknown ingredient Ectoplasm", report);
            Assert.Contains("## Ingredients with no known rung", report);
            // Carriage returns are stripped so the check holds with either line ending; the report
            // must end with the unknown-ingredient list and a blank line.
            Assert.EndsWith("`Ectoplasm`\n\n", report.Replace("\r", ""));
        }

        [Fact]
        public void Overrides_AdmitItems_NeverBeatsThem_AndUnknownNamesAreReported()
        {
            // Club sits in both [never] and [overrides], Flintt is not an item name, and
            // [materials] lists only Wood and DeerHide.
            Start(loot: "[materials]\nMeadows: Wood, DeerHide\n[never]\nClub\n[overrides]\nClub: Swamp\n"
                + "HelmetDverger: Plains\n[resources Meadows]\nFlintt 1\n[enhancers]\n");
            LootPools pools = LootPools.Get();

            // [never] wins over an override.
            Assert.Equal("listed in [never]", Rung(pools, "Club"));
            // The override admits HelmetDverger, which the default setup excludes for having no
            // enabled recipe.
            Assert.Equal("Plains gear", Rung(pools, "HelmetDverger"));
            // Because records why an item was admitted to its pool.
            Assert.Equal("[overrides]", pools.Gear[(int)Tier.Plains].Single().Because);
            // Flint has no rung here because [materials] omits it, so AxeFlint is excluded.
            Assert.Equal("unknown ingredient Flint", Rung(pools, "AxeFlint"));
            Assert.Equal("Meadows gear", Rung(pools, "ArmorLeatherChest"));
            // Names that match no item are collected and also printed to the output.
            Assert.Equal(new[] { "Flintt" }, pools.MissingNames);
            Assert.Contains("1 name(s) in loot.txt are not items in this install: Flintt", Output);
            Assert.Empty(pools.GearEnhanced.SelectMany(l => l));   // an empty [enhancers] turns the split off
        }

        [Fact]
        public void TheCheapestUsableRecipe_DecidesTheRung_AndGatesNeedEveryRecipe()
        {
            Start();
            ObjectDB db = ObjectDB.instance;
            // Builds a recipe whose ingredients are just the named items, fetched from the live
            // ObjectDB; recipes are added before LootPools.Get so the pools see them.
            Recipe Recipe(string item, params string[] needs) => new Recipe
            {
                m_item = db.GetItemPrefab(item).GetComponent<ItemDrop>(),
                m_resources = needs.Select(n => new Piece.Requirement { m_resItem = db.GetItemPrefab(n).GetComponent<ItemDrop>() }).ToArray()
            };
            db.m_recipes.Add(Recipe("SwordSilver", "Bronze"));
            db.m_recipes.Add(Recipe("SwordIron", "HardAntler"));
            db.m_recipes.Add(Recipe("PickaxeAntler", "Wood"));
            db.m_recipes.Add(Recipe("SwordNiedhogg", "GemstoneBlue"));
            db.m_recipes.Add(Recipe("ArmorMooseChest", "MooseHide", "Ectoplasm"));
            LootPools pools = LootPools.Get();

            // A Bronze-only recipe puts SwordSilver on the BlackForest rung.
            Assert.Equal("BlackForest gear", Rung(pools, "SwordSilver"));
            // A recipe needing the boss material HardAntler does not pull SwordIron off Swamp.
            Assert.Equal("Swamp gear", Rung(pools, "SwordIron"));
            // A Wood-only recipe lifts PickaxeAntler out of the boss-material exclusion seen in
            // the first test, so that gate holds only while every recipe needs the material.
            Assert.Equal("Meadows gear", Rung(pools, "PickaxeAntler"));
            Assert.Equal("Ashlands gear", Rung(pools, "SwordNiedhogg"));
            // A recipe containing the unknown Ectoplasm does not exclude ArmorMooseChest; it lands
            // in DeepNorth gear.
            Assert.Equal("DeepNorth gear", Rung(pools, "ArmorMooseChest"));
        }

        [Fact]
        public void LootFile_WarnsByLine_AndSkipsOnlyTheBadLines()
        {
            // CRLF counts as a single line break. A header may carry a trailing # comment, names
            // on one line may be space-separated, and a multi-word biome such as black forest is
            // accepted.
            LootFile file = LootFile.Parse("stray\r\n[materials]\nMeadows: Wood, Stone\nSwamp: Wood\nNowhere: Flint\n"
                + "[never] # comment\nClub Bow\n[overrides]\nClub Swamp\n[resources Narnia]\nFlint 1\n"
                + "[resources black forest]\nFlint 2-4 0.5\nResin x\nAmber 1-2 heavy\nRuby 0\nCoins 1 2 3\n[weird]\nx\n");

            // Flint 1 under the rejected Narnia header and the [weird] header itself get no
            // warning; only the x after [weird] is reported.
            Assert.Equal(new[]
            {
                "loot.txt line 1: line outside any known section, ignored.",
                "loot.txt line 4: Wood is listed under both Meadows and Swamp; using Swamp.",
                "loot.txt line 5: expected 'Biome: Item, Item, ...'.",
                "loot.txt line 9: expected 'Item: Biome'.",
                "loot.txt line 10: unknown biome 'narnia' in section header.",
                "loot.txt line 14: 'x' is not an amount.",
                "loot.txt line 15: 'heavy' is not a weight.",
                "loot.txt line 16: amounts must be at least 1, max >= min, and weight above 0.",
                "loot.txt line 17: expected 'Item min-max [weight]'.",
                "loot.txt line 19: line outside any known section, ignored.",
            }, file.Warnings);
            // When a material is listed twice, the later biome wins.
            Assert.Equal(Tier.Swamp, file.Materials["Wood"]);
            Assert.Equal(new[] { "Club", "Bow" }, file.Never);
            ResourceEntry flint = file.Resources[(int)Tier.BlackForest].Single();
            Assert.Equal((2, 4, 0.5f), (flint.Min, flint.Max, flint.Weight));
            // The Flint line under the rejected header did not fall into Meadows.
            Assert.Empty(file.Resources[(int)Tier.Meadows]);
            // With no [enhancers] section, the default enhancer list is used and flagged.
            Assert.True(file.EnhancersFromDefault);
            Assert.Contains("OrbFrostFire", file.Enhancers);

            Assert.Equal(new[] { "loot.txt is empty; no pools will be built." }, LootFile.Parse("").Warnings);
            // Parsing the default file itself does not count as a fallback.
            Assert.False(LootFile.Parse(DefaultLootFile.Text).EnhancersFromDefault);
        }
    }
}
