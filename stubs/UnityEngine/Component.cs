// Stand-in for the engine's components: Component, Behaviour, MonoBehaviour and their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject owner;
        internal bool awoken;

        public GameObject gameObject => owner;

        public Transform transform => owner?.transform;

        public override string name
        {
            get => owner != null ? owner.name : "";
            set
            {
                if (owner != null) owner.name = value;
            }
        }

        public string tag
        {
            get => owner.tag;
            set => owner.tag = value;
        }

        internal override bool Alive => !destroyed && owner != null && !owner.destroyed;

        public bool CompareTag(string tag) => owner.CompareTag(tag);

        public T GetComponent<T>() => owner.GetComponent<T>();

        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);

        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();

        // Awake: once, the first time the component's object is active.
        internal void Woken()
        {
            if (awoken || destroyed)
            {
                return;
            }
            awoken = true;
            // Awake, and the OnEnable, OnDisable and OnDestroy calls below, go through
            // MethodInfo.Invoke with no catch, so an exception thrown in one of them reaches the
            // caller wrapped in a TargetInvocationException; Unity logs such an exception and
            // carries on.
            Messages.Of(GetType()).Awake?.Invoke(this, null);
        }

        internal void Destroyed()
        {
            if (this is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
            }
            if (awoken)
            {
                Messages.Of(GetType()).OnDestroy?.Invoke(this, null);
            }
        }

        // Copies serialized state from the original of a clone, as the engine does: an engine
        // component's whole state, and a script's public fields; references inside the cloned tree
        // point at their copies.
        internal void CopyFieldsFrom(Component original, Dictionary<Object, Object> map)
        {
            for (Type t = original.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // For scripts, this stub copies every public field that isn't readonly, even
                    // one marked NonSerialized or of a type Unity doesn't serialize, and it skips
                    // private fields marked SerializeField. Unity skips the former and copies the
                    // latter. A plain class instance ends up shared by reference here, while Unity
                    // gives the clone its own copy of a serializable one.
                    if (f.IsInitOnly || (engine ? f.Name == nameof(MonoBehaviour.started) : !f.IsPublic))
                    {
                        continue;
                    }
                    f.SetValue(this, MapValue(f.GetValue(original), map));
                }
            }
        }

        private static object MapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o when map.TryGetValue(o, out Object copy):
                    return copy;
                case Array array:
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            copy.SetValue(MapValue(copy.GetValue(i), map), i);
                        }
                        return copy;
                    }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                        {
                            copy.Add(MapValue(item, map));
                        }
                        return copy;
                    }
                default:
                    return value;
            }
        }
    }

    public class Behaviour : Component
    {
        private bool enabledValue = true;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value)
                {
                    return;
                }
                bool was = isActiveAndEnabled;
                enabledValue = value;
                if (!was && isActiveAndEnabled)
                {
                    Woken();
                    Enabled();
                }
                else if (was && !isActiveAndEnabled)
                {
                    Disabled();
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && !destroyed && owner != null && owner.activeInHierarchy;

        internal virtual void Enabled()
        {
            Messages.Of(GetType()).OnEnable?.Invoke(this, null);
        }

        internal virtual void Disabled()
        {
            Messages.Of(GetType()).OnDisable?.Invoke(this, null);
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts and runs to its first yield even when the behaviour's object is
            // inactive; in that case Unity logs an error and starts nothing.
            var coroutine = new Coroutine(this, routine);
            coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.Stop();
            }
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                c.Stop();
            }
        }

        internal override void Disabled()
        {
            base.Disabled();
            if (!owner.activeInHierarchy || destroyed)
            {
                // The engine stops coroutines when the object is deactivated or destroyed, not when
                // only the component is disabled.
                StopAllCoroutines();
            }
        }
    }

    // The engine's message methods of a component type, found once by name as the engine does.
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> cache = new Dictionary<Type, Messages>();

        public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
        public int Order;

        public static Messages Of(Type type)
        {
            if (!cache.TryGetValue(type, out Messages found))
            {
                found = new Messages
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                };
                cache[type] = found;
            }
            return found;
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (!typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                return null;
            }
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }

        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { }
    }
}
