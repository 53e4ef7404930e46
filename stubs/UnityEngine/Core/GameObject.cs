// Stand-in for the Unity engine: game objects, components, behaviours and their messages.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Scene sceneValue;
        internal bool isAsset;
        private bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            isAsset = Engine.BuildingAssets;
            Attach(new Transform());
            Engine.Register(this);
            foreach (Type type in components)
            {
                AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => !isDestroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public Scene scene => transform.parent != null ? transform.root.gameObject.sceneValue : sceneValue;

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            if (value == activeSelfValue)
            {
                return;
            }

            List<GameObject> affected = transform.SelfAndDescendants().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            activeSelfValue = value;
            if (value)
            {
                affected = transform.SelfAndDescendants().Select(t => t.gameObject).Where(g => g.activeInHierarchy).ToList();
            }

            foreach (GameObject go in affected)
            {
                foreach (Component c in go.components.ToArray())
                {
                    if (value)
                    {
                        Engine.Activate(c);
                    }
                    else
                    {
                        Engine.Deactivate(c);
                    }
                }
            }
        }

        internal void MoveToScene(Scene target) => sceneValue = target;

        internal void Attach(Component c)
        {
            c.gameObjectValue = this;
            if (c is Transform t)
            {
                if (components.Count > 0)
                {
                    ((Transform)components[0]).ReplaceWith(t);
                    components[0] = t;
                }
                else
                {
                    components.Add(t);
                }
            }
            else
            {
                components.Add(c);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null)
                {
                    AddComponent(require.m_Type0);
                }
            }

            if (typeof(Transform).IsAssignableFrom(type) && type.IsInstanceOfType(transform))
            {
                return transform;
            }

            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            component.OnComponentAdded();
            Engine.Added(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c) && !IsNull(c));
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null && !(component is Object o && IsNull(o));
        }

        public T[] GetComponents<T>() => components.Where(c => c is T && !IsNull(c)).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponents<T>());
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return transform.SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.GetComponents<T>())
                .ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            results.AddRange(GetComponentsInChildren<T>(includeInactive));
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    T found = t.gameObject.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var results = new List<T>();
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    results.AddRange(t.gameObject.GetComponents<T>());
                }
            }

            return results.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            string[] path = name.Trim('/').Split('/');
            foreach (GameObject go in Engine.SceneObjects.ToArray())
            {
                if (!go.activeInHierarchy || go.name != path[path.Length - 1])
                {
                    continue;
                }

                Transform t = go.transform;
                bool matches = true;
                for (int i = path.Length - 2; i >= 0 && matches; i--)
                {
                    t = t.parent;
                    matches = t != null && t.name == path[i];
                }

                if (matches && (!name.StartsWith("/") || t.parent == null))
                {
                    return go;
                }
            }

            return null;
        }

        public static GameObject FindWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        public static GameObject FindGameObjectWithTag(string tag) => FindWithTag(tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.SceneObjects.Where(g => !IsNull(g) && g.activeInHierarchy && g.tag == tag).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.CreateUnitPrimitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                    go.AddComponent<MeshCollider>();
                    break;
                default:
                    go.AddComponent<BoxCollider>();
                    break;
            }

            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObjectValue;

        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;
        public override string name { get => gameObjectValue?.name; set => gameObjectValue.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }

        internal virtual void OnComponentAdded() { }
        internal virtual void OnComponentRemoved() { }

        public bool CompareTag(string value) => gameObject.CompareTag(value);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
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

                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy && Engine.HasAwoken(this))
                {
                    Engine.SendMessage(this, value ? "OnEnable" : "OnDisable");
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && !IsNull(this) && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        // Only a coroutine started by its method's name can be stopped by that name.
        public Coroutine StartCoroutine(string methodName)
        {
            var routine = (IEnumerator)GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
            Coroutine coroutine = Engine.StartCoroutine(this, routine);
            if (coroutine != null)
            {
                coroutine.MethodName = methodName;
            }

            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutines(this, c => c == routine);
        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutines(this, c => c.Root == routine);
        public void StopCoroutine(string methodName) => Engine.StopCoroutines(this, c => c.MethodName == methodName);
    }
}
