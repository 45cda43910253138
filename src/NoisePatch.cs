/*
 * Patches every DetectNoise declared on EnemyAI or a subclass whose first parameter is a Vector3
 * position. When a protected player stands near that position, the enemy's handling of the noise
 * is skipped.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CaptainsHat
{
    [HarmonyPatch]
    internal static class NoisePatch
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // The same discovery as in TargetablePatch: DeclaredOnly patches each override
            // separately, and EnemyAI itself is included.
            return typeof(EnemyAI).Assembly.GetTypes()
                .Where(type => typeof(EnemyAI).IsAssignableFrom(type))
                .SelectMany(type => type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Where(method => method.Name == "DetectNoise" && !method.IsAbstract && method.GetParameters().Length != 0 &&
                                 method.GetParameters()[0].ParameterType == typeof(Vector3));
        }

        [HarmonyPrefix]
        private static bool Prefix(Vector3 __0) => !Protection.IsProtectedNoise(__0);
    }
}
