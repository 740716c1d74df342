/*
 * Registers a Jotunn console command that reports the configured chances and pool sizes, simulates
 * chest rolls for a tier, rewrites the loot report, and shows or toggles the world's legacy-roll
 * key. Run picks the subcommand from the first argument without regard to case: no argument means
 * status, and anything unknown prints Help. Run also catches every exception, so a failure prints
 * one line to the console and logs the details. Status, Sim and Report need ready loot tables and
 * a non-null LootPools.Get(), while Legacy needs ZoneSystem.instance. Sim only calls
 * LootRoller.Roll and never touches a real chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gravegoods.Config;
using Gravegoods.Diagnostics;
using Gravegoods.Loot;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Gravegoods.Commands
{
    // `gravegoods status | sim <biome> [n] | report | legacy on|off`
    internal sealed class GravegoodsCommand : ConsoleCommand
    {
        public override string Name => "gravegoods";
        public override string Help => "Bonus chest loot: status | sim <biome> [n] | report | legacy on|off";
        /// <summary>
        /// The command works without cheats enabled; Legacy does its own admin check before
        /// changing anything.
        /// </summary>
        public override bool IsCheat => false;

        // Tab completion options.
        public override List<string> CommandOptionList()
            => new List<string> { "sim", "report", "legacy" };

        public override void Run(string[] args, Terminal context)
        {
            // With no terminal there is nowhere to print, so the command does nothing.
            if (context == null) return;
            try
            {
                switch (args.Length > 0 ? args[0].ToLowerInvariant() : "")
                {
                    case "": case "status": Status(context); break;
                    case "sim":    Sim(context, args); break;
                    case "report": Report(context); break;
                    case "legacy": Legacy(context, args); break;
                    default:       context.AddString(Help); break;
                }
            }
            catch (Exception e)
            {
                context.AddString("Gravegoods command failed; see the log.");
                GravegoodsPlugin.LogError($"gravegoods {string.Join(" ", args)} failed: {e}");
            }
        }

        private static void Status(Terminal context)
        {
            context.AddString($"Gravegoods v{GravegoodsPlugin.PluginVersion} — "
                + (GravegoodsConfig.Enabled.Value ? "enabled" : "DISABLED"));
            context.AddString($"Loot tables: {LootTables.SourceDescription}");
            // P0 shows each fraction as a whole percent, so the default 0.08 prints as about 8%.
            context.AddString($"Chances per chest: resource {GravegoodsConfig.ResourceChance.Value:P0}, "
                + $"ammo {GravegoodsConfig.AmmoChance.Value:P0}, gear {GravegoodsConfig.GearChance.Value:P0} "
                + $"({GravegoodsConfig.GearEnhancedChance.Value:P0} of gear from enhanced pools)");

            context.AddString($"Legacy rolls for old chests: {(ChestLoot.LegacyEnabled ? "ON" : "off")}");

            LootPools pools = LootTables.IsReady ? LootPools.Get() : null;
            if (pools == null)
            {
                context.AddString("Pools not built yet (load into a world first).");
                return;
            }

            for (int i = 0; i < Tiers.Count; i++)
            {
                // The tier name is padded to 12 characters and each count to 3, so the eight rows
                // line up in columns.
                context.AddString($"  {(Tier)i,-12} resources {LootTables.Current.Resources[i].Count,3}, "
                    + $"ammo {pools.Ammo[i].Count,3}, gear {pools.Gear[i].Count,3}"
                    + (pools.GearEnhanced[i].Count > 0 ? $" + {pools.GearEnhanced[i].Count} enhanced" : ""));
            }
            if (pools.MissingNames.Count > 0)
                context.AddString($"{pools.MissingNames.Count} unknown name(s) in loot.txt; see report.md.");
        }

        private static void Sim(Terminal context, string[] args)
        {
            if (args.Length < 2 || !Tiers.TryParse(args[1], out Tier tier))
            {
                context.AddString("usage: gravegoods sim <Meadows|BlackForest|Swamp|Mountain|Plains|Mistlands|Ashlands|DeepNorth> [chests]");
                return;
            }
            if (!LootTables.IsReady || LootPools.Get() == null)
            {
                context.AddString("Load into a world first.");
                return;
            }

            int chests = 1000;
            // The count defaults to 1000, and a third argument must parse and lie from 1 to
            // 100000. A failed parse leaves chests at 0, but the method returns before it is used.
            if (args.Length > 2 && (!int.TryParse(args[2], out chests) || chests < 1 || chests > 100000))
            {
                context.AddString("chests must be between 1 and 100000");
                return;
            }

            int withLoot = 0, enhanced = 0;
            var counted = new Dictionary<string, int>(StringComparer.Ordinal);
            var misses = new HashSet<string>();
            for (int i = 0; i < chests; i++)
            {
                RollResult r = LootRoller.Roll(tier);
                // withLoot counts chests that got at least one item, not the number of items.
                if (r.Items.Count > 0) withLoot++;

                // Report by kind and prefab, so differently worded source notes still add up.
                foreach (string note in r.Notes)
                {
                    // Enhanced drops are recognised only by this ending on their note.
                    if (note.EndsWith(", enhanced)")) enhanced++;
                    string key = string.Join(" ", note.Split(' ').Take(3));
                    // A note starting with "gear" is keyed by its first three words and any other
                    // note by its first two. With notes that begin with the kind and then the
                    // prefab, every ammo note for one prefab adds to the same "ammo <prefab>"
                    // count.
                    key = key.StartsWith("gear") ? key : string.Join(" ", note.Split(' ').Take(2));
                    counted[key] = counted.TryGetValue(key, out int n) ? n + 1 : 1;
                }
                // The set keeps each distinct miss once, however many rolls report it.
                foreach (string m in r.Misses) misses.Add(m);
            }

            // P1 keeps one decimal, so 37 chests with loot out of 1000 prints as 3.7%.
            context.AddString($"{chests} {tier} chests: {withLoot} got something ({(float)withLoot / chests:P1}).");
            foreach (string kind in new[] { "resource", "ammo", "gear" })
            {
                // Keys are sorted by count, most frequent first, and only the top 12 are printed,
                // with the rest summed in a single line.
                var rows = counted.Where(kv => kv.Key.StartsWith(kind)).OrderByDescending(kv => kv.Value).ToList();
                context.AddString($"  {kind}: {rows.Sum(kv => kv.Value)} total");
                foreach (var row in rows.Take(12))
                    context.AddString($"    {row.Value,5}  {row.Key.Substring(kind.Length + 1)}");
                if (rows.Count > 12)
                    context.AddString($"    ... and {rows.Count - 12} more");
            }
            context.AddString($"  enhanced gear: {enhanced}");
            foreach (string m in misses)
                context.AddString($"  miss: {m}");
        }

        private static void Report(Terminal context)
        {
            LootPools pools = LootTables.IsReady ? LootPools.Get() : null;
            if (pools == null)
            {
                context.AddString("Load into a world first.");
                return;
            }
            context.AddString(LootReport.Write(pools)
                ? $"Wrote {LootReport.FilePath}" : "Could not write the report; see the log.");
        }

        // `legacy` alone only shows the state.
        // `legacy on|off` flips the world key and therefore needs admin.
        private static void Legacy(Terminal context, string[] args)
        {
            if (ZoneSystem.instance == null)
            {
                context.AddString("Load into a world first.");
                return;
            }
            if (args.Length < 2)
            {
                context.AddString($"Legacy rolls for old chests: {(ChestLoot.LegacyEnabled ? "ON" : "off")}. Use 'gravegoods legacy on' or 'off'.");
                return;
            }
            if (!SynchronizationManager.Instance.PlayerIsAdmin)
            {
                context.AddString("Only server admins can change legacy rolls.");
                return;
            }
            // Anything but on or off prints the usage line and leaves the global key unchanged.
            switch (args[1].ToLowerInvariant())
            {
                case "on":
                    ZoneSystem.instance.SetGlobalKey(ChestLoot.LegacyGlobalKey);
                    context.AddString("Legacy rolls ON for this world: chests from before Gravegoods roll once when first opened.");
                    GravegoodsPlugin.LogInfo("Legacy rolls turned on.");
                    break;
                case "off":
                    // Turning the key off does not undo loot that chests have already rolled.
                    ZoneSystem.instance.RemoveGlobalKey(ChestLoot.LegacyGlobalKey);
                    context.AddString("Legacy rolls off. Chests that already rolled keep their loot.");
                    GravegoodsPlugin.LogInfo("Legacy rolls turned off.");
                    break;
                default:
                    context.AddString("usage: gravegoods legacy on|off");
                    break;
            }
        }
    }
}
