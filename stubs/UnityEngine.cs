/*
 * Stand-in for the Unity engine (not the engine): a single-threaded object model with GameObject,
 * Component, Transform and MonoBehaviour (Awake/OnEnable/Start/Update/LateUpdate/OnGUI, coroutines),
 * the math types the mod uses, 2D colliders that Physics2D queries as boxes and circles, and the
 * IMGUI calls as plain no-draw stand-ins. Nothing is rendered. The host advances time with
 * StandInLoop.Frame(), which is what the game's player loop does.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        /// <summary>
        /// Taken from the runtime hash code, which, unlike Unity's instance ID, is not guaranteed
        /// to be unique among live objects.
        /// </summary>
        public int GetInstanceID() => GetHashCode();

        /// <summary>
        /// Destruction takes effect at once here: components are detached, the tree is torn down
        /// and == null holds on the next line. Unity waits until after the current frame's update
        /// loop, and so only DestroyImmediate matches Unity's timing.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component c && !(target is Transform)) c.gameObject.RemoveComponent(c);
            else if (target != null) target.destroyed = true;
        }
        public static void DestroyImmediate(Object target) => Destroy(target);
        /// <summary>
        /// Does nothing here, since there are no scenes to unload; in Unity the object survives
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Instantiate(original, null);
            GameObject go = copy as GameObject ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            ((copy as GameObject) ?? (copy as Component)?.gameObject)?.transform.SetParent(parent, true);
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is Component component)
            {
                GameObject cloned = Instantiate(component.gameObject, parent);
                return (T)(Object)cloned.GetComponent(component.GetType());
            }
            if (original is GameObject go) return (T)(Object)go.Clone(parent);
            var copy = (T)original.MemberwiseClone();
            copy.destroyed = false;
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool selfActive = true;
        public bool activeSelf => selfActive;
        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            all.Add(this);
            foreach (Type type in types) AddComponent(type);
        }

        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            bool was = activeInHierarchy;
            selfActive = value;
            if (was != activeInHierarchy) NotifyActive(activeInHierarchy);
        }

        internal void NotifyActive(bool active)
        {
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) b.HierarchyActiveChanged(active);
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.NotifyActive(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is Behaviour b) b.Attached();
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component.destroyed) return;
            if (component is Behaviour b) b.Detached();
            component.destroyed = true;
            components.Remove(component);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) if (!(c is Transform)) RemoveComponent(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            all.Remove(this);
        }

        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, selfActive = false };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent, false);
            var map = new Dictionary<object, object> { [this] = copy, [transform] = copy.transform };
            CloneInto(copy, map);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            copy.selfActive = selfActive;
            foreach (var pair in map)
                if (pair.Value is Behaviour b) b.Attached();
            return copy;
        }

        private void CloneInto(GameObject copy, Dictionary<object, object> map)
        {
            foreach (Component c in components)
            {
                if (c is Transform) continue;
                var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                // Every non-readonly instance field is copied, private ones included, and lists or
                // arrays end up shared by reference. Unity's clone carries only serialized fields
                // and gives the copy its own serialized collections. Readonly fields keep what the
                // constructor set.
                foreach (FieldInfo field in Fields(c.GetType())) field.SetValue(clone, field.GetValue(c));
                clone.gameObject = copy;
                clone.destroyed = false;
                if (clone is Behaviour b) b.ResetLifecycle();
                copy.components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag, selfActive = child.gameObject.activeSelf };
                childCopy.transform.localPosition = child.localPosition;
                childCopy.transform.localRotation = child.localRotation;
                childCopy.transform.localScale = child.localScale;
                childCopy.transform.SetParent(copy.transform, false);
                map[child.gameObject] = childCopy;
                map[child] = childCopy.transform;
                child.gameObject.CloneInto(childCopy, map);
            }
        }

        private static void RemapFields(Component c, Dictionary<object, object> map)
        {
            foreach (FieldInfo field in Fields(c.GetType()))
            {
                object value = field.GetValue(c);
                if (value != null && map.TryGetValue(value, out object mapped)) field.SetValue(c, mapped);
            }
        }

        private static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly) yield return f;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
        public static GameObject Find(string name) => all.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool enabledSelf = true;
        internal bool awoken, started, enabledCalled;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value) return;
                enabledSelf = value;
                Refresh();
            }
        }
        public bool isActiveAndEnabled => enabledSelf && gameObject != null && gameObject.activeInHierarchy && !destroyed;

        internal void ResetLifecycle() { awoken = started = enabledCalled = false; }
        internal void Attached() { if (gameObject.activeInHierarchy) { Awaken(); Refresh(); } }
        internal void HierarchyActiveChanged(bool active) { if (active) Awaken(); Refresh(); }
        internal void Detached()
        {
            if (enabledCalled) { enabledCalled = false; Invoke("OnDisable"); }
            if (awoken) Invoke("OnDestroy");
        }
        private void Awaken()
        {
            if (awoken) return;
            awoken = true;
            StandInLoop.behaviours.Add(this);
            Invoke("Awake");
        }
        private void Refresh()
        {
            if (!awoken || destroyed) return;
            bool want = isActiveAndEnabled;
            if (want == enabledCalled) return;
            enabledCalled = want;
            Invoke(want ? "OnEnable" : "OnDisable");
        }
        internal object Invoke(string method, params object[] args)
        {
            for (Type t = GetType(); t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { return m.Invoke(this, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return null; }
                }
            }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            routines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (Coroutine c in routines) c.done = true; }
        public void Invoke(string method, float delay) => StartCoroutine(Delayed(method, delay));
        private IEnumerator Delayed(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            Invoke(method);
        }
        public void print(object message) => Debug.Log(message);
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float resumeAt;
        private Coroutine waitingOn;
        internal bool done;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        /// <summary>Runs the routine until its next yield that waits; returns false once finished.</summary>
        internal bool Step()
        {
            if (done) return false;
            if (Time.time < resumeAt || (waitingOn != null && !waitingOn.done)) return true;
            waitingOn = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; return false; }
                if (!more) { stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds wait: resumeAt = Time.time + wait.seconds; return true;
                    case Coroutine other: if (!other.done) { waitingOn = other; return true; } continue;
                    case IEnumerator nested: stack.Push(nested); continue;
                    // Null, WaitForEndOfFrame, WaitForFixedUpdate and any other value all resume
                    // at the next Frame's coroutine pass. Unity resumes WaitForEndOfFrame later in
                    // the same frame and WaitForFixedUpdate after the next FixedUpdate.
                    default: return true;
                }
            }
            done = true;
            return false;
        }
    }

    /// <summary>The player loop: the host calls Frame once per simulated frame.</summary>
    public static class StandInLoop
    {
        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        public static float FrameSeconds = 1f / 60f;

        public static void Frame()
        {
            Time.Advance(FrameSeconds);
            behaviours.RemoveAll(b => b.destroyed || b.gameObject == null || b.gameObject.destroyed);
            foreach (Behaviour b in behaviours.ToArray())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Invoke("Start"); }
            // FixedUpdate runs exactly once per Frame, whatever Time.fixedDeltaTime holds, while
            // Unity runs it zero or more times per frame to keep a fixed step.
            foreach (Behaviour b in behaviours.ToArray()) if (b.isActiveAndEnabled) b.Invoke("FixedUpdate");
            foreach (Behaviour b in behaviours.ToArray()) if (b.isActiveAndEnabled) b.Invoke("Update");
            foreach (MonoBehaviour m in behaviours.OfType<MonoBehaviour>().ToArray())
            {
                // Coroutines of a disabled behaviour pause here and resume when it is enabled
                // again. In Unity, disabling the component leaves its coroutines running, while
                // deactivating the GameObject stops them for good.
                if (!m.isActiveAndEnabled) continue;
                foreach (Coroutine c in m.routines.ToArray()) if (!c.Step()) m.routines.Remove(c);
            }
            foreach (Behaviour b in behaviours.ToArray()) if (b.isActiveAndEnabled) b.Invoke("LateUpdate");
            Gui(EventType.Repaint);
        }

        /// <summary>Sends one IMGUI event to every OnGUI, as the engine does for input.</summary>
        public static void Gui(EventType type, KeyCode key = KeyCode.None)
        {
            foreach (Behaviour b in behaviours.ToArray())
            {
                if (!b.isActiveAndEnabled) continue;
                // Only the given event type is sent. Unity sends a Layout event ahead of each
                // other event, so OnGUI never sees EventType.Layout here unless the host sends it.
                Event.current = new Event { type = type, keyCode = key };
                b.Invoke("OnGUI");
            }
            Event.current = null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parentTransform == null ? this : parentTransform.root;

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            bool was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
            if (was != gameObject.activeInHierarchy) gameObject.NotifyActive(!was);
        }

        public Vector3 position
        {
            get => parentTransform == null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform == null ? value : parentTransform.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTransform == null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform == null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }
        public Vector3 lossyScale => parentTransform == null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation) { position = newPosition; rotation = newRotation; }
        /// <summary>
        /// Moves along world axes. Unity's Translate(Vector3) defaults to Space.Self and moves
        /// along the transform's own rotated axes.
        /// </summary>
        public void Translate(Vector3 by) => position += by;
        public void Rotate(Vector3 euler) => localRotation = localRotation * Quaternion.Euler(euler);
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }
        /// <summary>
        /// Leaves the sibling order as it is, unlike Unity, which moves the transform to the end of
        /// its parent's children.
        /// </summary>
        public void SetAsLastSibling() { }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchoredPosition, pivot = new Vector2(.5f, .5f), anchorMin, anchorMax;
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime = 1f / 50f;
        public static float timeScale = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float seconds)
        {
            unscaledDeltaTime = seconds;
            deltaTime = seconds * timeScale;
            unscaledTime += seconds;
            time += deltaTime;
            frameCount++;
        }
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        private static void Write(string level, object message)
        {
            string line = $"[{level}] {message}";
            Logged?.Invoke(line);
            Console.Error.WriteLine(line);
        }
        public static void Log(object message) => Write("Info", message);
        public static void LogWarning(object message) => Write("Warning", message);
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
    }

    public static class Application
    {
        public static bool isPlaying = true;
        /// <summary>
        /// A fixed string here; Unity returns the version set in the project's player settings.
        /// </summary>
        public static string version = "stand-in";
    }
}
