/*
 * Stand-in for the one member that the loader's Harmony build has and Lib.Harmony lacks.
 */
namespace HarmonyLib
{
    public static class HarmonyUnpatchSelf
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
