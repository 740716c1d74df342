/*
 * Turns the loot text into lookup tables: a tier for each material, sets of boss, banned and
 * enhancer names, tier overrides, and weighted resource entries for each biome. Parse reads the
 * text line by line, takes the current section from the last bracketed header, and hands each line
 * to that section's parser, which fills the fields of one new instance. A bad line adds a warning
 * that names its line and is then skipped, so one typo never stops the rest of the file from
 * loading. When the text has no [enhancers] header, Parse runs again on DefaultText and borrows
 * its enhancer names. Callers only read the filled fields afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Gravegoods.Loot
{
    /// <summary>
    /// The parsed loot.txt: the only place the mod decides what can drop.
    /// </summary>
    internal sealed class LootFile
    {
        /// <summary>
        /// The built-in loot text. Parse compares the text it receives with this exact string
        /// instance to tell the built-in copy from a user's file, and the enhancer fallback parses
        /// this text to get its list.
        /// </summary>
        internal const string DefaultText =
            "# Gravegoods loot tables\n" +
            "#\n" +
            "# World chests roll three independent bonus chances (resources, ammo, gear). The chances,\n" +
            "# quality odds and durability are in com.lorrovio.gravegoods.cfg. This file decides WHAT\n" +
            "# can drop. On a server, the server's copy is sent to every client; restart the server\n" +
            "# after editing it.\n" +
            "#\n" +
            "# After a world loads, BepInEx/config/Gravegoods/report.md lists every pool this file\n" +
            "# produced, every item left out and why, and every name below that did not resolve.\n" +
            "#\n" +
            "# Biome names: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth\n" +
            "# Everything after a # is a comment.\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [materials]\n" +
            "# The rung each crafting material belongs to. Weapons, armor and ammo are not listed by\n" +
            "# hand: each one is placed at the rung of its highest-rung ingredient, so ValheimArmory\n" +
            "# and other content mods are picked up automatically. Intermediate items (Bronze,\n" +
            "# BronzeNails, ...) resolve through their own recipes if they are not listed.\n" +
            "# An item with any ingredient that is neither listed here nor craftable stays OUT of the\n" +
            "# pools, and the report names the ingredient. Add it here to let those items drop.\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[materials]\n" +
            "Meadows: Wood, Stone, Flint, Resin, LeatherScraps, DeerHide, Feathers, Raspberry, Honey\n" +
            "Meadows: Mushroom, Dandelion, NeckTail, TrophyDeer, TrophyBoar, TrophyNeck\n" +
            "\n" +
            "BlackForest: FineWood, RoundLog, CopperOre, Copper, CopperScrap, TinOre, Tin, Bronze\n" +
            "BlackForest: BronzeScrap, BronzeNails, GreydwarfEye, TrollHide, SurtlingCore, BoneFragments\n" +
            "BlackForest: Thistle, Blueberries, AncientSeed, Carrot, CarrotSeeds, MushroomYellow, Amber\n" +
            "BlackForest: Ruby, TrophyGreydwarf, TrophyGreydwarfBrute, TrophyGreydwarfShaman\n" +
            "BlackForest: TrophySkeleton, TrophySkeletonPoison, TrophyFrostTroll, Coal\n" +
            "BlackForest: BjornHide, BjornPaw, TrophyBjorn\n" +
            "\n" +
            "Swamp: Iron, IronOre, IronScrap, IronNails, ElderBark, Guck, Ooze, Entrails, WitheredBone\n" +
            "Swamp: Chain, Bloodbag, Turnip, TurnipSeeds, AmberPearl, Chitin, SerpentScale\n" +
            "Swamp: TrophyBlob, TrophyDraugr, TrophyDraugrElite, TrophyLeech, TrophySurtling\n" +
            "Swamp: TrophyAbomination, TrophyWraith, TrophySerpent, Root\n" +
            "\n" +
            "Mountain: Silver, SilverOre, Obsidian, FreezeGland, WolfPelt, WolfFang, WolfClaw, Crystal\n" +
            "Mountain: JuteRed, YmirRemains, Onion, OnionSeeds, TrophyWolf, TrophyFenring, TrophyUlv\n" +
            "Mountain: TrophyCultist, TrophyHatchling, TrophySGolem, WolfHairBundle\n" +
            "\n" +
            "Plains: BlackMetal, BlackMetalScrap, LinenThread, Flax, Barley, BarleyFlour, Needle\n" +
            "Plains: LoxPelt, Tar, GoblinTotem, Thunderstone, Cloudberry, TrophyDeathsquito\n" +
            "Plains: TrophyGoblin, TrophyGoblinBrute, TrophyGoblinShaman, TrophyLox, TrophyGrowth\n" +
            "\n" +
            "Mistlands: YggdrasilWood, BlackMarble, Eitr, Sap, Softtissue, Carapace, ScaleHide, JuteBlue\n" +
            "Mistlands: Mandible, Bilebag, BlackCore, DvergrNeedle, Wisp, RoyalJelly, MushroomJotunPuffs\n" +
            "Mistlands: MushroomMagecap, TrophyDvergr, TrophySeeker, TrophySeekerBrute, TrophyTick\n" +
            "Mistlands: TrophyGjall, TrophyHare\n" +
            "\n" +
            "Ashlands: FlametalNew, FlametalOreNew, Flametal, FlametalOre, Blackwood, Grausten\n" +
            "Ashlands: CharredBone, Charredskull, AskHide, AskBladder, MorgenSinew, MorgenHeart\n" +
            "Ashlands: CelestialFeather, GemstoneRed, GemstoneBlue, GemstoneGreen, MoltenCore\n" +
            "Ashlands: ProustitePowder, CharredCogwheel, MechanicalSpring, Ironpit, Pukeberries\n" +
            "Ashlands: Vineberry, VineberrySeeds, Fiddleheadfern, TrophyAsksvin, TrophyMorgen\n" +
            "Ashlands: TrophyCharredMelee, TrophyCharredArcher, TrophyCharredMage, TrophyFallenValkyrie\n" +
            "Ashlands: TrophyVolture, BellFragment, CharcoalResin, BonemawSerpentTooth, SulfurStone\n" +
            "\n" +
            "DeepNorth: Gold, GoldOre, MooseHide, MooseSinew, SealHide, Frostwood, NornThread\n" +
            "# Bloodgold gear is cast from a mold per weapon or armor type.\n" +
            "DeepNorth: MoldSword, MoldSword2H, MoldAxe, MoldAxe2H, MoldMace, MoldMace2H, MoldKnife\n" +
            "DeepNorth: MoldSpear, MoldAtgeir, MoldBow, MoldCrossbow, MoldFistweapon\n" +
            "DeepNorth: MoldShieldRound, MoldShieldBuckler, MoldShieldTower\n" +
            "DeepNorth: MoldArmorGoldHelmet, MoldArmorGoldChest, MoldArmorGoldLegs\n" +
            "DeepNorth: MoldArmorMediumHelmet, MoldArmormediumChest, MoldArmorMediumLegs\n" +
            "DeepNorth: MoldArmorMageHelmet, MoldArmorMageChest, MoldArmorMageLegs\n" +
            "\n" +
            "# Valheim 2.0 materials whose biome is not confirmed are placed HIGH on purpose: a rung too\n" +
            "# high only makes an item rarer, a rung too low hands it out early. Move them down once known.\n" +
            "Plains: TrophyBjornUndead, UndeadBjornRibcage, WrithanRoots\n" +
            "Mistlands: GiantBloodSack\n" +
            "DeepNorth: Ice, BarkaBranch, OrbFrostFire, OrbThunderBlood\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [boss materials]\n" +
            "# Boss trophies and boss drops. Anything whose every recipe needs one of these stays out\n" +
            "# of the pools: these are the progression gates, and a chest should never hand them over.\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[boss materials]\n" +
            "TrophyEikthyr, HardAntler\n" +
            "TrophyTheElder, CryptKey\n" +
            "TrophyBonemass, Wishbone\n" +
            "TrophyDragonQueen, DragonTear\n" +
            "TrophyGoblinKing, YagluthDrop\n" +
            "TrophySeekerQueen, QueenDrop\n" +
            "TrophyFader, FaderDrop, FaderEmber\n" +
            "# Unique exploration rewards, not farmable materials.\n" +
            "DyrnwynHiltFragment, CrownJewel\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [never]\n" +
            "# Items that never appear, however they classify. One or more names per line.\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[never]\n" +
            "# Novelty and tool items that happen to use a weapon or armor slot.\n" +
            "Tankard, Tankard_dvergr, GrapplingHook, Scythe, Shovel, HelmetFishingHat, AxeEarly\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [enhancers]\n" +
            "# Gems and orbs that turn a base weapon into an elemental variant (Storm Fang, Bloodgeon,\n" +
            "# Bloodgold _FrostFire, ValheimArmory's blood/lightning/primal gear, ...). Gear that cannot\n" +
            "# be crafted without one of these goes into a separate enhanced pool, and only\n" +
            "# Gear.EnhancedChance of gear drops come from it. Enhanced gear is always quality 1.\n" +
            "# The base weapons stay in the normal pool. Leave this section empty to turn the split off.\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[enhancers]\n" +
            "# Ashlands: Bloodstone, Iolite, Jade.\n" +
            "GemstoneRed, GemstoneBlue, GemstoneGreen\n" +
            "# Deep North.\n" +
            "OrbFrostFire, OrbThunderBlood\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [overrides]\n" +
            "# Force an item into a rung, skipping recipe classification. This also admits items that\n" +
            "# have no recipe at all (trader stock, drops). Boss materials are NOT checked here.\n" +
            "#   SwordIron: Swamp\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[overrides]\n" +
            "\n" +
            "\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "# [resources <Biome>]\n" +
            "# What a resource roll can give, per biome.   Item  min-max  [weight, default 1]\n" +
            "# ---------------------------------------------------------------------------------------\n" +
            "[resources Meadows]\n" +
            "Flint 3-6\n" +
            "Resin 3-6\n" +
            "LeatherScraps 2-5\n" +
            "DeerHide 2-3\n" +
            "Honey 2-4\n" +
            "NeckTail 2-4\n" +
            "Coins 5-15 0.5\n" +
            "\n" +
            "[resources BlackForest]\n" +
            "GreydwarfEye 3-6\n" +
            "Resin 4-8\n" +
            "Thistle 2-4\n" +
            "TrollHide 1-2 0.6\n" +
            "SurtlingCore 1-2 0.6\n" +
            "CopperOre 2-4 0.6\n" +
            "TinOre 2-4 0.6\n" +
            "AncientSeed 1 0.5\n" +
            "Amber 1 0.4\n" +
            "Ruby 1 0.3\n" +
            "Coins 10-30 0.7\n" +
            "\n" +
            "[resources Swamp]\n" +
            "Guck 2-4\n" +
            "Entrails 3-6\n" +
            "Ooze 2-4\n" +
            "ElderBark 3-6\n" +
            "WitheredBone 1-2 0.6\n" +
            "IronScrap 2-4 0.6\n" +
            "Bloodbag 2-3 0.6\n" +
            "AmberPearl 1 0.4\n" +
            "Coins 20-40 0.7\n" +
            "\n" +
            "[resources Mountain]\n" +
            "FreezeGland 2-4\n" +
            "WolfPelt 2-3\n" +
            "WolfFang 2-4\n" +
            "Obsidian 3-6\n" +
            "Onion 2-4\n" +
            "Crystal 1-2 0.5\n" +
            "SilverOre 2-3 0.5\n" +
            "Ruby 1 0.4\n" +
            "Coins 20-50 0.7\n" +
            "\n" +
            "[resources Plains]\n" +
            "Barley 3-6\n" +
            "Flax 3-6\n" +
            "Needle 3-6\n" +
            "Cloudberry 3-6\n" +
            "Tar 2-4 0.7\n" +
            "LoxPelt 1-2 0.6\n" +
            "BlackMetalScrap 2-4 0.5\n" +
            "GoblinTotem 1 0.3\n" +
            "Coins 30-60 0.7\n" +
            "\n" +
            "[resources Mistlands]\n" +
            "Softtissue 2-4\n" +
            "BlackMarble 3-6\n" +
            "MushroomJotunPuffs 3-6\n" +
            "MushroomMagecap 3-6\n" +
            "Carapace 2-4 0.7\n" +
            "ScaleHide 1-2 0.6\n" +
            "Mandible 1-2 0.5\n" +
            "Bilebag 1 0.4\n" +
            "Coins 40-80 0.7\n" +
            "\n" +
            "[resources Ashlands]\n" +
            "Grausten 3-6\n" +
            "Blackwood 3-6\n" +
            "CharredBone 3-6\n" +
            "Vineberry 3-5\n" +
            "AskHide 1-2 0.6\n" +
            "CelestialFeather 1-2 0.5\n" +
            "FlametalOreNew 2-3 0.5\n" +
            "GemstoneRed 1 0.2\n" +
            "GemstoneBlue 1 0.2\n" +
            "GemstoneGreen 1 0.2\n" +
            "Coins 50-100 0.7\n" +
            "\n" +
            "[resources DeepNorth]\n" +
            "Frostwood 3-6\n" +
            "MooseHide 1-2 0.6\n" +
            "SealHide 1-2 0.6\n" +
            "Coins 60-120 0.7\n";

        /// <summary>
        /// Maps an item name to its tier. Names are compared by ordinal, so case must match
        /// exactly. When a name is listed twice, the later line wins.
        /// </summary>
        internal readonly Dictionary<string, Tier> Materials = new Dictionary<string, Tier>(StringComparer.Ordinal);
        /// <summary>
        /// Boss names from every line of [boss materials]. A repeated name is stored once, without
        /// a warning.
        /// </summary>
        internal readonly HashSet<string> BossMaterials = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Banned names from [never]. Repeats are dropped silently, as in the other sets.
        /// </summary>
        internal readonly HashSet<string> Never = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps an item name to a forced tier. A repeated item name silently takes the later line's
        /// tier.
        /// </summary>
        internal readonly Dictionary<string, Tier> Overrides = new Dictionary<string, Tier>(StringComparer.Ordinal);
        /// <summary>
        /// Enhancer names from [enhancers]. When that header is missing, the names come from
        /// DefaultText, and EnhancersFromDefault is then set.
        /// </summary>
        internal readonly HashSet<string> Enhancers = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// One list for each tier, indexed by (int)tier. Entries keep their file order within a
        /// biome, and a prefab that is listed twice is added twice.
        /// </summary>
        internal readonly List<ResourceEntry>[] Resources = NewTierLists();
        /// <summary>
        /// Messages that start with "loot.txt line N". N counts from 1 and includes blank and
        /// comment lines, so it matches the line numbers shown in an editor.
        /// </summary>
        internal readonly List<string> Warnings = new List<string>();

        /// <summary>True when [enhancers] was absent and the built-in list was used.</summary>
        internal bool EnhancersFromDefault;

        /// <summary>
        /// Fills all eight slots with empty lists up front. A biome with no resources section then
        /// gives an empty list instead of null, and ParseResource can always add to its slot
        /// without a null check.
        /// </summary>
        private static List<ResourceEntry>[] NewTierLists()
        {
            var lists = new List<ResourceEntry>[Tiers.Count];
            for (int i = 0; i < lists.Length; i++) lists[i] = new List<ResourceEntry>();
            return lists;
        }

        /// <summary>
        /// Builds a new LootFile from the text and never returns null. Format errors become
        /// warnings instead of exceptions.
        /// </summary>
        internal static LootFile Parse(string text)
        {
            var file = new LootFile();
            // For null or empty text, Parse returns before the enhancer fallback. That file
            // therefore has no enhancers either, only the single warning.
            if (string.IsNullOrEmpty(text))
            {
                file.Warnings.Add("loot.txt is empty; no pools will be built.");
                return file;
            }

            // The empty name matches no case in the switch. Lines that come before any header
            // therefore reach the default branch and each gets a warning.
            string section = "";
            bool sawEnhancers = false;
            // This value only matters while section is "resources". It is set again by every
            // resources header.
            Tier resourceTier = Tier.Meadows;
            // Removing every '\r' first lets files with Windows line endings split cleanly on
            // '\n'. The split keeps empty lines, so the index n still matches the line's position
            // in the file.
            var lines = text.Replace("\r", "").Split('\n');
            for (int n = 0; n < lines.Length; n++)
            {
                // Comments are removed before trimming. A header with a comment after it, such as
                // "[never] # note", is therefore still recognised as a header.
                string line = StripComment(lines[n]).Trim();
                if (line.Length == 0) continue;
                string where = $"loot.txt line {n + 1}";

                // The section name is trimmed and lowercased, so "[ Materials ]" selects
                // "materials". A header with an unknown name produces no warning itself, but each
                // line under it then warns through the default branch.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim().ToLowerInvariant();
                    // An [enhancers] header counts even when no names follow it. An empty section
                    // therefore stops the fallback below and leaves Enhancers empty.
                    if (section == "enhancers") sawEnhancers = true;
                    // "[resources Swamp]" becomes "resources swamp". The text after the prefix,
                    // here "swamp", goes to Tiers.TryParse, and the section is then renamed to
                    // plain "resources" so the switch can match it.
                    if (section.StartsWith("resources"))
                    {
                        string biome = section.Substring("resources".Length).Trim();
                        if (!Tiers.TryParse(biome, out resourceTier))
                        {
                            file.Warnings.Add($"{where}: unknown biome '{biome}' in section header.");
                            // After a biome that fails to parse, the lines under that header are
                            // dropped silently through the "ignored" case. Without this, each of
                            // those lines would add a warning of its own.
                            section = "ignored";
                        }
                        else section = "resources";
                    }
                    continue;
                }

                switch (section)
                {
                    case "ignored": break;
                    case "materials": ParseTierList(file, line, where); break;
                    case "boss materials": foreach (var name in SplitNames(line)) file.BossMaterials.Add(name); break;
                    case "never": foreach (var name in SplitNames(line)) file.Never.Add(name); break;
                    case "enhancers": foreach (var name in SplitNames(line)) file.Enhancers.Add(name); break;
                    case "overrides": ParseOverride(file, line, where); break;
                    case "resources": ParseResource(file, resourceTier, line, where); break;
                    default: file.Warnings.Add($"{where}: line outside any known section, ignored."); break;
                }
            }

            // A loot.txt written before [enhancers] existed still gets the built-in
            // gem list, so upgrading the mod is enough to enable the split.
            if (!sawEnhancers && !ReferenceEquals(text, DefaultText))
            {
                // Parses the whole DefaultText again and keeps only its enhancers, adding them to
                // any names already there. The warnings from that inner parse are thrown away. The
                // reference check on the line above keeps this inner call from running the
                // fallback itself.
                file.Enhancers.UnionWith(Parse(DefaultText).Enhancers);
                file.EnhancersFromDefault = true;
            }
            return file;
        }

        /// <summary>
        /// Cuts the line at its first '#'. For example, "Flint 3-6 # cheap" becomes "Flint 3-6 ".
        /// Because of this, no item name can contain '#'.
        /// </summary>
        private static string StripComment(string line)
        {
            int at = line.IndexOf('#');
            return at < 0 ? line : line.Substring(0, at);
        }

        /// <summary>
        /// Splits on commas, spaces and tabs, and drops empty pieces. So "Wood,  Stone" gives Wood
        /// and Stone, and a name can never contain a space.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> SplitNames(string text) =>
            text.Split(new[] { ',', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim());

        /// <summary>
        /// Expects "Biome: Item, Item". The text before the first colon is the tier, and every name
        /// after it is given that tier. If the colon is missing or the biome is unknown, the whole
        /// line is skipped with a single warning. A line with nothing after the colon adds nothing
        /// and gives no warning.
        /// </summary>
        private static void ParseTierList(LootFile file, string line, string where)
        {
            int colon = line.IndexOf(':');
            if (colon < 0 || !Tiers.TryParse(line.Substring(0, colon), out Tier tier))
            {
                file.Warnings.Add($"{where}: expected 'Biome: Item, Item, ...'.");
                return;
            }
            foreach (var name in SplitNames(line.Substring(colon + 1)))
            {
                // A warning appears only when an earlier line gave the name a different tier. For
                // example, Amber listed under BlackForest and then again under Swamp gives one
                // warning and ends up as Swamp. Listing a name twice under the same tier is
                // silent.
                if (file.Materials.TryGetValue(name, out Tier earlier) && earlier != tier)
                    file.Warnings.Add($"{where}: {name} is listed under both {earlier} and {tier}; using {tier}.");
                file.Materials[name] = tier;
            }
        }

        /// <summary>
        /// The order is the reverse of [materials]: the item comes before the colon and the biome
        /// after it. The line is split at the first colon, and only the item name is trimmed here
        /// before it is stored.
        /// </summary>
        private static void ParseOverride(LootFile file, string line, string where)
        {
            int colon = line.IndexOf(':');
            if (colon < 0 || !Tiers.TryParse(line.Substring(colon + 1), out Tier tier))
            {
                file.Warnings.Add($"{where}: expected 'Item: Biome'.");
                return;
            }
            file.Overrides[line.Substring(0, colon).Trim()] = tier;
        }

        /// <summary>
        /// Reads "Item amount [weight]", split on spaces and tabs. For example, "Coins 5-15 0.5"
        /// gives Min 5, Max 15 and Weight 0.5, which is added to the section's tier. Any format
        /// error or range error adds a warning, and nothing is added for that line.
        /// </summary>
        private static void ParseResource(LootFile file, Tier tier, string line, string where)
        {
            var fields = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 2 || fields.Length > 3)
            {
                file.Warnings.Add($"{where}: expected 'Item min-max [weight]'.");
                return;
            }
            int min, max;
            int dash = fields[1].IndexOf('-');
            // With no dash, a single amount sets both bounds. For example, "1" gives Min 1 and Max
            // 1.
            if (dash < 0)
            {
                if (!int.TryParse(fields[1], out min)) { file.Warnings.Add($"{where}: '{fields[1]}' is not an amount."); return; }
                max = min;
            }
            else if (!int.TryParse(fields[1].Substring(0, dash), out min) ||
                     !int.TryParse(fields[1].Substring(dash + 1), out max))
            {
                file.Warnings.Add($"{where}: '{fields[1]}' is not a range like 2-4."); return;
            }

            // When the weight field is missing, the weight stays at 1. Weights are parsed with the
            // invariant culture, so "0.5" reads the same whatever the system's regional settings
            // are.
            float weight = 1f;
            if (fields.Length == 3 && !float.TryParse(fields[2], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out weight))
            {
                file.Warnings.Add($"{where}: '{fields[2]}' is not a weight."); return;
            }
            // Bounds are checked only after all fields parse. For example, "Flint 6-3" and "Ruby 1
            // 0" are both rejected here, not earlier.
            if (min < 1 || max < min || weight <= 0f)
            {
                file.Warnings.Add($"{where}: amounts must be at least 1, max >= min, and weight above 0.");
                return;
            }
            file.Resources[(int)tier].Add(new ResourceEntry { Prefab = fields[0], Min = min, Max = max, Weight = weight });
        }
    }
}
