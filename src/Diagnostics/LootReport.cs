/*
 * Builds a Markdown summary of the current loot tables and built pools and saves it as report.md
 * in the loot-table folder. Write wraps Build in a try, so any file error becomes a logged warning
 * and a false result. Build goes through the eight tiers in enum order: each tier's
 * resources with their share of the weight, then the ammo, gear and enhanced-gear pools through
 * AppendPool. After the tiers come the excluded items, grouped by GroupName, and then the unknown
 * materials. Enhancer names and excluded prefabs are sorted ordinally, so their order never
 * depends on collection order.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Gravegoods.Loot;

namespace Gravegoods.Diagnostics
{
    /// <summary>
    /// Markdown report of everything that went into the pools: which items landed where,
    /// why, and which items were left out. Open it in a text editor.
    /// </summary>
    internal static class LootReport
    {
        internal static string FilePath => Path.Combine(LootTables.Directory, "report.md");

        internal static bool Write(LootPools pools)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists, so on a first run the
                // write goes ahead without the folder having been made by hand.
                Directory.CreateDirectory(LootTables.Directory);
                File.WriteAllText(FilePath, Build(pools));
                GravegoodsPlugin.LogInfo($"Wrote {FilePath}.");
                return true;
            }
            catch (Exception e)
            {
                GravegoodsPlugin.LogWarning($"Could not write report: {e.Message}");
                return false;
            }
        }

        private static string Build(LootPools pools)
        {
            LootFile file = LootTables.Current;
            var sb = new StringBuilder();

            sb.AppendLine("# Gravegoods loot report");
            sb.AppendLine();
            sb.AppendLine($"Generated {DateTime.Now:yyyy-MM-dd HH:mm}  ");
            sb.AppendLine($"Gravegoods v{GravegoodsPlugin.PluginVersion}  ");
            sb.AppendLine($"Loot tables: {LootTables.SourceDescription}  ");
            sb.AppendLine($"{pools.ItemCount} item prefabs in ObjectDB.");
            sb.AppendLine();
            // An empty enhancer set prints a note that variants drop as plain gear, and
            // EnhancersFromDefault adds a sentence saying the list is the built-in one.
            sb.AppendLine("Enhanced gear needs one of: " + (file.Enhancers.Count == 0
                ? "_nothing (no [enhancers] listed, so variants drop as plain gear)_"
                : string.Join(", ", file.Enhancers.OrderBy(n => n, StringComparer.Ordinal).Select(n => $"`{n}`")))
                + (file.EnhancersFromDefault
                    ? ". loot.txt has no [enhancers] section, so this is the built-in list; add the section to change it."
                    : "."));
            sb.AppendLine();

            // The problems section appears only when there is at least one parse warning or one
            // name that isn't an item.
            if (file.Warnings.Count > 0 || pools.MissingNames.Count > 0)
            {
                sb.AppendLine("## Problems in loot.txt");
                sb.AppendLine();
                foreach (string w in file.Warnings) sb.AppendLine($"- {w}");
                if (pools.MissingNames.Count > 0)
                    sb.AppendLine($"- Not items in this install (typo, or the mod that adds them is not loaded): "
                        + string.Join(", ", pools.MissingNames.Select(n => $"`{n}`")));
                sb.AppendLine();
            }

            // Resources, Ammo, Gear and GearEnhanced are all indexed by the same tier number that
            // is cast to Tier here.
            for (int i = 0; i < Tiers.Count; i++)
            {
                var tier = (Tier)i;
                sb.AppendLine($"## {tier}");
                sb.AppendLine();

                var resources = file.Resources[i];
                sb.AppendLine($"**Resources** ({resources.Count})");
                sb.AppendLine();
                if (resources.Count == 0)
                {
                    sb.AppendLine("_none_");
                }
                else
                {
                    // Each share is its weight over the tier's total, rounded to a whole percent;
                    // for example, weights 3 and 1 print as 75% and 25%.
                    float total = resources.Sum(r => r.Weight);
                    foreach (var r in resources)
                        sb.AppendLine($"- `{r.Prefab}` {r.Min}-{r.Max}, {r.Weight / total * 100f:0}% of resource rolls");
                }
                sb.AppendLine();

                AppendPool(sb, "Ammo", pools.Ammo[i]);
                AppendPool(sb, "Gear", pools.Gear[i]);
                // Only tiers with elemental variants have enhanced items, so the section is left
                // out everywhere else instead of printing _none_.
                if (pools.GearEnhanced[i].Count > 0)
                    AppendPool(sb, "Enhanced gear", pools.GearEnhanced[i]);
            }

            sb.AppendLine("## Left out of the pools");
            sb.AppendLine();
            sb.AppendLine("Gear and ammo that exist in this install but will never drop. \"No enabled crafting recipe\" covers trader stock, boss drops and disabled recipes; add them under [overrides] to include them anyway.");
            sb.AppendLine();
            // Reasons that share a prefix fold into one heading, so for example many different
            // boss materials give one group instead of one group each.
            foreach (var group in pools.Excluded.GroupBy(GroupName).OrderBy(g => g.Key))
            {
                sb.AppendLine($"**{group.Key}** ({group.Count()})");
                sb.AppendLine();
                foreach (var e in group.OrderBy(e => e.Prefab, StringComparer.Ordinal))
                    sb.AppendLine($"- `{e.Prefab}` ({e.Kind.ToString().ToLowerInvariant()})" + (GroupName(e) == e.Reason ? "" : $" — {e.Reason}"));
                sb.AppendLine();
            }

            sb.AppendLine("## Ingredients with no known rung");
            sb.AppendLine();
            sb.AppendLine("Seen in recipes but not listed under [materials] and not craftable. Every recipe that uses one is unusable, so the items above marked \"unknown ingredient\" stay out of the pools until these are given a rung under [materials].");
            sb.AppendLine();
            sb.AppendLine(pools.UnknownMaterials.Count == 0
                ? "_none_"
                : string.Join(", ", pools.UnknownMaterials.Select(n => $"`{n}`")));
            sb.AppendLine();

            return sb.ToString();
        }

        private static string GroupName(Exclusion e)
            => e.Reason.StartsWith("needs boss") ? "needs a boss material"
             : e.Reason.StartsWith("unknown ingredient") ? "has an ingredient with no known rung"
             : e.Reason;

        private static void AppendPool(StringBuilder sb, string title, System.Collections.Generic.List<PoolItem> items)
        {
            sb.AppendLine($"**{title}** ({items.Count})");
            sb.AppendLine();
            if (items.Count == 0) { sb.AppendLine("_none_"); sb.AppendLine(); return; }

            // The Enhanced by column is added only if some item in this pool has an enhancer, and
            // items without one then leave that cell blank.
            bool anyEnhanced = items.Any(i => i.Enhancer != null);
            sb.AppendLine(anyEnhanced
                ? "| Prefab | Name | Placed by | Enhanced by |"
                : "| Prefab | Name | Placed by |");
            sb.AppendLine(anyEnhanced
                ? "|---|---|---|---|"
                : "|---|---|---|");
            foreach (var item in items)
                sb.AppendLine($"| `{item.Prefab}` | {DisplayName(item)} | {item.Because} |"
                    + (anyEnhanced ? $" {item.Enhancer} |" : ""));
            sb.AppendLine();
        }

        // The prefab's localized name as the game shows it.
        private static string DisplayName(PoolItem item)
        {
            // A prefab with no ItemDrop or no shared data falls back to an empty token instead of
            // throwing.
            string token = item.Go.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? "";
            // Before localization exists, the raw name token is shown as is.
            return Localization.instance == null ? token : Localization.instance.Localize(token);
        }
    }
}
