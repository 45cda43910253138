// Stand-in for the Unity engine's immediate-mode GUI, screen and clocks (GUI, GUISkin, GUIStyle,
// Event, Screen, Time): written for this repository. Nothing is drawn: each draw of a frame is
// kept (rect, text, colour, depth, style) for the host to read.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { Repaint = 7, Layout = 8 }

    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }

    public enum FontStyle { Normal, Bold }

    public sealed class Event
    {
        public static Event current { get; } = new Event();

        public EventType type;
    }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool wordWrap;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label = new GUIStyle { wordWrap = true };
    }

    // One kept draw: a texture draw has no text and no style.
    public sealed record GUIDraw(Rect rect, string text, Color color, int depth, GUIStyle style);

    public static class GUI
    {
        public static readonly List<GUIDraw> Drawn = new List<GUIDraw>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white;
        public static int depth;

        public static void DrawTexture(Rect position, Texture2D image) => Drawn.Add(new GUIDraw(position, null, color, depth, null));

        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(new GUIDraw(position, text, color, depth, style));
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    // The frame driver: the one member Unity has no twin of. The host calls it to run one frame.
    public static class Frame
    {
        public static void Run(float seconds)
        {
            Time.time += seconds;
            Time.unscaledTime += seconds;
            GUI.Drawn.Clear();
            var behaviours = MonoBehaviour.Live.ToArray();
            foreach (var behaviour in behaviours)
                Send(behaviour, "Update");
            foreach (var behaviour in behaviours)
                Send(behaviour, "LateUpdate");
            foreach (EventType type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current.type = type;
                foreach (var behaviour in behaviours)
                    Send(behaviour, "OnGUI");
            }
        }

        private static void Send(MonoBehaviour behaviour, string message)
        {
            if (behaviour)
                behaviour.Send(message);
        }
    }
}
