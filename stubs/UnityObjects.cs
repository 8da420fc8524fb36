/*
 * Stand-in for the Unity engine's object model (UnityEngine.CoreModule): Object, GameObject,
 * Component, Transform, RectTransform, Behaviour and MonoBehaviour. Objects live in a registry, so
 * Find*, GetComponent*, AddComponent, Destroy and the active flags behave as in the engine; a
 * destroyed object compares equal to null. The frame loop that calls the behaviours is in Host.cs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        static int nextId = 1;
        readonly int id;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public Object() { lock (Live) { id = nextId++; Live.Add(this); } }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || (other == null && destroyed); }
        public override int GetHashCode() { return id; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if (IsNull(a) || IsNull(b)) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }

        internal virtual void OnDestroyed() { }
        public static void Destroy(Object o)
        {
            // Destruction happens at once here. Unity defers Destroy until the end of the current
            // frame, so the object is still usable for the rest of that frame.
            if (IsNull(o)) return;
            // A Transform is skipped silently here. Unity refuses this call too, but logs an
            // error.
            if (o is Transform) return;
            if (o is GameObject go) { foreach (Transform c in go.transform.Children.ToArray()) Destroy(c.gameObject); foreach (Component c in go.Components.ToArray()) Destroy(c); go.transform.SetParent(null); }
            else if (o is Component c) { if (c is Behaviour b && b.isActiveAndEnabled) b.Call("OnDisable"); if (c is MonoBehaviour m) m.Call("OnDestroy"); c.gameObject.Components.Remove(c); }
            o.destroyed = true;
            o.OnDestroyed();
            lock (Live) Live.Remove(o);
        }
        /// <summary>
        /// The delay is ignored and the object goes at once. Unity destroys it after t seconds.
        /// </summary>
        public static void Destroy(Object o, float t) { Destroy(o); }
        public static void DestroyImmediate(Object o) { Destroy(o); }
        /// <summary>
        /// Any object is marked here. Unity applies DontDestroyOnLoad only to root GameObjects, or
        /// to components on them, and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { GameObject go = o as GameObject ?? (o as Component)?.gameObject; if (go != null) go.keep = true; }

        internal static List<T> All<T>() where T : Object { lock (Live) return Live.OfType<T>().ToList(); }
        public static T[] FindObjectsOfType<T>() where T : Object { return All<T>().Where(Visible).ToArray(); }
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object { return All<T>().Where(o => includeInactive || Visible(o)).ToArray(); }
        /// <summary>
        /// The sort mode is ignored, and results come in registry order. Unity sorts by instance ID
        /// when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object { return FindObjectsOfType<T>(); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object { return FindObjectsOfType<T>(inactive == FindObjectsInactive.Include); }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        static bool Visible(Object o)
        {
            if (o is GameObject go) return go.activeInHierarchy;
            if (o is Component c) return c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);
            return true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Clone(original, parent); }
        static Object Clone(Object original, Transform parent)
        {
            if (original is Component comp) { GameObject g = (GameObject)Clone(comp.gameObject, parent); return g.Components[comp.gameObject.Components.IndexOf(comp)]; }
            if (!(original is GameObject src)) { var copy = (Object)original.MemberwiseClone(); copy.Register(); copy.name = original.name + "(Clone)"; return copy; }
            // With no parent, the copy keeps the source's parent here. Unity's Instantiate without
            // a parent places the copy at the scene root.
            GameObject made = CopyWhole(src, parent ?? src.transform.parent);
            made.name = src.name + "(Clone)";
            return made;
        }
        void Register() { destroyed = false; lock (Live) Live.Add(this); }
        static GameObject CopyTree(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name, true);
            go.layer = src.layer; go.selfActive = src.selfActive;
            go.transform.SetParent(parent, false);
            foreach (Component c in src.Components)
            {
                if (c is Transform t) { go.transform.CopyFrom(t); continue; }
                var copy = (Component)c.MemberwiseClone();
                copy.Register();
                copy.gameObject = go;
                if (copy is Behaviour b) b.awoke = b.started = false;
                go.Components.Add(copy);
            }
            foreach (Transform child in src.transform.Children.ToArray()) CopyTree(child.gameObject, go.transform);
            return go;
        }

        /// <summary>
        /// Copies a tree as the engine's serializer would: references inside the tree point at the
        /// copies, and events, arrays, lists and plain objects held in fields are copied too.
        /// </summary>
        static GameObject CopyWhole(GameObject src, Transform parent)
        {
            GameObject go = CopyTree(src, parent);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var from = src.transform.SelfAndBelow().ToList();
            var to = go.transform.SelfAndBelow().ToList();
            for (int i = 0; i < from.Count; i++)
            {
                map[from[i].gameObject] = to[i].gameObject;
                for (int k = 0; k < from[i].gameObject.Components.Count; k++) map[from[i].gameObject.Components[k]] = to[i].gameObject.Components[k];
            }
            foreach (Transform t in to) foreach (Component c in t.gameObject.Components) if (!(c is Transform)) CopyFields(c, map);
            foreach (Transform t in to) foreach (Component c in t.gameObject.Components) if (c is Behaviour b && t.gameObject.activeInHierarchy) b.Attached();
            return go;
        }
        static void CopyFields(object target, Dictionary<object, object> map)
        {
            // Every instance field is copied here, private and non-serialized ones included.
            // Unity's Instantiate copies only serialized fields and leaves the rest at their
            // initial values.
            for (Type t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.FieldType.IsValueType == false) f.SetValue(target, Copy(f.GetValue(target), map));
        }
        static object Copy(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string || v is Delegate || v.GetType().IsPrimitive || v.GetType().IsEnum) return v;
            if (map.TryGetValue(v, out object mapped)) return mapped;
            if (v is Object) return v;
            if (v is Array a) { var copy = (Array)a.Clone(); for (int i = 0; i < copy.Length; i++) copy.SetValue(Copy(a.GetValue(i), map), i); return copy; }
            // A new empty event is returned, so every listener is dropped. Unity's Instantiate
            // keeps persistent listeners that are set in the editor.
            if (v is Events.UnityEvent) return Activator.CreateInstance(v.GetType());
            if (v is System.Collections.IList list && v.GetType().IsGenericType)
            {
                var copy = (System.Collections.IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list) copy.Add(Copy(item, map));
                return copy;
            }
            if (v.GetType().Assembly != typeof(Object).Assembly) return v;
            object clone = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(v, null);
            map[v] = clone;
            if (!v.GetType().IsValueType) CopyFields(clone, map);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool selfActive = true;
        internal bool keep;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; private set; }
        public SceneManagement.Scene scene => keep ? new SceneManagement.Scene("DontDestroyOnLoad") : SceneManagement.SceneManager.GetActiveScene();

        internal GameObject(string name, bool ui) { this.name = name; transform = ui ? new RectTransform() : new Transform(); transform.gameObject = this; Components.Add(transform); }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components.Any(t => typeof(RectTransform).IsAssignableFrom(t) || t.Namespace == "UnityEngine.UI"))
        {
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => selfActive;
        public bool activeInHierarchy => !destroyed && selfActive && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == selfActive) return;
            var before = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            selfActive = value;
            var after = Behaviours().Where(b => b.isActiveAndEnabled).ToList();
            foreach (Behaviour b in before) if (!after.Contains(b)) b.Call("OnDisable");
            foreach (Behaviour b in after) if (!before.Contains(b)) b.Activated();
        }
        IEnumerable<Behaviour> Behaviours() { return transform.SelfAndBelow().SelectMany(t => t.gameObject.Components.OfType<Behaviour>()).ToList(); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            if (typeof(RectTransform).IsAssignableFrom(type) && !(transform is RectTransform))
            {
                var rt = new RectTransform(); rt.gameObject = this; rt.CopyFrom(transform);
                foreach (Transform c in transform.Children.ToArray()) c.SetParent(rt, false);
                Transform p = transform.parent; transform.SetParent(null); Components[0] = rt; Destroy(transform); transform = rt; rt.SetParent(p, false);
                return rt;
            }
            var c2 = (Component)Activator.CreateInstance(type, true);
            c2.gameObject = this;
            Components.Add(c2);
            if (c2 is Behaviour b) b.Attached();
            return c2;
        }
        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public Component GetComponent(Type t) { return transform.GetComponent(t); }
        public T[] GetComponents<T>() { return transform.GetComponents<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        /// <summary>
        /// includeInactive is ignored, and inactive parents are searched either way. Unity's
        /// GetComponentInParent without true skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive) { return transform.GetComponentInParent<T>(); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return transform.GetComponentInChildren(t, includeInactive); }
        /// <summary>
        /// The name is matched exactly here. Unity also accepts a path with '/' separators.
        /// </summary>
        public static GameObject Find(string name) { return All<GameObject>().FirstOrDefault(g => g.activeInHierarchy && g.name == name); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag => gameObject.tag;

        public T GetComponent<T>() { return gameObject.Components.OfType<T>().FirstOrDefault(); }
        public Component GetComponent(Type t) { return gameObject.Components.FirstOrDefault(t.IsInstanceOfType); }
        public T[] GetComponents<T>() { return gameObject.Components.OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public Component GetComponentInChildren(Type t, bool includeInactive) { return Below(includeInactive).FirstOrDefault(t.IsInstanceOfType); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return Below(includeInactive).OfType<T>().ToArray(); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.Components.OfType<T>().FirstOrDefault(); if (found != null) return found; }
            return default;
        }
        IEnumerable<Component> Below(bool includeInactive)
        {
            return transform.SelfAndBelow().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.Components).ToList();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform parentT;
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        /// <summary>
        /// Only parent positions are added here. Unity also applies each parent's rotation and
        /// scale.
        /// </summary>
        public Vector3 position { get => parentT == null ? localPosition : parentT.position + localPosition; set => localPosition = parentT == null ? value : value - parentT.position; }
        public Transform parent { get => parentT; set => SetParent(value); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => Children.Count;
        public void SetParent(Transform p) { SetParent(p, true); }
        /// <summary>
        /// worldPositionStays is ignored, and localPosition is left unchanged. In Unity, true
        /// adjusts the local values so that the world position stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parentT != null) parentT.Children.Remove(this);
            parentT = p;
            if (p != null) p.Children.Add(this);
        }
        public Transform GetChild(int i) { return Children[i]; }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/')) { t = t.Children.FirstOrDefault(c => c.name == part); if (t == null) return null; }
            return t;
        }
        public int GetSiblingIndex() { return parentT == null ? 0 : parentT.Children.IndexOf(this); }
        public void SetSiblingIndex(int i) { if (parentT == null) return; parentT.Children.Remove(this); parentT.Children.Insert(Math.Max(0, Math.Min(i, parentT.Children.Count)), this); }
        public void SetAsLastSibling() { SetSiblingIndex(int.MaxValue); }
        public void SetAsFirstSibling() { SetSiblingIndex(0); }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() { return Children.ToList().GetEnumerator(); }
        internal IEnumerable<Transform> SelfAndBelow() { yield return this; foreach (Transform c in Children.ToList()) foreach (Transform d in c.SelfAndBelow()) yield return d; }
        internal virtual void CopyFrom(Transform t) { localPosition = t.localPosition; localScale = t.localScale; localRotation = t.localRotation; }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// These offsets are stored separately from anchoredPosition and sizeDelta. In Unity they
        /// are derived from each other, so setting one changes the others.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The size comes from sizeDelta alone. Unity also adds the parent's size between stretched
        /// anchors, so this matches only when anchorMin equals anchorMax.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
        internal override void CopyFrom(Transform t)
        {
            base.CopyFrom(t);
            if (t is RectTransform r) { anchoredPosition = r.anchoredPosition; sizeDelta = r.sizeDelta; anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot; offsetMin = r.offsetMin; offsetMax = r.offsetMax; }
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        internal bool awoke, started;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; bool was = isActiveAndEnabled; on = value; if (was && !isActiveAndEnabled) Call("OnDisable"); else if (!was && isActiveAndEnabled) Activated(); }
        }
        public bool isActiveAndEnabled => on && gameObject != null && gameObject.activeInHierarchy;
        internal void Attached() { if (gameObject.activeInHierarchy) Activated(); }
        internal void Activated()
        {
            if (!awoke) { awoke = true; Call("Awake"); }
            if (isActiveAndEnabled) Call("OnEnable");
        }
        internal void Call(string method)
        {
            var m = GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            try { object r = m.Invoke(this, null); if (r is IEnumerator e && this is MonoBehaviour mb) mb.StartCoroutine(e); }
            catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal float WaitUntil;
        internal bool Finished;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float s) { Seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float Seconds; public WaitForSecondsRealtime(float s) { Seconds = s; } }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this };
            c.Stack.Push(routine);
            Host.Coroutines.Add(c);
            Host.Step(c);
            return c;
        }
        public void Invoke(string method, float time) { Host.Later(Time.time + time, () => Call(method)); }
    }
}
