/*
 * Runs on the hat prefab and, each frame after updates, decides whether to re-apply
 * Physics.IgnoreCollision between its colliders and every player's controller and collider.
 */
using UnityEngine;

namespace CaptainsHat;

// Keeps the hat's own colliders from colliding with players; the ignore
// pairs are refreshed every few seconds while the colliders are enabled.
internal sealed class HatPassThrough : MonoBehaviour
{
    /// <summary>
    /// Starts empty so LateUpdate does nothing harmful before Awake. It holds only colliders on
    /// this GameObject, not on its children.
    /// </summary>
    private Collider[] colliders = [];
    private bool wasEnabled;
    private float nextRefresh;

    private const float Refresh = 3f;

    private void Awake()
    {
        colliders = GetComponents<Collider>();
    }

    private void LateUpdate()
    {
        // Only the first collider's enabled state is checked.
        var enabled = colliders.Length != 0 && colliders[0] != null && colliders[0].enabled;
        // Re-applied whenever the colliders turn on, because Unity drops ignore pairs when a
        // collider is deactivated. Otherwise it runs every Refresh seconds to cover players added
        // since the last pass.
        if (enabled && (!wasEnabled || Time.time >= nextRefresh))
        {
            IgnorePlayers();
            nextRefresh = Time.time + Refresh;
        }

        wasEnabled = enabled;
    }

    private void IgnorePlayers()
    {
        // Without StartOfRound there are no players to ignore, and nextRefresh still advances, so
        // the next try comes Refresh seconds later.
        var startOfRound = StartOfRound.Instance;
        if (startOfRound == null)
        {
            return;
        }

        foreach (var player in startOfRound.allPlayerScripts)
        {
            if (player == null)
            {
                continue;
            }

            foreach (var collider in colliders)
            {
                if (collider == null || !collider.enabled)
                {
                    continue;
                }

                if (player.thisController != null)
                {
                    Physics.IgnoreCollision(collider, player.thisController);
                }

                // Skips a second call when both references are the same collider.
                if (player.playerCollider != null && player.playerCollider != player.thisController)
                {
                    Physics.IgnoreCollision(collider, player.playerCollider);
                }
            }
        }
    }
}
