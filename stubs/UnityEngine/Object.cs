// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component and the
// MonoBehaviour life cycle), written from how the plug-in and the stand-in game use it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model just far enough to run MonoBehaviours outside the engine. A
    /// destroyed flag drives the bool and == operators, Instantiate copies hierarchies by
    /// reflection through a reference map, and Engine calls Awake, Start, Update and OnDestroy by
    /// name. Unlike Unity, OnEnable, OnDisable and LateUpdate are never called.
    /// </summary>
    public class Object
    {
        private string objectName;
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }

        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object left, Object right)
        {
            bool leftNull = !left, rightNull = !right;
            return leftNull || rightNull ? leftNull && rightNull : ReferenceEquals(left, right);
        }
        public static bool operator !=(Object left, Object right) => !(left == right);
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Copy(original, null, false, null);

        /// <summary>
        /// The rotation argument is ignored here, unlike Unity, which gives the copy that rotation.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Copy(original, null, false, position);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Copy(original, parent, worldPositionStays, null);

        /// <summary>
        /// Copies a GameObject with its whole hierarchy, or a ScriptableObject, as the engine does:
        /// fields are copied, and a reference to anything inside the copied hierarchy points at its
        /// copy. The copy wakes once it stands in place.
        /// </summary>
        private static T Copy<T>(T original, Transform parent, bool worldPositionStays, Vector3? position) where T : Object
        {
            var map = new Dictionary<object, object>(new SameReference());
            if (original is ScriptableObject asset)
            {
                var clone = (ScriptableObject)Activator.CreateInstance(asset.GetType(), true);
                map[asset] = clone;
                CopyFields(asset, clone, map);
                clone.name = asset.name + "(Clone)";
                return (T)(object)clone;
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
                throw new ArgumentException("Instantiate needs a GameObject, Component or ScriptableObject.");
            var pairs = new List<(Component from, Component to)>();
            GameObject root;
            Engine.building++;
            try
            {
                root = Shell(source, map, pairs);
                root.name = source.name + "(Clone)";
                foreach (var (from, to) in pairs)
                    CopyFields(from, to, map);
                root.transform.SetParent(parent, worldPositionStays);
                root.transform.localPosition = position ?? source.transform.localPosition;
            }
            finally { Engine.building--; }
            Engine.Activate(root);
            return original is GameObject ? (T)(object)root : (T)map[original];
        }

        private static GameObject Shell(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                var made = (Component)Activator.CreateInstance(component.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                map[component] = made;
                pairs.Add((component, made));
            }
            foreach (Transform child in source.transform.children)
                Shell(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.Name != "enabledFlag" && field.Name != "awoken" && field.Name != "started")
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
            if (from is Behaviour fromBehaviour)
                ((Behaviour)to).enabledFlag = fromBehaviour.enabledFlag;
        }

        /// <summary>
        /// Engine objects outside the copy stay shared; arrays, lists and [Serializable] game data are
        /// copied by value, as serialization does.
        /// </summary>
        private static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null || value is string || value.GetType().IsValueType)
                return value;
            if (map.TryGetValue(value, out object mapped))
                return mapped;
            if (value is Object)
                return value;
            Type type = value.GetType();
            if (value is Array array)
            {
                var result = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = result;
                for (int i = 0; i < array.Length; i++)
                    result.SetValue(CopyValue(array.GetValue(i), map), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (object item in (IList)value)
                    list.Add(CopyValue(item, map));
                return list;
            }
            if (!type.IsSerializable || type.Assembly != typeof(Object).Assembly || typeof(Delegate).IsAssignableFrom(type))
                return value;
            object copy = Activator.CreateInstance(type, true);
            map[value] = copy;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                field.SetValue(copy, CopyValue(field.GetValue(value), map));
            return copy;
        }

        /// <summary>
        /// Destroy acts at once in this stub, unlike Unity, which defers destruction to the end of
        /// the frame, so the object still compares true for the rest of that frame there.
        /// </summary>
        public static void Destroy(Object value) => DestroyImmediate(value);

        public static void DestroyImmediate(Object value)
        {
            if (!value)
                return;
            if (value is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray())
                    DestroyImmediate(child.gameObject);
                foreach (Component component in gameObject.components.ToArray())
                    DestroyImmediate(component);
                gameObject.transform.SetParent(null, false);
            }
            else if (value is Component component)
            {
                if (component is MonoBehaviour behaviour)
                    Engine.Remove(behaviour);
                component.gameObject.components.Remove(component);
            }
            value.destroyed = true;
        }

        /// <summary>
        /// An empty body: Unity keeps the object alive across scene loads, while this stub has no
        /// scenes and does nothing.
        /// </summary>
        public static void DontDestroyOnLoad(Object value) { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    internal sealed class SameReference : IEqualityComparer<object>
    {
        public new bool Equals(object left, object right) => ReferenceEquals(left, right);
        public int GetHashCode(object value) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(value);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf_ = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public bool activeSelf { get => activeSelf_; internal set => activeSelf_ = value; }
        public bool activeInHierarchy => activeSelf_ && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Turning an object off here only clears the flag, unlike Unity, which also calls
        /// OnDisable on its enabled behaviours.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf_ = value;
            if (value)
                Engine.Activate(this);
        }

        public bool CompareTag(string value) => tag == value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour && activeInHierarchy)
                Engine.Activate(this);
            return component;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(this, includeInactive, result);
            return result.ToArray();
        }

        private static void Collect<T>(GameObject value, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !value.activeInHierarchy)
                return;
            if (typeof(T) == typeof(Transform))
                result.Add((T)(object)value.transform);
            result.AddRange(value.components.OfType<T>());
            foreach (Transform child in value.transform.children)
                Collect(child.gameObject, includeInactive, result);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                T found = at.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public bool CompareTag(string value) => gameObject.CompareTag(value);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        public bool enabled { get => enabledFlag; set => enabledFlag = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
    }

    /// <summary>
    /// The engine's side of the life cycle: Awake when first active in the hierarchy, Start before the
    /// first frame, Update each frame, OnDestroy when destroyed. Methods are found by name.
    /// </summary>
    public static class Engine
    {
        private static readonly List<MonoBehaviour> live = new();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        private static void Call(MonoBehaviour behaviour, string method)
        {
            var key = (behaviour.GetType(), method);
            if (!methods.TryGetValue(key, out MethodInfo info))
            {
                for (Type type = key.Item1; info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = info;
            }
            try { info?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { throw error.InnerException ?? error; }
        }

        /// <summary>Above zero while Instantiate builds a copy: nothing wakes until it stands in place.</summary>
        internal static int building;

        internal static void Activate(GameObject value)
        {
            if (building > 0 || !value.activeInHierarchy)
                return;
            foreach (MonoBehaviour behaviour in value.GetComponentsInChildren<MonoBehaviour>())
                if (!behaviour.awoken && behaviour)
                {
                    behaviour.awoken = true;
                    live.Add(behaviour);
                    Call(behaviour, "Awake");
                }
        }

        internal static void Remove(MonoBehaviour behaviour)
        {
            if (live.Remove(behaviour))
                Call(behaviour, "OnDestroy");
        }

        /// <summary>Runs one frame of deltaTime seconds: Start where due, then Update.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (behaviour && !behaviour.started && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (behaviour && behaviour.started && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Call(behaviour, "Update");
        }
    }
}
