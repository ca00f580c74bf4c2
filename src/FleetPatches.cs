/*
 * Lets automatic fleet replenishment of the player mecha's ground or space combat module draw from
 * the shared inventory when fighter storage runs short. The outer patch sets a thread-local
 * context for the duration of AutoReplenishAllFleets. The inner patch on TakeTailItems consults
 * FleetResupply only while that context names the same storage.
 */
using HarmonyLib;
using System;

namespace lordaTix
{
    internal static class FleetPatches
    {
        private sealed class Context { internal StorageComponent storage; internal bool space; }
        private struct Request { internal int item, count; internal Request(int i, int c) { item = i; count = c; } }
        [ThreadStatic] private static Context context;
        [HarmonyPatch(typeof(CombatModuleComponent), "AutoReplenishAllFleets")]
        private static class ReplenishScope
        {
            private static void Prefix(CombatModuleComponent __instance, StorageComponent storage, out object __state)
            {
                // The previous context is saved and cleared first, so nested or failing calls
                // cannot leave a stale context behind.
                __state = context; context = null;
                var plugin = Plugin.Instance; var mecha = GameMain.mainPlayer?.mecha;
                if (plugin != null && plugin.Ready && mecha != null && __instance.autoReplenishFleet && __instance.entityId == 0 && (__instance == mecha.groundCombatModule || __instance == mecha.spaceCombatModule) && storage != null && storage == mecha.fighterStorage) context = new Context { storage = storage, space = __instance.isSpace };
            }
            /// <summary>
            /// Runs even when the method throws; returning the exception unchanged rethrows it
            /// after the context is restored.
            /// </summary>
            private static Exception Finalizer(object __state, Exception __exception) { context = (Context)__state; return __exception; }
        }
        [HarmonyPatch(typeof(StorageComponent), nameof(StorageComponent.TakeTailItems), new Type[] { typeof(int), typeof(int), typeof(int), typeof(bool) }, new ArgumentType[] { ArgumentType.Ref, ArgumentType.Ref, ArgumentType.Out, ArgumentType.Normal })]
        private static class StorageFallback
        {
            private static void Prefix(int itemId, int count, out Request __state) { __state = new Request(itemId, count); }
            private static void Postfix(StorageComponent __instance, ref int itemId, ref int count, ref int inc, Request __state)
            {
                var plugin = Plugin.Instance;
                if (context != null && context.storage == __instance && plugin != null && plugin.Ready)
                {
                    // Passes the original request and the amount storage actually supplied; a
                    // positive result replaces all three outputs and sets inc to zero.
                    int taken = FleetResupply.Take(plugin.State.inventory, __state.item, __state.count, count, context.space);
                    if (taken > 0) { itemId = __state.item; count = taken; inc = 0; }
                }
            }
        }
    }
}
