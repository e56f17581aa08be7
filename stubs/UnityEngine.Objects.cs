// Stand-in for Unity's object model (UnityEngine.CoreModule): objects, components, the transform hierarchy and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: the scene's objects, and the frames that Unity would run by itself.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();

        /// <summary>Runs one frame of the given length: the clocks advance, every active MonoBehaviour updates, then the animators step.</summary>
        public static void Frame(float seconds)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            // Only Update is sent each frame: unlike Unity, no Start, LateUpdate or FixedUpdate is
            // ever called, and there is no enabled flag to skip a behaviour.
            foreach (MonoBehaviour behaviour in Active<MonoBehaviour>())
            {
                if (behaviour != null && behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.Call("Update");
                }
            }

            foreach (Animator animator in Active<Animator>())
            {
                animator.Step();
            }

            // What was destroyed during the frame goes at its end.
            while (Object.Doomed.Count > 0)
            {
                Object.DestroyNow(Object.Doomed.Dequeue());
            }
        }

        /// <summary>Destroys every object, as loading another scene does.</summary>
        public static void Unload()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                Object.DestroyNow(go);
            }
        }

        internal static List<T> Active<T>() => Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.Components.OfType<T>()).ToList();
    }

    public class Object
    {
        internal static readonly Queue<Object> Doomed = new();
        internal bool Destroyed;

        public virtual string name { get; set; }

        /// <summary>A destroyed object equals null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b) => a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Active<T>().ToArray();

        /// <summary>Destroys an object at the end of the frame, as Unity does; until then it still stands in the scene.</summary>
        public static void Destroy(Object o) => Doomed.Enqueue(o);

        /// <summary>Destroys an object with its children, or a component, calling OnDestroy on what goes.</summary>
        internal static void DestroyNow(Object o)
        {
            if (o == null)
            {
                return;
            }

            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray())
                {
                    DestroyNow(child.gameObject);
                }

                foreach (Component c in go.Components.ToArray())
                {
                    // OnDestroy goes to every component here, even on objects that were never
                    // active; Unity sends it only to components of objects that have been active.
                    c.Call("OnDestroy");
                    c.Destroyed = true;
                }

                go.transform.SetParent(null);
                Engine.Objects.Remove(go);
            }
            else if (o is Component c)
            {
                c.Call("OnDestroy");
                c.gameObject.Components.Remove(c);
            }

            o.Destroyed = true;
        }

        /// <summary>Copies an object with its children and components; references inside the copy point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Unity copies only serialized fields and then sends Awake to the copies; here every
            // field, private ones included, is copied, and no Awake is called.
            Dictionary<Object, Object> copies = new();
            Collect(original, copies);
            foreach (Object copy in copies.Values)
            {
                Relink(copy, copies);
            }

            GameObject root = (GameObject) copies[original];
            root.name += "(Clone)";
            root.transform.Parent = null;
            Engine.Objects.AddRange(copies.Values.OfType<GameObject>());
            root.transform.SetPositionAndRotation(position, rotation);
            return root;
        }

        private static void Collect(GameObject go, Dictionary<Object, Object> copies)
        {
            copies[go] = (Object) go.MemberwiseClone();
            foreach (Component c in go.Components)
            {
                copies[c] = (Object) c.MemberwiseClone();
            }

            foreach (Transform child in go.transform.Children)
            {
                Collect(child.gameObject, copies);
            }
        }

        private static void Relink(Object copy, Dictionary<Object, Object> copies)
        {
            for (Type t = copy.GetType(); t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(copy);
                    // Array fields are not rebuilt, so a copy keeps the original's array, and its
                    // elements still point at the originals rather than at the copies, unlike
                    // Unity's Instantiate.
                    if (value is Object o && copies.TryGetValue(o, out Object mapped))
                    {
                        f.SetValue(copy, mapped);
                    }
                    else if (value is IList list and not Array)
                    {
                        IList fresh = (IList) Activator.CreateInstance(value.GetType());
                        foreach (object item in list)
                        {
                            fresh.Add(item is Object x && copies.TryGetValue(x, out Object m) ? m : item);
                        }

                        f.SetValue(copy, fresh);
                    }
                    else if (value is IDictionary table)
                    {
                        IDictionary fresh = (IDictionary) Activator.CreateInstance(value.GetType());
                        foreach (DictionaryEntry e in table)
                        {
                            fresh[e.Key] = e.Value;
                        }

                        f.SetValue(copy, fresh);
                    }
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> Components = new();
        private bool _active = true;

        /// <summary>A new object in the scene, with a RectTransform when one is asked for and a Transform otherwise.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            // Only a RectTransform or a Transform is added, and any other type passed in is
            // ignored; Unity's constructor adds every listed component.
            transform = (Transform) AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            Engine.Objects.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes: no OnEnable, OnDisable or deferred Awake runs, as it would in
        /// Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>
        /// Matches the bare name only; Unity also accepts a path with slashes.
        /// </summary>
        public static GameObject Find(string name) => Engine.Objects.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component) Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake is sent at once even when the object or a parent is inactive; Unity holds it
            // back until the object first becomes active.
            c.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        /// <summary>
        /// Inactive objects on the way up are searched too; Unity's overload without
        /// includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t.gameObject.GetComponent<T>() is T found)
                {
                    return found;
                }
            }

            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!_active && !includeInactive)
            {
                return;
            }

            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children)
            {
                child.gameObject.Collect(found, includeInactive);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Calls one of Unity's messages (Awake, Update, OnDestroy) when the component has it.</summary>
        internal void Call(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal List<Transform> Children = new();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => Parent;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 position
        {
            // Scale is left out: in Unity the world position also applies the parents' scale.
            get => Parent == null ? localPosition : Parent.position + Parent.rotation * localPosition;
            set => localPosition = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * (value - Parent.position);
        }

        public Quaternion rotation
        {
            get => Parent == null ? localRotation : Parent.rotation * localRotation;
            set => localRotation = Parent == null ? value : Quaternion.Inverse(Parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Searches direct children by name only; Unity's Transform.Find also follows paths with
        /// slashes.
        /// </summary>
        public Transform Find(string name) => Children.FirstOrDefault(c => c.name == name);

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.Parent)
            {
                if (t == other)
                {
                    return true;
                }
            }

            return false;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            Vector3 at = position;
            Quaternion turned = rotation;
            Parent?.Children.Remove(this);
            Parent = parent;
            parent?.Children.Add(this);
            if (worldPositionStays)
            {
                SetPositionAndRotation(at, turned);
            }
        }
    }

    /// <summary>Kept as Unity keeps it: anchors, pivot, anchoredPosition and sizeDelta, with the offsets worked out from them.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The rect within the parent's: a root is as large as its sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                Vector2 area = parent is RectTransform p ? new Vector2(p.rect.width, p.rect.height) : Vector2.zero;
                Vector2 size = Vector2.Scale(area, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
    }
}
