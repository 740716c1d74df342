/*
 * Holds the loot-table text from one of two sources and hands out a parsed, cached view of
 * whichever one is active. LoadLocal fills the local text from the config file, and writes the
 * built-in default first when the file is missing. BeginWaitingForServer and ReceiveServerCopy
 * manage the copy that a server pushes. Current uses the server text when this instance is a
 * connected non-server, otherwise the local text, and it reparses only when that string instance
 * changes. Every change to either text bumps Revision, so a caller holding an older number can
 * tell that the active tables may differ.
 */
using System;
using System.IO;

namespace Gravegoods.Loot
{
    /// <summary>
    /// config/Gravegoods/loot.txt. On a dedicated server the server's copy is pushed to every
    /// connected client; locally the client keeps reading its own file. Single-player counts as
    /// the server. The text is kept raw so a client can show the server's copy verbatim.
    /// </summary>
    internal static class LootTables
    {
        /// <summary>
        /// Name of the file inside Directory; LoadLocal creates it from DefaultLootFile.Text when
        /// it is absent.
        /// </summary>
        internal const string FileName = "loot.txt";

        /// <summary>
        /// Starts as an empty string rather than null, so Current can parse before LoadLocal runs
        /// and gets tables with no entries.
        /// </summary>
        private static string _localText = "";
        /// <summary>
        /// Null means no server copy has arrived since the last BeginWaitingForServer; IsReady and
        /// SourceDescription both depend on that.
        /// </summary>
        private static string _serverText;

        /// <summary>
        /// Cache key for _parsed, compared by reference: a reparse happens only when the active
        /// field holds a different string instance. A new copy with identical content still
        /// reparses, while the same instance is parsed once.
        /// </summary>
        private static string _parsedFrom;
        private static LootFile _parsed;

        /// <summary>
        /// This property hides System.IO.Directory inside the class, which is why LoadLocal spells
        /// out the full name. Its value is the BepInEx config path joined with Gravegoods.
        /// </summary>
        internal static string Directory => Path.Combine(BepInEx.Paths.ConfigPath, "Gravegoods");
        internal static string FilePath => Path.Combine(Directory, FileName);

        /// <summary>
        /// Incremented by LoadLocal, BeginWaitingForServer and ReceiveServerCopy, even when the
        /// text did not actually change or the read failed.
        /// </summary>
        internal static int Revision { get; private set; }
        internal static string LocalText => _localText;

        /// <summary>
        /// True only when a ZNet instance exists and reports that it is not the server; with no
        /// instance, or on the server itself, the local text is used.
        /// </summary>
        private static bool UsesServerCopy => ZNet.instance != null && !ZNet.instance.IsServer();

        /// <summary>
        /// Always true while the local text is in use; a client stays not ready until
        /// ReceiveServerCopy runs, even though Current still returns empty tables in the meantime.
        /// </summary>
        internal static bool IsReady => !UsesServerCopy || _serverText != null;

        internal static string SourceDescription
        {
            get
            {
                if (UsesServerCopy)
                {
                    // Tells a client that is still waiting apart from one that holds a server
                    // copy, even an empty one.
                    return _serverText == null ? "waiting for server copy" : "server copy";
                }

                // Shows the path even when the read failed and the built-in defaults are in use.
                return "local file (" + FilePath + ")";
            }
        }

        /// <summary>
        /// Reads the active text on each call, so switching between local and server use changes
        /// the result without any reset.
        /// </summary>
        internal static LootFile Current
        {
            get
            {
                // While waiting, the null-coalescing fallback yields the same interned empty
                // literal each time, so the reference check below sees the same instance and does
                // not reparse on every call.
                string text = UsesServerCopy ? _serverText ?? "" : _localText;
                if (_parsed == null || !ReferenceEquals(text, _parsedFrom))
                {
                    _parsed = LootFile.Parse(text);
                    _parsedFrom = text;
                    // Warnings are logged once per parse, so reading the same text again does not
                    // repeat them.
                    foreach (string warning in _parsed.Warnings)
                    {
                        GravegoodsPlugin.LogWarning(warning);
                    }
                }
                return _parsed;
            }
        }

        /// <summary>
        /// An existing file is never overwritten; only a missing one is created from
        /// DefaultLootFile.Text. Any exception while creating the folder, writing or reading leaves
        /// the built-in text active instead, so _localText is never left null.
        /// </summary>
        internal static void LoadLocal()
        {
            try
            {
                // Succeeds when the folder already exists, so it can run on every load.
                System.IO.Directory.CreateDirectory(Directory);
                if (!File.Exists(FilePath))
                {
                    File.WriteAllText(FilePath, DefaultLootFile.Text);
                    GravegoodsPlugin.LogInfo("Wrote default loot tables to " + FilePath + ".");
                }

                // Reads the file back even right after writing it, so the text in use is what is
                // on disk.
                _localText = File.ReadAllText(FilePath);
            }
            catch (Exception e)
            {
                GravegoodsPlugin.LogError("Could not read " + FilePath + ", using built-in defaults: " + e.Message);
                _localText = DefaultLootFile.Text;
            }

            Revision++;
        }

        /// <summary>
        /// Dropping the previous copy means that, for a client, Current parses an empty text and
        /// IsReady is false until ReceiveServerCopy supplies new text.
        /// </summary>
        internal static void BeginWaitingForServer()
        {
            _serverText = null;
            Revision++;
        }

        internal static void ReceiveServerCopy(string text)
        {
            // A null payload is stored as an empty string, so the client still counts as ready and
            // simply gets tables with no entries.
            _serverText = text ?? "";
            Revision++;
            // The logged length counts the characters of the stored string, and is 0 for a null
            // payload.
            GravegoodsPlugin.LogInfo("Received loot tables from the server (" + _serverText.Length + " chars).");
        }

        #region defaults

        /// <summary>
        /// The same text as DefaultLootFile.Text, which LoadLocal writes to loot.txt when the file is
        /// missing and uses directly when the file cannot be read. Bracketed headers open sections,
        /// everything after # is a comment, and resource lines give the item, a min-max count, then
        /// an optional weight.
        /// </summary>
        private const string DefaultFile = @"# Gravegoods loot tables
#
# World chests roll three independent bonus chances (resources, ammo, gear). The chances,
# quality odds and durability are in com.lorrovio.gravegoods.cfg. This file decides WHAT
# can drop. On a server, the server's copy is sent to every client; restart the server
# after editing it.
#
# After a world loads, BepInEx/config/Gravegoods/report.md lists every pool this file
# produced, every item left out and why, and every name below that did not resolve.
#
# Biome names: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, Ashlands, DeepNorth
# Everything after a # is a comment.


# ---------------------------------------------------------------------------------------
# [materials]
# The rung each crafting material belongs to. Weapons, armor and ammo are not listed by
# hand: each one is placed at the rung of its highest-rung ingredient, so ValheimArmory
# and other content mods are picked up automatically. Intermediate items (Bronze,
# BronzeNails, ...) resolve through their own recipes if they are not listed.
# An item with any ingredient that is neither listed here nor craftable stays OUT of the
# pools, and the report names the ingredient. Add it here to let those items drop.
# ---------------------------------------------------------------------------------------
[materials]
Meadows: Wood, Stone, Flint, Resin, LeatherScraps, DeerHide, Feathers, Raspberry, Honey
Meadows: Mushroom, Dandelion, NeckTail, TrophyDeer, TrophyBoar, TrophyNeck

BlackForest: FineWood, RoundLog, CopperOre, Copper, CopperScrap, TinOre, Tin, Bronze
BlackForest: BronzeScrap, BronzeNails, GreydwarfEye, TrollHide, SurtlingCore, BoneFragments
BlackForest: Thistle, Blueberries, AncientSeed, Carrot, CarrotSeeds, MushroomYellow, Amber
BlackForest: Ruby, TrophyGreydwarf, TrophyGreydwarfBrute, TrophyGreydwarfShaman
BlackForest: TrophySkeleton, TrophySkeletonPoison, TrophyFrostTroll, Coal
BlackForest: BjornHide, BjornPaw, TrophyBjorn

Swamp: Iron, IronOre, IronScrap, IronNails, ElderBark, Guck, Ooze, Entrails, WitheredBone
Swamp: Chain, Bloodbag, Turnip, TurnipSeeds, AmberPearl, Chitin, SerpentScale
Swamp: TrophyBlob, TrophyDraugr, TrophyDraugrElite, TrophyLeech, TrophySurtling
Swamp: TrophyAbomination, TrophyWraith, TrophySerpent, Root

Mountain: Silver, SilverOre, Obsidian, FreezeGland, WolfPelt, WolfFang, WolfClaw, Crystal
Mountain: JuteRed, YmirRemains, Onion, OnionSeeds, TrophyWolf, TrophyFenring, TrophyUlv
Mountain: TrophyCultist, TrophyHatchling, TrophySGolem, WolfHairBundle

Plains: BlackMetal, BlackMetalScrap, LinenThread, Flax, Barley, BarleyFlour, Needle
Plains: LoxPelt, Tar, GoblinTotem, Thunderstone, Cloudberry, TrophyDeathsquito
Plains: TrophyGoblin, TrophyGoblinBrute, TrophyGoblinShaman, TrophyLox, TrophyGrowth

Mistlands: YggdrasilWood, BlackMarble, Eitr, Sap, Softtissue, Carapace, ScaleHide, JuteBlue
Mistlands: Mandible, Bilebag, BlackCore, DvergrNeedle, Wisp, RoyalJelly, MushroomJotunPuffs
Mistlands: MushroomMagecap, TrophyDvergr, TrophySeeker, TrophySeekerBrute, TrophyTick
Mistlands: TrophyGjall, TrophyHare

Ashlands: FlametalNew, FlametalOreNew, Flametal, FlametalOre, Blackwood, Grausten
Ashlands: CharredBone, Charredskull, AskHide, AskBladder, MorgenSinew, MorgenHeart
Ashlands: CelestialFeather, GemstoneRed, GemstoneBlue, GemstoneGreen, MoltenCore
Ashlands: ProustitePowder, CharredCogwheel, MechanicalSpring, Ironpit, Pukeberries
Ashlands: Vineberry, VineberrySeeds, Fiddleheadfern, TrophyAsksvin, TrophyMorgen
Ashlands: TrophyCharredMelee, TrophyCharredArcher, TrophyCharredMage, TrophyFallenValkyrie
Ashlands: TrophyVolture, BellFragment, CharcoalResin, BonemawSerpentTooth, SulfurStone

DeepNorth: Gold, GoldOre, MooseHide, MooseSinew, SealHide, Frostwood, NornThread
# Bloodgold gear is cast from a mold per weapon or armor type.
DeepNorth: MoldSword, MoldSword2H, MoldAxe, MoldAxe2H, MoldMace, MoldMace2H, MoldKnife
DeepNorth: MoldSpear, MoldAtgeir, MoldBow, MoldCrossbow, MoldFistweapon
DeepNorth: MoldShieldRound, MoldShieldBuckler, MoldShieldTower
DeepNorth: MoldArmorGoldHelmet, MoldArmorGoldChest, MoldArmorGoldLegs
DeepNorth: MoldArmorMediumHelmet, MoldArmormediumChest, MoldArmorMediumLegs
DeepNorth: MoldArmorMageHelmet, MoldArmorMageChest, MoldArmorMageLegs

# Valheim 2.0 materials whose biome is not confirmed are placed HIGH on purpose: a rung too
# high only makes an item rarer, a rung too low hands it out early. Move them down once known.
Plains: TrophyBjornUndead, UndeadBjornRibcage, WrithanRoots
Mistlands: GiantBloodSack
DeepNorth: Ice, BarkaBranch, OrbFrostFire, OrbThunderBlood


# ---------------------------------------------------------------------------------------
# [boss materials]
# Boss trophies and boss drops. Anything whose every recipe needs one of these stays out
# of the pools: these are the progression gates, and a chest should never hand them over.
# ---------------------------------------------------------------------------------------
[boss materials]
TrophyEikthyr, HardAntler
TrophyTheElder, CryptKey
TrophyBonemass, Wishbone
TrophyDragonQueen, DragonTear
TrophyGoblinKing, YagluthDrop
TrophySeekerQueen, QueenDrop
TrophyFader, FaderDrop, FaderEmber
# Unique exploration rewards, not farmable materials.
DyrnwynHiltFragment, CrownJewel


# ---------------------------------------------------------------------------------------
# [never]
# Items that never appear, however they classify. One or more names per line.
# ---------------------------------------------------------------------------------------
[never]
# Novelty and tool items that happen to use a weapon or armor slot.
Tankard, Tankard_dvergr, GrapplingHook, Scythe, Shovel, HelmetFishingHat, AxeEarly


# ---------------------------------------------------------------------------------------
# [enhancers]
# Gems and orbs that turn a base weapon into an elemental variant (Storm Fang, Bloodgeon,
# Bloodgold _FrostFire, ValheimArmory's blood/lightning/primal gear, ...). Gear that cannot
# be crafted without one of these goes into a separate enhanced pool, and only
# Gear.EnhancedChance of gear drops come from it. Enhanced gear is always quality 1.
# The base weapons stay in the normal pool. Leave this section empty to turn the split off.
# ---------------------------------------------------------------------------------------
[enhancers]
# Ashlands: Bloodstone, Iolite, Jade.
GemstoneRed, GemstoneBlue, GemstoneGreen
# Deep North.
OrbFrostFire, OrbThunderBlood


# ---------------------------------------------------------------------------------------
# [overrides]
# Force an item into a rung, skipping recipe classification. This also admits items that
# have no recipe at all (trader stock, drops). Boss materials are NOT checked here.
#   SwordIron: Swamp
# ---------------------------------------------------------------------------------------
[overrides]


# ---------------------------------------------------------------------------------------
# [resources <Biome>]
# What a resource roll can give, per biome.   Item  min-max  [weight, default 1]
# ---------------------------------------------------------------------------------------
[resources Meadows]
Flint 3-6
Resin 3-6
LeatherScraps 2-5
DeerHide 2-3
Honey 2-4
NeckTail 2-4
Coins 5-15 0.5

[resources BlackForest]
GreydwarfEye 3-6
Resin 4-8
Thistle 2-4
TrollHide 1-2 0.6
SurtlingCore 1-2 0.6
CopperOre 2-4 0.6
TinOre 2-4 0.6
AncientSeed 1 0.5
Amber 1 0.4
Ruby 1 0.3
Coins 10-30 0.7

[resources Swamp]
Guck 2-4
Entrails 3-6
Ooze 2-4
ElderBark 3-6
WitheredBone 1-2 0.6
IronScrap 2-4 0.6
Bloodbag 2-3 0.6
AmberPearl 1 0.4
Coins 20-40 0.7

[resources Mountain]
FreezeGland 2-4
WolfPelt 2-3
WolfFang 2-4
Obsidian 3-6
Onion 2-4
Crystal 1-2 0.5
SilverOre 2-3 0.5
Ruby 1 0.4
Coins 20-50 0.7

[resources Plains]
Barley 3-6
Flax 3-6
Needle 3-6
Cloudberry 3-6
Tar 2-4 0.7
LoxPelt 1-2 0.6
BlackMetalScrap 2-4 0.5
GoblinTotem 1 0.3
Coins 30-60 0.7

[resources Mistlands]
Softtissue 2-4
BlackMarble 3-6
MushroomJotunPuffs 3-6
MushroomMagecap 3-6
Carapace 2-4 0.7
ScaleHide 1-2 0.6
Mandible 1-2 0.5
Bilebag 1 0.4
Coins 40-80 0.7

[resources Ashlands]
Grausten 3-6
Blackwood 3-6
CharredBone 3-6
Vineberry 3-5
AskHide 1-2 0.6
CelestialFeather 1-2 0.5
FlametalOreNew 2-3 0.5
GemstoneRed 1 0.2
GemstoneBlue 1 0.2
GemstoneGreen 1 0.2
Coins 50-100 0.7

[resources DeepNorth]
Frostwood 3-6
MooseHide 1-2 0.6
SealHide 1-2 0.6
Coins 60-120 0.7
";

        #endregion
    }
}
