// Stand-in for the Unity engine (UnityEngine): only what RainCycler and the game stand-in call.
// The player loop (driven by the host through StandIn), time, input, coroutines and the object registry.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // The host's handle on the engine: it plays frames and feeds input.
    public static class StandIn
    {
        public const int FrameRate = 60;

        public static event System.Action<string> Output;

        public static event System.Action EndOfFrame;

        public static Vector3 MousePosition { get; set; }

        public static void Print(string line)
        {
            System.Action<string> output = Output;
            if (output != null)
            {
                output(line);
            }
        }

        public static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            Rewired.Player.BeginFrameAll();
            Engine.RunFrame();
            System.Action end = EndOfFrame;
            if (end != null)
            {
                end();
            }
            Engine.FlushDestroyed();
            Input.EndFrame();
            Rewired.Player.EndFrameAll();
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n; i++)
            {
                Frame();
            }
        }

        public static void Wait(float seconds)
        {
            // The small margin keeps 0.1f * 60 = 6.0000001 at six frames.
            Frames((int)Math.Ceiling(seconds * FrameRate - 1e-4));
        }

        public static void PressKey(KeyCode key)
        {
            Input.pending.Add(key);
        }

        public static void Scroll(float y)
        {
            Input.pendingScroll += y;
        }

        public static void Click()
        {
            Input.pending.Add(KeyCode.Mouse0);
        }
    }

    public static class Time
    {
        // Doubles underneath, so 150 frames are exactly 2.5 seconds.
        internal static double scaled;
        internal static double unscaled;
        private static float scale = 1f;

        public static float time => (float)scaled;

        public static float unscaledTime => (float)unscaled;

        public static float deltaTime { get; private set; } = 1f / StandIn.FrameRate;

        public static float unscaledDeltaTime => 1f / StandIn.FrameRate;

        public static int frameCount { get; private set; }

        public static float timeScale
        {
            get { return scale; }
            set { scale = Math.Max(0f, value); }
        }

        internal static void Advance()
        {
            frameCount++;
            // Every frame lasts exactly 1/60 s of unscaled time, so with timeScale 0.5 deltaTime
            // is 0.5 / 60 ≈ 0.00833 on every frame. Unity's deltaTime follows the real duration of
            // each frame.
            deltaTime = scale / StandIn.FrameRate;
            scaled += (double)scale / StandIn.FrameRate;
            unscaled += 1.0 / StandIn.FrameRate;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 x 1080 on every call. Unity reports the current size of the
        /// game window.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    // Input the host queued becomes the next frame's input, then is cleared.
    public static class Input
    {
        internal static readonly HashSet<KeyCode> pending = new HashSet<KeyCode>();
        internal static float pendingScroll;
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        private static Vector2 scroll;

        public static Vector3 mousePosition => StandIn.MousePosition;

        public static Vector2 mouseScrollDelta => scroll;

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);

        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pending);
            pending.Clear();
            scroll = new Vector2(0f, pendingScroll);
            pendingScroll = 0f;
        }

        internal static void EndFrame()
        {
            down.Clear();
            scroll = Vector2.zero;
        }
    }

    // Unity's values where there are some; only the names matter to the callers.
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Quote = 39,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59,
        Equals = 61,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl,
        RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public class YieldInstruction
    {
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSecondsRealtime(float time)
        {
            seconds = time;
        }
    }

    // A running coroutine: a stack of enumerators (nested ones run inside) and what it waits for.
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private double until;
        private int startFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs until the next yield that waits, as StartCoroutine and each resume do.
        internal void Step()
        {
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Engine.Report(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        done = true;
                        return;
                    }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waiting = y;
                startFrame = Time.frameCount;
                if (y is WaitForSeconds w)
                {
                    until = Time.scaled + w.seconds;
                }
                else if (y is WaitForSecondsRealtime r)
                {
                    until = Time.unscaled + r.seconds;
                }
                return;
            }
        }

        internal void Resume()
        {
            if (done)
            {
                return;
            }
            if (Object.IsNull(owner) || !owner.gameObject.activeInHierarchy)
            {
                done = true;
                return;
            }
            // Nothing resumes in the frame it yielded.
            if (Time.frameCount <= startFrame)
            {
                return;
            }
            const double margin = 1e-5;
            if (waiting is WaitForSeconds && Time.scaled + margin < until)
            {
                return;
            }
            if (waiting is WaitForSecondsRealtime && Time.unscaled + margin < until)
            {
                return;
            }
            if (waiting is Coroutine other && !other.done)
            {
                return;
            }
            Step();
        }
    }

    // The registry of live objects, the lifecycle calls and the destroy queue.
    internal static class Engine
    {
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Object> assets = new List<Object>();
        internal static readonly List<Transform> roots = new List<Transform>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<Object> destroyQueue = new List<Object>();
        private static readonly Dictionary<System.Type, Dictionary<string, MethodInfo>> methods =
            new Dictionary<System.Type, Dictionary<string, MethodInfo>>();

        internal static void Register(Object o)
        {
            if (o is GameObject g)
            {
                gameObjects.Add(g);
            }
            else if (!(o is Component))
            {
                assets.Add(o);
            }
        }

        internal static GameObject[] LiveGameObjects() => gameObjects.FindAll(g => !g.destroyed).ToArray();

        internal static void RunFrame()
        {
            MonoBehaviour[] all = behaviours.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (Live(b))
                {
                    Awake(b);
                    if (b.enabled && !b.started && Live(b))
                    {
                        b.started = true;
                        Call(b, "Start");
                    }
                }
            }
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && b.enabled && Live(b))
                {
                    Call(b, "Update");
                }
            }
            foreach (Coroutine c in coroutines.ToArray())
            {
                c.Resume();
            }
            coroutines.RemoveAll(c => c.done);
            foreach (MonoBehaviour b in behaviours.ToArray())
            {
                if (b.started && b.enabled && Live(b))
                {
                    Call(b, "LateUpdate");
                }
            }
        }

        private static bool Live(MonoBehaviour b) => !b.destroyed && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static void Awake(MonoBehaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        // Behaviours of a branch that just became active in the hierarchy get their Awake.
        internal static void AwakeTree(Transform t)
        {
            if (!t.gameObject.activeSelf)
            {
                return;
            }
            foreach (Component c in t.gameObject.components.ToArray())
            {
                if (c is MonoBehaviour b && !b.destroyed && t.gameObject.activeInHierarchy)
                {
                    Awake(b);
                }
            }
            foreach (Transform child in t.children.ToArray())
            {
                AwakeTree(child);
            }
        }

        internal static void HierarchyActiveChanged(GameObject g, bool before)
        {
            bool after = g.activeInHierarchy;
            if (!before && after)
            {
                AwakeTree(g.transform);
            }
            else if (before && !after)
            {
                // Unity stops the coroutines of a deactivated object.
                foreach (MonoBehaviour b in g.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    b.StopAllCoroutines();
                }
            }
        }

        private static MethodInfo Find(System.Type type, string name)
        {
            if (!methods.TryGetValue(type, out Dictionary<string, MethodInfo> cache))
            {
                cache = new Dictionary<string, MethodInfo>();
                methods[type] = cache;
            }
            if (!cache.TryGetValue(name, out MethodInfo found))
            {
                // Any access level, declared anywhere below MonoBehaviour.
                for (System.Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, System.Type.EmptyTypes, null);
                    if (found != null)
                    {
                        break;
                    }
                }
                cache[name] = found;
            }
            return found;
        }

        internal static void Call(MonoBehaviour b, string name)
        {
            MethodInfo m = Find(b.GetType(), name);
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(b, null);
            }
            catch (Exception e)
            {
                // Report unwraps the invocation wrapper.
                Report(e);
            }
        }

        // As Unity logs an exception from a script and goes on.
        internal static void Report(Exception e)
        {
            while (e is TargetInvocationException && e.InnerException != null)
            {
                e = e.InnerException;
            }
            StandIn.Print("[Error  : Unity] " + e.GetType().Name + ": " + e.Message);
            string stack = e.StackTrace;
            if (!string.IsNullOrEmpty(stack))
            {
                // Only the first line of the stack trace is printed. Unity's log of an exception
                // carries the whole trace.
                StandIn.Print("  " + stack.Split('\n')[0].Trim());
            }
        }

        internal static void QueueDestroy(Object o)
        {
            if (!destroyQueue.Contains(o))
            {
                destroyQueue.Add(o);
            }
        }

        internal static void FlushDestroyed()
        {
            // OnDestroy may destroy more, so the queue is drained until empty.
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch)
                {
                    if (!o.destroyed)
                    {
                        DestroyNow(o);
                    }
                }
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o is GameObject g)
            {
                DestroyGameObject(g);
            }
            else if (o is Transform t)
            {
                StandIn.Print("[Error  : Unity] Destroying the transform component is not allowed (" + t.name + ").");
            }
            else if (o is Component c)
            {
                DestroyComponent(c);
                if (c.gameObject != null)
                {
                    c.gameObject.components.Remove(c);
                }
            }
            else
            {
                o.destroyed = true;
                assets.Remove(o);
            }
        }

        private static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed)
            {
                return;
            }
            foreach (Component c in g.components.ToArray())
            {
                if (!(c is Transform))
                {
                    DestroyComponent(c);
                }
            }
            foreach (Transform child in g.transform.children.ToArray())
            {
                DestroyGameObject(child.gameObject);
            }
            Transform tr = g.transform;
            if (tr.parentT != null)
            {
                tr.parentT.children.Remove(tr);
            }
            else
            {
                roots.Remove(tr);
            }
            tr.destroyed = true;
            g.destroyed = true;
            gameObjects.Remove(g);
        }

        private static void DestroyComponent(Component c)
        {
            if (c.destroyed)
            {
                return;
            }
            if (c is MonoBehaviour b)
            {
                b.StopAllCoroutines();
                if (b.awoken)
                {
                    Call(b, "OnDestroy");
                }
                behaviours.Remove(b);
            }
            c.destroyed = true;
        }
    }
}
