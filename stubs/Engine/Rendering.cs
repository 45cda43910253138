// Stand-in for the Unity engine's rendering, audio and animation types (Mesh, Shader, Material,
// Texture2D, ImageConversion, Sprite, MeshFilter, MeshRenderer, Camera, Animator, AudioSource,
// AudioClip, NavMeshAgent): written for this repository. Nothing is drawn or played; each keeps
// what it is given so that it can be read back. LoadImage decodes PNG through StbImageSharp.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat;
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();

        public void RecalculateBounds() { }

        public void RecalculateTangents() { }
    }

    public sealed class Shader : Object
    {
        // The shaders that the game's build holds, as far as the plug-in asks for them.
        private static readonly string[] Built = { "HDRP/Lit" };

        /// <summary>
        /// Each call makes a new Shader, so two finds of one name compare unequal here, unlike
        /// Unity, which gives back the same shader.
        /// </summary>
        public static Shader Find(string name) =>
            Array.IndexOf(Built, name) >= 0 ? new Shader { name = name } : null;
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; }

        public void SetColor(string name, Color value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void SetTexture(string name, Texture2D value) => properties[name] = value;

        public Color GetColor(string name) => properties.TryGetValue(name, out object value) ? (Color)value : default;
        public float GetFloat(string name) => properties.TryGetValue(name, out object value) ? (float)value : 0f;
        public Texture2D GetTexture(string name) => properties.TryGetValue(name, out object value) ? (Texture2D)value : null;
    }

    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Object
    {
        private static Texture2D white;
        internal Color32[] pixels;

        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
        public int anisoLevel = 1;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; internal set; }
        public int height { get; internal set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityWhite" };
                    Array.Fill(white.pixels, new Color32(255, 255, 255, 255));
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            tex.width = image.Width;
            tex.height = image.Height;
            tex.pixels = new Color32[image.Width * image.Height];
            for (int i = 0; i < tex.pixels.Length; i++)
                tex.pixels[i] = new Color32(image.Data[4 * i], image.Data[4 * i + 1], image.Data[4 * i + 2], image.Data[4 * i + 3]);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class MeshRenderer : Component
    {
        public Material sharedMaterial;
    }

    // Its transform is the eye.
    public sealed class Camera : Behaviour { }

    public sealed class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> bools = new Dictionary<string, bool>();

        /// <summary>
        /// Any name is stored, unlike Unity, which warns and ignores a parameter the controller
        /// does not define.
        /// </summary>
        public void SetBool(string name, bool value) => bools[name] = value;

        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
    }

    public sealed class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
    }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Only the name is kept and the clip holds no samples, unlike Unity, which builds a clip
        /// of the given length, channels and frequency.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name };
    }
}

namespace UnityEngine.AI
{
    // No navigation mesh is built here: an enabled agent counts as standing on it.
    public sealed class NavMeshAgent : Behaviour
    {
        public bool isOnNavMesh => enabled;

        public void ResetPath() { }
    }
}
