// Stand-in for the Unity engine: objects, game objects, components, transforms and their
// lifecycle (Awake on activation, Start/Update/OnGUI from the frame loop, OnDestroy on Destroy at the frame's end).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId;
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        internal bool m_destroyed;
        private int m_id;
        private string m_name = "";

        public Object() { Register(this); }

        private static void Register(Object o) { o.m_id = ++s_nextId; o.m_destroyed = false; s_live.Add(o); }

        public virtual string name { get => m_name; set => m_name = value; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        private static bool Alive(Object o) => o is not null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (!Alive(a) && !Alive(b)) return a is null || b is null;
            return false;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        private static readonly List<Object> s_pendingDestroy = new List<Object>();
        /// <summary>The object stays alive until the end of the current frame.</summary>
        public static void Destroy(Object obj) { if (Alive(obj) && !s_pendingDestroy.Contains(obj)) s_pendingDestroy.Add(obj); }
        internal static void DestroyPending()
        {
            Object[] pending = s_pendingDestroy.ToArray();
            s_pendingDestroy.Clear();
            foreach (Object obj in pending) DestroyImmediate(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            // Plain Objects such as ScriptableObjects are only marked destroyed and get no
            // OnDestroy message here, unlike Unity.
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyHierarchy();
            else if (obj is Transform t) t.gameObject.DestroyHierarchy();
            else if (obj is Component c) c.DestroyComponent();
            else { obj.m_destroyed = true; s_live.Remove(obj); }
        }
        internal void MarkDestroyed() { m_destroyed = true; s_live.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go) go.transform.root.gameObject.m_dontDestroy = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            s_live.OfType<T>().Where(o => o is Component c ? c.gameObject.activeInHierarchy : !(o is GameObject g) || g.activeInHierarchy)
                .OrderBy(o => o.m_id).ToArray();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = Instantiate(original, null, false, go => go.transform.SetPositionAndRotation(position, rotation));
            return clone;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => Instantiate(original, parent, worldPositionStays, null);

        private static T Instantiate<T>(T original, Transform parent, bool worldPositionStays, Action<GameObject> place) where T : Object
        {
            if (original is GameObject || original is Component)
            {
                GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
                var map = new Dictionary<Object, Object>();
                GameObject clone = source.CopyHierarchy(map);
                clone.name = source.name + "(Clone)";
                foreach (var pair in map) if (pair.Value is Component component) FixReferences(component, map);
                if (parent != null) { clone.transform.m_parent = parent; parent.m_children.Add(clone.transform); }
                if (worldPositionStays) clone.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                place?.Invoke(clone);
                clone.AwakeHierarchy();
                return original is GameObject ? (T)(Object)clone : (T)map[original];
            }
            // This shallow copy leaves reference-type fields shared with the original, such as
            // lists, arrays and a Material's property table, while Unity copies serialized data
            // into the clone.
            var copy = (T)original.MemberwiseClone();
            Register(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        internal static Object CloneRaw(Object source) { var copy = (Object)source.MemberwiseClone(); Register(copy); return copy; }

        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Only direct Object fields, Object arrays and UnityEvents are remapped or copied; lists
        /// and other reference fields stay shared with the original, unlike Unity, which copies
        /// serialized fields.
        /// </summary>
        private static void FixReferences(Component component, Dictionary<Object, Object> map)
        {
            Type type = component.GetType();
            if (!s_fields.TryGetValue(type, out FieldInfo[] fields))
            {
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
                    list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
                s_fields[type] = fields = list.Where(f => !f.IsInitOnly || !f.FieldType.IsValueType).ToArray();
            }
            foreach (FieldInfo field in fields)
            {
                object value = field.GetValue(component);
                if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(component, mapped);
                else if (value is Events.UnityEventBase e) field.SetValue(component, e.Copy());
                else if (value is Object[] array && array.Any(x => x is not null && map.ContainsKey(x)))
                {
                    var copy = (Object[])array.Clone();
                    for (int i = 0; i < copy.Length; i++) if (copy[i] is not null && map.TryGetValue(copy[i], out Object m)) copy[i] = m;
                    field.SetValue(component, copy);
                }
            }
            component.OnCloned();
        }

        internal static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();
        internal static void SendMessageTo(object target, string message)
        {
            Type type = target.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_dontDestroy;
        public int layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            AttachComponent(rect ? new RectTransform() : new Transform());
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public static IEnumerable<GameObject> Roots => s_live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList();

        /// <summary>
        /// No OnEnable or OnDisable is sent in this stub, unlike Unity; only Awake runs, and only
        /// when the object becomes active in the hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (activeInHierarchy) AwakeHierarchy();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            AttachComponent(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.RunAwake();
            return component;
        }
        private void AttachComponent(Component component) { component.m_gameObject = this; m_components.Add(component); }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T);
        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => m_components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, result, includeInactive);
            return result.ToArray();
        }
        private static void Collect<T>(GameObject go, List<T> result, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            result.AddRange(go.m_components.OfType<T>());
            foreach (Transform child in go.transform.m_children.ToList()) Collect(child.gameObject, result, includeInactive);
        }
        /// <summary>
        /// includeInactive is ignored in this stub, so inactive parents are searched too, unlike
        /// Unity, which skips them unless it is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal GameObject CopyHierarchy(Dictionary<Object, Object> map)
        {
            var copy = (GameObject)CloneRaw(this);
            typeof(GameObject).GetField(nameof(m_components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<Component>());
            copy.m_dontDestroy = false;
            map[this] = copy;
            foreach (Component component in m_components)
            {
                var clone = (Component)CloneRaw(component);
                clone.m_gameObject = copy;
                if (clone is MonoBehaviour mb) { mb.m_awoken = false; mb.m_started = false; }
                copy.m_components.Add(clone);
                map[component] = clone;
            }
            copy.transform.m_parent = null;
            copy.transform.m_children = new List<Transform>();
            foreach (Transform child in transform.m_children)
            {
                GameObject childCopy = child.gameObject.CopyHierarchy(map);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        internal void AwakeHierarchy()
        {
            if (!activeInHierarchy) return;
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>()) behaviour.RunAwake();
        }

        internal void DestroyHierarchy()
        {
            if (m_destroyed) return;
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyHierarchy();
            foreach (Component component in m_components.ToList()) component.DestroyComponent(true);
            transform.parent?.m_children.Remove(transform);
            MarkDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
        internal virtual void OnCloned() { }
        internal void DestroyComponent(bool withObject = false)
        {
            if (m_destroyed) return;
            if (this is Transform && !withObject) { m_gameObject.DestroyHierarchy(); return; }
            if (this is MonoBehaviour mb && mb.m_awoken) SendMessageTo(this, "OnDestroy");
            if (!withObject) m_gameObject.m_components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isActiveAndEnabled => m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_started;
        internal void RunAwake()
        {
            if (m_awoken || m_destroyed) return;
            m_awoken = true;
            SendMessageTo(this, "Awake");
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake is sent to the new instance in this stub, unlike Unity.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.m_parent != null) t = t.m_parent; return t; } }
        public int GetSiblingIndex() => m_parent == null ? 0 : m_parent.m_children.IndexOf(this);
        public IEnumerator GetEnumerator() => m_children.ToList().GetEnumerator();

        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, point);
            return m_parent == null ? local : m_parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = m_parent == null ? point : m_parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (local - localPosition);
            return new Vector3(unrotated.x / localScale.x, unrotated.y / localScale.y, unrotated.z / localScale.z);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 worldPosition = position; Quaternion worldRotation = rotation;
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
            if (gameObject.activeInHierarchy) gameObject.AwakeHierarchy();
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (t == parent) return true;
            return false;
        }
        /// <summary>
        /// This matches direct children by name only, while Unity also accepts a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition, anchorMin, anchorMax, pivot, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// The origin is always zero in this stub, while in Unity x and y are minus the pivot times
        /// the width and height.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Write(object message, string stackTrace, LogType type)
        {
            (type == LogType.Error || type == LogType.Exception ? Console.Error : Console.Out).WriteLine(message);
            logMessageReceived?.Invoke(message?.ToString() ?? "", stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void Log(object message) => Application.Write(message, "", LogType.Log);
        public static void LogWarning(object message) => Application.Write(message, "", LogType.Warning);
        public static void LogError(object message) => Application.Write(message, "", LogType.Error);
        public static void LogException(Exception exception) => Application.Write(exception.GetType().Name + ": " + exception.Message, exception.StackTrace, LogType.Exception);
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loading a scene destroys every root object not kept with DontDestroyOnLoad.</summary>
        public static void LoadScene(string sceneName)
        {
            // Roots are destroyed at once and no scene objects are created, while Unity finishes
            // the load in the next frame.
            foreach (GameObject root in GameObject.Roots) if (!root.m_dontDestroy) Object.DestroyImmediate(root);
        }
    }
}
