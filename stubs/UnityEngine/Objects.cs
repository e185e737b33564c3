// Stand-in for the Unity engine's object model: objects, game objects, components and the frame
// loop. Not Unity: it runs the behaviours' Awake, Start, Update, OnGUI and OnDestroy by name, as the
// engine does, and nothing else.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        string _name = "";
        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags;
        internal bool destroyed;

        /// <summary>Как в Unity: уничтоженный объект равен null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original) where T : Object
        {
            var copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
                foreach (var c in go.components.ToArray()) Destroy(c);
            obj.destroyed = true;
            if (obj is MonoBehaviour b && EngineHost.Live.Remove(b) && b.awoken) EngineHost.Call(b, "OnDestroy");
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name = "GameObject") { this.name = name; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Создаёт компонент; у активного объекта Awake вызывается сразу.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                EngineHost.Live.Add(b);
                if (activeSelf) EngineHost.Wake(b);
            }
            return c;
        }

        public T GetComponent<T>() where T : Component => components.Find(c => c is T) as T;

        /// <summary>Включение объекта будит его ещё не проснувшиеся компоненты.</summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            if (value)
                foreach (var c in components.ToArray())
                    if (c is MonoBehaviour b) EngineHost.Wake(b);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        /// <summary>As in Unity, a component's name is its game object's.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    /// <summary>
    /// Stand-in only: the host's side of the engine. Runs frames, holds the input that the host
    /// feeds and the texts that the last frame drew.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        static readonly List<Event> Queue = new List<Event>();
        static Vector2 _mouse, _lastMouse;

        /// <summary>Every text that the last frame's Repaint drew, with its rect.</summary>
        public static readonly List<(string Text, Rect Rect)> Drawn = new List<(string, Rect)>();
        internal static bool Recording;

        internal static void Wake(MonoBehaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Call(b, "Awake");
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (System.Type t = b.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { System.Console.Error.WriteLine($"[Unity] {b.GetType().Name}.{method}: {e.InnerException}"); }
                return;
            }
        }

        /// <summary>Key or mouse button (Mouse0..Mouse2) down or up; queues its GUI event.</summary>
        public static void Press(KeyCode key) => Key(key, true);
        public static void Release(KeyCode key) => Key(key, false);

        static void Key(KeyCode key, bool down)
        {
            if (down) { Input.Held.Add(key); Input.Down.Add(key); }
            else { Input.Held.Remove(key); Input.Up.Add(key); }
            Queue.Add(MouseButton(key) is int b
                ? new Event { type = down ? EventType.MouseDown : EventType.MouseUp, button = b }
                : new Event { type = down ? EventType.KeyDown : EventType.KeyUp, keyCode = key });
        }

        /// <summary>Moves the mouse to a GUI point (y down, on 1920x1080).</summary>
        public static void Move(Vector2 guiPoint)
        {
            _mouse = guiPoint;
            bool held = Input.Held.Contains(KeyCode.Mouse0) || Input.Held.Contains(KeyCode.Mouse1);
            Queue.Add(new Event { type = held ? EventType.MouseDrag : EventType.MouseMove, button = Input.Held.Contains(KeyCode.Mouse1) ? 1 : 0 });
        }

        /// <summary>Typed characters, one KeyDown event each.</summary>
        public static void Type(string text)
        {
            foreach (char ch in text)
                Queue.Add(new Event { type = EventType.KeyDown, character = ch });
        }

        static int? MouseButton(KeyCode k) => k >= KeyCode.Mouse0 && k <= KeyCode.Mouse2 ? (int?)(k - KeyCode.Mouse0) : null;

        /// <summary>
        /// One frame: advances Time, runs Start and Update on every live behaviour, then OnGUI with
        /// each queued input event and Repaint, each after a Layout.
        /// </summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = dt;
            Time.unscaledTime += dt;
            Input.Delta = _mouse - _lastMouse;
            _lastMouse = _mouse;

            foreach (var b in Live.ToArray())
            {
                if (!Runs(b)) continue;
                if (!b.started) { b.started = true; Call(b, "Start"); }
                Call(b, "Update");
            }

            // As in Unity, a Layout event comes before each input event and before the Repaint.
            var events = new List<Event>();
            foreach (var e in Queue.Append(new Event { type = EventType.Repaint }))
                events.AddRange(new[] { new Event { type = EventType.Layout }, e });
            Queue.Clear();
            Drawn.Clear();
            foreach (var e in events)
            {
                e.mousePosition = _mouse;
                Recording = e.type == EventType.Repaint;
                foreach (var b in Live.ToArray())
                {
                    if (!Runs(b)) continue;
                    Event.current = e;
                    GUI.ResetState();
                    Call(b, "OnGUI");
                }
            }
            Recording = false;
            Input.Down.Clear();
            Input.Up.Clear();
        }

        /// <summary>A live, enabled, awake behaviour of an active object.</summary>
        static bool Runs(MonoBehaviour b) => b != null && b.enabled && b.awoken && b.gameObject.activeSelf;

        /// <summary>Destroys every object and clears input and time, for a fresh start.</summary>
        public static void Reset()
        {
            foreach (var b in Live.ToArray()) Object.Destroy(b.gameObject);
            Live.Clear();
            Queue.Clear();
            Drawn.Clear();
            Input.Held.Clear();
            Input.Down.Clear();
            Input.Up.Clear();
            _mouse = _lastMouse = Input.Delta = Vector2.zero;
            Time.frameCount = 0;
            Time.unscaledTime = 0f;
            GUIUtility.keyboardControl = 0;
        }
    }
}
