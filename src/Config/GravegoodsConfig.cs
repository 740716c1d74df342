/*
 * Declares the plugin's settings and binds them to the BepInEx config file, and every field stays
 * null until Bind has run. All settings except VerboseLogging carry an attributes object marked
 * admin-only. Every chance and count also carries an AcceptableValueRange, which BepInEx uses to
 * clamp out-of-range values. IsExcludedContainer decides whether a chest prefab is skipped: it
 * splits the comma-separated setting once per distinct string, then matches each fragment as a
 * case-insensitive substring.
 */
using System.Linq;
using BepInEx.Configuration;

namespace Gravegoods.Config
{
    internal static class GravegoodsConfig
    {
        internal static ConfigEntry<bool> VerboseLogging;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<string> ExcludedContainers;
        internal static ConfigEntry<float> ResourceChance;
        internal static ConfigEntry<float> AmmoChance;
        internal static ConfigEntry<float> GearChance;
        internal static ConfigEntry<float> GearSameTierChance;
        internal static ConfigEntry<float> GearQuality2Chance;
        internal static ConfigEntry<float> GearQuality3Chance;
        internal static ConfigEntry<float> GearDurabilityMin;
        internal static ConfigEntry<float> GearDurabilityMax;
        internal static ConfigEntry<float> GearEnhancedChance;
        internal static ConfigEntry<float> AmmoSameTierChance;
        internal static ConfigEntry<int> AmmoStackMin;
        internal static ConfigEntry<int> AmmoStackMax;

        internal static void Bind(ConfigFile config)
        {
            // A single attributes instance is shared by every admin-only entry below.
            var adminOnly = new ConfigurationManagerAttributes { IsAdminOnly = true };

            // Bound without the admin attributes, so this one stays a plain per-machine setting.
            VerboseLogging = config.Bind("General", "VerboseLogging", false,
                "Log every chest roll: biome, rung, and what was added. Local to this machine.");

            Enabled = config.Bind("General", "Enabled", true, new ConfigDescription(
                "Master switch for bonus chest loot.", null, adminOnly));

            // An empty value leaves no fragments after the split, so no container is excluded.
            ExcludedContainers = config.Bind("General", "ExcludedContainers", "MWL_portContainer",
                new ConfigDescription(
                    "Comma-separated prefab name fragments. A chest whose prefab name contains any of them "
                    + "never gets a bonus roll. The default skips More World Locations' shipment port containers.",
                    null, adminOnly));

            // The caps on the three per-chest chances sit in the config range itself, so a
            // hand-edited value such as 0.9 is clamped to 0.75 on load.
            ResourceChance = config.Bind("Chances", "ResourceChance", 0.08f, new ConfigDescription(
                "Chance per chest to add one stack from the biome's resource list. Capped at 0.75.",
                new AcceptableValueRange<float>(0f, 0.75f), adminOnly));
            AmmoChance = config.Bind("Chances", "AmmoChance", 0.05f, new ConfigDescription(
                "Chance per chest to add a stack of arrows or bolts. Capped at 0.45.",
                new AcceptableValueRange<float>(0f, 0.45f), adminOnly));
            GearChance = config.Bind("Chances", "GearChance", 0.02f, new ConfigDescription(
                "Chance per chest to add one weapon or armor piece. Capped at 0.35.",
                new AcceptableValueRange<float>(0f, 0.35f), adminOnly));

            GearSameTierChance = config.Bind("Gear", "SameTierChance", 0.15f, new ConfigDescription(
                "When gear drops, the chance it comes from the chest's own biome rung. Otherwise it comes "
                + "from one rung behind. Meadows chests always use their own rung. Capped at 0.20.",
                new AcceptableValueRange<float>(0f, 0.20f), adminOnly));
            // At their caps, Quality3Chance and Quality2Chance together cover at most 0.40 of
            // behind-rung drops, so at least 60% of those stay at quality 1.
            GearQuality2Chance = config.Bind("Gear", "Quality2Chance", 0.17f, new ConfigDescription(
                "Chance that gear from one rung behind arrives upgraded once (quality 2). Same-rung gear is "
                + "always quality 1. Capped at 0.25.",
                new AcceptableValueRange<float>(0f, 0.25f), adminOnly));
            GearQuality3Chance = config.Bind("Gear", "Quality3Chance", 0.03f, new ConfigDescription(
                "Chance that gear from one rung behind arrives upgraded twice (quality 3). Checked before "
                + "Quality2Chance; capped at the item's max quality. Capped at 0.15.",
                new AcceptableValueRange<float>(0f, 0.15f), adminOnly));
            GearDurabilityMin = config.Bind("Gear", "DurabilityMin", 0.05f, new ConfigDescription(
                "Lowest durability found gear can have, as a fraction of max. Each item rolls uniformly at "
                + "random between DurabilityMin and DurabilityMax. 0 means broken until repaired. Capped at 0.30.",
                new AcceptableValueRange<float>(0f, 0.30f), adminOnly));
            // Min and Max share the same 0 to 0.30 range, so found gear never has more than 30% of
            // its durability.
            GearDurabilityMax = config.Bind("Gear", "DurabilityMax", 0.30f, new ConfigDescription(
                "Highest durability found gear can have, as a fraction of max. Set equal to DurabilityMin for a fixed value. Capped at 0.30.",
                new AcceptableValueRange<float>(0f, 0.30f), adminOnly));
            GearEnhancedChance = config.Bind("Gear", "EnhancedChance", 0.05f, new ConfigDescription(
                "When gear drops from a rung that has elemental variants (Ashlands, Deep North), the chance it "
                + "is one of those instead of base gear. Variants are the items that need an [enhancers] gem or "
                + "orb in loot.txt. They always arrive at quality 1. 0 means they never drop. Capped at 0.25.",
                new AcceptableValueRange<float>(0f, 0.25f), adminOnly));

            AmmoSameTierChance = config.Bind("Ammo", "SameTierChance", 0.7f, new ConfigDescription(
                "When ammo drops, the chance it comes from the chest's own biome rung. Otherwise it comes "
                + "from one rung behind. Capped at 0.75.",
                new AcceptableValueRange<float>(0f, 0.75f), adminOnly));
            // StackMin allows 1 to 3 and StackMax allows 5 to 15, so the minimum is always below
            // the maximum; the defaults 3 and 8 give stacks of 3 to 8.
            AmmoStackMin = config.Bind("Ammo", "StackMin", 3, new ConfigDescription(
                "Smallest ammo stack. Each drop rolls uniformly between StackMin and StackMax. Range 1-3.",
                new AcceptableValueRange<int>(1, 3), adminOnly));
            AmmoStackMax = config.Bind("Ammo", "StackMax", 8, new ConfigDescription(
                "Largest ammo stack. Range 5-15.",
                new AcceptableValueRange<int>(5, 15), adminOnly));
        }

        /// <summary>
        /// The last config string that was split and the fragments it produced, kept together so
        /// they always match.
        /// </summary>
        private static string _excludedRaw = "";
        private static string[] _excludedCache = new string[0];

        internal static bool IsExcludedContainer(string prefabName)
        {
            string raw = ExcludedContainers.Value ?? "";
            // A reference check is cheaper than comparing contents. A changed setting arrives as a
            // new string object and triggers a fresh split, while an equal string in a new object
            // only costs a harmless re-split.
            if (!ReferenceEquals(raw, _excludedRaw))
            {
                // Cached per distinct config value, so editing the file or the F5 manager
                // takes effect on the next chest without re-splitting the string every load.
                _excludedCache = raw.Split(',')
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToArray();
                // The raw value is recorded only after the new fragment array is in place.
                _excludedRaw = raw;
            }

            // Empty pieces were dropped when splitting because IndexOf finds an empty fragment at
            // position 0 in every name. With them dropped, a value like "a,,b" tests only "a" and
            // "b", and "chest" matches a prefab named "MyChest_big".
            foreach (string fragment in _excludedCache)
                if (prefabName.IndexOf(fragment, System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }
    }
}
