/*
 * Sorts every craftable weapon, armour piece and arrow or bolt in the loaded ObjectDB into eight
 * rungs, by tracing each item's enabled recipes down to materials whose rung the loot file gives.
 * Get builds the pools once and rebuilds them only when the loot tables, the ObjectDB or its
 * recipe count change, then logs the counts and any names the loot file uses that this install
 * lacks. Build asks the nested Classifier, in a fixed order, whether an item is excluded,
 * boss-gated or needs an enhancer. It then files the item in the plain, enhanced or ammo list for
 * its rung. Excluded items keep their reason for the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gravegoods.Config;
using Gravegoods.Diagnostics;
using UnityEngine;

namespace Gravegoods.Loot
{
    /// <summary>
    /// What is pooled and at which rung each item sits.
    /// </summary>
    internal sealed class LootPools
    {
        /// <summary>
        /// One list per rung, indexed by the Tier cast to int. Gear whose every usable recipe needs
        /// an enhancer goes to GearEnhanced instead of Gear, and AtOrBelow only ever searches Gear
        /// and Ammo.
        /// </summary>
        internal readonly List<PoolItem>[] Gear = NewLists();
        internal readonly List<PoolItem>[] GearEnhanced = NewLists();
        internal readonly List<PoolItem>[] Ammo = NewLists();

        /// <summary>
        /// Counts every ObjectDB entry that has item data, before any kind or exclusion filter, so
        /// it totals items seen rather than items pooled.
        /// </summary>
        internal int ItemCount;
        internal readonly List<Exclusion> Excluded = new List<Exclusion>();
        /// <summary>
        /// Ingredient names that had neither a rung in the materials table nor an enabled recipe.
        /// Ordinal sorting keeps their log order stable.
        /// </summary>
        internal readonly SortedSet<string> UnknownMaterials = new SortedSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Names written in the loot file that GetItemPrefab cannot find in this install.
        /// </summary>
        internal readonly SortedSet<string> MissingNames = new SortedSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Cache key for Get: the pools are reused only while the table revision, the ObjectDB
        /// instance and its recipe count all match what the last build saw.
        /// </summary>
        private static LootPools _cached;
        private static int _cachedRevision = -1;
        private static ObjectDB _cachedDb;
        private static int _cachedRecipeCount;

        /// <summary>
        /// Equipment types that can count as gear. An item of one of these types also needs a max
        /// stack of one.
        /// </summary>
        private static readonly HashSet<ItemDrop.ItemData.ItemType> GearTypes = new HashSet<ItemDrop.ItemData.ItemType>
        {
            ItemDrop.ItemData.ItemType.OneHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeapon,
            ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft,
            ItemDrop.ItemData.ItemType.Bow,
            ItemDrop.ItemData.ItemType.Shield,
            ItemDrop.ItemData.ItemType.Helmet,
            ItemDrop.ItemData.ItemType.Chest,
            ItemDrop.ItemData.ItemType.Legs,
            ItemDrop.ItemData.ItemType.Hands,
            ItemDrop.ItemData.ItemType.Shoulder
        };

        private static List<PoolItem>[] NewLists()
        {
            // Eight lists, one per rung, so every Tier cast used as an index must stay below this
            // length.
            List<PoolItem>[] lists = new List<PoolItem>[Tiers.Count];
            for (int i = 0; i < lists.Length; i++)
                lists[i] = new List<PoolItem>();
            return lists;
        }

        /// <summary>
        /// The list at this rung, or the highest rung below it that has anything.
        /// </summary>
        internal List<PoolItem> AtOrBelow(PoolKind kind, Tier tier, out Tier actual)
        {
            List<PoolItem>[] lists = kind == PoolKind.Gear ? Gear : Ammo;
            // Walks down from the asked rung to rung 0. Example: asked for rung 3 with list 3
            // empty and list 2 filled, actual becomes rung 2 and list 2 is returned.
            for (int rung = (int)tier; rung >= 0; rung--)
            {
                if (lists[rung].Count > 0)
                {
                    actual = (Tier)rung;
                    return lists[rung];
                }
            }

            // Nothing at or below the asked rung: actual keeps that rung so callers can name it,
            // and null tells them to skip the roll.
            actual = tier;
            return null;
        }

        internal static LootPools Get()
        {
            ObjectDB db = ObjectDB.instance;
            // Null until the game has loaded items, which callers treat as not ready rather than
            // as an empty pool.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
                return null;

            // Comparing the ObjectDB by reference catches a new world's database even when the
            // tables are unchanged. The recipe count catches recipes added after the first build.
            if (_cached == null || _cachedRevision != LootTables.Revision
                || (object)_cachedDb != (object)db || _cachedRecipeCount != db.m_recipes.Count)
            {
                _cached = Build(LootTables.Current, db);
                _cachedRevision = LootTables.Revision;
                _cachedDb = db;
                _cachedRecipeCount = db.m_recipes.Count;

                GravegoodsPlugin.LogInfo(
                    "Built loot pools. Gear per rung: " + Summary(_cached.Gear)
                    + ". Enhanced gear per rung: " + Summary(_cached.GearEnhanced)
                    + ". Ammo per rung: " + Summary(_cached.Ammo) + ".");

                if (_cached.MissingNames.Count > 0)
                    GravegoodsPlugin.LogWarning(
                        _cached.MissingNames.Count + " name(s) in loot.txt are not items in this install: "
                        + string.Join(", ", _cached.MissingNames.ToArray()));

                // Written only on a rebuild, so the report always matches the pools in use.
                LootReport.Write(_cached);
            }

            return _cached;
        }

        private static string Summary(List<PoolItem>[] lists)
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < lists.Length; i++)
                parts.Add(((Tier)i).ToString() + " " + lists[i].Count);
            return string.Join(", ", parts.ToArray());
        }

        /// <remarks>
        /// Only arrows and bolts count as ammo; turret ammo is left out.
        /// </remarks>
        internal static bool TryGetKind(ItemDrop.ItemData.SharedData shared, out PoolKind kind)
        {
            // kind is set before any return, so it means something only when the method returns
            // true. Ammo of another kind returns false with kind already set to Ammo.
            kind = PoolKind.Gear;

            if (GearTypes.Contains(shared.m_itemType))
                return shared.m_maxStackSize <= 1;

            if (shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo)
            {
                // A null ammo type becomes empty and fails both checks. Matching is by substring,
                // so an ammo type containing both arrow and turret is still left out.
                string ammoType = (shared.m_ammoType ?? "").ToLowerInvariant();
                kind = PoolKind.Ammo;
                return (ammoType.Contains("arrow") || ammoType.Contains("bolt"))
                    && !ammoType.Contains("turret");
            }

            return false;
        }

        private static LootPools Build(LootFile file, ObjectDB db)
        {
            LootPools pools = new LootPools();
            // One Classifier per build, so its memos last only for this pass over the current
            // tables and recipes.
            Classifier classifier = new Classifier(file, db);

            foreach (GameObject go in db.m_items)
            {
                if (go == null)
                    continue;

                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    continue;
                pools.ItemCount++;

                ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                PoolKind kind;
                if (!TryGetKind(shared, out kind))
                    continue;

                string prefab = go.name;
                string because = null;
                Tier itemTier = Tier.Meadows;
                string rungReason = null;

                // The order sets precedence. [never] beats an override, and an override skips the
                // DLC, recipe and boss checks entirely. Only items that reach the last branch have
                // their rung worked out from recipes.
                if (file.Never.Contains(prefab))
                    because = "listed in [never]";
                else if (file.Overrides.TryGetValue(prefab, out itemTier))
                    rungReason = "[overrides]";   // say why, so the report is honest
                else if (!string.IsNullOrEmpty(shared.m_dlc))
                    because = "DLC item";
                else if (!classifier.HasRecipe(prefab))
                    because = "no enabled crafting recipe";
                else
                {
                    // A boss gate excludes the item outright rather than raising its rung. When
                    // TryResolve fails, rungReason holds the blocking ingredient's name or reason
                    // and becomes the exclusion text.
                    string gate = classifier.BossGate(prefab);
                    if (gate != null)
                        because = "needs boss material " + gate;
                    else if (!classifier.TryResolve(prefab, out itemTier, out rungReason))
                        because = "unknown ingredient " + rungReason;
                }

                // A non-null because means the item is excluded; it goes to the report and never
                // enters a pool.
                if (because != null)
                {
                    pools.Excluded.Add(new Exclusion { Prefab = prefab, Kind = kind, Reason = because });
                    continue;
                }

                PoolItem entry = new PoolItem
                {
                    Prefab = prefab,
                    Go = go,
                    Tier = itemTier,
                    Kind = kind,
                    Because = rungReason,
                };
                // Ammo is never split by enhancer; only gear is checked with Enhancer.
                if (kind == PoolKind.Ammo)
                {
                    pools.Ammo[(int)itemTier].Add(entry);
                    continue;
                }

                entry.Enhancer = classifier.Enhancer(prefab);
                // Gear that needs an enhancer on every usable recipe goes to the enhanced list at
                // the same rung, so the roller reaches it only through its enhanced chance.
                List<PoolItem>[] rung = entry.Enhancer != null ? pools.GearEnhanced : pools.Gear;
                rung[(int)itemTier].Add(entry);
            }

            // Unknown fills up as a side effect of resolution, so it is copied only after every
            // item has been classified.
            foreach (string name in classifier.Unknown)
                pools.UnknownMaterials.Add(name);

            // Checks every name the loot file mentions, including each resource entry on every
            // rung, so unknown names are reported even when no item used them.
            foreach (string name in file.Materials.Keys
                .Concat(file.BossMaterials)
                .Concat(file.Never)
                .Concat(file.Enhancers)
                .Concat(file.Overrides.Keys)
                .Concat(file.Resources.SelectMany(r => r).Select(r => r.Prefab)))
            {
                if (db.GetItemPrefab(name) == null)
                    pools.MissingNames.Add(name);
            }

            // Sorted so logs and reports are comparable.
            foreach (List<PoolItem> list in pools.Gear.Concat(pools.GearEnhanced).Concat(pools.Ammo))
                list.Sort((a, b) => string.CompareOrdinal(a.Prefab, b.Prefab));

            return pools;
        }

        /// <summary>
        /// Decides what an item needs from its enabled crafting recipes.
        ///
        /// A recipe sits at the rung of its hardest ingredient, and an item at
        /// the rung of its cheapest recipe. Recipes that need a boss material
        /// are not counted.
        /// </summary>
        private sealed class Classifier
        {
            private readonly LootFile _file;
            /// <summary>
            /// Enabled recipes grouped by the prefab name of the item they make. An item with
            /// several recipes keeps all of them.
            /// </summary>
            private readonly Dictionary<string, List<Recipe>> _recipes
                = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
            /// <summary>
            /// Memo and in-progress set for Resolve. The gate and enhancer searches keep their own
            /// pairs because the same name can be in progress in more than one search at once.
            /// </summary>
            private readonly Dictionary<string, Resolution> _memo
                = new Dictionary<string, Resolution>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> _gateMemo
                = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly HashSet<string> _visiting
                = new HashSet<string>(StringComparer.Ordinal);
            private readonly HashSet<string> _gateVisiting
                = new HashSet<string>(StringComparer.Ordinal);
            private readonly Dictionary<string, string> _enhancerMemo
                = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly HashSet<string> _enhancerVisiting
                = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// Ingredients Resolve met that had no material entry and no recipe.
            /// </summary>
            internal readonly HashSet<string> Unknown = new HashSet<string>(StringComparer.Ordinal);

            internal Classifier(LootFile file, ObjectDB db)
            {
                _file = file;
                foreach (Recipe recipe in db.m_recipes)
                {
                    // Disabled recipes are left out, so an item whose only recipes are disabled
                    // later counts as having no recipe.
                    if (recipe == null || !recipe.m_enabled || recipe.m_item == null)
                        continue;
                    string item = recipe.m_item.gameObject.name;
                    List<Recipe> list;
                    if (!_recipes.TryGetValue(item, out list))
                        _recipes[item] = list = new List<Recipe>();
                    list.Add(recipe);
                }
            }

            internal bool HasRecipe(string name)
            {
                return _recipes.ContainsKey(name);
            }

            /// <summary>
            /// The boss material this item is gated behind, or null.
            /// An item is gated only if every one of its recipes is.
            /// </summary>
            internal string BossGate(string name)
            {
                return Gate(name, _file.BossMaterials, _gateMemo, _gateVisiting, BossGate, false);
            }

            /// <summary>
            /// The enhancer every recipe of this item needs, or null.
            /// Boss recipes are skipped so a gated recipe cannot decide it.
            /// </summary>
            internal string Enhancer(string name)
            {
                // Passing true hides boss-gated recipes here, so an item with one boss recipe and
                // one enhancer recipe still counts as needing the enhancer.
                return Gate(name, _file.Enhancers, _enhancerMemo, _enhancerVisiting, Enhancer, true);
            }

            private string Gate(string name, HashSet<string> materials,
                                Dictionary<string, string> memo, HashSet<string> visiting,
                                Func<string, string> recurse, bool skipBossRecipes)
            {
                // A listed material is its own gate, which ends the recursion through ingredients.
                if (materials.Contains(name))
                    return name;

                string known;
                if (memo.TryGetValue(name, out known))
                    return known;

                // A name already in progress is a cycle and counts as ungated. A name with no
                // recipe, such as a raw material that is not listed, is ungated too, and neither
                // case is memoized.
                if (visiting.Contains(name) || !_recipes.ContainsKey(name))
                    return null;
                visiting.Add(name);

                List<Recipe> recipes = _recipes[name];
                string gate = null;
                // The item is gated only when every considered recipe is gated; one recipe with no
                // gate makes the result null. Otherwise the first recipe's gate is kept. Example:
                // recipes needing X and Y give X, while recipes needing X and nothing give null.
                // If every recipe is skipped, gate stays null.
                foreach (Recipe recipe in recipes)
                {
                    if (skipBossRecipes && RecipeGate(recipe, BossGate) != null)
                        continue;

                    string found = RecipeGate(recipe, recurse);
                    if (found == null)
                    {
                        gate = null;
                        break;
                    }
                    gate = gate ?? found;
                }

                visiting.Remove(name);
                // Stored under the name so later items that share this ingredient skip the walk.
                memo[name] = gate;
                return gate;
            }

            private static bool NeededToCraft(Piece.Requirement req)
            {
                // Upgrade-only resources and zero amounts are ignored, so level-up costs never
                // affect an item's rung or gates.
                return req != null && req.m_resItem != null && !req.m_upgraderResource && req.m_amount > 0;
            }

            /// <summary>
            /// Returns the gate of the first needed ingredient that has one, so a single gated
            /// ingredient gates the whole recipe.
            /// </summary>
            private static string RecipeGate(Recipe recipe, Func<string, string> gateOf)
            {
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (!NeededToCraft(req))
                        continue;
                    string gate = gateOf(req.m_resItem.gameObject.name);
                    if (gate != null)
                        return gate;
                }
                return null;
            }

            /// <summary>
            /// Where an item can first be obtained, and which ingredient says so.
            /// </summary>
            private sealed class Resolution
            {
                /// <summary>
                /// When Known is false no rung could be worked out, and Because names what blocked
                /// it. When it is true, Because names the ingredient that set the rung.
                /// </summary>
                internal bool Known;
                internal Tier Tier;
                internal string Because;
            }

            internal bool TryResolve(string name, out Tier tier, out string because)
            {
                Resolution result = Resolve(name);
                tier = result.Tier;
                because = result.Because;
                return result.Known;
            }

            private Resolution Resolve(string name)
            {
                Tier rung;
                // Materials from the file are leaves and take priority over any recipe for the
                // same name. Their Resolution is rebuilt on each call rather than memoized.
                if (_file.Materials.TryGetValue(name, out rung))
                    return new Resolution { Known = true, Tier = rung, Because = name + " (" + rung + ")" };

                Resolution memo;
                if (_memo.TryGetValue(name, out memo))
                    return memo;

                Resolution unreachable = new Resolution { Because = name };
                List<Recipe> recipes;
                // No rung and no recipe: the name is recorded in Unknown and given as its own
                // reason.
                if (!_recipes.TryGetValue(name, out recipes))
                {
                    Unknown.Add(name);
                    return unreachable;
                }

                // Cycle guard: a recipe path that leads back to an item still being resolved
                // counts as unreachable.
                if (_visiting.Contains(name))
                    return unreachable;
                _visiting.Add(name);

                Resolution best = unreachable;
                string blocker = null;
                // Boss-gated recipes are ignored. Among the rest the lowest rung wins, and a tie
                // keeps the earlier recipe. Example: one recipe whose hardest ingredient is rung 3
                // and one whose hardest is rung 2 put the item at rung 2.
                foreach (Recipe recipe in recipes)
                {
                    if (RecipeGate(recipe, BossGate) != null)
                        continue;
                    Resolution via = ResolveRecipe(recipe);
                    if (!via.Known)
                    {
                        blocker = blocker ?? via.Because;
                        continue;
                    }
                    if (!best.Known || via.Tier < best.Tier)
                        best = via;
                }
                // With no usable recipe, the first failing recipe's reason replaces the bare name,
                // so the report points at the ingredient.
                if (!best.Known && blocker != null)
                    best.Because = blocker;

                _visiting.Remove(name);
                _memo[name] = best;
                return best;
            }

            private Resolution ResolveRecipe(Recipe recipe)
            {
                // A recipe is as hard as its hardest needed ingredient. Ingredients at rungs 1 and
                // 3 give rung 3, with Because taken from the rung-3 ingredient.
                Resolution hardest = null;
                foreach (Piece.Requirement req in recipe.m_resources)
                {
                    if (!NeededToCraft(req))
                        continue;

                    Resolution ingredient = Resolve(req.m_resItem.gameObject.name);
                    // Any unknown ingredient makes the whole recipe unknown and passes its reason
                    // up.
                    if (!ingredient.Known)
                        return new Resolution { Because = ingredient.Because };

                    if (hardest == null || ingredient.Tier > hardest.Tier)
                        hardest = ingredient;
                }

                // A recipe with no needed ingredients counts as unknown rather than as the lowest
                // rung.
                return hardest ?? new Resolution { Because = "(recipe has no ingredients)" };
            }
        }
    }

    /// <summary>
    /// What one roll produced: Notes describe each added item, and Misses say why a category added
    /// nothing.
    /// </summary>
    internal sealed class RollResult
    {
        /// <summary>Already sized and qualified.</summary>
        internal readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
        internal readonly List<string> Notes = new List<string>();
        internal readonly List<string> Misses = new List<string>();
    }
}
