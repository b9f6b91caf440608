// Stand-in for the Unity engine's core (UnityEngine.CoreModule): objects, components, the frame loop,
// coroutines and the main-thread SynchronizationContext. Written from what the project's scripts call;
// it is not Unity's code. Engine is the stand-in's own entry point, used by the player (stubs/Player).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_Destroyed;

        public string name { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_Destroyed;
            bool bNull = (object)b == null || b.m_Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public static Object FindObjectOfType(Type type) => Engine.Find(type);

        public static T FindObjectOfType<T>() where T : Object => (T)Engine.Find(typeof(T));

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                go.m_Scene = Engine.k_DontDestroyOnLoad;
            }
        }

        public static void Destroy(Object obj) => Engine.DestroyLater(obj);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal string m_Scene;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            Engine.Add(this);
        }

        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// This stub has no parent hierarchy, so this is only activeSelf of an object not
        /// destroyed. In Unity it is also false when any parent is inactive.
        /// </summary>
        public bool activeInHierarchy => activeSelf && !m_Destroyed;

        public GameObject gameObject => this;

        /// <summary>
        /// Activating wakes behaviours that have not woken yet but never calls OnEnable, which
        /// Unity calls on each enabled behaviour when its object becomes active. Deactivating calls
        /// OnDisable on every awoken behaviour here, even one whose enabled is false, while Unity
        /// skips behaviours that are already disabled.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf == value)
            {
                return;
            }

            activeSelf = value;
            foreach (var behaviour in m_Components.OfType<MonoBehaviour>().ToList())
            {
                if (value && !Engine.IsBuilding(this))
                {
                    Engine.Awake(behaviour);
                }
                else if (!value && behaviour.m_Awoken)
                {
                    Engine.Call(behaviour, "OnDisable");
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            // The name is copied once here. In Unity a component's name is its GameObject's name,
            // so a later rename of either renames both, which this stub does not follow.
            component.name = name;
            lock (m_Components)
            {
                m_Components.Add(component);
            }

            component.OnAdded();
            if (activeSelf && component is MonoBehaviour behaviour && !Engine.IsBuilding(this))
            {
                Engine.Awake(behaviour);
            }

            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            lock (m_Components)
            {
                return m_Components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.m_Destroyed);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal virtual void OnAdded()
        {
        }
    }

    public class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain flag here. Unity calls OnEnable or OnDisable when it changes, and this
        /// stub calls neither.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_Started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null)
            {
                routine.m_Done = true;
            }
        }
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal double m_ResumeAt;
        internal int m_Frame;
        internal volatile bool m_Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        /// <summary>
        /// The wait is counted on the real clock in Engine.Step. Unity's WaitForSeconds uses scaled
        /// time, which this wait ignores.
        /// </summary>
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) => m_Seconds = seconds;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSecondsRealtime(float time) => m_Seconds = time;

        /// <summary>
        /// This is fixed at false here, so the object never does the waiting itself. Unity's
        /// version keeps waiting until the time has passed, while this stub waits in Engine through
        /// m_ResumeAt instead.
        /// </summary>
        public override bool keepWaiting => false;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate) => m_Predicate = predicate;

        public override bool keepWaiting => !m_Predicate();
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    // The engine: objects of the loaded scenes, the frame loop and the player's start and quit.
    public static class Engine
    {
        internal const string k_DontDestroyOnLoad = "DontDestroyOnLoad";

        private static readonly List<GameObject> s_Objects = new List<GameObject>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<Object> s_ToDestroy = new List<Object>();
        private static readonly List<Action> s_SceneOperations = new List<Action>();
        private static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
        private static readonly MainThreadContext s_Context = new MainThreadContext();
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static string s_Building;
        internal static readonly HashSet<KeyCode> s_KeysDown = new HashSet<KeyCode>();

        public static List<string> LoadedScenes { get; } = new List<string>();

        internal static int FrameCount { get; private set; }

        internal static double Now => s_Clock.Elapsed.TotalSeconds;

        // The player registers the code that builds each scene under the scene's name.
        public static void RegisterScene(string name, Action build) => s_Scenes[name] = build;

        // Starts a program: its data folder, logs and settings; every object of an earlier start is gone.
        public static void Start(string product, string version)
        {
            foreach (var go in Objects())
            {
                go.m_Components.ForEach(c => c.m_Destroyed = true);
                go.m_Destroyed = true;
            }

            lock (s_Objects)
            {
                s_Objects.Clear();
            }

            lock (s_Coroutines)
            {
                s_Coroutines.Clear();
            }

            s_SceneOperations.Clear();
            LoadedScenes.Clear();
            Application.Start(product, version);
        }

        /// <summary>
        /// The scene is built and its behaviours are woken before this returns, and a given
        /// operation is marked done at once. Unity's SceneManager.LoadScene finishes the load in
        /// the next frame.
        /// </summary>
        public static void LoadScene(string name, bool additive = false, AsyncOperation operation = null)
        {
            if (!s_Scenes.TryGetValue(name, out var build))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings");
                return;
            }

            if (!additive)
            {
                foreach (var go in Objects().Where(o => o.m_Scene != k_DontDestroyOnLoad))
                {
                    DestroyNow(go);
                }

                LoadedScenes.Clear();
            }

            s_Building = name;
            try
            {
                build();
            }
            finally
            {
                s_Building = null;
            }

            LoadedScenes.Add(name);
            foreach (var go in Objects().Where(o => o.m_Scene == name && o.activeSelf))
            {
                foreach (var behaviour in go.m_Components.OfType<MonoBehaviour>().ToList())
                {
                    Awake(behaviour);
                }
            }

            if (operation != null)
            {
                operation.isDone = true;
            }
        }

        internal static void QueueSceneOperation(Action operation)
        {
            lock (s_SceneOperations)
            {
                s_SceneOperations.Add(operation);
            }
        }

        internal static void UnloadScene(string name, AsyncOperation operation)
        {
            foreach (var go in Objects().Where(o => o.m_Scene == name))
            {
                DestroyNow(go);
            }

            LoadedScenes.Remove(name);
            operation.isDone = true;
        }

        // One frame: posted continuations, scene loads, Start, Update, coroutines, then destruction.
        public static void Frame()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Context.Run();

            List<Action> operations;
            lock (s_SceneOperations)
            {
                operations = s_SceneOperations.ToList();
                s_SceneOperations.Clear();
            }

            operations.ForEach(operation => operation());

            // Only Start and Update are called in a frame. LateUpdate, FixedUpdate and OnEnable,
            // which Unity also calls, are never called by this stub.
            var behaviours = Behaviours().Where(b => b.m_Awoken && b.enabled && b.gameObject.activeInHierarchy).ToList();
            foreach (var behaviour in behaviours.Where(b => !b.m_Started))
            {
                behaviour.m_Started = true;
                if (Call(behaviour, "Start") is IEnumerator routine)
                {
                    StartCoroutine(behaviour, routine);
                }
            }

            foreach (var behaviour in behaviours.Where(b => !b.m_Destroyed))
            {
                Call(behaviour, "Update");
            }

            List<Coroutine> coroutines;
            lock (s_Coroutines)
            {
                coroutines = s_Coroutines.ToList();
            }

            foreach (var coroutine in coroutines)
            {
                if (coroutine.m_Owner == null || !coroutine.m_Owner.gameObject.activeInHierarchy)
                {
                    coroutine.m_Done = true;
                }

                Step(coroutine);
            }

            lock (s_Coroutines)
            {
                s_Coroutines.RemoveAll(c => c.m_Done);
            }

            List<Object> doomed;
            lock (s_ToDestroy)
            {
                doomed = s_ToDestroy.ToList();
                s_ToDestroy.Clear();
            }

            doomed.ForEach(DestroyNow);
            s_KeysDown.Clear();
            FrameCount++;
        }

        // Runs frames at about 60 a second until the condition holds or the time is up.
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            var end = Now + seconds;
            while (true)
            {
                Frame();
                if (condition())
                {
                    return true;
                }

                if (Now > end)
                {
                    return false;
                }

                Thread.Sleep(15);
            }
        }

        /// <summary>
        /// Objects are destroyed, with OnDisable and OnDestroy, before OnApplicationQuit runs, and
        /// that call also reaches the behaviours just destroyed. Unity calls OnApplicationQuit
        /// first.
        /// </summary>
        public static void Quit()
        {
            var behaviours = Behaviours().ToList();
            foreach (var go in Objects())
            {
                DestroyNow(go);
            }

            foreach (var behaviour in behaviours)
            {
                Call(behaviour, "OnApplicationQuit");
            }

            PlayerPrefs.Save();
        }

        public static void PressKey(KeyCode key) => s_KeysDown.Add(key);

        public static List<GameObject> Objects()
        {
            lock (s_Objects)
            {
                return s_Objects.Where(o => !o.m_Destroyed).ToList();
            }
        }

        // The active objects of the loaded scenes, in the order they were built.
        public static List<GameObject> SceneObjects() => Objects().Where(o => o.activeInHierarchy && LoadedScenes.Contains(o.m_Scene)).ToList();

        internal static IEnumerable<MonoBehaviour> Behaviours()
        {
            return Objects().SelectMany(o =>
            {
                lock (o.m_Components)
                {
                    return o.m_Components.OfType<MonoBehaviour>().Where(b => !b.m_Destroyed).ToList();
                }
            });
        }

        internal static void Add(GameObject go)
        {
            go.m_Scene = s_Building ?? LoadedScenes.LastOrDefault();
            lock (s_Objects)
            {
                s_Objects.Add(go);
            }
        }

        internal static bool IsBuilding(GameObject go) => go.m_Scene != null && go.m_Scene == s_Building;

        internal static Object Find(Type type)
        {
            return Objects().Where(o => o.activeInHierarchy).Select(o => (Object)o.GetComponent(type)).FirstOrDefault(c => c != null);
        }

        /// <summary>
        /// The next selectable is the one that follows in creation order within the same scene, or
        /// null after the last one. Unity's automatic navigation picks the next selectable by
        /// direction and on-screen position.
        /// </summary>
        internal static UI.Selectable NextSelectable(UI.Selectable from)
        {
            var all = Objects().Where(o => o.activeInHierarchy && o.m_Scene == from.gameObject.m_Scene)
                .Select(o => o.GetComponent<UI.Selectable>()).Where(s => s != null).ToList();
            var index = all.IndexOf(from);
            return index >= 0 && index + 1 < all.Count ? all[index + 1] : null;
        }

        internal static void Awake(MonoBehaviour behaviour)
        {
            if (!behaviour.m_Awoken)
            {
                behaviour.m_Awoken = true;
                Call(behaviour, "Awake");
            }
        }

        internal static void DestroyLater(Object obj)
        {
            lock (s_ToDestroy)
            {
                s_ToDestroy.Add(obj);
            }
        }

        private static void DestroyNow(Object obj)
        {
            if (obj == null)
            {
                return;
            }

            var components = obj is GameObject go ? go.m_Components.ToList() : new List<Component> { (Component)obj };
            foreach (var behaviour in components.OfType<MonoBehaviour>().Where(b => b.m_Awoken && !b.m_Destroyed))
            {
                if (behaviour.gameObject.activeSelf)
                {
                    Call(behaviour, "OnDisable");
                }

                Call(behaviour, "OnDestroy");
            }

            components.ForEach(c => c.m_Destroyed = true);
            obj.m_Destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { m_Owner = owner };
            coroutine.m_Stack.Push(routine);
            lock (s_Coroutines)
            {
                s_Coroutines.Add(coroutine);
            }

            Step(coroutine);
            return coroutine;
        }

        private static void Step(Coroutine coroutine)
        {
            lock (coroutine)
            {
                while (!coroutine.m_Done)
                {
                    if (coroutine.m_Wait != null && !IsReady(coroutine))
                    {
                        return;
                    }

                    coroutine.m_Wait = null;
                    var top = coroutine.m_Stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                        coroutine.m_Done = true;
                        return;
                    }

                    if (!moved)
                    {
                        coroutine.m_Stack.Pop();
                        coroutine.m_Done = coroutine.m_Stack.Count == 0;
                        continue;
                    }

                    var current = top.Current;
                    if (current is IEnumerator nested)
                    {
                        coroutine.m_Stack.Push(nested);
                        continue;
                    }

                    coroutine.m_Wait = current ?? coroutine;
                    coroutine.m_Frame = FrameCount;
                    coroutine.m_ResumeAt = Now + (current is WaitForSeconds w ? w.m_Seconds : current is WaitForSecondsRealtime r ? r.m_Seconds : 0);
                    return;
                }
            }
        }

        private static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.m_Wait)
            {
                case WaitForSeconds _:
                case WaitForSecondsRealtime _:
                    return Now >= coroutine.m_ResumeAt;
                case CustomYieldInstruction instruction:
                    return !instruction.keepWaiting;
                case AsyncOperation operation:
                    return operation.isDone;
                case Coroutine other when other != coroutine:
                    return other.m_Done;
                default:
                    return FrameCount > coroutine.m_Frame;
            }
        }

        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_Methods = new ConcurrentDictionary<(Type, string), MethodInfo>();

        internal static object Call(MonoBehaviour behaviour, string method)
        {
            var info = s_Methods.GetOrAdd((behaviour.GetType(), method), key =>
            {
                for (var type = key.Item1; type != null; type = type.BaseType)
                {
                    var found = type.GetMethod(key.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (found != null)
                    {
                        return found;
                    }
                }

                return null;
            });

            try
            {
                return info?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException);
                return null;
            }
        }

        // Unity's main-thread context: continuations posted by await run in the frame loop.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state) => m_Queue.Enqueue((callback, state));

            public override SynchronizationContext CreateCopy() => this;

            public void Run()
            {
                for (var count = m_Queue.Count; count > 0 && m_Queue.TryDequeue(out var work); count--)
                {
                    try
                    {
                        work.Item1(work.Item2);
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
        }
    }
}
