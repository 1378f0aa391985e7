// Stand-in for the Unity engine's objects, components and frame loop: the engine cannot be had
// here. Only what src/ calls, plus Engine, the host's side: frames, focus, scene loads and quit.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public string name { get; set; }

        static bool Alive(Object o) => o is not null && !o.destroyed;

        // As in Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || ((a is null || b is null) && !Alive(a) && !Alive(b));

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj)
        {
            if (!Alive(obj)) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (var c in go.components) c.destroyed = true;
                Engine.objects.Remove(go);
            }
            else if (obj is Component component) component.gameObject.components.Remove(component);
        }

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).kept = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool kept;
        readonly int sceneHandle = SceneManager.loaded;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Engine.objects.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !destroyed;
        // Kept objects live in their own scene, which stays valid across loads.
        public Scene scene => new Scene(kept ? -1 : sceneHandle);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Unity calls Awake at once; a RectTransform takes the place of the plain Transform.
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is Transform t)
            {
                if (transform is not null) components.Remove(transform);
                transform = t;
            }
            components.Add(component);
            Engine.Send(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) => Engine.objects.FirstOrDefault(o => o.name == name && o.activeSelf);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 eulerAngles => rotation.eulerAngles;
    }

    public sealed class RectTransform : Transform { }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime => 1f / 60f;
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

    public static class Application
    {
        public static bool isFocused { get; internal set; } = true;
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Engine.objects.SelectMany(o => o.components).Where(type.IsInstanceOfType).ToArray();
    }

    /// <summary>
    /// The host's side of the engine: each frame advances Time, calls Update and LateUpdate on every
    /// live behaviour of an active object, then OnGUI with a Layout and a Repaint event.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();

        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.unscaledDeltaTime;
            Broadcast("Update");
            Broadcast("LateUpdate");
            GUI.draws.Clear();
            foreach (var type in new[] { EventType.Layout, EventType.Repaint })
            {
                Event.current = new Event { type = type };
                Broadcast("OnGUI");
            }
            Event.current = null;
            Mouse.current.delta.value = default;
        }

        public static void Focus(bool focused)
        {
            Application.isFocused = focused;
            Broadcast("OnApplicationFocus", focused);
        }

        public static void Quit() => Broadcast("OnApplicationQuit");

        // A scene load: what DontDestroyOnLoad did not keep goes, build makes the new scene.
        public static void LoadScene(Action build)
        {
            foreach (var go in objects.Where(o => !o.kept).ToArray()) Object.Destroy(go);
            SceneManager.loaded++;
            build();
            SceneManager.Loaded();
        }

        // Clears the world, the cursor, focus and the devices, for a new run in the same process.
        public static void Reset()
        {
            foreach (var go in objects.ToArray()) Object.Destroy(go);
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            Application.isFocused = true;
            InputSystem.InputSystem.Reset();
        }

        static void Broadcast(string message, params object[] args)
        {
            foreach (var go in objects.ToArray())
                foreach (var c in go.components.ToArray())
                    if (go.activeInHierarchy && !c.destroyed) Send(c, message, args);
        }

        // Messages are found by name, public or not, on the behaviour's class or its bases.
        internal static void Send(Component c, string message, params object[] args)
        {
            if (c is not MonoBehaviour) return;
            for (var t = c.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (method == null) continue;
                try { method.Invoke(c, args); }
                catch (TargetInvocationException ex) { Console.WriteLine($"[Error  : Unity] {ex.InnerException}"); }
                return;
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public readonly struct Scene
    {
        readonly int handle;
        internal Scene(int handle) => this.handle = handle;
        public bool IsValid() => handle != 0;
    }

    public static class SceneManager
    {
        internal static int loaded = 1;

        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        internal static void Loaded() => sceneLoaded?.Invoke(new Scene(loaded), LoadSceneMode.Single);
    }
}
