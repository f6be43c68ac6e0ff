// A plain stand-in for Unity's object model: objects, game objects, components and transforms, kept in one
// world that Player's frames run (see Player.cs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32 }

    public class Object
    {
        string called = "";
        internal bool dead;

        public virtual string name { get => called; set => called = value; }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.dead, bn = ReferenceEquals(b, null) || b.dead;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object x ? this == x : o == null && dead;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Gone at the end of the frame.
        public static void Destroy(Object obj) { if (obj != null) World.doomed.Add(obj); }
        public static void DestroyImmediate(Object obj) => World.Kill(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject g = target as GameObject ?? (target as Component)?.gameObject;
            // A child object here marks its root as kept, while Unity applies DontDestroyOnLoad
            // only to root objects and warns for any other.
            if (g != null) g.transform.root.gameObject.kept = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject g in World.objects.ToArray())
            {
                if (g.dead || !g.activeInHierarchy) continue;
                if (g is T t) found.Add(t);
                foreach (Component c in g.parts) if (c is T ct) found.Add(ct);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        // A copy of the whole hierarchy, its references inside it pointed at the copies.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject from = original as GameObject ?? (original as Component)?.gameObject;
            if (from == null) throw new ArgumentException("only game objects and components are copied here");
            var map = new Dictionary<Object, Object>();
            GameObject copy = World.Copy(from, map);
            var copies = new List<Component>();
            foreach (KeyValuePair<Object, Object> p in map) if (p.Value is Component c && !(c is Transform)) copies.Add(c);
            Func<Object, Object> to = o => o != null && map.TryGetValue(o, out Object m) ? m : o;
            foreach (Component c in copies)
            {
                // Every instance field is copied and remapped here, private and non-serialized
                // ones too, while Unity copies only serialized fields. Lists of references keep
                // pointing at the originals, whereas Unity remaps serialized lists as well.
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object o) f.SetValue(c, to(o));
                        else if (v is Object[] a && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                        {
                            var b = (Object[])Array.CreateInstance(f.FieldType.GetElementType(), a.Length);
                            for (int i = 0; i < a.Length; i++) b[i] = to(a[i]);
                            f.SetValue(c, b);
                        }
                    }
                c.Cloned(to);
            }
            copy.name = from.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            World.Wake(copy);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> parts = new List<Component>();
        internal bool self = true, kept;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
            World.objects.Add(this);
        }

        public Transform transform => (Transform)parts[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => self;
        public bool activeInHierarchy => self && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (self == value) return;
            self = value;
            if (value) World.Wake(this);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        internal void Attach(Component c) { c.owner = this; parts.Add(c); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) World.Awake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in parts) if (c is T t) return t;
            return default(T);
        }
        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in parts) if (c is T t) found.Add(t);
            return found.ToArray();
        }
        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Gather(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Gather<T>(Transform t, bool inactive, List<T> found)
        {
            if (!inactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.parts) if (c is T x) found.Add(x);
            foreach (Transform k in t.kids) Gather(k, inactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        internal bool awake, started;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public string tag { get => owner.tag; set => owner.tag = value; }
        public bool CompareTag(string tag) => owner.tag == tag;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        // Runs on each copy Instantiate made, after its references were pointed at the copies.
        protected internal virtual void Cloned(Func<Object, Object> map) { }
        internal Component Copy()
        {
            var c = (Component)MemberwiseClone();
            c.owner = null; c.awake = c.started = c.dead = false;
            return c;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !dead && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component, IEnumerable
    {
        Transform above;
        internal readonly List<Transform> kids = new List<Transform>();
        Vector3 place, size = Vector3.one;
        Quaternion turn = Quaternion.identity;

        internal Transform() { }

        public Vector3 localPosition { get => place; set => place = value; }
        public Quaternion localRotation { get => turn; set => turn = value; }
        public Vector3 localScale { get => size; set => size = value; }
        public Transform parent { get => above; set => SetParent(value, true); }
        public Transform root => above == null ? this : above.root;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 at = position, scale = lossyScale;
            Quaternion facing = rotation;
            above?.kids.Remove(this);
            above = p;
            p?.kids.Add(this);
            if (worldPositionStays)
            {
                position = at;
                rotation = facing;
                localScale = p == null ? scale : Over(scale, p.lossyScale);
            }
            World.Wake(gameObject);
        }

        public Vector3 position
        {
            get => above == null ? place : above.TransformPoint(place);
            set => place = above == null ? value : above.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => above == null ? turn : above.rotation * turn;
            set => turn = above == null ? value : Quaternion.Inverse(above.rotation) * value;
        }
        public Vector3 lossyScale => above == null ? size : Vector3.Scale(above.lossyScale, size);
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = place + turn * Vector3.Scale(size, p);
            return above == null ? v : above.TransformPoint(v);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (above != null) p = above.InverseTransformPoint(p);
            return Over(Quaternion.Inverse(turn) * (p - place), size);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public bool IsChildOf(Transform t)
        {
            for (Transform at = this; at != null; at = at.above) if (at == t) return true;
            return false;
        }
        public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();

        static Vector3 Over(Vector3 v, Vector3 s) =>
            new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);

        internal void Loose() { above?.kids.Remove(this); above = null; }
        internal void Hang(Transform p) { Loose(); above = p; p.kids.Add(this); }
    }

    // The one world every object lives in, and the messages sent to its behaviours.
    internal static class World
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> found = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        // A message: a parameterless instance method of that name, public or not.
        internal static void Send(Component c, string message)
        {
            if (!(c is MonoBehaviour)) return;
            var key = new KeyValuePair<Type, string>(c.GetType(), message);
            if (!found.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = key.Key; m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                                    null, Type.EmptyTypes, null);
                found[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Awake(Component c)
        {
            if (c.awake || c.dead) return;
            c.awake = true;
            Send(c, "Awake");
        }

        // Awake for everything in the hierarchy that has become active.
        internal static void Wake(GameObject g)
        {
            if (g.dead || !g.activeInHierarchy) return;
            foreach (Component c in g.parts.ToArray()) Awake(c);
            foreach (Transform k in g.transform.kids.ToArray()) Wake(k.gameObject);
        }

        internal static GameObject Copy(GameObject from, Dictionary<Object, Object> map)
        {
            var g = new GameObject(from.name) { layer = from.layer, tag = from.tag };
            g.self = from.self;
            map[from] = g;
            map[from.transform] = g.transform;
            g.transform.localPosition = from.transform.localPosition;
            g.transform.localRotation = from.transform.localRotation;
            g.transform.localScale = from.transform.localScale;
            foreach (Component c in from.parts)
            {
                if (c is Transform) continue;
                Component k = c.Copy();
                g.Attach(k);
                map[c] = k;
            }
            foreach (Transform t in from.transform.kids)
                Copy(t.gameObject, map).transform.Hang(g.transform);
            return g;
        }

        /// <summary>
        /// Given a Transform, this stub destroys its whole game object, whereas Unity refuses to
        /// destroy a Transform component and logs an error.
        /// </summary>
        internal static void Kill(Object o)
        {
            if (ReferenceEquals(o, null) || o.dead) return;
            if (o is GameObject g)
            {
                foreach (Transform k in g.transform.kids.ToArray()) Kill(k.gameObject);
                foreach (Component c in g.parts.ToArray()) if (!(c is Transform)) Kill(c);
                g.dead = g.transform.dead = true;
                g.transform.Loose();
                objects.Remove(g);
            }
            else if (o is Transform t) Kill(t.gameObject);
            else if (o is Component c)
            {
                c.dead = true;
                c.owner.parts.Remove(c);
                if (c.awake) { c.dead = false; Send(c, "OnDestroy"); c.dead = true; }
            }
            else o.dead = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Everything not kept with DontDestroyOnLoad goes, at once.
        public static void LoadScene(string sceneName)
        {
            // The scene name is ignored and nothing is loaded here, whereas Unity brings in the
            // named scene and finishes the change at the next frame.
            foreach (GameObject g in World.objects.ToArray())
                if (!g.dead && g.transform.parent == null && !g.kept) World.Kill(g);
        }
    }
}
