// Stand-in for the Unity engine (not the engine itself): objects, game objects, components and
// transforms kept in memory, with Unity's null rules for destroyed objects. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every object in one list in creation order; game objects hold their components, and
    /// transforms hold their children. Destroying an object marks it and drops it from the list at
    /// once, and the operators then treat it as null. Instantiate copies a hierarchy by reflection,
    /// and AddComponent and Instantiate send Awake when the object is active.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        // Every live object, assets included, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        [NonSerialized] internal bool destroyed;
        [NonSerialized] private string objectName = "";
        public HideFlags hideFlags;

        public Object() { Live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }

        // A destroyed object equals null, as in Unity.
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }
        public override bool Equals(object o) { return o is Object x ? this == x : o == null && destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public override string ToString() { return name; }

        /// <summary>
        /// Unity waits until the end of the current frame before it destroys an object; here it is
        /// gone at once, so later code in the same frame already sees it as null.
        /// </summary>
        public static void Destroy(Object o) { DestroyImmediate(o); }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components) Kill(c);
                go.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                // Unity refuses this with a logged error and carries on; this stub throws instead.
                if (c is Transform) throw new InvalidOperationException("A Transform can't be destroyed on its own.");
                c.gameObject.components.Remove(c);
            }
            // Unlike Unity, no OnDisable or OnDestroy message is sent.
            Kill(o);
        }

        private static void Kill(Object o) { o.destroyed = true; Live.Remove(o); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.kept = true;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live)
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy)) return t;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
                if (o is T t && (!(o is Component c) || c.gameObject.activeInHierarchy)) found.Add(t);
            return found.ToArray();
        }

        // Clones the whole hierarchy; references inside it point at the clones.
        public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            foreach (MonoBehaviour b in copy.GetComponentsInChildren<MonoBehaviour>(true)) b.WakeIfActive();
            return copy;
        }

        private static GameObject CloneTree(GameObject o, Dictionary<Object, Object> map)
        {
            var go = new GameObject(o.name, o.transform is RectTransform ? new[] { typeof(RectTransform) } : new Type[0]);
            go.layer = o.layer;
            go.tag = o.tag;
            go.activeSelf = o.activeSelf;
            go.kept = false;
            map[o] = go;
            map[o.transform] = go.transform;
            foreach (Component c in o.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in o.transform.children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }

        /// <summary>
        /// Unity copies only serialized fields and gives copied lists their own copies. Here every
        /// field not marked NonSerialized is copied, private ones included, and a reference to
        /// anything that is not a cloned Object, such as a list, is shared by the original and the
        /// clone.
        /// </summary>
        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (Type t = from.GetType(); t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    object v = f.GetValue(from);
                    if (v is Object r && map.TryGetValue(r, out Object mapped)) v = mapped;
                    f.SetValue(to, v);
                }
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool kept;
        [NonSerialized] private Transform tf;
        public int layer;
        public string tag = "Untagged";
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            tf = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(tf);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return tf; } }
        public bool activeInHierarchy { get { return activeSelf && (tf.parent == null || tf.parent.gameObject.activeInHierarchy); } }
        /// <summary>
        /// Unity also sends Awake on first activation and OnEnable or OnDisable on each change.
        /// Here only the flag changes, so a component added while inactive gets Awake from the
        /// frame loop on the first frame after it is shown.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b) b.WakeIfActive();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default(T);
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components) if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }

        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t) found.Add(t);
            foreach (Transform child in go.tf.children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = tf; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;
        public GameObject gameObject { get { return go; } }
        public Transform transform { get { return go.transform; } }
        public string tag { get { return go.tag; } set { go.tag = value; } }
        public override string name { get { return go.name; } set { go.name = value; } }
        public T GetComponent<T>() { return go.GetComponent<T>(); }
        public T[] GetComponents<T>() { return go.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return go.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return go.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return go.GetComponentInParent<T>(); }
        public T GetComponentInParent<T>(bool includeInactive) { return go.GetComponentInParent<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        public bool enabled { get { return isEnabled; } set { isEnabled = value; } }
        public bool isActiveAndEnabled { get { return isEnabled && go != null && go.activeInHierarchy; } }
    }

    // Awake, Start, Update and LateUpdate are sent by the frame loop (Host).
    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, started;
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal void WakeIfActive()
        {
            if (awoken || !go.activeInHierarchy) return;
            awoken = true;
            Send("Awake");
        }

        internal void Send(string message)
        {
            var key = (GetType(), message);
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (Type t = GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            // Unity reports a message's exception in its log; here it goes to standard error, and
            // the caller goes on.
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + message + ": " + e.InnerException); }
        }
    }

    public class Transform : Component
    {
        [NonSerialized] private Transform parentTransform;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value); } }
        public Transform root { get { return parentTransform == null ? this : parentTransform.root; } }

        /// <summary>
        /// Unlike Unity, parent rotation and scale are ignored: the world position is the sum of
        /// the local positions up the chain.
        /// </summary>
        public Vector3 position
        {
            get { return parentTransform == null ? localPosition : parentTransform.position + localPosition; }
            set { localPosition = parentTransform == null ? value : value - parentTransform.position; }
        }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = p;
            if (p != null) p.children.Add(this);
            if (worldPositionStays) position = world;
        }

        // Finds a child by name, or by a path of names split by '/'.
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// Unity gives a root object its index among the scene's roots and lets it be moved; here a
        /// root always reports 0, and SetSiblingIndex does nothing on it.
        /// </summary>
        public int GetSiblingIndex() { return parentTransform == null ? 0 : parentTransform.children.IndexOf(this); }

        public void SetSiblingIndex(int index)
        {
            if (parentTransform == null) return;
            List<Transform> list = parentTransform.children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
    }

    // Laid out in screen pixels: a rect under a parent that is no RectTransform (a canvas) fills
    // the screen.
    public class RectTransform : Transform
    {
        internal const float ScreenWidth = 1920f, ScreenHeight = 1080f;
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new Vector2(100f, 100f);

        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // This rect on the screen, in pixels from the bottom left.
        public Rect WorldRect()
        {
            RectTransform p = parent as RectTransform;
            Rect r = p != null ? p.WorldRect() : new Rect(0f, 0f, ScreenWidth, ScreenHeight);
            float x0 = r.x + r.width * anchorMin.x, x1 = r.x + r.width * anchorMax.x;
            float y0 = r.y + r.height * anchorMin.y, y1 = r.y + r.height * anchorMax.y;
            float w = (x1 - x0 + sizeDelta.x) * localScale.x, h = (y1 - y0 + sizeDelta.y) * localScale.y;
            float px = x0 + (x1 - x0) * pivot.x + anchoredPosition.x, py = y0 + (y1 - y0) * pivot.y + anchoredPosition.y;
            return new Rect(px - w * pivot.x, py - h * pivot.y, w, h);
        }

        /// <summary>
        /// Unity's rect is relative to the pivot, so a 100 by 100 rect with a centred pivot starts
        /// at (-50, -50); here it always starts at (0, 0).
        /// </summary>
        public Rect rect { get { Rect r = WorldRect(); return new Rect(0f, 0f, r.width, r.height); } }

        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = WorldRect();
            corners[0] = new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Object.Live) if (o is T t) found.Add(t);
            return found.ToArray();
        }

        // Nothing is kept that could be unloaded; the operation finishes on the next frame.
        public static AsyncOperation UnloadUnusedAssets() { return new AsyncOperation(Time.frameCount + 1); }
    }

    public class AsyncOperation
    {
        private readonly int doneFrame;
        internal AsyncOperation(int doneFrame) { this.doneFrame = doneFrame; }
        public bool isDone { get { return Time.frameCount >= doneFrame; } }
    }
}
