// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, ScriptableObject): the members the plug-in calls, written
// for this repository because the engine cannot be had here.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        private bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            obj.destroyed = true;
            // Destruction takes effect at once and does not reach child transforms, unlike Unity,
            // which destroys at the end of the frame and takes a GameObject's children with it.
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.Components.ToArray())
                    Destroy(component);
            }
            else if (obj is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Remove(behaviour);
                behaviour.Send("OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object target) { }

        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static bool operator ==(Object a, Object b) =>
            IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        // Calls a message method such as Awake or Update, whatever its visibility, as Unity does.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public int layer;
        public string tag = "Untagged";

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.Live.Add(behaviour);
                // Only Awake is sent on adding. This stub never sends OnEnable or Start, which
                // Unity sends before a new behaviour's first Update.
                behaviour.Send("Awake");
            }
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            T[] found = GetComponents<T>();
            return found.Length == 0 ? null : found[0];
        }

        internal T[] GetComponents<T>() where T : class
        {
            var found = new List<T>();
            foreach (Component component in Components)
            {
                if (component is T match && component)
                    found.Add(match);
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parent;

        public Vector3 position;

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain value that never follows the
        /// parent, unlike Unity, where moving a parent moves its children.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => Activator.CreateInstance<T>();
    }
}
