// Stand-in for the engine's object model: UnityEngine.Object, GameObject and the scene's live objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static int nextId = 1;
        private readonly int id = nextId++;

        // Set once the object is destroyed; a destroyed object compares equal to null, as in the engine.
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        public HideFlags hideFlags { get; set; }

        internal virtual bool Alive => !destroyed;

        public override string ToString() => $"{name} ({GetType().Name})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive;

        public override int GetHashCode() => id;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || !x.Alive;
            bool yNull = y is null || !y.Alive;
            if (xNull || yNull)
            {
                return xNull && yNull;
            }
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);

        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps the original's local position,
        /// rotation and scale under parent, whereas Unity with true keeps the original's world
        /// placement.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)Clone(original, null);
            GameObject go = (copy as GameObject) ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = (T)Clone(original, parent);
            GameObject go = (copy as GameObject) ?? (copy as Component)?.gameObject;
            go?.transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        private static Object Clone(Object original, Transform parent)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            switch (original)
            {
                case GameObject go:
                    return go.CloneTree(parent, go.name + "(Clone)");
                case Component c:
                    {
                        GameObject copy = c.gameObject.CloneTree(parent, c.gameObject.name + "(Clone)");
                        return copy.CopyOf(c);
                    }
                default:
                    {
                        Object copy = (Object)original.MemberwiseClone();
                        copy.destroyed = false;
                        copy.name = original.name + "(Clone)";
                        return copy;
                    }
            }
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        // Destruction waits for the end of the frame (or the delay), as in the engine.
        public static void Destroy(Object obj, float t)
        {
            if (obj is null)
            {
                return;
            }
            Frames.DestroyLater(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyNow(obj);

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed)
            {
                return;
            }
            switch (obj)
            {
                case GameObject go:
                    go.DestroyTree();
                    break;
                // Destroying a Transform destroys its whole GameObject here, whereas Unity refuses
                // to destroy a Transform component and leaves the object in place.
                case Transform t:
                    t.gameObject.DestroyTree();
                    break;
                case Component c:
                    c.gameObject.RemoveComponent(c);
                    break;
                default:
                    obj.destroyed = true;
                    break;
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = (target as GameObject) ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.transform.root.gameObject.keptOnLoad = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
            => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

        private static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in GameObject.Live.ToList())
            {
                if (!includeInactive && !go.activeInHierarchy || go.transform.root.gameObject.asset)
                {
                    continue;
                }
                if (type.IsInstanceOfType(go))
                {
                    found.Add(go);
                }
                foreach (Component c in go.components)
                {
                    if (type.IsInstanceOfType(c))
                    {
                        found.Add(c);
                    }
                }
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        // Every GameObject that exists, in creation order.
        internal static readonly List<GameObject> Live = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        // A prefab asset: its tree stays out of the scene (never active, never found, never destroyed
        // with the scene); Instantiate makes live copies of it.
        internal bool asset;
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public bool CompareTag(string tag) => this.tag == tag;

        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed) return false;
                Transform parent = transform.parent;
                return activeSelfValue && (parent == null ? !asset : parent.gameObject.activeInHierarchy);
            }
        }

        /// <summary>
        /// This is always the active scene, even for prefab assets and objects kept on load,
        /// whereas Unity reports the scene that holds the object.
        /// </summary>
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public void SetActive(bool value)
        {
            if (activeSelfValue == value)
            {
                return;
            }
            List<Behaviour> before = BehavioursInTree().Where(b => b.isActiveAndEnabled).ToList();
            activeSelfValue = value;
            if (value)
            {
                foreach (Component c in ComponentsInTree())
                {
                    if (c.gameObject.activeInHierarchy)
                    {
                        c.Woken();
                    }
                }
                foreach (Behaviour b in BehavioursInTree().Where(b => b.isActiveAndEnabled))
                {
                    b.Enabled();
                }
            }
            else
            {
                foreach (Behaviour b in before)
                {
                    b.Disabled();
                }
            }
        }

        private IEnumerable<Component> ComponentsInTree()
        {
            foreach (Component c in components.ToList())
            {
                yield return c;
            }
            foreach (Transform child in transform.children.ToList())
            {
                foreach (Component c in child.gameObject.ComponentsInTree())
                {
                    yield return c;
                }
            }
        }

        private IEnumerable<Behaviour> BehavioursInTree() => ComponentsInTree().OfType<Behaviour>();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// RequireComponent and DisallowMultipleComponent attributes are not honored here: no
        /// required components are added first and a duplicate is never refused, unlike Unity.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(UI.Graphic).IsAssignableFrom(componentType) && !(transform is RectTransform))
            {
                // A UI component lives on a RectTransform, which takes the plain one's place.
                ToRectTransform();
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy)
            {
                component.Woken();
                if (component is Behaviour b && b.isActiveAndEnabled)
                {
                    b.Enabled();
                }
            }
            return component;
        }

        private void ToRectTransform()
        {
            Transform plain = transform;
            var rect = new RectTransform();
            rect.owner = this;
            rect.TakePlace(plain);
            components[0] = rect;
            plain.destroyed = true;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            Frames.Track(component);
        }

        internal void RemoveComponent(Component c)
        {
            if (c is Behaviour b && b.isActiveAndEnabled)
            {
                b.Disabled();
            }
            c.destroyed = true;
            components.Remove(c);
            c.Destroyed();
        }

        internal void DestroyTree()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Behaviour b in BehavioursInTree().Where(b => b.isActiveAndEnabled).ToList())
            {
                b.Disabled();
            }
            foreach (Transform child in transform.children.ToList())
            {
                child.gameObject.DestroyTree();
            }
            destroyed = true;
            foreach (Component c in components.ToList())
            {
                c.destroyed = true;
                c.Destroyed();
            }
            transform.parent?.children.Remove(transform);
            Live.Remove(this);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        /// <summary>
        /// Every ancestor is searched whatever its active state, whereas Unity's
        /// GetComponentInParent&lt;T&gt;() without includeInactive only returns components on
        /// active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        /// <summary>
        /// A tag that is not defined gives an empty array here, whereas Unity throws for it.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        // Copies this object and its children with their components (fields copied member by member;
        // references to objects inside the copied tree point at their copies, as the engine does).
        internal GameObject CloneTree(Transform parent, string cloneName)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyShape(parent, map);
            copy.name = cloneName;
            foreach (KeyValuePair<Object, Object> pair in map.ToList())
            {
                if (pair.Key is Component original && !(original is Transform))
                {
                    ((Component)pair.Value).CopyFieldsFrom(original, map);
                }
            }
            if (copy.activeInHierarchy)
            {
                foreach (Component c in copy.ComponentsInTree().ToList())
                {
                    if (c.gameObject.activeInHierarchy)
                    {
                        c.Woken();
                    }
                }
                foreach (Behaviour b in copy.BehavioursInTree().Where(b => b.isActiveAndEnabled).ToList())
                {
                    b.Enabled();
                }
            }
            return copy;
        }

        private GameObject CopyShape(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, activeSelfValue = activeSelfValue, hideFlags = hideFlags };
            map[this] = copy;
            if (transform is RectTransform rect)
            {
                copy.components.Clear();
                copy.Attach(new RectTransform());
                ((RectTransform)copy.transform).CopyRect(rect);
            }
            map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            if (parent == null)
            {
                copy.transform.SetPositionAndRotation(transform.position, transform.rotation);
            }
            foreach (Component c in components.Skip(1))
            {
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (Transform child in transform.children)
            {
                child.gameObject.CopyShape(copy.transform, map);
            }
            return copy;
        }

        internal Component CopyOf(Component original)
        {
            int index = original.gameObject.components.IndexOf(original);
            return index >= 0 && index < components.Count ? components[index] : null;
        }
    }
}
