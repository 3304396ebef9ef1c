// Stand-in for the engine (UnityEngine with Addressables): the types and members that the plugin and the
// game's stand-in call, plain, with a hierarchy, messages, one frame call, maths and file readers. No rendering.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    /// <summary>
    /// The base of every engine object. It tests false when null or destroyed.
    /// </summary>
    public class Object
    {
        bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        /// <summary>
        /// Destroys at once: a GameObject takes its children and components with it, and each
        /// destroyed MonoBehaviour gets OnDestroy.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var component in go.components.ToArray()) Destroy(component);
            }
            if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour behaviour && MonoBehaviour.live.Remove(behaviour)) Send(behaviour, "OnDestroy");
            }
            obj.destroyed = true;
        }
        /// <summary>
        /// Calls the named message method when the object has one; what it throws is logged, as
        /// the engine does.
        /// </summary>
        internal static void Send(object target, string message)
        {
            try { target.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null); }
            catch (TargetInvocationException error) { Debug.LogException(error.InnerException); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        /// <summary>
        /// Adds the component; a MonoBehaviour joins the frame loop and gets Awake.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) { MonoBehaviour.live.Add(behaviour); Send(behaviour, "Awake"); }
            return component;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// This object's and its descendants' components, depth first. Nothing is inactive here.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.Tree().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.components.OfType<T>().ToArray();
        /// <summary>
        /// The first T on this object or on one of its ancestors.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t; t = t.parent) { var found = t.GetComponent<T>(); if (found != null) return found; }
            return default;
        }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
        public Transform parent
        {
            get => parentTransform;
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Quaternion rotation => parent ? parent.rotation * localRotation : localRotation;
        /// <summary>
        /// The direct child of that name, or null.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.SelectMany(c => c.Tree()));
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Runs one frame of the given length: Update, then LateUpdate, to every live behaviour in
        /// DefaultExecutionOrder.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            deltaTime = seconds; time += seconds;
            var order = MonoBehaviour.live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in order) if (behaviour) Object.Send(behaviour, message);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogException(Exception exception) => Console.WriteLine("Exception: " + exception);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
        public static float MoveTowards(float current, float target, float maxDelta) =>
            Math.Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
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
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    /// <summary>
    /// A rotation, computed with System.Numerics; Euler turns about z, then x, then y.
    /// </summary>
    public struct Quaternion
    {
        System.Numerics.Quaternion q;
        public static Quaternion identity => new Quaternion { q = System.Numerics.Quaternion.Identity };
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { q = System.Numerics.Quaternion.CreateFromYawPitchRoll(y * (float)Math.PI / 180, x * (float)Math.PI / 180, z * (float)Math.PI / 180) };
        public static float Angle(Quaternion a, Quaternion b) =>
            (float)(Math.Acos(Math.Min(1, Math.Abs(System.Numerics.Quaternion.Dot(a.q, b.q)))) * 360 / Math.PI);
        public static Quaternion Inverse(Quaternion rotation) => new Quaternion { q = System.Numerics.Quaternion.Inverse(rotation.q) };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { q = a.q * b.q };
        public static Vector3 operator *(Quaternion rotation, Vector3 v)
        {
            var turned = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(v.x, v.y, v.z), rotation.q);
            return new Vector3(turned.X, turned.Y, turned.Z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        /// <summary>
        /// Mixes x toward y by t, clamped to 0..1.
        /// </summary>
        public static Color Lerp(Color x, Color y, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t);
        }
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public int[] triangles = new int[0];
        public System.Numerics.Matrix4x4[] bindposes = new System.Numerics.Matrix4x4[0];
        /// <summary>
        /// Nothing is drawn here, so no tangents are kept.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        public Mesh sharedMesh;
        public Material sharedMaterial;
        public Transform[] bones = new Transform[0];
    }

    public sealed class Shader : Object { }

    /// <summary>
    /// A shader and the properties set on it; a copy takes them all.
    /// </summary>
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader;
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; name = source.name; properties = new Dictionary<string, object>(source.properties); }
        public bool HasProperty(string property) => properties.ContainsKey(property);
        public Color GetColor(string property) => properties.TryGetValue(property, out var value) && value is Color color ? color : default;
        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetInt(string property, int value) => properties[property] = (float)value;
        public void SetTexture(string property, Texture value) => properties[property] = value;
        /// <summary>
        /// No shader variant is ever built here, so no keyword is kept.
        /// </summary>
        public void DisableKeyword(string keyword) { }
    }

    public class Texture : Object { }

    public enum TextureFormat { RGBA32 = 4 }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public sealed class Texture2D : Texture
    {
        public int width, height, anisoLevel;
        public FilterMode filterMode;
        public static Texture2D blackTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityBlack" };
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) { this.width = width; this.height = height; }
        /// <summary>
        /// Takes the size from a PNG's header; anything that is not a PNG is refused.
        /// </summary>
        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            var signature = new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };
            if (data == null || data.Length < 24 || !data.Take(16).SequenceEqual(signature)) return false;
            width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public sealed class AnimationClip : Object { }

    public struct AnimatorClipInfo { public AnimationClip clip; public float weight; }

    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }

    public struct AnimatorTransitionInfo { public float normalizedTime; }

    public enum AnimatorControllerParameterType { Float = 1 }

    public sealed class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }

    /// <summary>
    /// The animator holds no controller: its layers, states, clips, transitions and float
    /// parameters are set from outside, as the game's animator would have them.
    /// </summary>
    public sealed class Animator : Component
    {
        /// <summary>
        /// A layer: its state and, while a transition runs, the next state and how far it is.
        /// </summary>
        public sealed class Layer
        {
            public string name;
            public float weight = 1, transition;
            public State current = new State("Empty"), next;
        }
        /// <summary>
        /// A state, its normalized time and the clips it plays, each at full weight.
        /// </summary>
        public sealed class State
        {
            public readonly string name;
            public float normalizedTime;
            public readonly List<AnimatorClipInfo> clips;
            public State(string name, params string[] clipNames)
            {
                this.name = name;
                clips = clipNames.Select(c => new AnimatorClipInfo { clip = new AnimationClip { name = c }, weight = 1 }).ToList();
            }
        }
        public readonly List<Layer> layers = new List<Layer>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        public AnimatorControllerParameter[] parameters =>
            floats.Keys.Select(n => new AnimatorControllerParameter { name = n, type = AnimatorControllerParameterType.Float }).ToArray();
        public int layerCount => layers.Count;
        public static int StringToHash(string name) => name.GetHashCode();
        public string GetLayerName(int layer) => layers[layer].name;
        public float GetLayerWeight(int layer) => layers[layer].weight;
        public int GetLayerIndex(string layer) => layers.FindIndex(l => l.name == layer);
        public bool IsInTransition(int layer) => layers[layer].next != null;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layer) => new AnimatorTransitionInfo { normalizedTime = layers[layer].transition };
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => Info(layer, layers[layer].current);
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => Info(layer, layers[layer].next);
        public void GetCurrentAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.AddRange(layers[layer].current.clips);
        public void GetNextAnimatorClipInfo(int layer, List<AnimatorClipInfo> clips) => clips.AddRange(layers[layer].next?.clips ?? new List<AnimatorClipInfo>());
        public float GetFloat(string parameter) => floats.TryGetValue(parameter, out var value) ? value : 0;
        public void SetFloat(string parameter, float value) => floats[parameter] = value;
        AnimatorStateInfo Info(int layer, State state) => state == null ? default
            : new AnimatorStateInfo { fullPathHash = StringToHash(layers[layer].name + "." + state.name), normalizedTime = state.normalizedTime };
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Fills the public fields of a new T from the JSON.
        /// </summary>
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Holds the namespace; nothing of it is called.
    /// </summary>
    internal static class Namespace { }
}

namespace UnityEngine.AddressableAssets
{
    public class AssetReference
    {
        readonly string key;
        public AssetReference(string guid) { key = guid; }
        public object RuntimeKey => key;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(key);
    }

    public class AssetReferenceT<T> : AssetReference where T : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }

    public static class Addressables
    {
        /// <summary>
        /// The assets by key; the game fills it as it loads its content.
        /// </summary>
        internal static readonly Dictionary<object, Object> catalog = new Dictionary<object, Object>();
        /// <summary>
        /// Done at once; the result is null when the key is not in the catalog or not a T.
        /// </summary>
        public static ResourceManagement.AsyncOperations.AsyncOperationHandle<T> LoadAssetAsync<T>(object key) =>
            new ResourceManagement.AsyncOperations.AsyncOperationHandle<T> { IsDone = true, Result = catalog.TryGetValue(key, out var asset) && asset is T found ? found : default };
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle { }

    public struct AsyncOperationHandle<T>
    {
        public bool IsDone;
        public T Result;
        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) => default;
    }
}
