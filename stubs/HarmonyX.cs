/*
 * Stand-in for HarmonyX's Harmony.UnpatchSelf, which Lib.Harmony lacks. It hands on to
 * Lib.Harmony's UnpatchAll with the instance's own id, so only that id's patches are removed.
 */
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
