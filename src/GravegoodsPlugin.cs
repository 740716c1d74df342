/*
 * Entry point of the mod. On load it binds settings, loads the local loot tables, registers table
 * sync and applies every Harmony patch in the assembly. It then checks that each patch class's
 * target method exists and logs a summary. The optional compatibility patch and the console
 * command are added only after that check, so they never appear in its counts. A static Instance
 * backs the logging helpers that the other classes call, and those helpers throw until Awake has
 * set it.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Gravegoods.Commands;
using Gravegoods.Compat;
using Gravegoods.Config;
using Gravegoods.Loot;
using Gravegoods.Net;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Gravegoods
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(
        RegeneratingWorldCompat.Guid,
        BepInDependency.DependencyFlags.SoftDependency
    )]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class GravegoodsPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.lorrovio.gravegoods";
        public const string PluginName = "Gravegoods";
        public const string PluginVersion = "0.2.0";

        internal static GravegoodsPlugin Instance;

        /// <summary>
        /// Keyed by PluginGuid, so UnpatchSelf in OnDestroy removes the patches made under this id
        /// and leaves other mods' patches in place.
        /// </summary>
        private readonly Harmony _harmony = new Harmony(PluginGuid);

        private void Awake()
        {
            Instance = this;

            // Bound first because LogVerbose and the patched code read these settings, such as
            // Enabled and VerboseLogging.
            GravegoodsConfig.Bind(Config);
            LootTables.LoadLocal();
            // Registered before any session starts, so a joining client receives the server's
            // tables through it.
            LootTableSync.Register();

            _harmony.PatchAll(Assembly.GetExecutingAssembly());

            // Runs right after PatchAll, so the bound list covers exactly the attribute-driven
            // patches.
            VerifyPatches();

            RegeneratingWorldCompat.TryPatch(_harmony);

            CommandManager.Instance.AddConsoleCommand(new GravegoodsCommand());
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchSelf();
        }

        private void VerifyPatches()
        {
            var bound = _harmony.GetPatchedMethods().ToList();

            LogInfo($"Harmony bound {bound.Count} target(s):");
            foreach (var m in bound)
                LogInfo($"  bound  {m.DeclaringType?.FullName}.{m.Name}");

            int unresolved = 0;
            // Only class-level HarmonyPatch attributes are examined, so a patch class that names
            // its target only on its methods is not checked here.
            var types = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), true).Any());

            foreach (var t in types)
            {
                var annotations = t.GetCustomAttributes(typeof(HarmonyPatch), true)
                    .Cast<HarmonyPatch>()
                    .Select(a => a.info)
                    .ToList();

                HarmonyMethod merged;
                try
                {
                    // Combines the class's attributes into one target; for example
                    // typeof(Container) plus "AddDefaultItems" yields declaringType Container and
                    // methodName AddDefaultItems.
                    merged = HarmonyMethod.Merge(annotations);
                }
                catch (Exception e)
                {
                    LogError($"  UNRESOLVED  {t.Name}: could not merge patch attributes: {e.Message}");
                    unresolved++;
                    continue;
                }

                // A class whose attributes don't name both a type and a method can't be looked up,
                // so it is skipped rather than counted as unresolved.
                if (merged?.declaringType == null || string.IsNullOrEmpty(merged.methodName))
                    continue;

                // A null lookup means no such method is on the type, so the patch can never apply.
                if (AccessTools.Method(merged.declaringType, merged.methodName, merged.argumentTypes) == null)
                {
                    unresolved++;
                    LogError(
                        $"  UNRESOLVED  {t.Name} -> {merged.declaringType.Name}.{merged.methodName} " +
                        "does not exist. This patch will never run. The game version likely changed; " +
                        "re-check the method against the decompiled source."
                    );
                }
            }

            // Failures take precedence, so a single unresolved target reports an error even when
            // other patches bound.
            if (unresolved > 0)
                LogError($"{PluginName}: {unresolved} patch target(s) failed to resolve. " +
                         $"This mod is loaded but not fully functional.");
            else if (bound.Count == 0)
                LogWarning($"{PluginName}: loaded, but bound zero patches. " +
                           $"Expected if this mod only adds content via Jotunn.");
            else
                LogInfo($"{PluginName} v{PluginVersion} ready.");
        }

        internal static void LogInfo(string msg) => Instance.Logger.LogInfo("[Gravegoods] " + msg);
        internal static void LogWarning(string msg) => Instance.Logger.LogWarning("[Gravegoods] " + msg);
        internal static void LogError(string msg) => Instance.Logger.LogError("[Gravegoods] " + msg);

        internal static void LogVerbose(string msg)
        {
            // The null check lets this run before Bind without throwing, and until then verbose
            // messages are dropped.
            if (GravegoodsConfig.VerboseLogging != null && GravegoodsConfig.VerboseLogging.Value)
                Instance.Logger.LogInfo("[Gravegoods] " + msg);
        }
    }
}
