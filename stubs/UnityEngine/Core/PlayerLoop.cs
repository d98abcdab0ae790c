// Stand-in for part of the Unity engine: the player loop that a host program drives frame by frame, Time, and the script lifecycle calls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// The engine's frame loop, driven by the host program (the engine itself is not here).
    /// <para>
    /// A host installs <see cref="SynchronizationContext"/> on its main thread (so awaits in scripts
    /// come back to the main thread, as in the engine) and then calls <see cref="RunFrame()"/>
    /// repeatedly. One frame:
    /// 1. advances <see cref="Time"/> (frameCount + 1; time, timeAsDouble += deltaTime);
    /// 2. runs the work posted to <see cref="SynchronizationContext"/> before the frame began;
    /// 3. calls Start on every enabled MonoBehaviour of an active GameObject that has not started;
    /// 4. calls Update on them, resumes the coroutines whose wait is over, calls LateUpdate, then
    /// resumes the coroutines waiting for the end of the frame;
    /// 5. destroys the objects given to Object.Destroy whose delay has passed (OnDisable, OnDestroy).
    /// In steps 3 and 4 scripts are called in ascending [DefaultExecutionOrder] order (0 without the
    /// attribute), and in creation order within one order. Awake and OnEnable are not frame steps:
    /// they run when a component is added to an active GameObject, or when its GameObject becomes
    /// active; OnDisable runs when it is disabled or deactivated.
    /// </para>
    /// <para>
    /// The engine's objects are not thread-safe: drive the loop and touch GameObjects from one
    /// thread. <see cref="Reset"/> destroys everything and restarts time (for tests).
    /// </para>
    /// </summary>
    public static class PlayerLoop
    {
        const float k_FirstFrameDeltaTime = 1f / 60f;

        static readonly object k_Lock = new object();
        static readonly List<(Object obj, double time)> s_PendingDestroys = new List<(Object, double)>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static readonly Stopwatch s_FrameClock = new Stopwatch();

        /// <summary>
        /// The main thread's context: posted callbacks run at the start of the next frame, on the
        /// thread running the frame. Install it with SynchronizationContext.SetSynchronizationContext.
        /// </summary>
        public static SynchronizationContext SynchronizationContext => s_Context;

        /// <summary>
        /// Runs one frame whose delta time is the real time since the previous frame began (the first
        /// frame counts 1/60 s). When Application.targetFrameRate is above zero it first sleeps until
        /// 1/targetFrameRate seconds have passed since the previous frame.
        /// </summary>
        public static void RunFrame()
        {
            float deltaTime;
            if (!s_FrameClock.IsRunning)
            {
                deltaTime = k_FirstFrameDeltaTime;
            }
            else
            {
                var target = Application.targetFrameRate > 0 ? 1.0 / Application.targetFrameRate : 0.0;
                var remaining = target - s_FrameClock.Elapsed.TotalSeconds;
                if (remaining > 0)
                {
                    Thread.Sleep(TimeSpan.FromSeconds(remaining));
                }

                deltaTime = (float)s_FrameClock.Elapsed.TotalSeconds;
            }

            s_FrameClock.Restart();
            RunFrame(deltaTime);
        }

        /// <summary>Runs one frame with a fixed delta time, without waiting.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.BeginFrame(deltaTime);
            s_Context.RunPending();

            var behaviours = CollectRunnable();
            foreach (var behaviour in behaviours)
            {
                if (!behaviour.Started && behaviour.isActiveAndEnabled)
                {
                    behaviour.Started = true;
                    Lifecycle.Invoke(behaviour, LifecycleEvent.Start);
                }
            }

            foreach (var behaviour in behaviours)
            {
                if (behaviour.Started && behaviour.isActiveAndEnabled)
                {
                    Lifecycle.Invoke(behaviour, LifecycleEvent.Update);
                }
            }

            Coroutines.Run(false);

            foreach (var behaviour in behaviours)
            {
                if (behaviour.Started && behaviour.isActiveAndEnabled)
                {
                    Lifecycle.Invoke(behaviour, LifecycleEvent.LateUpdate);
                }
            }

            Coroutines.Run(true);

            ProcessDestroys();
        }

        /// <summary>
        /// Runs real-time frames (<see cref="RunFrame()"/>) until <paramref name="condition"/> holds,
        /// checking it before each frame; false when <paramref name="timeoutSeconds"/> of real time
        /// passed first.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                if (clock.Elapsed.TotalSeconds > timeoutSeconds)
                {
                    return false;
                }

                RunFrame();
            }

            return true;
        }

        /// <summary>The GameObjects without a parent, in creation order.</summary>
        public static GameObject[] GetRootGameObjects() => GameObject.All.Where(go => go.transform.parent == null).ToArray();

        /// <summary>Destroys every GameObject at once, forgets the loaded resources, drops pending work and restarts Time at zero.</summary>
        public static void Reset()
        {
            foreach (var go in GetRootGameObjects())
            {
                Object.DestroyImmediate(go);
            }

            Resources.Reset();

            lock (k_Lock)
            {
                s_PendingDestroys.Clear();
            }

            s_Context.Clear();
            Coroutines.Clear();
            s_FrameClock.Reset();
            Time.Reset();
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            lock (k_Lock)
            {
                s_PendingDestroys.Add((obj, Time.timeAsDouble + Math.Max(0f, delay)));
            }
        }

        static void ProcessDestroys()
        {
            // Objects destroyed by OnDestroy of others are handled in the same pass.
            while (true)
            {
                List<Object> due;
                lock (k_Lock)
                {
                    var now = Time.timeAsDouble;
                    due = s_PendingDestroys.Where(p => p.time <= now).Select(p => p.obj).ToList();
                    s_PendingDestroys.RemoveAll(p => p.time <= now);
                }

                if (due.Count == 0)
                {
                    return;
                }

                foreach (var obj in due)
                {
                    if (!obj.IsDestroyed)
                    {
                        obj.DestroyNow();
                    }
                }
            }
        }

        static List<MonoBehaviour> CollectRunnable()
        {
            var list = new List<MonoBehaviour>();
            foreach (var go in GameObject.All)
            {
                if (!go.activeInHierarchy)
                {
                    continue;
                }

                foreach (var component in go.ComponentsSnapshot())
                {
                    if (component is MonoBehaviour behaviour && behaviour.enabled && behaviour.Awoken)
                    {
                        list.Add(behaviour);
                    }
                }
            }

            return list.OrderBy(b => Lifecycle.ExecutionOrder(b.GetType())).ThenBy(b => b.Sequence).ToList();
        }

        sealed class MainThreadContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
            int m_MainThreadId = -1;

            public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

            /// <summary>Runs at once on the main thread; from another thread, waits for the next frame to run it.</summary>
            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread.ManagedThreadId == m_MainThreadId)
                {
                    d(state);
                    return;
                }

                using var done = new ManualResetEventSlim();
                Exception error = null;
                Post(_ =>
                {
                    try
                    {
                        d(state);
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait();
                if (error != null)
                {
                    throw new TargetInvocationException(error);
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            /// <summary>Runs what was queued before this call; work queued meanwhile waits for the next frame.</summary>
            public void RunPending()
            {
                m_MainThreadId = Thread.CurrentThread.ManagedThreadId;
                var count = m_Queue.Count;
                for (var i = 0; i < count && m_Queue.TryDequeue(out var item); i++)
                {
                    try
                    {
                        item.callback(item.state);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }

            public void Clear()
            {
                while (m_Queue.TryDequeue(out _))
                {
                }
            }
        }
    }

    /// <summary>Frame timing as the player loop advances it.</summary>
    public static class Time
    {
        static readonly Stopwatch k_SinceStartup = Stopwatch.StartNew();
        static double s_Time;

        /// <summary>Game time in seconds of every frame run, the current one included.</summary>
        public static float time => (float)s_Time;

        public static double timeAsDouble => s_Time;

        /// <summary>Seconds the current frame stands for.</summary>
        public static float deltaTime { get; private set; }

        /// <summary>Frames begun so far (1 during the first frame).</summary>
        public static int frameCount { get; private set; }

        /// <summary>Real seconds since the engine stand-in was loaded.</summary>
        public static float realtimeSinceStartup => (float)k_SinceStartup.Elapsed.TotalSeconds;

        internal static void BeginFrame(float delta)
        {
            deltaTime = delta;
            s_Time += delta;
            frameCount++;
        }

        internal static void Reset()
        {
            s_Time = 0;
            deltaTime = 0;
            frameCount = 0;
        }
    }

    enum LifecycleEvent
    {
        Awake,
        OnEnable,
        Start,
        Update,
        LateUpdate,
        OnDisable,
        OnDestroy,
    }

    /// <summary>Finds and calls the scripts' lifecycle methods by reflection.</summary>
    static class Lifecycle
    {
        static readonly ConcurrentDictionary<Type, MethodInfo[]> k_Methods = new ConcurrentDictionary<Type, MethodInfo[]>();
        static readonly ConcurrentDictionary<Type, int> k_Orders = new ConcurrentDictionary<Type, int>();
        static List<Component> s_Loading;

        public static int ExecutionOrder(Type type) =>
            k_Orders.GetOrAdd(type, t => t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0);

        /// <summary>
        /// Runs <paramref name="build"/> as a scene load: the components it activates get Awake and
        /// OnEnable only once it is done (every object of the scene is active and its fields are set by
        /// then), in execution order, then in creation order.
        /// </summary>
        public static void Load(Action build)
        {
            s_Loading = new List<Component>();
            try
            {
                build?.Invoke();
            }
            finally
            {
                var loaded = s_Loading;
                s_Loading = null;
                foreach (var component in loaded.OrderBy(c => ExecutionOrder(c.GetType())).ThenBy(c => c.Sequence))
                {
                    if (!component.IsDestroyed && component.gameObject.activeInHierarchy)
                    {
                        Activate(component);
                    }
                }
            }
        }

        /// <summary>Awake once, then OnEnable when the component is an enabled behaviour (or any other component).</summary>
        public static void Activate(Component component)
        {
            if (s_Loading != null)
            {
                s_Loading.Add(component);
                return;
            }

            if (!component.Awoken)
            {
                component.Awoken = true;
                Invoke(component, LifecycleEvent.Awake);
                if (component.IsDestroyed || !component.gameObject.activeInHierarchy)
                {
                    return;
                }
            }

            var enabled = !(component is Behaviour behaviour) || behaviour.enabled;
            if (enabled && !component.EnableCalled)
            {
                component.EnableCalled = true;
                Invoke(component, LifecycleEvent.OnEnable);
            }
        }

        public static void Deactivate(Component component)
        {
            if (component.EnableCalled)
            {
                component.EnableCalled = false;
                Invoke(component, LifecycleEvent.OnDisable);
            }
        }

        public static void Destroyed(Component component)
        {
            if (component.Awoken)
            {
                component.Awoken = false;
                Invoke(component, LifecycleEvent.OnDestroy);
            }
        }

        /// <summary>Calls the method of that name on scripts (MonoBehaviour and ScriptableObject subclasses); exceptions are logged.</summary>
        public static void Invoke(Object target, LifecycleEvent e)
        {
            if (!(target is MonoBehaviour) && !(target is ScriptableObject))
            {
                return;
            }

            var method = k_Methods.GetOrAdd(target.GetType(), FindMethods)[(int)e];
            if (method == null)
            {
                return;
            }

            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex, target);
            }
        }

        static MethodInfo[] FindMethods(Type type)
        {
            var names = (LifecycleEvent[])Enum.GetValues(typeof(LifecycleEvent));
            var methods = new MethodInfo[names.Length];
            foreach (var e in names)
            {
                for (var t = type; t != null && t.Assembly != typeof(Object).Assembly; t = t.BaseType)
                {
                    var method = t.GetMethod(e.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (method != null)
                    {
                        methods[(int)e] = method;
                        break;
                    }
                }
            }

            return methods;
        }
    }
}
