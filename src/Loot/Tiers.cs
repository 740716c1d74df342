/*
 * Maps game biomes to loot tiers, parses tier names from text, and steps a tier down by one.
 */
using System;

namespace Gravegoods.Loot
{
    internal static class Tiers
    {
        /// <summary>
        /// Matches the eight biomes mapped in TryFromBiome.
        /// </summary>
        internal const int Count = 8;

        internal static bool TryFromBiome(Heightmap.Biome biome, out Tier tier)
        {
            switch (biome)
            {
                case Heightmap.Biome.Meadows: tier = Tier.Meadows; return true;
                case Heightmap.Biome.BlackForest: tier = Tier.BlackForest; return true;
                case Heightmap.Biome.Swamp: tier = Tier.Swamp; return true;
                case Heightmap.Biome.Mountain: tier = Tier.Mountain; return true;
                case Heightmap.Biome.Plains: tier = Tier.Plains; return true;
                case Heightmap.Biome.Mistlands: tier = Tier.Mistlands; return true;
                case Heightmap.Biome.AshLands: tier = Tier.Ashlands; return true;
                case Heightmap.Biome.DeepNorth: tier = Tier.DeepNorth; return true;
                // Any other biome value returns false with Meadows as a placeholder, so callers
                // must check the result.
                default: tier = Tier.Meadows; return false;
            }
        }

        internal static bool TryParse(string text, out Tier tier)
        {
            tier = Tier.Meadows;
            if (string.IsNullOrEmpty(text)) return false;
            // Spaces and underscores are removed before a case-insensitive match against enum
            // names, so "Black Forest", "black_forest" and "BLACKFOREST" all give BlackForest;
            // Trim then strips only other whitespace such as tabs.
            string name = text.Replace(" ", "").Replace("_", "").Trim();
            foreach (Tier candidate in (Tier[])Enum.GetValues(typeof(Tier)))
            {
                if (string.Equals(candidate.ToString(), name, StringComparison.OrdinalIgnoreCase))
                {
                    tier = candidate;
                    return true;
                }
            }
            return false;
        }

        internal static Tier Previous(Tier tier)
        {
            // Meadows has no tier below it and maps to itself; every other tier goes to the enum
            // value one less.
            return tier == Tier.Meadows ? Tier.Meadows : tier - 1;
        }
    }
}
