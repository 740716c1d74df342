/*
 * Decides whether a container gets bonus loot and adds it. New fills, open requests on older
 * chests and deferred chests all lead into Roll, and only the peer that owns the container's ZDO
 * does the work. A ZDO flag marks a chest as rolled, so each chest is handled once across sessions
 * and players. A static Pending list holds containers filled before the server's tables arrived.
 * It is cleared at session start and drained when the tables sync.
 */
using System.Collections.Generic;
using System.Linq;
using Gravegoods.Compat;
using Gravegoods.Config;
using UnityEngine;

namespace Gravegoods.Loot
{
    internal static class ChestLoot
    {
        /// <summary>
        /// Stored on the container's ZDO, so the once-only mark persists with the world and is seen
        /// by whoever owns the chest next.
        /// </summary>
        internal static readonly int RolledKey = "gravegoods.rolled".GetStableHashCode();
        /// <summary>
        /// Holds the comma-separated prefab names of every bonus item added, and each successful
        /// roll appends to it.
        /// </summary>
        internal static readonly int BonusKey = "gravegoods.bonus".GetStableHashCode();

        internal const string LegacyGlobalKey = "gravegoods_legacy";

        /// <summary>
        /// Legacy rolling is switched on per world by a global key, and it is off whenever no
        /// ZoneSystem exists.
        /// </summary>
        internal static bool LegacyEnabled =>
            ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(LegacyGlobalKey);

        private static readonly List<Container> Pending = new List<Container>();

        internal static bool IsWorldChest(Container container)
        {
            // A chest with no default drop table is not a world loot chest, so it never gets bonus
            // items.
            if (container.m_defaultItems?.m_drops == null || container.m_defaultItems.m_drops.Count == 0)
                return false;

            // Player-built containers are excluded even when they carry default drops.
            if (container.m_piece != null && container.m_piece.IsPlacedByPlayer())
                return false;

            return !GravegoodsConfig.IsExcludedContainer(Utils.GetPrefabName(container.gameObject));
        }

        internal static void OnDefaultItemsAdded(Container container)
        {
            if (!GravegoodsConfig.Enabled.Value)
                return;

            var zdo = OwnedZdo(container);
            // Stops here if the chest was already rolled or this peer doesn't own it, so only the
            // owner goes on to write the ZDO.
            if (zdo == null || zdo.GetBool(RolledKey))
                return;

            if (!IsWorldChest(container))
                return;

            // Deferring the same container twice does no harm: Roll sets RolledKey first, so
            // ProcessPending skips the second entry.
            if (!LootTables.IsReady)
            {
                // The loot tables are not available yet; roll once they arrive.
                Pending.Add(container);
                GravegoodsPlugin.LogVerbose($"Deferred {container.name}: waiting for server loot tables.");
                return;
            }

            Roll(container, zdo, "new");
        }

        internal static void OnOpenRequested(Container container)
        {
            // Unlike new fills, legacy opens are never deferred; without tables the request is
            // ignored and the chest can still roll on a later open.
            if (!GravegoodsConfig.Enabled.Value || !LegacyEnabled || !LootTables.IsReady)
                return;

            var zdo = OwnedZdo(container);
            if (zdo == null || zdo.GetBool(RolledKey))
                return;

            // Only containers that already received their default items qualify.
            if (!zdo.GetBool(ZDOVars.s_addedDefaultItems))
                return;

            if (!IsWorldChest(container))
                return;

            Roll(container, zdo, "legacy");
        }

        internal static void ProcessPending()
        {
            // Takes a snapshot and empties the list first, so the loop works on a fixed set.
            var waiting = Pending.ToArray();
            Pending.Clear();

            foreach (var container in waiting)
            {
                // Unity's overloaded null check also catches containers destroyed since they were
                // deferred.
                if (container == null)
                    continue;

                // Ownership is checked again because it may have changed while waiting; Enabled
                // and IsWorldChest were already checked at deferral and aren't repeated.
                var zdo = OwnedZdo(container);
                if (zdo == null || zdo.GetBool(RolledKey))
                    continue;

                Roll(container, zdo, "deferred");
            }
        }

        internal static void ClearPending() => Pending.Clear();

        private static ZDO OwnedZdo(Container container)
        {
            // Returns null unless this peer owns a valid network view, so every caller backs off
            // on non-owners.
            var nview = container != null ? container.m_nview : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
                return null;

            return nview.GetZDO();
        }

        private static void Roll(Container container, ZDO zdo, string why)
        {
            // Marked before any early return, so a chest in a biome with no tier, a failed roll or
            // an empty result is never rolled again.
            zdo.Set(RolledKey, true);

            var pos = container.transform.position;
            // Without a world generator the biome falls back to None, which goes through the same
            // tier lookup.
            var biome = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetBiome(pos)
                : Heightmap.Biome.None;

            if (!Tiers.TryFromBiome(biome, out var tier))
            {
                GravegoodsPlugin.LogVerbose($"{container.name} ({why}) in {biome}: no rung, no bonus roll.");
                return;
            }

            RollResult result;
            try
            {
                result = LootRoller.Roll(tier);
            }
            catch (System.Exception e)
            {
                GravegoodsPlugin.LogError($"Roll failed for {container.name}: {e}");
                return;
            }

            foreach (var miss in result.Misses)
                GravegoodsPlugin.LogWarning($"{container.name} in {biome}: {miss}");

            if (result.Items.Count == 0)
            {
                GravegoodsPlugin.LogVerbose($"{container.name} ({why}) in {biome}: nothing this time.");
                return;
            }

            // Write the deposit back so Regenerating World does not mistake
            // these items for an owner interaction and retire the chest.
            var hadDeposit = RegeneratingWorldCompat.ReadDeposit(zdo);

            // Bonus items take the chest ZDO's cheated flag unless cheat checks are bypassed.
            var cheated = CheatUtils.IsCheated(zdo) && !PlayerProfile.s_bypassCheatChecks;

            var inventory = container.GetInventory();
            var added = new List<string>();

            foreach (var item in result.Items)
            {
                item.m_cheated = cheated;

                // Items that don't fit are logged and left out, and only the ones added go into
                // BonusKey.
                if (inventory.AddItem(item))
                    added.Add(item.m_dropPrefab.name);
                else
                    GravegoodsPlugin.LogVerbose($"{container.name}: no room for {item.m_dropPrefab.name}.");
            }

            if (added.Count > 0)
            {
                var existing = zdo.GetString(BonusKey);
                // For example, an existing "A,B" with added [C] gives "A,B,C", while an empty
                // existing value stores just the added names.
                var all = string.IsNullOrEmpty(existing)
                    ? added
                    : existing.Split(',').Concat(added).ToList();

                zdo.Set(BonusKey, string.Join(",", all.ToArray()));
            }

            // Restored after the item writes, so the compat code sees the same deposit it held
            // before the roll.
            RegeneratingWorldCompat.RestoreDeposit(zdo, hadDeposit);

            GravegoodsPlugin.LogVerbose(
                $"{container.name} ({why}) in {biome}, rung {tier}: " +
                string.Join("; ", result.Notes.ToArray()));
        }
    }
}
