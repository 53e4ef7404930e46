// Stand-in for the Unity engine: the base object, its lifetime, cloning and lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int nextInstanceId = 1;
        private readonly int instanceId = nextInstanceId++;
        private string objectName = string.Empty;
        internal bool isDestroyed;

        public virtual string name { get => objectName; set => objectName = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => instanceId;
        /// <summary>
        /// Uses the short type name, where Unity prints the namespace-qualified one, as in "Main
        /// Camera (UnityEngine.Camera)".
        /// </summary>
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => instanceId;

        internal static bool IsNull(Object o) => ReferenceEquals(o, null) || o.isDestroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj))
            {
                Engine.ScheduleDestroy(obj, Time.time + Mathf.Max(0f, t));
            }
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!IsNull(obj))
            {
                Engine.DestroyNow(obj);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (!IsNull(go))
            {
                go.transform.root.gameObject.MoveToScene(Engine.DontDestroyScene);
            }
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectsByType<T>(inactive, FindObjectsSortMode.None).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        /// <summary>
        /// sortMode is ignored here and results come in scene-object order, while Unity sorts by
        /// instance ID when FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.SceneObjects.ToArray())
            {
                if (IsNull(go) || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy))
                {
                    continue;
                }

                if (go is T asT)
                {
                    found.Add(asT);
                }

                foreach (Component c in go.components)
                {
                    if (c is T t && !IsNull(c))
                    {
                        found.Add(t);
                    }
                }
            }

            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Engine.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Engine.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Engine.Clone(original, parent, true, position, rotation);

        /// <summary>Copies the state of an engine object into a fresh one (used by Instantiate).</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)Activator.CreateInstance(GetType(), true);
            Engine.CopyFields(this, copy, null, true);
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.SendMessage(instance, "Awake");
            Engine.SendMessage(instance, "OnEnable");
            return instance;
        }
    }
}
