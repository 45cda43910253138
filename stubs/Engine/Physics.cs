// Stand-in for the Unity engine's physics (Rigidbody, Collider, BoxCollider, CharacterController,
// Physics.IgnoreCollision, LayerMask): written for this repository. It keeps the ignore pairs and
// drops a collider's pairs when the collider is turned off, as the engine does; it moves nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Rigidbody : Component
    {
        public bool isKinematic;
        public bool useGravity = true;
        public float mass = 1f;
    }

    public class Collider : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (!value)
                    Physics.Ignored.RemoveWhere(pair => pair.Item1 == this || pair.Item2 == this);
                on = value;
            }
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }

    public sealed class CharacterController : Collider { }

    public static class Physics
    {
        internal static readonly HashSet<(Collider, Collider)> Ignored = new HashSet<(Collider, Collider)>();

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore)
            {
                Ignored.Add((collider1, collider2));
            }
            else
            {
                Ignored.Remove((collider1, collider2));
                Ignored.Remove((collider2, collider1));
            }
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) =>
            Ignored.Contains((collider1, collider2)) || Ignored.Contains((collider2, collider1));
    }

    public static class LayerMask
    {
        // The game's layer table, as far as the plug-in names it.
        private static readonly string[] Layers = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Layers, layerName);
    }
}
