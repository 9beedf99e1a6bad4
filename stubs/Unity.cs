// Stand-in for the Unity engine: objects with Unity's null rule (a destroyed object equals null), game objects with
// their components, transforms with children, renderers whose materials come and go as copies, materials whose
// shader passes can be switched off, the main camera, the clock, and the frame loop that calls each behaviour's
// Update. Nothing is drawn: the host reads the materials to say what would be.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        // Every object not destroyed, oldest first.
        internal static readonly List<Object> Live = new();
        private bool _destroyed;

        public Object() => Live.Add(this);

        public Object(IntPtr pointer) : base(pointer) => Live.Add(this);

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => (int)Pointer;

        public static bool operator ==(Object? a, Object? b)
            => a is null || a._destroyed ? b is null || b._destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => ReferenceEquals(this, other);

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            Live.Remove(obj);
        }

        public static T? FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault();

        /// No scene is ever unloaded here, so every object already stays.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// No object is ever deactivated here.
        public bool activeInHierarchy => true;

        internal IEnumerable<Component> Components => _components;

        public T AddComponent<T>() where T : Component
        {
            // The runtime makes its own classes, and a plug-in's only once registered; a behaviour gets a pointer.
            if (typeof(T).Assembly != typeof(Object).Assembly && !ClassInjector.Registered.Contains(typeof(T)))
                throw new NotSupportedException($"{typeof(T)} is not registered in IL2CPP");
            var component = typeof(MonoBehaviour).IsAssignableFrom(typeof(T))
                ? (T)Activator.CreateInstance(typeof(T), NewPointer())!
                : Activator.CreateInstance<T>();
            component.gameObject = this;
            _components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public Component() { }

        public Component(IntPtr pointer) : base(pointer) { }

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        /// This object's components of that type and those of all its children, depth first.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
            => gameObject.Components.OfType<T>()
                .Concat(transform.Children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();

        public Vector3 position { get; set; }
        public Vector3 forward { get; set; } = new(0f, 0f, 1f);

        public void SetParent(Transform parent) => parent.Children.Add(this);
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class Camera : Component
    {
        /// The first camera there is.
        public static Camera? main => FindObjectOfType<Camera>();
    }

    public class Renderer : Component
    {
        private Material?[] _materials = Array.Empty<Material?>();

        /// A copy each get and each set.
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(_materials.ToArray());
            set => _materials = value.Copy();
        }
    }

    public class Shader : Object
    {
        private readonly (string Name, string LightMode)[] _passes;

        /// A pass with an empty LightMode has no such tag.
        public Shader(string name, params (string Name, string LightMode)[] passes)
        {
            this.name = name;
            _passes = passes;
        }

        internal int PassCount => _passes.Length;

        internal string PassName(int pass) => _passes[pass].Name;

        public ShaderTagId FindPassTagValue(int passIndex, ShaderTagId tagName)
            => new(tagName.name == "LightMode" ? _passes[passIndex].LightMode : "");
    }

    public class Material : Object
    {
        // Passes switched off, by pass name or LightMode value.
        private readonly HashSet<string> _off = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _off.UnionWith(source._off);
        }

        public Shader shader { get; }
        public int passCount => shader.PassCount;

        public string GetPassName(int pass) => shader.PassName(pass);

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled)
                _off.Remove(passName);
            else
                _off.Add(passName);
        }

        public bool GetShaderPassEnabled(string passName) => !_off.Contains(passName);
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        /// The engine's frame loop, run by the host: the clock moves on, then every behaviour's Update runs once.
        public static void RunFrame(float seconds)
        {
            unscaledTime += seconds;
            foreach (var behaviour in Object.Live.OfType<MonoBehaviour>().ToList())
                behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
}

namespace UnityEngine.Rendering
{
    public readonly struct ShaderTagId
    {
        public ShaderTagId(string name) => this.name = name;

        public string name { get; }
    }
}
