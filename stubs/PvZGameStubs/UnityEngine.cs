// Stand-in for the Unity engine: objects, components and transforms kept in plain memory, math
// types, a frame clock and keyboard state that the host sets. Nothing is drawn: textures start
// blank, rendering and reading pixels leave them blank, and PNG encoding writes what they hold.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SixLabors.ImageSharp.PixelFormats;

namespace UnityEngine
{
    public enum KeyCode { F8, F9, F12, LeftControl, RightControl, LeftShift, RightShift }
    public enum HideFlags { None, HideAndDontSave }
    public enum FilterMode { Point, Bilinear }
    public enum TextureFormat { RGBA32 }
    public enum RenderTextureFormat { ARGB32 }
    public enum CameraClearFlags { Skybox, SolidColor }

    public static class Input
    {
        private static readonly System.Collections.Concurrent.ConcurrentQueue<KeyCode> Pending = new();
        private static readonly HashSet<KeyCode> Held = new();

        /// <summary>Keys pressed from any thread are held for the next frame.</summary>
        public static void Press(params KeyCode[] keys)
        {
            foreach (var key in keys) Pending.Enqueue(key);
        }

        /// <summary>The host starts each frame with the keys pressed since the last one.</summary>
        public static void BeginFrame()
        {
            Held.Clear();
            while (Pending.TryDequeue(out var key)) Held.Add(key);
        }

        /// <summary>
        /// GetKey and GetKeyDown both return true only during the one frame after Press. Unity, by
        /// contrast, keeps GetKey true for as long as the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key);
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch Clock = System.Diagnostics.Stopwatch.StartNew();
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
    }

    public static class Application
    {
        /// <summary>
        /// This returns a fixed string, unlike Unity, which returns the version set in the player
        /// settings.
        /// </summary>
        public static string version => "stand-in";
    }

    public static class Mathf
    {
        public static int RoundToInt(float value) => (int)MathF.Round(value);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1, 1);
        public static Color yellow => new(1, 0.92f, 0.016f, 1);
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = new Vector3(size.x / 2, size.y / 2, size.z / 2);
        }

        public void Encapsulate(Bounds other)
        {
            Vector3 min = Min(center - extents, other.center - other.extents);
            Vector3 max = Max(center + extents, other.center + other.extents);
            center = new Vector3((min.x + max.x) / 2, (min.y + max.y) / 2, (min.z + max.z) / 2);
            extents = new Vector3((max.x - min.x) / 2, (max.y - min.y) / 2, (max.z - min.z) / 2);
        }

        private static Vector3 Min(Vector3 a, Vector3 b) => new(MathF.Min(a.x, b.x), MathF.Min(a.y, b.y), MathF.Min(a.z, b.z));
        private static Vector3 Max(Vector3 a, Vector3 b) => new(MathF.Max(a.x, b.x), MathF.Max(a.y, b.y), MathF.Max(a.z, b.z));
    }

    /// <summary>Every live object is listed, so Resources can find it; Destroy drops it.</summary>
    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();
        private static int _nextId;
        private readonly int _id;
        public string name;

        public Object()
        {
            lock (Live) { _id = ++_nextId; Live.Add(this); }
        }

        public int GetInstanceID() => _id;

        /// <summary>
        /// Destroy takes effect at once: it deactivates a GameObject and removes the target from
        /// the live list. Unity defers destruction to the end of the frame and then makes the
        /// object compare equal to null, which does not happen here.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject gameObject) gameObject.activeSelf = false;
            lock (Live) Live.Remove(target);
        }

        internal static T[] FindAll<T>() where T : Object
        {
            lock (Live) return Live.OfType<T>().ToArray();
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object => new(Object.FindAll<T>());
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();
        public HideFlags hideFlags;
        public int layer;
        internal bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public bool activeInHierarchy => activeSelf && (transform.parent?.gameObject.activeInHierarchy ?? true);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        internal IEnumerable<Component> Components => _components;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>
        /// Inactive children are included here. Unity's parameterless overload skips components on
        /// inactive objects.
        /// </summary>
        public T[] GetComponentsInChildren<T>() where T : Component
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform node, List<T> found) where T : Component
        {
            found.AddRange(node.gameObject.Components.OfType<T>());
            foreach (var child in node.Children) Collect(child, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Game objects are made with their script, as a scene would hold them.</summary>
        protected MonoBehaviour()
        {
            var owner = new GameObject(GetType().Name);
            gameObject = owner;
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        internal IReadOnlyList<Transform> Children => _children;

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent is null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale
        {
            get
            {
                var scale = parent?.lossyScale ?? Vector3.one;
                return new Vector3(scale.x * localScale.x, scale.y * localScale.y, scale.z * localScale.z);
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var world = position;
            parent?._children.Remove(this);
            parent = newParent;
            parent?._children.Add(this);
            if (worldPositionStays) position = world;
        }

        /// <summary>
        /// No rotation is modelled, so only position and scale apply here. Unity's TransformPoint
        /// also applies the rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 local)
        {
            var scale = lossyScale;
            return position + new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
        }

        public Vector3 InverseTransformPoint(Vector3 world)
        {
            var scale = lossyScale;
            var offset = world - position;
            return new Vector3(offset.x / scale.x, offset.y / scale.y, offset.z / scale.z);
        }
    }

    public class Renderer : Component
    {
        public string sortingLayerName;
        public int sortingOrder;
        public Material sharedMaterial;
        /// <summary>
        /// The bounds are always zero-sized at the transform's position. Unity gives the
        /// world-space box of what the renderer draws.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// This always returns a new shader carrying the requested name. Unity returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) => new() { name = name };
    }

    public sealed class Material : Object
    {
        public Material(Shader shader) => name = shader.name;
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic;
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;
        public RenderTexture targetTexture;
        public float orthographicSize;
        public float aspect;
        /// <summary>
        /// The body is empty, so nothing is drawn into the target texture. Unity renders the
        /// camera's view into it.
        /// </summary>
        public void Render() { }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
            => new() { width = width, height = height };

        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] Pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            Pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] pixels) => Pixels = pixels;

        /// <summary>Nothing is rendered here, so the pixels read stay blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new() { texture = texture, rect = rect };
    }

    public static class ImageConversion
    {
        /// <summary>Encodes the texture's pixels, bottom row last as Unity stores them.</summary>
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D texture)
        {
            using var image = new SixLabors.ImageSharp.Image<Rgba32>(texture.width, texture.height);
            for (int y = 0; y < texture.height; y++)
                for (int x = 0; x < texture.width; x++)
                {
                    var pixel = texture.Pixels[y * texture.width + x];
                    image[x, texture.height - 1 - y] = new Rgba32(pixel.r, pixel.g, pixel.b, pixel.a);
                }
            using var stream = new MemoryStream();
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, stream);
            return new Il2CppStructArray<byte>(stream.ToArray());
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Sprite sprite;
    }
}
