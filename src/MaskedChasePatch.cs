/*
 * Runs as a prefix on the masked enemy's AI interval, so a chase aimed at a hat wearer is ended
 * before that interval's own logic uses the target. Private fields are reached through field
 * references, so assignments write straight into the enemy instance. The visible changes go out
 * through the enemy's server RPCs.
 */
using HarmonyLib;

namespace CaptainsHat
{
    // When a masked enemy in its chase state (state 1) targets a protected player, its owner
    // drops the target, stops the chase animations and returns it to state 0.
    [HarmonyPatch(typeof(MaskedPlayerEnemy), "DoAIInterval")]
    internal static class MaskedChasePatch
    {
        /// <summary>
        /// FieldRefAccess returns a ref to the private field, which lets the assignments below
        /// change the enemy itself.
        /// </summary>
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> InKillAnimation = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("inKillAnimation");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> LostPlayerInChase = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("lostPlayerInChase");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, float> LostLOSTimer = AccessTools.FieldRefAccess<MaskedPlayerEnemy, float>("lostLOSTimer");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> HandsOut = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("handsOut");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> Running = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("running");
        private static readonly AccessTools.FieldRef<MaskedPlayerEnemy, bool> RunningRandomly = AccessTools.FieldRefAccess<MaskedPlayerEnemy, bool>("runningRandomly");
        internal const int ChaseState = 1;

        [HarmonyPrefix]
        private static void Prefix(MaskedPlayerEnemy __instance)
        {
            var mask = __instance;
            // Only the owning instance acts. Dead enemies, special or kill animations, and any
            // state other than the chase are left alone. IsProtected returns false for a null
            // target, so an enemy with no target passes through.
            if (!mask.IsOwner || mask.isEnemyDead || mask.inSpecialAnimation || mask.currentBehaviourStateIndex != ChaseState ||
                InKillAnimation(mask) || !Protection.IsProtected(mask.targetPlayer))
                return;

            mask.targetPlayer = null;
            mask.movingTowardsTargetPlayer = false;
            LostPlayerInChase(mask) = false;
            LostLOSTimer(mask) = 0f;
            mask.StopLookingAtTransformServerRpc();
            // The hands-out RPC is sent only when the flag was actually set.
            if (HandsOut(mask))
            {
                HandsOut(mask) = false;
                mask.SetHandsOutServerRpc(false);
            }
            // Running is cleared only when it does not come from random running. The animator is
            // set locally and is also sent by RPC.
            if (Running(mask) && !RunningRandomly(mask))
            {
                Running(mask) = false;
                mask.creatureAnimator.SetBool("Running", false);
                mask.SetRunningServerRpc(false);
            }
            // State 0 is the state the chase is dropped back to.
            mask.SwitchToBehaviourState(0);
        }
    }
}
