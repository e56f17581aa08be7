// Stand-in for Unity's engine modules (time, random, log, camera, physics, animation, lights, canvas, textures): the members that
// ZenbeFen and its host call, doing their work in plain code.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Random
    {
        private static System.Random s_random = new();

        /// <summary>
        /// NextDouble never returns 1, while Unity's value can return 1.
        /// </summary>
        public static float value => (float) s_random.NextDouble();

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>
        /// System.Random throws when the minimum is above the maximum; Unity's Range does not throw
        /// there.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => s_random.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine($"[Info   : Unity Log] {message}");
    }

    public record struct Ray(Vector3 origin, Vector3 direction);

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public sealed class Camera : Component
    {
        public float fieldOfView = 60f;
        /// <summary>
        /// These are plain settable fields starting at 1920×1080, where Unity's are read-only and
        /// come from the screen or the render target.
        /// </summary>
        public int pixelWidth = 1920;
        public int pixelHeight = 1080;

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tan = MathF.Tan(fieldOfView * MathF.PI / 360f);
            Vector3 local = new((2f * pos.x / pixelWidth - 1f) * tan * pixelWidth / pixelHeight, (2f * pos.y / pixelHeight - 1f) * tan, 1f);
            // The ray starts at the camera's position, where Unity starts it on the near clip
            // plane.
            return new Ray(transform.position, (transform.rotation * local).normalized);
        }

        public Vector3 WorldToScreenPoint(Vector3 pos)
        {
            float tan = MathF.Tan(fieldOfView * MathF.PI / 360f);
            Vector3 v = Quaternion.Inverse(transform.rotation) * (pos - transform.position);
            return new Vector3((v.x / v.z / tan * pixelHeight / pixelWidth + 1f) * pixelWidth / 2f, (v.y / v.z / tan + 1f) * pixelHeight / 2f, v.z);
        }
    }

    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance) => RaycastAll(ray.origin, ray.direction, maxDistance);

        /// <summary>Every active collider that the ray meets within the distance.</summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            direction = direction.normalized;
            List<RaycastHit> hits = new();
            foreach (BoxCollider box in Engine.Active<BoxCollider>())
            {
                // Only BoxColliders are tested. Because near starts at 0, a ray that starts inside
                // a box hits it at distance 0, whereas Unity's RaycastAll skips colliders the ray
                // starts inside.
                if (box.Hit(origin, direction, out float distance) && distance <= maxDistance)
                {
                    hits.Add(new RaycastHit {collider = box, point = origin + direction * distance, distance = distance});
                }
            }

            return hits.ToArray();
        }
    }

    public class Collider : Component
    {
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Where a ray enters the box, taken as axis-aligned around the object's position.</summary>
        internal bool Hit(Vector3 origin, Vector3 direction, out float distance)
        {
            Vector3 c = transform.position + center;
            float[] from = {origin.x - c.x, origin.y - c.y, origin.z - c.z};
            float[] along = {direction.x, direction.y, direction.z};
            float[] half = {size.x / 2f, size.y / 2f, size.z / 2f};
            float near = 0f;
            float far = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                float a = (-half[i] - from[i]) / along[i];
                float b = (half[i] - from[i]) / along[i];
                near = MathF.Max(near, MathF.Min(a, b));
                far = MathF.Min(far, MathF.Max(a, b));
            }

            distance = near;
            return near <= far;
        }
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }
    }

    public sealed class Light : Component
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public sealed class Canvas : Component
    {
        public float scaleFactor = 1f;
        public bool overridePixelPerfect;
        public bool pixelPerfect;

        /// <summary>The top-most canvas above this one, or this one.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                {
                    root = t.GetComponent<Canvas>() ?? root;
                }

                return root;
            }
        }
    }

    public enum TextureFormat
    {
        RGBA32,
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public sealed class Texture2D : Object
    {
        private Color[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;

        /// <summary>Uploads the pixels to the graphics card in Unity; there is none here.</summary>
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = {137, 80, 78, 71, 13, 10, 26, 10};

        /// <summary>Takes a PNG's size from its header, without decoding its pixels; false for data that is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // JPEG data, which Unity's LoadImage also accepts, gives false here and leaves the
            // texture's size unchanged.
            if (data.Length < 24 || !data.AsSpan(0, 8).SequenceEqual(PngSignature))
            {
                return false;
            }

            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public enum SpriteMeshType
    {
        FullRect,
        Tight,
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) => new() {texture = texture};
    }

    public enum AnimatorControllerParameterType
    {
        Bool = 4,
        Trigger = 9,
    }

    public enum AnimatorUpdateMode
    {
        Normal,
        UnscaledTime,
    }

    public sealed class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
        public int nameHash => Animator.StringToHash(name);
    }

    public struct AnimatorStateInfo
    {
        public int fullPathHash;
        public int tagHash;
    }

    /// <summary>Parameters from a list set on it. A trigger still set when the animator steps is taken into a state named after it and
    /// tagged with the part before its underscore; that state lasts one second, then idle comes back.</summary>
    public sealed class Animator : Component
    {
        private const string Idle = "idle";
        private Dictionary<int, bool> _values = new();
        private string _state = Idle;
        private float _entered;

        public AnimatorControllerParameter[] parameters { get; set; } = Array.Empty<AnimatorControllerParameter>();
        public bool isInitialized => true;
        public AnimatorUpdateMode updateMode { get; set; }

        /// <summary>
        /// This is a plain hash of the characters, not Unity's, so its numbers differ from the
        /// engine's; overflow wraps silently.
        /// </summary>
        public static int StringToHash(string name) => name.Aggregate(17, (hash, c) => hash * 31 + c);

        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) => _values[id] = true;
        public void ResetTrigger(string name) => _values[StringToHash(name)] = false;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) => _values[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _values.TryGetValue(id, out bool on) && on;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new() {fullPathHash = StringToHash(_state), tagHash = StringToHash(_state.Split('_')[0])};

        internal void Step()
        {
            AnimatorControllerParameter trigger = parameters.FirstOrDefault(p => p.type == AnimatorControllerParameterType.Trigger && GetBool(p.nameHash));
            if (trigger != null)
            {
                _values[trigger.nameHash] = false;
                _state = trigger.name;
                _entered = Time.time;
            }
            else if (_state != Idle && Time.time - _entered >= 1f)
            {
                _state = Idle;
            }
        }
    }
}
