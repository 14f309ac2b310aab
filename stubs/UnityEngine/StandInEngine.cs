// Stand-in for the Unity player's frame loop (UnityEngine.StandInEngine): Start/Update/LateUpdate, coroutines, Invoke, ECS phases and end-of-frame Destroy, a fixed time step a frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandInEngine
    {
        internal sealed class PendingInvoke
        {
            public readonly MonoBehaviour Target;
            public readonly string Method;
            public float Due;
            public readonly float Repeat;

            public PendingInvoke(MonoBehaviour target, string method, float due, float repeat)
            {
                Target = target;
                Method = method;
                Due = due;
                Repeat = repeat;
            }
        }

        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        // Behaviours with running coroutines: a disabled component's coroutines go on while its object is active.
        internal static readonly List<MonoBehaviour> CoroutineOwners = new List<MonoBehaviour>();
        internal static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();
        internal static readonly List<Object> LooseObjects = new List<Object>();
        static readonly List<(Object target, float due)> PendingDestroys = new List<(Object, float)>();

        // The player loop's phases that ECS worlds hook into (Initialization, Update, PreLateUpdate).
        public static readonly List<Action> InitializationPhase = new List<Action>();
        public static readonly List<Action> UpdatePhase = new List<Action>();
        public static readonly List<Action> PreLateUpdatePhase = new List<Action>();

        // The scenes that the player builds in code, by address: each gives its root, inactive until the scene is activated.
        public static readonly Dictionary<string, Func<GameObject>> Scenes = new Dictionary<string, Func<GameObject>>();

        public static float FrameStep { get; set; } = 1f / 60f;
        public static int FramesRun { get; private set; }
        public static bool QuitRequested { get; internal set; }
        // Whether a frame is running: a handler called between frames acts as a click in the next frame's Update.
        internal static bool InFrame { get; private set; }

        // Runs every [RuntimeInitializeOnLoadMethod] of the given assemblies, in Unity's load-type order.
        public static void RunRuntimeInitializeMethods(params Assembly[] assemblies)
        {
            var methods = new List<(RuntimeInitializeLoadType, MethodInfo)>();
            foreach (var assembly in assemblies)
            foreach (var type in assembly.GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var a = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                if (a != null)
                    methods.Add((a.loadType, m));
            }
            foreach (var (_, m) in methods.OrderBy(p => LoadOrder(p.Item1)))
                m.Invoke(null, null);
        }

        static int LoadOrder(RuntimeInitializeLoadType t) => t switch
        {
            RuntimeInitializeLoadType.SubsystemRegistration => 0,
            RuntimeInitializeLoadType.AfterAssembliesLoaded => 1,
            RuntimeInitializeLoadType.BeforeSplashScreen => 2,
            RuntimeInitializeLoadType.BeforeSceneLoad => 3,
            _ => 4
        };

        internal static void ScheduleDestroy(Object target, float delay)
        {
            PendingDestroys.Add((target, Time.time + delay));
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !QuitRequested; i++)
                Frame();
        }

        public static void Frame()
        {
            Time.BeginFrame(FrameStep);
            InFrame = true;
            Run(InitializationPhase);

            // Start and Update go out here with no FixedUpdate before them, unlike Unity's player
            // loop, which runs FixedUpdate steps of Time.fixedDeltaTime ahead of Update.
            foreach (var b in Behaviours.ToArray())
                if (!b.Started && b.isActiveAndEnabled)
                    b.RunStart();
            foreach (var b in Behaviours.ToArray())
                if (b.Started && b.isActiveAndEnabled)
                    b.Send("Update");
            RunInvokes();
            StepCoroutines(false);
            Run(UpdatePhase);

            foreach (var b in Behaviours.ToArray())
                if (b.Started && b.isActiveAndEnabled)
                    b.Send("LateUpdate");
            Run(PreLateUpdatePhase);
            StepCoroutines(true);

            foreach (var (target, due) in PendingDestroys.ToArray())
            {
                if (due > Time.time)
                    continue;
                PendingDestroys.Remove((target, due));
                if (target)
                    target.DestroyNow();
            }
            FramesRun++;
            InFrame = false;
        }

        static void Run(List<Action> phase)
        {
            foreach (var action in phase.ToArray())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var b in CoroutineOwners.ToArray())
            {
                if (!b || !b.gameObject.activeInHierarchy)
                    continue;
                foreach (var c in b.Coroutines.ToArray())
                    if (endOfFrame == c.WaitsForEndOfFrame)
                        c.Step(endOfFrame);
            }
        }

        static void RunInvokes()
        {
            foreach (var invoke in Invokes.ToArray())
            {
                if (invoke.Due > Time.time || !Invokes.Contains(invoke))
                    continue;
                if (invoke.Repeat > 0)
                    invoke.Due += invoke.Repeat;
                else
                    Invokes.Remove(invoke);
                if (invoke.Target)
                    invoke.Target.CallByName(invoke.Method, null);
            }
        }
    }
}
