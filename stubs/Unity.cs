// Stand-in for the Unity engine (UnityEngine, UnityEngine.AI, UnityEngine.Rendering), which no
// registry serves: plain C# with no engine, renderer or audio device behind it, holding only the
// members that src/ and example/ call. Destroy acts at once, the walkable NavMesh is the plane
// y = 0, Physics has no colliders, and the example advances Time and sends the messages.
namespace UnityEngine
{
    using System;
    using System.Buffers.Binary;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class Object
    {
        private static readonly List<Object> live = new();
        // Built-in shaders, there from the engine's start.
        internal static readonly Shader[] BuiltIn =
        {
            new("Standard", "_Color", "_Glossiness", "_EmissionColor"),
            new("Sprites/Default", "_Color"),
        };
        private static int lastId;
        private readonly int id = ++lastId;
        private bool destroyed;

        public Object() => live.Add(this);

        public string name { get; set; } = "";

        public int GetInstanceID() => id;

        public static implicit operator bool(Object? item) => item is not null && !item.destroyed;

        public static void Destroy(Object item)
        {
            if (item)
                item.Destroyed();
        }

        internal virtual void Destroyed()
        {
            destroyed = true;
            live.Remove(this);
        }

        internal static T[] All<T>() => live.OfType<T>().ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes; Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once, even on an inactive object, and OnEnable and Start never run; Unity
        /// waits for activation before Awake and calls OnEnable and then Start.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true)!;
            Attach(component);
            (component as MonoBehaviour)?.Call("Awake");
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Detach(Component component) => components.Remove(component);

        public T? GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Runs the named method on every behaviour of this object, as the engine does for Update.
        public void SendMessage(string methodName)
        {
            foreach (var behaviour in components.OfType<MonoBehaviour>().ToArray())
                behaviour.Call(methodName);
        }

        internal override void Destroyed()
        {
            foreach (var child in transform.Children())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                component.Destroyed();
            transform.SetParent(null, false);
            base.Destroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T? GetComponent<T>() => gameObject.GetComponent<T>();

        internal override void Destroyed()
        {
            gameObject.Detach(this);
            base.Destroyed();
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>
        /// Setting this runs no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, Type.EmptyTypes, null)?.Invoke(this, null);

        internal override void Destroyed()
        {
            Call("OnDestroy");
            base.Destroyed();
        }
    }

    public sealed class Transform : Component
    {
        private readonly List<Transform> children = new();

        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        // World pose from the parent chain (scale is left out of it).
        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent is null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent is null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent is null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        internal Transform[] Children() => children.ToArray();

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform? parent, bool worldPositionStays)
        {
            var (at, turn) = (position, rotation);
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
                SetPositionAndRotation(at, turn);
        }

        public bool IsChildOf(Transform parent)
        {
            for (var item = this; item is not null; item = item.parent)
                if (item == parent)
                    return true;
            return false;
        }

        /// <summary>
        /// Only a direct child with exactly this name matches; Unity also follows paths such as
        /// "a/b".
        /// </summary>
        public Transform? Find(string name) => children.FirstOrDefault(child => child.gameObject.name == name);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 down => new(0, -1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 back => new(0, 0, -1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);

        public static Quaternion identity => new(0, 0, 0, 1);

        // The engine's order: about z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            static Quaternion Turn(float degrees, float ax, float ay, float az)
            {
                float half = degrees * Mathf.Deg2Rad / 2, sin = MathF.Sin(half);
                return new(ax * sin, ay * sin, az * sin, MathF.Cos(half));
            }
            return Turn(y, 0, 1, 0) * Turn(x, 1, 0, 0) * Turn(z, 0, 0, 1);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var turned = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new(turned.x, turned.y, turned.z);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float cos = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (cos < 0)
                (b, cos) = (new(-b.x, -b.y, -b.z, -b.w), -cos);
            float wa = 1 - t, wb = t;
            if (cos < .9995f)
            {
                float angle = MathF.Acos(cos), sin = MathF.Sin(angle);
                (wa, wb) = (MathF.Sin(wa * angle) / sin, MathF.Sin(wb * angle) / sin);
            }
            var q = new Quaternion(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
            float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / length, q.y / length, q.z / length, q.w / length);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static Color white => new(1, 1, 1, 1);

        public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);

        public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) => (this.x, this.y, this.width, this.height) = (x, y, width, height);
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;
        public const float Rad2Deg = 180f / MathF.PI;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0, 1);
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => MathF.Abs(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Exp(float power) => MathF.Exp(power);
        public static float Atan2(float y, float x) => MathF.Atan2(y, x);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0 : Clamp01((value - a) / (b - a));

        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3 - 2 * t);
            return from + (to - from) * t;
        }

        public static float MoveTowardsAngle(float current, float target, float maxDelta)
        {
            float delta = (target - current) % 360f;
            if (delta > 180)
                delta -= 360;
            else if (delta < -180)
                delta += 360;
            return current + (MathF.Abs(delta) <= maxDelta ? delta : MathF.Sign(delta) * maxDelta);
        }
    }

    // Set by the host loop; read-only in the engine.
    public static class Time
    {
        public static float time { get; set; }
        public static float deltaTime { get; set; }
        public static float unscaledTime { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 x 1080; Unity reports the actual window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum EventType { Layout, Repaint }

    public sealed class Event
    {
        public static Event current { get; set; } = new();
        public EventType type { get; set; }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        // The last rectangle drawn, so that a host loop can report it; it clears it each frame.
        public static Rect? drawn { get; set; }

        /// <summary>
        /// Nothing is drawn and the image, scale mode and blending are ignored; only the rectangle
        /// is kept.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => drawn = position;
    }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// The format and mip chain are ignored, and no pixels are stored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) => (this.width, this.height) = (width, height);
    }

    public static class ImageConversion
    {
        private static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10 };

        // Reads only the size from the PNG header; anything else is refused.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data.Length < 24 || !data.Take(8).SequenceEqual(Png) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR")
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public int subMeshCount { get; set; }

        /// <summary>
        /// These keep nothing: no triangles, normals or bounds are stored, and vertices stay
        /// readable after upload, unlike Unity.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) { }
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component
    {
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
    }

    public sealed class Shader : Object
    {
        internal readonly string[] Properties;

        internal Shader(string name, params string[] properties) => (this.name, Properties) = (name, properties);

        public static Shader? Find(string name) => Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(shader => shader.name == name);
    }

    public sealed class Material : Object
    {
        private readonly Shader shader;

        public Material(Shader shader) => this.shader = shader;

        public bool HasProperty(string name) => shader.Properties.Contains(name);
        /// <summary>
        /// Values and keywords are dropped; Unity stores them on the material.
        /// </summary>
        public void SetColor(string name, Color value) { }
        public void SetFloat(string name, float value) { }
        public void EnableKeyword(string keyword) { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioClip : Object
    {
        private float[] data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new()
        {
            name = name, samples = lengthSamples, channels = channels, frequency = frequency,
            data = new float[lengthSamples * channels],
        };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (!Fits(data, offsetSamples))
                return false;
            data.CopyTo(this.data, offsetSamples * channels);
            return true;
        }

        private bool Fits(float[] data, int offsetSamples) =>
            offsetSamples >= 0 && offsetSamples * channels + data.Length <= this.data.Length;

        public bool GetData(float[] data, int offsetSamples)
        {
            if (!Fits(data, offsetSamples))
                return false;
            Array.Copy(this.data, offsetSamples * channels, data, 0, data.Length);
            return true;
        }
    }

    // Plays on the unscaled clock for the clip's length; nothing is heard.
    public sealed class AudioSource : Component
    {
        private float startedAt;
        private bool playing;

        public AudioClip? clip { get; set; }
        public float volume { get; set; } = 1;
        /// <summary>
        /// Never acted on: the source does not start by itself, whereas Unity plays the clip when a
        /// source with this set is enabled.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1;
        public float maxDistance { get; set; } = 500;
        public float dopplerLevel { get; set; } = 1;
        public bool isPlaying => playing && clip && time < clip!.length;
        public float time => playing ? Time.unscaledTime - startedAt : 0;

        public void Play()
        {
            // The engine refuses to play a source on an inactive object.
            if (!gameObject.activeInHierarchy)
                return;
            playing = true;
            startedAt = Time.unscaledTime;
        }

        public void Stop() => playing = false;
    }

    public struct RaycastHit
    {
        public Transform transform { get; set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static class Physics
    {
        // There are no colliders, so nothing is ever hit.
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            return false;
        }
    }
}

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : Object { }

    public static class GraphicsSettings
    {
        // The built-in pipeline: no render pipeline asset.
        public static RenderPipelineAsset? currentRenderPipeline => null;
    }
}

namespace UnityEngine.AI
{
    using System;

    public struct NavMeshBuildSettings
    {
        public int agentTypeID { get; set; }
    }

    public struct NavMeshQueryFilter
    {
        public int agentTypeID { get; set; }
        public int areaMask { get; set; }
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public sealed class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = Array.Empty<Vector3>();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    // One agent type; the walkable surface is the plane y = 0.
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static int GetSettingsCount() => 1;

        public static NavMeshBuildSettings GetSettingsByIndex(int index) => new() { agentTypeID = 0 };

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, NavMeshQueryFilter filter)
        {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0, sourcePosition.z) };
            return MathF.Abs(sourcePosition.y) <= maxDistance;
        }

        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, NavMeshQueryFilter filter, NavMeshPath path)
        {
            bool walkable = MathF.Abs(sourcePosition.y) < 1e-4f && MathF.Abs(targetPosition.y) < 1e-4f;
            path.corners = walkable ? new[] { sourcePosition, targetPosition } : Array.Empty<Vector3>();
            path.status = walkable ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathInvalid;
            return walkable;
        }
    }
}
