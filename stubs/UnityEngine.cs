// Stand-in for the Unity engine (UnityEngine): a plain object model, a frame step, textures and JSON,
// just enough for the plugin's own code to run outside the game. Not the engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => base.Equals(other);
        /// <summary>A destroyed object counts as null, as in the engine.</summary>
        public static implicit operator bool(Object value) => !ReferenceEquals(value, null) && !value.destroyed;
        public static bool operator ==(Object left, Object right) => ReferenceEquals(left, right) || (!left && !right);
        public static bool operator !=(Object left, Object right) => !(left == right);

        /// <summary>
        /// Destroy takes effect at once here, running OnDisable and OnDestroy and detaching
        /// components during the call, unlike Unity, which delays destruction until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object value) { if (value) value.OnDestroyed(); }
        internal virtual void OnDestroyed() => destroyed = true;
    }

    public class ScriptableObject : Object { }

    public sealed class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();
        public string name;
        public GameObject(string name = null) { this.name = name; }

        /// <summary>Sets gameObject, then calls Awake and OnEnable where declared, as the engine does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour behaviour)
            {
                Behaviour.live.Add(behaviour);
                behaviour.Send("Awake");
                if (behaviour && behaviour.enabled) behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        /// <summary>This stand-in has no child objects, so only the object's own components are searched.</summary>
        public T GetComponentInChildren<T>() where T : class => GetComponent<T>();
        internal void Remove(Component component) => components.Remove(component);

        internal override void OnDestroyed()
        {
            foreach (var component in components.ToArray()) Destroy(component);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        internal override void OnDestroyed() { gameObject.Remove(this); base.OnDestroyed(); }
    }

    public class Transform : Component { }

    public class Behaviour : Component
    {
        internal static readonly List<Behaviour> live = new List<Behaviour>();
        bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; if (!destroyed) Send(value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => enabled && gameObject;

        /// <summary>Calls the named message method where the behaviour's class (or a base) declares one.</summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(Behaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);
                return;
            }
        }

        internal override void OnDestroyed()
        {
            if (enabled) Send("OnDisable");
            Send("OnDestroy");
            live.Remove(this);
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        static int fixedFrames;
        public static float fixedTime => fixedFrames * 0.02f;

        /// <summary>For hosts and tests: fixedTime advances by 0.02, then FixedUpdate and LateUpdate run on every live, enabled behaviour.</summary>
        public static void StepFrame()
        {
            fixedFrames++;
            foreach (var message in new[] { "FixedUpdate", "LateUpdate" })
                foreach (var behaviour in Behaviour.live.ToArray())
                    if (behaviour && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }

    /// <summary>
    /// Vector2 and Rect keep none of their arguments here, unlike Unity's, which store the given
    /// values.
    /// </summary>
    public struct Vector2 { public Vector2(float x, float y) { } }
    public struct Rect { public Rect(float x, float y, float width, float height) { } }

    public enum TextureFormat { RGBA32 = 4 }

    public class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        /// <summary>
        /// The format and mipChain arguments are ignored and no pixel storage exists, unlike
        /// Unity's Texture2D.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect and pivot are ignored here, unlike Unity, which uses them to cut and anchor the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class ImageConversion
    {
        /// <summary>False for data that does not decode; else the texture takes the image's size.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                // Only the decoded size is kept; no pixels are copied into the texture and
                // markNonReadable is ignored, unlike Unity, which uploads the image data.
                texture.width = image.Width;
                texture.height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public static class JsonUtility
    {
        public static void FromJsonOverwrite(string json, object objectToOverwrite) => JsonConvert.PopulateObject(json, objectToOverwrite);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        /// <summary>Set by the host.</summary>
        public static bool active { get; set; }
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        readonly List<(Object target, UnityEventCallState state)> persistent = new List<(Object, UnityEventCallState)>();

        /// <summary>For hosts and tests: what the editor stores in a scene.</summary>
        public void AddPersistentListener(Object target, UnityEventCallState state = UnityEventCallState.RuntimeOnly) => persistent.Add((target, state));
        public int GetPersistentEventCount() => persistent.Count;
        public UnityEventCallState GetPersistentListenerState(int index) => persistent[index].state;
        public Object GetPersistentTarget(int index) => persistent[index].target;
    }

    public class UnityEvent : UnityEventBase { }
}
