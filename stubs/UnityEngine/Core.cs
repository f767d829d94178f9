// Stand-in for the Unity engine (plain, for running the plugin outside the game): objects, components,
// transforms, the frame loop, input and resources. Frame.Step and Resources.Register are the host's entries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        private static int _nextId;
        [NonSerialized] private readonly int _id = ++_nextId;
        [NonSerialized] internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        /// <summary>
        /// This is reference equality only, so a destroyed object's Equals(null) is false here.
        /// Unity's Equals treats a destroyed object as null, the same way == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The clone's Awake runs inside Clone, before the position and rotation below are set,
            // so Awake sees the prefab's pose. Unity applies them before Awake.
            T copy = (T)Clone(original, null, false);
            (copy as GameObject ?? (copy as Component)?.gameObject)?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        /// <summary>
        /// Destroys at once; Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                go.transform.Detach();
                go.DestroyTree();
            }
            else if (obj is Component c && c is not Transform)
            {
                c.gameObject.components.Remove(c);
                // Only OnDestroy runs here; Unity first calls OnDisable on an enabled, active
                // behaviour.
                if (c is MonoBehaviour mb && mb.awoken) Engine.Call(mb, "OnDestroy");
                c.destroyed = true;
            }
            else obj.destroyed = true;
        }

        // Kept as a no-op: the stand-in never loads another scene.
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            IEnumerable<GameObject> live = GameObject.Scene.Where(g => g.activeInHierarchy);
            return typeof(T) == typeof(GameObject)
                ? live.Cast<T>().ToArray()
                : live.SelectMany(g => g.components.OfType<T>()).ToArray();
        }

        private static Object Clone(Object original, Transform parent, bool hasParent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject root = CopyTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            }
            root.name = source.name + "(Clone)";
            if (hasParent) root.transform.SetParent(parent, false);
            else root.AwakeTree();
            return map[original];
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer };
            copy.activeSelfField = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                var added = (Component)Activator.CreateInstance(c.GetType(), true);
                added.go = copy;
                copy.components.Add(added);
                map[c] = added;
            }
            foreach (Transform child in source.transform.children)
            {
                Transform childCopy = CopyTree(child.gameObject, map).transform;
                childCopy.parentField = copy.transform;
                copy.transform.children.Add(childCopy);
            }
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (Type t = source.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                bool engine = t.Namespace != null && (t.Namespace.StartsWith("UnityEngine") || t.Namespace.StartsWith("TMPro"));
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute))) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    f.SetValue(target, CopyValue(f.GetValue(source), map));
                }
            }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Events.UnityEvent:
                    // Only persistent listeners are serialized; AddListener ones are runtime-only.
                    return new Events.UnityEvent();
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < arrayCopy.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when value.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                default:
                    // Other values, class instances included, are shared with the original.
                    // Unity's serializer copies serializable classes and leaves unserializable
                    // fields, such as a Dictionary, at the clone's own initial value.
                    return value;
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public partial class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> components = new List<Component>();
        [NonSerialized] internal bool activeSelfField = true;
        [NonSerialized] internal bool isAsset;
        public int layer;

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { go = this });
            Scene.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && !isAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            activeSelfField = value;
            AwakeTree();
        }

        /// <summary>
        /// Matches names only; Unity also accepts a slash-separated path here.
        /// </summary>
        public static GameObject Find(string name) => Scene.FirstOrDefault(g => g.activeInHierarchy && g.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (activeInHierarchy) Engine.Awaken(c);
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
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

        internal void AwakeTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray()) Engine.Awaken(c);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.AwakeTree();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour mb && mb.awoken) Engine.Call(mb, "OnDestroy");
                c.destroyed = true;
            }
            destroyed = true;
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag: changing it calls neither OnEnable nor OnDisable, as Unity would.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken;
    }

    public class Transform : Component
    {
        [NonSerialized] internal Transform parentField;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent => parentField;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 lossyScale => parentField == null ? _localScale : Vector3.Scale(parentField.lossyScale, _localScale);

        public Vector3 position
        {
            get => parentField == null ? _localPosition : parentField.TransformPoint(_localPosition);
            set => _localPosition = parentField == null ? value : parentField.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentField == null ? _localRotation : parentField.rotation * _localRotation;
            set => _localRotation = parentField == null ? value : Quaternion.Inverse(parentField.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            Detach();
            parentField = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = newParent == null ? Vector3.one : newParent.lossyScale;
                _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
            gameObject.AwakeTree();
        }

        internal void Detach()
        {
            parentField?.children.Remove(this);
            parentField = null;
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return parentField == null ? p : parentField.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = parentField == null ? point : parentField.InverseTransformPoint(point);
            p = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(p.x / _localScale.x, p.y / _localScale.y, p.z / _localScale.z);
        }

        public Vector3 InverseTransformVector(Vector3 vector) => InverseTransformPoint(vector) - InverseTransformPoint(Vector3.zero);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentField)
            {
                if (t == other) return true;
            }
            return false;
        }

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    internal static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Awaken(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awoken) return;
            mb.awoken = true;
            // Only Awake runs; Unity follows it with OnEnable, which this stub never calls.
            Call(mb, "Awake");
        }

        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = m;
            }
            try { m?.Invoke(c, null); }
            catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
        }
    }

    // The host's frame: what the engine's player loop does once per frame, reduced to Update.
    public static class Frame
    {
        public static void Step(float deltaTime, params KeyCode[] pressed)
        {
            Time.deltaTime = deltaTime;
            Input.Pressed.UnionWith(pressed);
            try
            {
                foreach (GameObject g in GameObject.Scene.ToArray())
                {
                    if (g.destroyed || !g.activeInHierarchy) continue;
                    foreach (Component c in g.components.ToArray())
                    {
                        if (c is MonoBehaviour mb && mb.enabled && !mb.destroyed) Engine.Call(mb, "Update");
                    }
                }
            }
            finally { Input.Pressed.Clear(); }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
        /// <summary>
        /// True only on the frame the key was passed to Frame.Step, the same as GetKeyDown. Unity's
        /// GetKey stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => Pressed.Contains(key);
        public static bool GetMouseButtonDown(int button) => Pressed.Contains(KeyCode.Mouse0 + button);
    }

    public enum KeyCode
    {
        None = 0, LeftBracket = 91, RightBracket = 93, F6 = 287, F7, F8, F9,
        RightShift = 303, LeftShift = 304, Mouse0 = 323
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>();

        public static void Register(string path, Object asset)
        {
            Assets[path] = asset;
            if (asset is not GameObject prefab) return;
            prefab.isAsset = true;
            GameObject.Scene.Remove(prefab);
        }

        public static T Load<T>(string path) where T : Object => Assets.TryGetValue(path, out Object asset) ? asset as T : null;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        [NonSerialized] private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke() { foreach (UnityAction call in _calls.ToArray()) call(); }
    }
}
