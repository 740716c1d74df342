/*
 * Hooks the world-regeneration add-on's chest sensitivity check, so a chest that holds only its
 * default items and this mod's bonus items does not block regeneration. TryPatch finds the add-on
 * by plugin GUID and its type and method by name, and only a successful patch sets _active, which
 * gates ReadDeposit and RestoreDeposit. The postfix reads the comma-separated bonus prefab list
 * stored under ChestLoot.BonusKey and loads the chest's saved items into a throwaway Inventory. It
 * clears the result only when every item is either an unchanged default drop or a listed bonus
 * prefab.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Bootstrap;
using Gravegoods.Loot;
using HarmonyLib;
using UnityEngine;

namespace Gravegoods.Compat
{
    /// <summary>
    /// Keeps RegeneratingWorld from resetting a location chest because bonus loot is still
    /// inside. Once the player adds unrelated goods and the chest turns into a deposit,
    /// the mod stops treating it as unlooted so normal regeneration settings decide.
    /// </summary>
    internal static class RegeneratingWorldCompat
    {
        internal const string Guid = "jg224.RegeneratingWorld";
        private const string ProtectionType = "JG224.RegeneratingWorld.Runtime.LocationChestProtection";
        private const string DepositKey = "jg224.rw.chest.deposit.v1";

        private static bool _active;

        internal static void TryPatch(Harmony harmony)
        {
            // If the add-on isn't installed, nothing is patched and _active stays false, so both
            // deposit helpers do nothing.
            if (!Chainloader.PluginInfos.ContainsKey(Guid))
                return;

            Type type = AccessTools.TypeByName(ProtectionType);
            MethodInfo target = type == null
                ? null
                : AccessTools.Method(type, "IsSensitive", new[] { typeof(ZDO), typeof(GameObject) });
            // A missing type and a missing method both end up here, and only a warning is logged.
            if (target == null)
            {
                GravegoodsPlugin.LogWarning(
                    "RegeneratingWorld is loaded but LocationChestProtection.IsSensitive was not found. "
                    + "Unlooted bonus items may stop locations from regenerating.");
                return;
            }

            harmony.Patch(target,
                postfix: new HarmonyMethod(typeof(RegeneratingWorldCompat), nameof(IsSensitivePostfix)));
            _active = true;
            GravegoodsPlugin.LogInfo("  bound  RegeneratingWorld LocationChestProtection.IsSensitive (compat)");
        }

        /// <summary>
        /// This returns false whenever the patch was not applied, whatever the key holds.
        /// </summary>
        internal static bool ReadDeposit(ZDO zdo)
            => _active && zdo.GetBool(DepositKey);

        internal static void RestoreDeposit(ZDO zdo, bool before)
        {
            // Only clear the deposit key when it was unset before; never clear a native deposit.
            if (_active && !before && zdo.GetBool(DepositKey))
                zdo.Set(DepositKey, false);
        }

        private static void IsSensitivePostfix(ZDO zdo, GameObject prefab, ref bool __result)
        {
            // The postfix only ever turns a true result into false; a false result or null
            // arguments keep the add-on's answer.
            if (!__result || zdo == null || prefab == null) return;
            try
            {
                string listed = zdo.GetString(ChestLoot.BonusKey);
                // A chest with no bonus list, or one the add-on already marks as a deposit, keeps
                // the original verdict.
                if (listed.Length == 0 || zdo.GetBool(DepositKey)) return;

                var ids = new HashSet<string>(listed.Split(','), StringComparer.Ordinal);
                if (OnlyNativeOrBonus(zdo, prefab, ids))
                {
                    __result = false;
                    GravegoodsPlugin.LogVerbose(
                        $"RegeneratingWorld: chest {prefab.name} holds only native and bonus loot.");
                }
            }
            catch (Exception e)
            {
                GravegoodsPlugin.LogVerbose($"RegeneratingWorld compat check failed: {e.Message}");
            }
        }

        private static bool OnlyNativeOrBonus(ZDO zdo, GameObject prefab, HashSet<string> bonus)
        {
            var container = prefab.GetComponent<Container>();
            byte[] data = zdo.GetByteArray(ZDOVars.s_items);
            if (container == null || data == null) return false;

            var native = new Dictionary<string, ItemDrop.ItemData>(StringComparer.Ordinal);
            foreach (var drop in container.m_defaultItems.m_drops)
            {
                ItemDrop item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                if (item != null)
                    native[drop.m_item.name] = item.m_itemData;
            }

            // The 32 by 32 probe exists only so the saved bytes can be read as items, and it is
            // never attached to a chest.
            var inv = new Inventory("gravegoods-probe", null, 32, 32);
            inv.Load(new ZPackage(data));
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                // A crafter, custom data, or the equipped or picked-up flags all count as the
                // player handling the item, so the chest stays sensitive.
                if (item.m_crafterID != 0 || !string.IsNullOrEmpty(item.m_crafterName)
                    || item.m_customData.Count > 0 || item.m_equipped || item.m_pickedUp)
                    return false;

                string prefabName = item.m_dropPrefab != null ? item.m_dropPrefab.name : "";
                // An item counts as native when a default drop with the same prefab name has the
                // same quality and variant; stack size is not compared. Otherwise the item passes
                // only if its prefab is on the bonus list, so for example a quality 2 copy of a
                // quality 1 default drop passes only if that prefab is also listed.
                if (!native.TryGetValue(prefabName, out ItemDrop.ItemData original)
                    || item.m_quality != original.m_quality || item.m_variant != original.m_variant)
                {
                    if (!bonus.Contains(prefabName)) return false;
                }
            }
            return true;
        }
    }
}
