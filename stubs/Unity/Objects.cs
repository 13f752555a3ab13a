// Stand-in for the host engine (UnityEngine): Object lifetime and null semantics, GameObject, Component, Behaviour, MonoBehaviour, ScriptableObject.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0, DontUnloadUnusedAsset = 32
    }

    public enum PrimitiveType { Sphere = 0, Cylinder = 2, Cube = 3 }
    public enum FindObjectsSortMode { None = 0 }

    public class Object : Il2CppSystem.Object
    {
        // Every live object by instance id, so searches run in creation order.
        private static readonly SortedDictionary<int, Object> Live = new SortedDictionary<int, Object>();
        private static readonly List<(Object obj, float at)> Pending = new List<(Object, float)>();
        private static int _nextId;

        private int _id;
        private string _name = "";
        private bool _destroyed;
        internal bool DontDestroy;

        public Object() { Register(); }

        private void Register()
        {
            _id = ++_nextId;
            _destroyed = false;
            Live[_id] = this;
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }

        // --- Unity null: a destroyed object equals null ---
        private static bool Dead(Object o) => ReferenceEquals(o, null) || o._destroyed;
        public static bool operator ==(Object a, Object b) { bool da = Dead(a), db = Dead(b); return da || db ? da && db : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => _id;

        // --- destroying ---
        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (Dead(obj) || RefuseTransform(obj)) return;
            Pending.Add((obj, Time.time + Mathf.Max(0f, t)));
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { if (!Dead(obj) && !RefuseTransform(obj)) obj.DestroyNow(); }

        private static bool RefuseTransform(Object obj)
        {
            if (!(obj is Transform)) return false;
            Debug.LogError("Destroying the transform component is not allowed.");
            return true;
        }

        public static void DontDestroyOnLoad(Object target) { if (!Dead(target)) target.DontDestroy = true; }

        // Called from Time.Step: destroys everything whose time has come.
        internal static void RunPendingDestroys()
        {
            if (Pending.Count == 0) return;
            float now = Time.time;
            var due = new List<Object>();
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                if (Pending[i].at > now) continue;
                due.Add(Pending[i].obj);
                Pending.RemoveAt(i);
            }
            for (int i = due.Count - 1; i >= 0; i--) if (!Dead(due[i])) due[i].DestroyNow();
        }

        internal void DestroyNow()
        {
            if (_destroyed) return;
            OnHostDestroy();
            _destroyed = true;
            Live.Remove(_id);
        }

        // Subclasses take themselves out of their owners here.
        internal virtual void OnHostDestroy() { }

        public static void DestroyAllForHost()
        {
            foreach (Object o in Live.Values) o._destroyed = true;
            Live.Clear();
            Pending.Clear();
            AI.NavMeshAgent.ClearForHost();
        }

        // --- finding ---
        internal static IEnumerable<Object> AllLive => Live.Values;

        private static bool Active(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return !Dead(c.gameObject) && c.gameObject.activeInHierarchy;
            return true;
        }

        private static T[] Find<T>(bool includeInactive, bool firstOnly)
        {
            var found = new List<T>();
            foreach (Object o in Live.Values)
            {
                if (o is T t && (includeInactive || Active(o)))
                {
                    found.Add(t);
                    if (firstOnly) break;
                }
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectOfType<T>(false);
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => Find<T>(includeInactive, true).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Find<T>(false, false);
        /// <summary>
        /// sortMode is ignored, and results always come in creation order by instance id, an order
        /// Unity's None mode does not promise.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Find<T>(false, false);

        // --- instantiating ---
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, position, rotation);

        private static Object Clone(Object original, Vector3 position, Quaternion rotation)
        {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject go = GameObject.CloneTree(srcGo, map);
            go.name = srcGo.name + "(Clone)";
            go.transform.SetPositionAndRotation(position, rotation);
            foreach (Object clone in map.Values) clone.AfterClone(map);
            return original is GameObject ? go : map[original];
        }

        // Member-wise copy registered as a new live object with its own pointer.
        internal Object CloneShallow()
        {
            var copy = (Object)MemberwiseClone();
            copy.NewPointer();
            copy.Register();
            copy.DontDestroy = false;
            return copy;
        }

        // Points the clone's fields at the clones of objects copied with it; events start empty.
        internal virtual void AfterClone(Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CloneFields(GetType()))
            {
                object v = f.GetValue(this);
                if (v == null) continue;
                if (v is Object o) { if (map.TryGetValue(o, out Object c)) f.SetValue(this, c); }
                else if (v is Events.UnityEvent) f.SetValue(this, Activator.CreateInstance(v.GetType()));
                else if (v is Array arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                {
                    Array copy = (Array)arr.Clone();
                    for (int i = 0; i < copy.Length; i++)
                        if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object ce)) copy.SetValue(ce, i);
                    f.SetValue(this, copy);
                }
            }
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] CloneFields(Type type)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            // Engine types copy their own state in their AfterClone overrides.
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                if (t.Namespace == null || !t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal))
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            return FieldCache[type] = list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) =>
            (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        private string _tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }

        /// <summary>
        /// Any string is accepted and an empty one becomes "Untagged"; Unity reports an error when
        /// the tag is not defined in its tag list.
        /// </summary>
        public string tag { get => _tag; set => _tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => _tag == tag;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (!_activeSelf) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        /// <summary>
        /// Only the flag changes; Unity also calls OnEnable or OnDisable on the scripts whose
        /// active state changes.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        // --- components ---
        internal void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
                throw new ArgumentException("AddComponent asking for invalid type " + type.Name);
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the place of the plain Transform.
                if (type.IsInstanceOfType(transform)) return transform;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                Transform old = transform;
                old.HandOver(replacement);
                replacement.Owner = this;
                Components[0] = replacement;
                old.DestroyNow();
                return replacement;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            c.HostAttached();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components) if (c is T t && c) return t;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.Components) if (c is T t && c) list.Add(t);
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        // --- finding ---
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string[] parts = name.Trim('/').Split('/');
            foreach (Object o in AllLive)
            {
                if (!(o is GameObject go) || go.name != parts[0] || !go.activeInHierarchy) continue;
                if (rooted && go.transform.parent != null) continue;
                if (parts.Length == 1) return go;
                Transform t = go.transform.Find(string.Join("/", parts, 1, parts.Length - 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Primitives.Get(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Primitives.DefaultMaterial;
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
            }
            return go;
        }

        // --- lifetime ---
        internal override void OnHostDestroy()
        {
            Transform t = transform;
            foreach (Transform child in t.Children.ToArray()) child.gameObject.DestroyNow();
            for (int i = Components.Count - 1; i >= 1; i--) Components[i].DestroyNow();
            t.DetachForDestroy();
            t.DestroyNow();
        }

        // Copies this object, its components and its children (unparented); map gets original -> copy.
        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name) { layer = src.layer, _tag = src._tag, _activeSelf = src._activeSelf, hideFlags = src.hideFlags };
            map[src] = go;
            Transform st = src.transform;
            if (st.GetType() != typeof(Transform)) go.AddComponent(st.GetType());
            st.CopyLocalTo(go.transform);
            map[st] = go.transform;
            for (int i = 1; i < src.Components.Count; i++)
            {
                Component c = src.Components[i];
                var copy = (Component)c.CloneShallow();
                go.Attach(copy);
                copy.HostAttached();
                map[c] = copy;
            }
            foreach (Transform child in st.Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;
        public Transform transform => Owner?.transform;

        public override string name { get => Owner != null ? Owner.name : base.name; set { if (Owner != null) Owner.name = value; else base.name = value; } }

        public T GetComponent<T>() => Owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => Owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => Owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => Owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();

        // Runs once the component sits on its GameObject (AddComponent and Instantiate).
        internal virtual void HostAttached() { }

        internal override void OnHostDestroy() => Owner?.Components.Remove(this);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag; setting it calls no OnEnable or OnDisable, as Unity does when a
        /// behaviour is enabled or disabled.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
    }
}
