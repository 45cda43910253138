/*
 * Harmony postfix that turns the player returned by EnemyAI.MeetsStandardPlayerCollisionConditions
 * into null while Protection.IsProtected holds, running after other postfixes because of
 * Priority.Last.
 */
using GameNetcodeStuff;
using HarmonyLib;

namespace CaptainsHat
{
    // Null means "no valid player here".
    [HarmonyPatch(typeof(EnemyAI), nameof(EnemyAI.MeetsStandardPlayerCollisionConditions))]
    internal static class CollisionPatch
    {
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(ref PlayerControllerB __result)
        {
            if (__result != null && Protection.IsProtected(__result)) __result = null;
        }
    }
}
