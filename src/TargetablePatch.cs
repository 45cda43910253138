/*
 * Finds every PlayerIsTargetable declared on EnemyAI or a subclass in the game assembly and
 * patches each one separately with the same postfix. Each override is covered even when it does
 * not call its base.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace CaptainsHat
{
    // Every PlayerIsTargetable declared on an enemy type reports protected players as not
    // targetable, running after any other postfix.
    [HarmonyPatch]
    internal static class TargetablePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // EnemyAI is assignable to itself, so its own declaration is included. DeclaredOnly
            // lists each method only on the type that declares it, so no method appears twice.
            return typeof(EnemyAI).Assembly.GetTypes()
                .Where(type => typeof(EnemyAI).IsAssignableFrom(type))
                .SelectMany(type => type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(method => method.Name == "PlayerIsTargetable" && !method.IsAbstract &&
                                 method.ReturnType == typeof(bool) && method.GetParameters().Length != 0 &&
                                 method.GetParameters()[0].ParameterType == typeof(PlayerControllerB));
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(PlayerControllerB __0, ref bool __result)
        {
            // Only a true result is changed, so a player the enemy already ignores stays ignored.
            if (__result && Protection.IsProtected(__0))
                __result = false;
        }
    }
}
