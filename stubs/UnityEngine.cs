// Stand-in for Unity's core object model (UnityEngine.CoreModule): Object with Unity's null semantics,
// GameObject, Component, Behaviour, MonoBehaviour, Transform, RectTransform, Camera, Animator, scenes,
// Resources, Time and Random. EngineLoop is the stand-in's own frame runner: the host program calls
// EngineLoop.RunFrame once per frame, and the engine's bookkeeping (live objects, timed destroys,
// behaviour messages, Instantiate's copying) lives there. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

// The host builds the game's content (prefab assets, shaders, graph assets) through the stand-in's
// internal hooks, which have no public counterpart in the engine.
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("GameHost")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("SpellBrigadeElements.Tests")]

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        DontSaveInEditor = 4,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }

    /// <summary>The base of every engine object. A destroyed object compares equal to null.</summary>
    public class Object : Il2CppSystem.Object
    {
        private string _name = "";

        public Object() => EngineLoop.Register(this);

        public virtual string name { get => _name; set => _name = value ?? ""; }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object? x, Object? y)
        {
            bool xNull = x is null || x.WasCollected, yNull = y is null || y.WasCollected;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object? x, Object? y) => !(x == y);

        public static implicit operator bool(Object? exists) => exists is not null && !exists.WasCollected;

        public override bool Equals(object? other)
        {
            if (other is not null && other is not Object) return false;
            return this == (Object?)other;
        }

        public override int GetHashCode() => base.GetHashCode();

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        /// <summary>Destroys now, or once game time has passed <paramref name="t"/> more seconds.</summary>
        public static void Destroy(Object obj, float t)
        {
            if (obj is null) return;
            // Here a zero or negative delay destroys the object at once, as DestroyImmediate does,
            // so it already compares equal to null when Destroy returns. Unity's Destroy instead
            // puts off the actual destruction until after the current Update loop, though still
            // within the same frame.
            if (t > 0f) EngineLoop.DestroyLater(obj, Time.time + t);
            else EngineLoop.DestroyNow(obj);
        }

        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        /// <summary>Moves the object's root into the scene that survives scene loads.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go is null) return;
            // A child object here takes its whole root tree into the surviving scene. Unity's
            // DontDestroyOnLoad works only on root GameObjects, or on components of root
            // GameObjects, and for a child it only logs a warning.
            go.transform.root.gameObject._scene = Scene.DontDestroy;
        }

        public static T Instantiate<T>(T original) where T : Object
            => (T)EngineLoop.Clone(original, null, false, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)EngineLoop.Clone(original, parent, false, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)EngineLoop.Clone(original, parent, worldPositionStays, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)EngineLoop.Clone(original, parent, false, (position, rotation));

        /// <summary>The first live object of this type on an active GameObject, or null.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var o in EngineLoop.LiveObjects())
                if (o is T t && EngineLoop.InActiveScene(o)) return t;
            return null!;
        }

        /// <summary>Every live object of this type on an active GameObject.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in EngineLoop.LiveObjects())
                if (o is T t && EngineLoop.InActiveScene(o)) found.Add(t);
            return found.ToArray();
        }

        /// <summary>The engine's hand-marshalling of an object to its native handle.</summary>
        public static class MarshalledUnityObject
        {
            /// <summary>The object's native handle; zero once it is destroyed.</summary>
            public static IntPtr MarshalNotNull<T>(T obj) where T : Object
                => obj.WasCollected ? IntPtr.Zero : obj.Pointer;
        }
    }

    /// <summary>Base of assets that are not in a scene (the game's configuration objects).</summary>
    public class ScriptableObject : Object
    {
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();
        internal bool _activeSelf = true;
        internal Scene _scene = Scene.Active;   // meaningful on a root only
        private Transform _transform;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform.Attach(this);
        }

        public Transform transform => _transform;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                var parent = _transform._parent;
                return parent is null ? _scene.IsValid() : parent.gameObject.activeInHierarchy;
            }
        }

        public Scene scene => _transform.root.gameObject._scene;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(RectTransform).IsAssignableFrom(typeof(T)))
                return (T)(Component)SwapToRectTransform();
            var c = (T)EngineLoop.Create(typeof(T));
            c.Attach(this);
            c.OnAdded();
            EngineLoop.Refresh(this);
            return c;
        }

        // A UI object's transform is a RectTransform: adding one replaces the plain Transform.
        private RectTransform SwapToRectTransform()
        {
            if (_transform is RectTransform rt) return rt;
            var old = _transform;
            rt = new RectTransform();
            rt._localPosition = old._localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._parent = old._parent;
            if (old._parent is not null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt._children.AddRange(old._children);
            foreach (var child in rt._children) child._parent = rt;
            _components[_components.IndexOf(old)] = rt;
            rt._gameObject = this;
            _transform = rt;
            old.MarkCollected();
            EngineLoop.Unregister(old);
            return rt;
        }

        /// <summary>
        /// On a destroyed GameObject this still runs and gives null, because destroying empties the
        /// component list and marks the Transform collected. Unity throws MissingReferenceException
        /// when GetComponent is called on a destroyed object.
        /// </summary>
        public T GetComponent<T>() => (T)(object)EngineLoop.First(this, typeof(T))!;

        public Component GetComponent(Il2CppSystem.Type type) => EngineLoop.First(this, EngineLoop.SystemType(type))!;

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var c in EngineLoop.InChildren(this, typeof(T), includeInactive)) return (T)(object)c;
            return default!;
        }

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive)
        {
            foreach (var c in EngineLoop.InChildren(this, EngineLoop.SystemType(type), includeInactive)) return c;
            return null!;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (var c in EngineLoop.InChildren(this, typeof(T), includeInactive)) found.Add((T)(object)c);
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (var t = _transform; t is not null; t = t._parent)
            {
                if (!EngineLoop.ActiveInTree(t.gameObject)) continue;
                var c = EngineLoop.First(t.gameObject, typeof(T));
                if (c is not null) return (T)(object)c;
            }
            return default!;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject = null!;

        public GameObject gameObject => _gameObject;

        public Transform transform => _gameObject.transform;

        public override string name { get => _gameObject.name; set => _gameObject.name = value; }

        internal void Attach(GameObject go)
        {
            _gameObject = go;
            go._components.Add(this);
        }

        /// <summary>Called after AddComponent attached this component (not for Instantiate's copies).</summary>
        internal virtual void OnAdded() { }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();

        public Component GetComponent(Il2CppSystem.Type type) => _gameObject.GetComponent(type);

        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);

        public Component GetComponentInChildren(Il2CppSystem.Type type, bool includeInactive)
            => _gameObject.GetComponentInChildren(type, includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_gameObject is not null) EngineLoop.Refresh(_gameObject);
            }
        }
    }

    /// <summary>A script. The engine sends it Awake, OnEnable, Start, Update, LateUpdate, OnDisable and
    /// OnDestroy, found by name on its type at any access level.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _live, _started;
    }

    public class Transform : Component
    {
        internal Transform? _parent;
        internal readonly List<Transform> _children = new();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = new(0f, 0f, 0f, 1f);
        internal Vector3 _localScale = new(1f, 1f, 1f);

        public Transform parent { get => _parent!; set => SetParent(value, true); }

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent is not null) t = t._parent;
                return t;
            }
        }

        /// <summary>
        /// A root transform always gives 0 here. In Unity, a root gives its index among the root
        /// objects of its scene.
        /// </summary>
        public int GetSiblingIndex() => _parent is null ? 0 : _parent._children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            // A root transform is left where it is here. Unity reorders it among the root objects
            // of its scene.
            if (_parent is null) return;
            var list = _parent._children;
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => _parent is null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent is null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent is null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 lossyScale
        {
            get
            {
                if (_parent is null) return _localScale;
                var p = _parent.lossyScale;
                return new Vector3(p.x * _localScale.x, p.y * _localScale.y, p.z * _localScale.z);
            }
        }

        internal Vector3 TransformPoint(Vector3 local)
        {
            var s = lossyScale;
            return position + rotation * new Vector3(local.x * s.x, local.y * s.y, local.z * s.z);
        }

        internal Vector3 InverseTransformPoint(Vector3 world)
        {
            var s = lossyScale;
            var v = Quaternion.Inverse(rotation) * (world - position);
            return new Vector3(Div(v.x, s.x), Div(v.y, s.y), Div(v.z, s.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var p = parent is null || parent.WasCollected ? null : parent;
            if (ReferenceEquals(p, _parent)) return;
            for (var up = p; up is not null; up = up._parent)
                if (ReferenceEquals(up, this)) throw new InvalidOperationException("SetParent would make a transform its own ancestor.");

            var pos = position;
            var rot = rotation;
            var scale = lossyScale;
            var scene = gameObject.scene;
            SetParentRaw(p);
            if (p is null) gameObject._scene = scene;   // a new root stays in the scene it was in
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                if (p is null) _localScale = scale;
                else
                {
                    var ps = p.lossyScale;
                    _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
                }
            }
            EngineLoop.Refresh(gameObject);
        }

        internal void SetParentRaw(Transform? p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }
    }

    /// <summary>A UI transform: anchors, pivot and size against the parent's rectangle.</summary>
    public sealed class RectTransform : Transform
    {
        internal Vector2 _anchorMin = new(0.5f, 0.5f), _anchorMax = new(0.5f, 0.5f);
        internal Vector2 _pivot = new(0.5f, 0.5f), _sizeDelta = new(100f, 100f), _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set => _anchorMin = value; }
        public Vector2 anchorMax { get => _anchorMax; set => _anchorMax = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 sizeDelta { get => _sizeDelta; set => _sizeDelta = value; }
        /// <summary>
        /// Setting anchoredPosition here only stores the value; localPosition and position do not
        /// move. In Unity, anchoredPosition is the pivot's position relative to the anchors, so
        /// setting it moves the transform's localPosition too.
        /// </summary>
        public Vector2 anchoredPosition { get => _anchoredPosition; set => _anchoredPosition = value; }

        /// <summary>The rectangle in local space: sizeDelta plus the anchors' share of the parent's size,
        /// placed around the pivot.</summary>
        public Rect rect
        {
            get
            {
                var parentRect = _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
                float w = _sizeDelta.x + (_anchorMax.x - _anchorMin.x) * parentRect.width;
                float h = _sizeDelta.y + (_anchorMax.y - _anchorMin.y) * parentRect.height;
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active GameObject, or null.</summary>
        public static Camera main
        {
            get
            {
                // This returns the first enabled camera on an active object, whatever its tag.
                // Unity's Camera.main only returns an enabled camera tagged "MainCamera".
                foreach (var o in EngineLoop.LiveObjects())
                    if (o is Camera c && c.enabled && c.gameObject.activeInHierarchy) return c;
                return null!;
            }
        }
    }

    public class Animator : Behaviour
    {
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: inactive ones and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var o in EngineLoop.LiveObjects())
                if (o is T t) found.Add(t);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Il2CppSystem.Type type)
        {
            var system = EngineLoop.SystemType(type);
            var found = new List<Object>();
            foreach (var o in EngineLoop.LiveObjects())
                if (system.IsInstanceOfType(o)) found.Add(o);
            return found.ToArray();
        }
    }

    /// <summary>The engine's clocks. They move only when the host runs a frame.</summary>
    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// realtimeSinceStartup advances only by the dt passed to RunFrame, the same as
        /// unscaledTime, and ignores timeScale. Unity's realtimeSinceStartup reads the real clock,
        /// so it also moves within a frame and while the game stalls.
        /// </summary>
        public static float realtimeSinceStartup { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new();

        /// <summary>A float between the bounds, both included.</summary>
        public static float Range(float minInclusive, float maxInclusive)
            => minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>
    /// Stand-in only (no such class in Unity): the host program calls <see cref="RunFrame"/> once per
    /// frame. It advances Time, performs the timed destroys that are due, and sends Start, Update and
    /// LateUpdate to every enabled MonoBehaviour on an active GameObject, as Unity's player loop does.
    /// The rest is the engine's own bookkeeping.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Object> Live = new();
        private static readonly List<MonoBehaviour> Behaviours = new();
        private static readonly List<(Object Target, float At)> Timed = new();
        private static int _dead;

        public static void RunFrame(float dt)
        {
            Time.Advance(dt);

            for (int i = 0; i < Timed.Count; i++)
            {
                if (Timed[i].At > Time.time) continue;
                var target = Timed[i].Target;
                Timed.RemoveAt(i--);
                DestroyNow(target);
            }

            foreach (var b in Behaviours.ToArray())
                if (b._live && !b.WasCollected && !b._started)
                {
                    b._started = true;
                    Send(b, "Start");
                }
            foreach (var b in Behaviours.ToArray())
                if (b._live && !b.WasCollected && b._started) Send(b, "Update");
            foreach (var b in Behaviours.ToArray())
                if (b._live && !b.WasCollected && b._started) Send(b, "LateUpdate");
        }

        // ---------------------------------------------------------------- live objects

        internal static void Register(Object o)
        {
            Live.Add(o);
            if (o is MonoBehaviour b) Behaviours.Add(b);
        }

        internal static void Unregister(Object o)
        {
            _dead++;
            if (o is MonoBehaviour b) Behaviours.Remove(b);
            if (_dead > 256 && _dead > Live.Count / 2)
            {
                Live.RemoveAll(x => x.WasCollected);
                _dead = 0;
            }
        }

        internal static IEnumerable<Object> LiveObjects()
        {
            foreach (var o in Live.ToArray())
                if (!o.WasCollected) yield return o;
        }

        /// <summary>Whether FindObjectsOfType sees the object: a GameObject or component active in a
        /// scene, or any other live object.</summary>
        internal static bool InActiveScene(Object o) => o switch
        {
            GameObject go => go.activeInHierarchy,
            Component c => c.gameObject.activeInHierarchy,
            _ => true,
        };

        /// <summary>Takes a GameObject tree out of every scene, as a prefab asset is: its behaviours get
        /// no messages and FindObjectsOfType doesn't see it.</summary>
        internal static void MarkAsset(GameObject root)
        {
            root._scene = default;
            Refresh(root);
        }

        internal static Type SystemType(Il2CppSystem.Type type) => type.ManagedType;

        // ---------------------------------------------------------------- destroying

        internal static void DestroyLater(Object o, float at) => Timed.Add((o, at));

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.WasCollected) return;
            switch (o)
            {
                case GameObject go:
                    DestroyTree(go, true);
                    break;
                case Transform:
                    // Unity refuses to destroy a transform on its own.
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                default:
                    o.MarkCollected();
                    Unregister(o);
                    break;
            }
        }

        private static void DestroyTree(GameObject go, bool detach)
        {
            var t = go.transform;
            foreach (var child in t._children.ToArray()) DestroyTree(child.gameObject, false);
            foreach (var c in go._components.ToArray())
                if (c is not Transform) DestroyComponent(c);
            if (detach) t.SetParentRaw(null);
            t.MarkCollected();
            Unregister(t);
            go.MarkCollected();
            Unregister(go);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.WasCollected) return;
            if (c is MonoBehaviour b)
            {
                if (b._live) { b._live = false; Send(b, "OnDisable"); }
                if (b._awoken) Send(b, "OnDestroy");
            }
            c.gameObject._components.Remove(c);
            c.MarkCollected();
            Unregister(c);
        }

        // ---------------------------------------------------------------- components

        /// <summary>Makes a component or object of the type: its parameterless constructor, or the
        /// interop (IntPtr) one that injected classes have.</summary>
        internal static Object Create(Type type)
        {
            const BindingFlags Ctors = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            if (type.IsAbstract) throw new ArgumentException($"{type.Name} is abstract and can't be created.");
            var plain = type.GetConstructor(Ctors, Type.EmptyTypes);
            try
            {
                if (plain is not null) return (Object)plain.Invoke(null);
                var native = type.GetConstructor(Ctors, new[] { typeof(IntPtr) });
                if (native is not null) return (Object)native.Invoke(new object[] { IntPtr.Zero });
            }
            catch (TargetInvocationException e) when (e.InnerException is not null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            throw new MissingMethodException($"{type.Name} has no constructor the engine can call.");
        }

        internal static Component? First(GameObject go, Type type)
        {
            foreach (var c in go._components)
                if (type.IsInstanceOfType(c) && !c.WasCollected) return c;
            return null;
        }

        /// <summary>Components of the type on the object and below it, depth first; inactive objects
        /// only when asked for.</summary>
        internal static IEnumerable<Component> InChildren(GameObject go, Type type, bool includeInactive)
        {
            if (!includeInactive && !ActiveInTree(go)) yield break;
            foreach (var c in go._components.ToArray())
                if (type.IsInstanceOfType(c) && !c.WasCollected) yield return c;
            foreach (var child in go.transform._children.ToArray())
                foreach (var c in InChildren(child.gameObject, type, includeInactive))
                    yield return c;
        }

        /// <summary>Active with all its parents, scene or not (a prefab asset's tree counts as its own).</summary>
        internal static bool ActiveInTree(GameObject go)
        {
            for (var t = go.transform; t is not null; t = t._parent)
                if (!t.gameObject._activeSelf) return false;
            return true;
        }

        // ---------------------------------------------------------------- behaviour messages

        private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new();

        /// <summary>Brings the behaviours in a tree up to date with their objects' activity: Awake the
        /// first time an object is active, then OnEnable or OnDisable as a behaviour goes live or not.</summary>
        internal static void Refresh(GameObject root)
        {
            var list = new List<MonoBehaviour>();
            Collect(root, list);
            foreach (var b in list)
            {
                if (b.WasCollected || b._gameObject is null) continue;
                bool active = b._gameObject.activeInHierarchy;
                if (active && !b._awoken)
                {
                    b._awoken = true;
                    Send(b, "Awake");
                    if (b.WasCollected) continue;
                    active = b._gameObject.activeInHierarchy;
                }
                bool live = active && b._enabled;
                if (live == b._live) continue;
                b._live = live;
                Send(b, live ? "OnEnable" : "OnDisable");
            }
        }

        private static void Collect(GameObject go, List<MonoBehaviour> list)
        {
            foreach (var c in go._components)
                if (c is MonoBehaviour b) list.Add(b);
            foreach (var child in go.transform._children)
                Collect(child.gameObject, list);
        }

        private static void Send(MonoBehaviour b, string message)
        {
            var type = b.GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                method = null;
                for (var t = type; t is not null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (method is not null) break;
                }
                Messages[(type, message)] = method;
            }
            if (method is null) return;
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e)
            {
                // Unity logs an exception thrown by a script's message and carries on.
                Console.Error.WriteLine($"[Error  :     Unity] {type.Name}.{message}: {e.InnerException ?? e}");
            }
        }

        // ---------------------------------------------------------------- Instantiate

        /// <summary>Copies an object. A GameObject (or a component's GameObject) is copied with its
        /// whole tree: every component's instance fields are copied, and references into the copied tree
        /// point at the copies.</summary>
        internal static Object Clone(Object original, Transform? parent, bool worldPositionStays, (Vector3 Position, Quaternion Rotation)? pose)
        {
            if (original is null || original.WasCollected) throw new ArgumentException("The object to instantiate is null or destroyed.");
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            if (source is null)
            {
                var copy = Create(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var root = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, map);
            root.name = source.name + "(Clone)";

            var t = root.transform;
            var from = source.transform;
            var p = parent is null || parent.WasCollected ? null : parent;
            if (p is not null) t.SetParentRaw(p);
            else root._scene = Scene.Active;
            if (pose is { } at)
            {
                t.position = at.Position;
                t.rotation = at.Rotation;
            }
            else if (p is null || worldPositionStays)
            {
                t.position = from.position;
                t.rotation = from.rotation;
                if (p is null) t._localScale = from.lossyScale;
            }
            Refresh(root);
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { _activeSelf = source._activeSelf };
            map[source] = copy;
            var from = source.transform;
            var to = from is RectTransform ? copy.AddComponent<RectTransform>() : copy.transform;
            to._localPosition = from._localPosition;
            to._localRotation = from._localRotation;
            to._localScale = from._localScale;
            map[from] = to;
            foreach (var c in source._components)
            {
                if (c is Transform || c.WasCollected) continue;
                var made = (Component)Create(c.GetType());
                made.Attach(copy);
                map[c] = made;
            }
            foreach (var child in from._children)
            {
                var childCopy = CopyTree(child.gameObject, map);
                childCopy.transform.SetParentRaw(to);
            }
            return copy;
        }

        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Copies the instance fields declared below the engine's own base classes, re-pointing
        /// references to objects that were copied. Behaviour's enabled flag goes along.</summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            // Every instance field declared on the script's own classes is copied, whether public,
            // private or non-serialized. Unity's Instantiate copies only serialized fields, so the
            // clone's other fields keep what its constructor and field initializers give them.
            for (var t = from.GetType(); !IsEngineBase(t); t = t.BaseType!)
                foreach (var f in t.GetFields(Fields))
                    f.SetValue(to, Remap(f.GetValue(from), map));
            if (from is Behaviour fb && to is Behaviour tb) tb._enabled = fb._enabled;
        }

        private static bool IsEngineBase(Type t)
            => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

        /// <summary>
        /// Anything not rebuilt here is returned as the same instance and is then shared by the
        /// original and the copy. This includes a value-type array, an array or list with no
        /// reference into the copied tree, and any other class instance. Unity's Instantiate
        /// deserializes serialized arrays, lists and serializable class fields into new instances
        /// of their own.
        /// </summary>
        private static object? Remap(object? value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var copy) ? copy : o;
                case Array array when !array.GetType().GetElementType()!.IsValueType:
                    if (!PointsInside(array, map)) return array;
                    var newArray = (Array)array.Clone();
                    for (int i = 0; i < newArray.Length; i++) newArray.SetValue(Remap(newArray.GetValue(i), map), i);
                    return newArray;
                case string:
                    return value;
                default:
                    // A list of references into the tree becomes a new list of the copies.
                    var type = value.GetType();
                    var adds = Array.FindAll(type.GetMethods(BindingFlags.Instance | BindingFlags.Public), m => m.Name == "Add");
                    var add = adds.Length == 1 ? adds[0] : null;
                    var make = type.GetConstructor(Type.EmptyTypes);
                    if (add is null || add.GetParameters().Length != 1 || make is null) return value;
                    var items = Items(value);
                    if (items is null || !PointsInside(items, map)) return value;
                    var list = make.Invoke(null);
                    foreach (var item in items) add.Invoke(list, new[] { Remap(item, map) });
                    return list;
            }
        }

        /// <summary>The items of a collection: an IEnumerable, or anything with GetEnumerator (the
        /// IL2CPP collections); null for anything else.</summary>
        private static List<object?>? Items(object value)
        {
            var items = new List<object?>();
            if (value is IEnumerable enumerable)
            {
                foreach (var item in enumerable) items.Add(item);
                return items;
            }
            var get = value.GetType().GetMethod("GetEnumerator", BindingFlags.Instance | BindingFlags.Public, Type.EmptyTypes);
            if (get is null) return null;
            var e = get.Invoke(value, null);
            if (e is null) return null;
            var next = e.GetType().GetMethod("MoveNext", Type.EmptyTypes);
            var current = e.GetType().GetProperty("Current");
            if (next is null || current is null) return null;
            while ((bool)next.Invoke(e, null)!) items.Add(current.GetValue(e));
            return items;
        }

        private static bool PointsInside(IEnumerable items, Dictionary<Object, Object> map)
        {
            foreach (var item in items)
                if (item is Object o && map.ContainsKey(o)) return true;
            return false;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>A loaded scene: the game's own, or the one that survives scene loads. Prefab assets are
    /// in none (the default value, which is not valid).</summary>
    public readonly struct Scene
    {
        private readonly int _handle;

        private Scene(int handle) => _handle = handle;

        internal static Scene Active => new(1);
        internal static Scene DontDestroy => new(2);

        public bool IsValid() => _handle != 0;
    }
}
