/*
 * Stops Masked enemies from picking or keeping protected players as targets. The transpiler
 * rewrites Update and DoAIInterval so each read of a player's controlled or dead flag also takes
 * Protection into account. A prefix and postfix on the same methods drop any protected target the
 * enemy already holds.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;

namespace CaptainsHat;

[HarmonyPatch]
internal static class MaskedScanPatch {
    /// <summary>
    /// Each lookup may return null, and the uses below then skip that field.
    /// </summary>
    private static readonly FieldInfo? KillAnimation = AccessTools.Field(typeof(MaskedPlayerEnemy), "inKillAnimation");
    private static readonly FieldInfo? Stare = AccessTools.Field(typeof(MaskedPlayerEnemy), "stareAtTransform");
    private static readonly FieldInfo? Lost = AccessTools.Field(typeof(MaskedPlayerEnemy), "lostPlayerInChase");
    private static readonly FieldInfo? LostTimer = AccessTools.Field(typeof(MaskedPlayerEnemy), "lostLOSTimer");
    private static IEnumerable<MethodBase> TargetMethods() {
        yield return AccessTools.DeclaredMethod(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.Update));
        yield return AccessTools.DeclaredMethod(typeof(MaskedPlayerEnemy), nameof(MaskedPlayerEnemy.DoAIInterval));
    }
    private static bool VisibleControlled(PlayerControllerB player) => player.isPlayerControlled && !Protection.IsProtected(player);
    private static bool Unavailable(PlayerControllerB player) => player.isPlayerDead || Protection.IsProtected(player);
    [HarmonyTranspiler]
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
        var controlled = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.isPlayerControlled));
        var dead = AccessTools.Field(typeof(PlayerControllerB), nameof(PlayerControllerB.isPlayerDead));
        var visible = AccessTools.Method(typeof(MaskedScanPatch), nameof(VisibleControlled));
        var unavailable = AccessTools.Method(typeof(MaskedScanPatch), nameof(Unavailable));
        foreach (var instruction in instructions) {
            // ldfld pops the player and pushes a bool, and so does a static call taking the
            // player, so the call replaces the load in place; copying the instruction keeps its
            // labels and exception blocks, so branches still land on it.
            if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, controlled)) {
                var call = new CodeInstruction(instruction); call.opcode = OpCodes.Call; call.operand = visible; yield return call;
            } else if (instruction.opcode == OpCodes.Ldfld && object.Equals(instruction.operand, dead)) {
                var call = new CodeInstruction(instruction); call.opcode = OpCodes.Call; call.operand = unavailable; yield return call;
            } else yield return instruction;
        }
    }
    /// <summary>
    /// Running first before the original and last after it clears a protected target both before
    /// the AI reads it and after the method may have set it.
    /// </summary>
    [HarmonyPrefix, HarmonyPriority(Priority.First)] private static void Prefix(MaskedPlayerEnemy __instance) => ReleaseProtectedTarget(__instance);
    [HarmonyPostfix, HarmonyPriority(Priority.Last)] private static void Postfix(MaskedPlayerEnemy __instance) => ReleaseProtectedTarget(__instance);

    private static void ReleaseProtectedTarget(MaskedPlayerEnemy enemy) {
        // Only the owning instance changes state, and nothing is released while the enemy is dead
        // or in a kill or special animation.
        if (!enemy || !enemy.IsOwner || enemy.isEnemyDead || enemy.inSpecialAnimation || KillAnimation?.GetValue(enemy) is true) return;
        if (!Protection.IsProtected(enemy.targetPlayer)) return;
        enemy.targetPlayer = null; enemy.movingTowardsTargetPlayer = enemy.moveTowardsDestination = false;
        // The chase timers and stare target are reset too, so none of them still refers to the
        // released player.
        Lost?.SetValue(enemy, false); LostTimer?.SetValue(enemy, 0f); Stare?.SetValue(enemy, null);
        if (enemy.agent && enemy.agent.enabled && enemy.agent.isOnNavMesh) enemy.agent.ResetPath();
        // An enemy still in the chase state returns to state 0.
        if (enemy.currentBehaviourStateIndex == MaskedChasePatch.ChaseState) enemy.SwitchToBehaviourState(0);
    }
}
