// Stands in for the Unity engine: objects, components and the messages the engine sends them.
// Only the members that src/ calls; StandInPlayer drives them frame by frame.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }
        public static void DontDestroyOnLoad(Object target) { }
        public static T FindFirstObjectByType<T>() where T : Object { return StandInPlayer.Components.OfType<T>().FirstOrDefault(); }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name) { this.name = name; }

        /// <summary>Creates the component, then calls its Awake and OnEnable at once, as Unity does.</summary>
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            StandInPlayer.Components.Add(component);
            component.Send("Awake");
            if (component is Behaviour { enabled: true }) component.Send("OnEnable");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public string tag { get; set; } = "Untagged";
        internal bool started;

        /// <summary>Calls a message method by name when the component has one; an exception goes to the log.</summary>
        internal object Send(string message, params object[] arguments)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, arguments.Select(item => item.GetType()).ToArray(), null);
            if (method == null) return null;
            try { return method.Invoke(this, arguments); }
            catch (TargetInvocationException exception) { Debug.LogException(exception.InnerException); return null; }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Runs the routine at once up to its first yield, then once a frame (StandInPlayer).</summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return StandInPlayer.Start(this, routine); }
    }

    public sealed class Coroutine { }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    /// <summary>There is no renderer: the camera only keeps its settings.</summary>
    public sealed class Camera : Behaviour
    {
        public static Camera main => StandInPlayer.Components.OfType<Camera>().FirstOrDefault(camera => camera.tag == "MainCamera");
        public CameraClearFlags clearFlags;
        public Color backgroundColor;
        public int cullingMask;
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1 }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }

    public class TextAsset : Object
    {
        public string text { get; }
        public TextAsset(string text) { this.text = text; }
    }

    public class Texture : Object { }

    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class Font : Object { }
}
