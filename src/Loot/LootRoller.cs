/*
 * Fills a chest for a given rung by rolling three independent chances from the config: one
 * resource, one ammo stack and one gear piece. A chest can therefore get anywhere from none to
 * three items. Resources come from the weighted table for the chest's own rung. Ammo and gear come
 * from the cached pools, possibly a rung lower, and fall further down when a rung is empty. Make
 * turns each chosen prefab into a ready item, and every outcome leaves a line in the result's
 * Notes or Misses.
 */
using System.Collections.Generic;
using Gravegoods.Config;
using UnityEngine;

namespace Gravegoods.Loot
{
    internal static class LootRoller
    {
        internal static RollResult Roll(Tier chestTier)
        {
            RollResult result = new RollResult();
            LootPools pools = LootPools.Get();
            // Pools are null until the ObjectDB has items, and the chest then gets nothing.
            if (pools == null)
            {
                result.Misses.Add("ObjectDB not ready");
                return result;
            }

            if (Random.value < GravegoodsConfig.ResourceChance.Value)
                RollResource(chestTier, result);

            if (Random.value < GravegoodsConfig.AmmoChance.Value)
                RollAmmo(pools, chestTier, result);

            if (Random.value < GravegoodsConfig.GearChance.Value)
                RollGear(pools, chestTier, result);

            return result;
        }

        private static void RollResource(Tier chestTier, RollResult result)
        {
            List<ResourceEntry> rung = LootTables.Current.Resources[(int)chestTier];
            if (rung.Count == 0)
            {
                result.Misses.Add("resource: no [resources " + chestTier + "] entries");
                return;
            }

            float total = 0f;
            foreach (ResourceEntry entry in rung)
                total += entry.Weight;

            // Weighted pick: with weights 1 and 3 the total is 4, and a roll of 2.5 drops to 1.5
            // after the first entry and -1.5 after the second, so the second is chosen. The last
            // entry is the default in case rounding leaves the roll just above zero.
            float roll = Random.Range(0f, total);
            ResourceEntry chosen = rung[rung.Count - 1];
            foreach (ResourceEntry entry in rung)
            {
                roll -= entry.Weight;
                if (roll <= 0f)
                {
                    chosen = entry;
                    break;
                }
            }

            GameObject go = ObjectDB.instance.GetItemPrefab(chosen.Prefab);
            if (go == null || go.GetComponent<ItemDrop>() == null)
            {
                result.Misses.Add("resource: '" + chosen.Prefab + "' is not an item");
                return;
            }
            // Unity's integer Random.Range excludes its upper bound, hence Max + 1. Make then
            // clamps the count to the item's stack size.
            int amount = Random.Range(chosen.Min, chosen.Max + 1);
            ItemDrop.ItemData item = Make(go, amount, 1, 1f);
            result.Items.Add(item);
            result.Notes.Add("resource " + chosen.Prefab + " x" + item.m_stack);
        }

        private static void RollAmmo(LootPools pools, Tier chestTier, RollResult result)
        {
            // Uses the chest's rung with the configured chance, otherwise the previous one.
            // AtOrBelow may go lower still if that rung is empty.
            Tier rung = Random.value < GravegoodsConfig.AmmoSameTierChance.Value
                ? chestTier : Tiers.Previous(chestTier);

            Tier actual;
            List<PoolItem> list = pools.AtOrBelow(PoolKind.Ammo, rung, out actual);
            if (list == null)
            {
                result.Misses.Add("ammo: no pool at or below " + rung);
                return;
            }

            PoolItem chosen = list[Random.Range(0, list.Count)];
            int min = GravegoodsConfig.AmmoStackMin.Value;
            // max is raised to min when it is configured below it.
            int max = Mathf.Max(min, GravegoodsConfig.AmmoStackMax.Value);

            ItemDrop.ItemData item = Make(chosen.Go, Random.Range(min, max + 1), 1, 1f);
            result.Items.Add(item);
            result.Notes.Add("ammo " + chosen.Prefab + " x" + item.m_stack
                + " (rung " + actual + ")");
        }

        private static void RollGear(LootPools pools, Tier chestTier, RollResult result)
        {
            // A Meadows chest always rolls its own rung.
            bool sameTier = chestTier == Tier.Meadows || Random.value < GravegoodsConfig.GearSameTierChance.Value;
            Tier rung = sameTier ? chestTier : Tiers.Previous(chestTier);

            Tier actual;
            List<PoolItem> list = pools.AtOrBelow(PoolKind.Gear, rung, out actual);
            if (list == null)
            {
                result.Misses.Add("gear: no pool at or below " + rung);
                return;
            }

            // Takes the place of the same rung's plain pool.
            List<PoolItem> enhanced = pools.GearEnhanced[(int)actual];
            // The enhanced list is tried only for the rung actually found, and only when it has
            // items.
            bool enhancedPick = enhanced.Count > 0
                && Random.value < GravegoodsConfig.GearEnhancedChance.Value;
            if (enhancedPick)
                list = enhanced;

            int quality = 1;
            // Quality is raised only for gear from a lower rung that is not enhanced. Example:
            // with a quality-3 chance of 0.1 and a quality-2 chance of 0.2, a roll of 0.05 gives
            // 3, 0.25 gives 2 and 0.5 gives 1.
            if (!sameTier && !enhancedPick)
            {
                float roll = Random.value;
                if (roll < GravegoodsConfig.GearQuality3Chance.Value)
                    quality = 3;
                else if (roll < GravegoodsConfig.GearQuality3Chance.Value + GravegoodsConfig.GearQuality2Chance.Value)
                    quality = 2;
            }

            float lo = GravegoodsConfig.GearDurabilityMin.Value;
            float hi = Mathf.Max(lo, GravegoodsConfig.GearDurabilityMax.Value);
            PoolItem chosen = list[Random.Range(0, list.Count)];
            // The float Random.Range gives a durability fraction between lo and hi.
            ItemDrop.ItemData item = Make(chosen.Go, 1, quality, Random.Range(lo, hi));
            result.Items.Add(item);
            // The percentage divides by at least 1, so an item with zero max durability cannot
            // cause a division by zero.
            result.Notes.Add("gear " + chosen.Prefab + " q" + item.m_quality + " "
                + Mathf.RoundToInt(item.m_durability / Mathf.Max(1f, item.GetMaxDurability()) * 100f) + "% "
                + "(rung " + actual + (sameTier ? ", same as chest" : "")
                + (enhancedPick ? ", enhanced" : "") + ")");
        }

        private static ItemDrop.ItemData Make(GameObject prefab, int stack, int quality, float durabilityFraction)
        {
            ItemDrop.ItemData template = prefab.GetComponent<ItemDrop>().m_itemData;
            // Changes go to the result of Clone, not to the prefab's own item data.
            ItemDrop.ItemData item = template.Clone();
            item.m_dropPrefab = prefab;
            // Stack and quality are clamped between 1 and the item's limits, and a limit below 1
            // is treated as 1.
            item.m_stack = Mathf.Clamp(stack, 1, Mathf.Max(1, template.m_shared.m_maxStackSize));
            item.m_quality = Mathf.Clamp(quality, 1, Mathf.Max(1, template.m_shared.m_maxQuality));
            item.m_worldLevel = Game.m_worldLevel;
            // Durability is set only for items that use it. Example: a max durability of 200 at
            // the chosen quality with a fraction of 0.4 gives 80.
            if (item.m_shared.m_useDurability)
                item.m_durability = item.GetMaxDurability(item.m_quality) * Mathf.Clamp01(durabilityFraction);
            return item;
        }
    }
}
