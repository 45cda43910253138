/*
 * Decides whether a player counts as protected, meaning alive and carrying an item whose
 * definition is the hat, either in the utility slot or in any inventory slot. The patches use
 * IsProtected for sight and targeting, IsProtectedNoise for sounds and Describe for the protection
 * log.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace CaptainsHat
{
    internal static class Protection
    {
        /// <summary>
        /// Compared as a squared distance (4). A player exactly 2 units away still counts, and one
        /// at 1.5 units has a squared distance of 2.25.
        /// </summary>
        private const float NoiseRadius = 2f;

        internal static bool IsProtected(PlayerControllerB player)
        {
            // Dead players are never protected, even if the hat is still in their slots.
            if (player == null || player.isPlayerDead)
                return false;
            if (IsHat(player.ItemOnlySlot))
                return true;

            GrabbableObject[] slots = player.ItemSlots;
            if (slots == null)
                return false;
            for (int i = 0; i < slots.Length; i++)
            {
                if (IsHat(slots[i]))
                    return true;
            }
            return false;
        }

        internal static bool IsProtectedNoise(Vector3 position)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null)
                return false;

            PlayerControllerB[] players = round.allPlayerScripts;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB player = players[i];
                // A noise is treated as protected when any protected player stands within the
                // radius, whoever made the noise.
                if (player == null || (player.transform.position - position).sqrMagnitude > NoiseRadius * NoiseRadius)
                    continue;
                if (IsProtected(player))
                    return true;
            }
            return false;
        }

        internal static string Describe(PlayerControllerB player)
        {
            if (!IsProtected(player))
                return null;
            if (IsHat(player.ItemOnlySlot))
                return "utility slot";
            // ItemSlots is not null-checked here because IsProtected returned true. Since the
            // utility slot holds no hat, that true came from scanning a non-null ItemSlots.
            for (int i = 0; i < player.ItemSlots.Length; i++)
            {
                if (IsHat(player.ItemSlots[i]))
                    return "inventory slot " + (i + 1);
            }
            return "inventory";
        }

        /// <summary>
        /// Compares by reference with HatItem.Definition, so only items built from that definition
        /// count.
        /// </summary>
        private static bool IsHat(GrabbableObject item) =>
            item != null && item.itemProperties == HatItem.Definition;
    }
}
