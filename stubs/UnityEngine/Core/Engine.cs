// Stand-in for the Unity engine: the player loop, messages, coroutines, destruction, cloning and scene loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> SceneObjects = new List<GameObject>();
        internal static readonly Dictionary<string, Action> Scenes = new Dictionary<string, Action>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly HashSet<Component> Awoken = new HashSet<Component>();
        private static readonly HashSet<MonoBehaviour> Started = new HashSet<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> PendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> MessageCache = new Dictionary<(Type, string), MethodInfo>();
        private static List<Component> deferredAwake;
        private static float fixedAccumulator;
        private static int sceneHandles;

        internal static bool BuildingAssets;
        internal static Scene ActiveScene;
        internal static Scene DontDestroyScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad" };
        internal static string PendingScene;

        internal static void Reset()
        {
            // A new run holds none of the last one's objects, even where a static still names them.
            foreach (GameObject go in SceneObjects)
            {
                go.isDestroyed = true;
                go.components.ForEach(c => c.isDestroyed = true);
            }

            SceneObjects.Clear();
            Behaviours.Clear();
            Awoken.Clear();
            Started.Clear();
            Coroutines.Clear();
            PendingDestroys.Clear();
            deferredAwake = null;
            fixedAccumulator = 0f;
            BuildingAssets = false;
            ActiveScene = default;
            PendingScene = null;
        }

        internal static void Register(GameObject go)
        {
            if (!go.isAsset)
            {
                SceneObjects.Add(go);
                go.sceneValue = ActiveScene;
            }
        }

        internal static void Added(Component c)
        {
            if (c.gameObject.isAsset)
            {
                return;
            }

            if (c is MonoBehaviour mb)
            {
                Behaviours.Add(mb);
            }

            if (deferredAwake != null)
            {
                deferredAwake.Add(c);
            }
            else if (c.gameObject.activeInHierarchy)
            {
                Activate(c);
            }
        }

        internal static bool HasAwoken(Component c) => Awoken.Contains(c);

        internal static void Activate(Component c)
        {
            if (Object.IsNull(c) || c.gameObject.isAsset || !c.gameObject.activeInHierarchy)
            {
                return;
            }

            if (Awoken.Add(c))
            {
                SendMessage(c, "Awake");
            }

            if (c is Behaviour b && b.enabled && !Object.IsNull(c) && c.gameObject.activeInHierarchy)
            {
                SendMessage(c, "OnEnable");
            }
        }

        internal static void Deactivate(Component c)
        {
            if (c is Behaviour b && b.enabled && Awoken.Contains(c))
            {
                SendMessage(c, "OnDisable");
            }

            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, _ => true);
            }
        }

        internal static void HierarchyActivityChanged(Transform t, bool wasActive)
        {
            bool nowActive = t.gameObject.activeInHierarchy;
            if (nowActive == wasActive || t.gameObject.isAsset)
            {
                return;
            }

            foreach (Transform child in t.SelfAndDescendants().ToList())
            {
                bool activeBelow = true;
                for (Transform p = child; activeBelow && p != t.parent; p = p.parent)
                {
                    activeBelow = p.gameObject.activeSelf;
                }

                if (activeBelow)
                {
                    foreach (Component c in child.gameObject.components.ToArray())
                    {
                        if (nowActive)
                        {
                            Activate(c);
                        }
                        else
                        {
                            Deactivate(c);
                        }
                    }
                }
            }
        }

        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (!MessageCache.TryGetValue((type, name), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }

                MessageCache[(type, name)] = method;
            }

            return method;
        }

        internal static void SendMessage(Object target, string message)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject))
            {
                return;
            }

            MethodInfo method = FindMessage(target.GetType(), message);
            if (method == null)
            {
                return;
            }

            try
            {
                object result = method.Invoke(target, null);
                if (result is IEnumerator routine && target is MonoBehaviour mb)
                {
                    StartCoroutine(mb, routine);
                }
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        private static void CallAll(string message, bool requireStarted = true)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!Object.IsNull(b) && b.isActiveAndEnabled && (!requireStarted || Started.Contains(b)))
                {
                    SendMessage(b, message);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                return null;
            }

            var coroutine = new Coroutine
            {
                Owner = owner,
                Root = routine
            };
            coroutine.Stack.Push(routine);
            Advance(coroutine);
            if (!coroutine.Done)
            {
                Coroutines.Add(coroutine);
            }

            return coroutine;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> match)
        {
            foreach (Coroutine c in Coroutines.Where(c => c.Owner == (object)owner && match(c)).ToList())
            {
                c.Done = true;
                Coroutines.Remove(c);
            }
        }

        private static void Advance(Coroutine c)
        {
            c.Waiting = null;
            c.ResumeAt = Time.frameCount;
            while (!c.Done)
            {
                if (c.Stack.Count == 0)
                {
                    c.Done = true;
                    return;
                }

                IEnumerator top = c.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogError(e);
                    c.Done = true;
                    return;
                }

                if (c.Done)
                {
                    return;
                }

                if (!moved)
                {
                    c.Stack.Pop();
                    continue;
                }

                object yielded = top.Current;
                if (yielded is IEnumerator nested)
                {
                    c.Stack.Push(nested);
                    continue;
                }

                c.Waiting = yielded;
                if (yielded is WaitForSeconds wait)
                {
                    c.ResumeAt = Time.time + wait.Seconds;
                }
                else if (yielded is WaitForSecondsRealtime realtime)
                {
                    c.ResumeAt = Time.unscaledTime + realtime.Seconds;
                }

                return;
            }
        }

        private static void RunCoroutines(bool fixedStep)
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (c.Done)
                {
                    continue;
                }

                if (Object.IsNull(c.Owner) || !c.Owner.gameObject.activeInHierarchy)
                {
                    c.Done = true;
                    Coroutines.Remove(c);
                    continue;
                }

                bool ready = c.Waiting switch
                {
                    WaitForFixedUpdate _ => fixedStep,
                    _ when fixedStep => false,
                    WaitForSeconds _ => Time.time >= c.ResumeAt,
                    WaitForSecondsRealtime _ => Time.unscaledTime >= c.ResumeAt,
                    Coroutine other => other.Done,
                    _ => c.ResumeAt < Time.frameCount
                };
                if (ready)
                {
                    Advance(c);
                }

                if (c.Done)
                {
                    Coroutines.Remove(c);
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float time) => PendingDestroys.Add(new KeyValuePair<Object, float>(obj, time));

        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }

            if (obj is GameObject go)
            {
                List<GameObject> all = go.transform.SelfAndDescendants().Select(t => t.gameObject).ToList();
                foreach (GameObject g in all.Where(g => g.activeInHierarchy).ToList())
                {
                    g.components.ForEach(Deactivate);
                }

                foreach (GameObject g in all)
                {
                    foreach (Component c in g.components.ToArray())
                    {
                        RemoveComponent(c, false);
                    }

                    g.isDestroyed = true;
                    SceneObjects.Remove(g);
                }

                go.transform.DetachFromParent();
            }
            else if (obj is Component c && !(c is Transform))
            {
                if (c.gameObject.activeInHierarchy)
                {
                    Deactivate(c);
                }

                RemoveComponent(c, true);
            }
            else if (!(obj is Transform))
            {
                obj.isDestroyed = true;
            }
        }

        private static void RemoveComponent(Component c, bool detach)
        {
            if (Awoken.Contains(c))
            {
                SendMessage(c, "OnDestroy");
            }

            c.OnComponentRemoved();
            if (c is MonoBehaviour mb)
            {
                StopCoroutines(mb, _ => true);
                Behaviours.Remove(mb);
                Started.Remove(mb);
            }

            Awoken.Remove(c);
            c.isDestroyed = true;
            if (detach)
            {
                c.gameObject.components.Remove(c);
            }
        }

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original))
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }

            GameObject source = original is Component oc ? oc.gameObject : original as GameObject;
            if (source == null)
            {
                return original.CloneAsset();
            }

            var map = new Dictionary<Object, Object>();
            List<Component> outer = deferredAwake;
            deferredAwake = new List<Component>();
            bool wasBuildingAssets = BuildingAssets;
            BuildingAssets = false;
            GameObject root = null;
            try
            {
                foreach (Transform t in source.transform.SelfAndDescendants())
                {
                    GameObject from = t.gameObject;
                    var to = new GameObject(from.name) { tag = from.tag, layer = from.layer, hideFlags = from.hideFlags };
                    map[from] = to;
                    foreach (Component c in from.components)
                    {
                        Component copy = c is Transform ? to.AddComponent(c.GetType()) : (Component)Activator.CreateInstance(c.GetType(), true);
                        if (!(c is Transform))
                        {
                            to.Attach(copy);
                            copy.OnComponentAdded();
                            Added(copy);
                        }

                        map[c] = copy;
                    }

                    if (t != source.transform)
                    {
                        to.transform.SetParent((Transform)map[t.parent], false);
                    }
                    else
                    {
                        root = to;
                        to.name = from.name + "(Clone)";
                    }

                    to.transform.localPosition = t.localPosition;
                    to.transform.localRotation = t.localRotation;
                    to.transform.localScale = t.localScale;
                    if (!from.activeSelf)
                    {
                        to.SetActive(false);
                    }
                }

                foreach (KeyValuePair<Object, Object> pair in map)
                {
                    if (pair.Key is Component)
                    {
                        CopyFields(pair.Key, pair.Value, map, false);
                    }
                }

                if (parent != null)
                {
                    root.transform.SetParent(parent, worldPositionStays && position == null);
                }

                if (position != null)
                {
                    root.transform.SetPositionAndRotation(position.Value, rotation.Value);
                }
                else if (parent == null && source.transform.parent != null)
                {
                    root.transform.SetPositionAndRotation(source.transform.position, source.transform.rotation);
                }
            }
            finally
            {
                BuildingAssets = wasBuildingAssets;
                List<Component> toWake = deferredAwake;
                deferredAwake = outer;
                foreach (Component c in toWake)
                {
                    if (outer != null)
                    {
                        outer.Add(c);
                    }
                    else
                    {
                        Activate(c);
                    }
                }
            }

            return map[original];
        }

        /// <summary>
        /// Copies fields as Unity serialization would: every field of engine classes, and the public or
        /// [SerializeField] fields of the game's classes; references inside the clone are re-pointed.
        /// </summary>
        internal static void CopyFields(object from, object to, Dictionary<Object, Object> map, bool allFields)
        {
            for (Type type = from.GetType(); type != null && type != typeof(Object) && type != typeof(Component) && type != typeof(Transform); type = type.BaseType)
            {
                bool engineType = type.Assembly == typeof(Engine).Assembly;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = allFields || engineType || (!field.IsInitOnly && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)));
                    if (serialized)
                    {
                        field.SetValue(to, Remap(field.GetValue(from), map));
                    }
                }
            }
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++)
                    {
                        copy.SetValue(Remap(copy.GetValue(i), map), i);
                    }

                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list)
                    {
                        newList.Add(Remap(item, map));
                    }

                    return newList;
                case IDictionary dictionary:
                    var newDictionary = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry entry in dictionary)
                    {
                        newDictionary[entry.Key] = entry.Value;
                    }

                    return newDictionary;
                default:
                    return value;
            }
        }

        internal static void Step(float dt)
        {
            InputState.BeginFrame();
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;

            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!Object.IsNull(b) && b.isActiveAndEnabled && Awoken.Contains(b) && Started.Add(b))
                {
                    SendMessage(b, "Start");
                }
            }

            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0f && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                CallAll("FixedUpdate");
                RunCoroutines(true);
            }

            Time.deltaTime = frameDelta;
            CallAll("Update");
            RunCoroutines(false);
            CallAll("LateUpdate");
            AudioSource.TickAll(dt);
            UiFrame.BeginFrame();
            CallAll("OnGUI", false);

            foreach (KeyValuePair<Object, float> pending in PendingDestroys.ToArray())
            {
                if (pending.Value <= Time.time)
                {
                    PendingDestroys.Remove(pending);
                    DestroyNow(pending.Key);
                }
            }

            if (PendingScene != null)
            {
                string sceneName = PendingScene;
                PendingScene = null;
                LoadScene(sceneName);
            }
        }

        internal static void LoadScene(string sceneName)
        {
            if (!Scenes.TryGetValue(sceneName, out Action build))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
                return;
            }

            foreach (GameObject go in SceneObjects.ToArray())
            {
                if (go.transform.parent == null && go.sceneValue != DontDestroyScene)
                {
                    DestroyNow(go);
                }
            }

            ActiveScene = new Scene { handle = ++sceneHandles, sceneName = sceneName };
            deferredAwake = new List<Component>();
            try
            {
                build();
            }
            finally
            {
                List<Component> toWake = deferredAwake;
                deferredAwake = null;
                toWake.ForEach(Activate);
            }

            EngineHost.RaiseSceneLoaded(sceneName);
            SceneManager.RaiseSceneLoaded(ActiveScene);
        }
    }
}
