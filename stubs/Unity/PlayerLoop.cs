// Stand-in for the Unity engine's player loop: Start, Update, coroutines, LateUpdate, end of frame and deferred destroys,
// one frame a call, paced at Application.targetFrameRate by Run. The start program drives it; tests step it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitFor;
        internal int waitFrame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Run as a nested routine that waits a frame while keepWaiting holds, as Unity does
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => predicate();
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting => !predicate();
    }

    /// <summary>
    /// Only these three values are kept, and none is scaled. Unity's Time also has timeScale, which
    /// scales its time and deltaTime; this stub has no such setting.
    /// </summary>
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class PlayerLoop
    {
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> toDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame;

        internal static void Register(MonoBehaviour mb) => behaviours.Add(mb);

        internal static MethodInfo FindMethod(Type t, string name)
        {
            lock (methods)
            {
                if (methods.TryGetValue((t, name), out MethodInfo m)) return m;
                for (Type b = t; b != null && m == null && b != typeof(MonoBehaviour); b = b.BaseType)
                    m = b.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length <= 1);
                return methods[(t, name)] = m;
            }
        }

        // An exception in a script is logged and the loop goes on
        internal static object Invoke(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try
            {
                object result = m.Invoke(mb, m.GetParameters().Length == 0 ? null : args ?? new object[] { null });
                if (result is IEnumerator routine) mb.StartCoroutine(routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static void Call(MonoBehaviour mb, string name, params object[] args)
        {
            MethodInfo m = FindMethod(mb.GetType(), name);
            if (m != null) Invoke(mb, m, args);
        }

        internal static void DestroyLater(Object obj) { if (!toDestroy.Contains(obj)) toDestroy.Add(obj); }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            Coroutine c = new Coroutine { owner = owner };
            c.stack.Push(routine);
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == (object)owner).ToList()) Stop(c);
        }

        internal static void Stop(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

        // Runs the routine until it yields something to wait for
        static void Step(Coroutine c)
        {
            while (!c.done)
            {
                IEnumerator top = c.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop(c);
                    return;
                }
                if (c.done) return;
                if (!moved)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) Stop(c);
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested)
                {
                    c.stack.Push(nested);
                    continue;
                }
                c.waitFor = y;
                c.waitFrame = Time.frameCount;
                // The wait runs on unscaled time here, because this Time has no time scale.
                // Unity's WaitForSeconds counts scaled time.
                if (y is WaitForSeconds w) c.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static bool Ready(Coroutine c, bool endOfFrame)
        {
            switch (c.waitFor)
            {
                case WaitForEndOfFrame _: return endOfFrame;
                case WaitForSeconds _: return !endOfFrame && Time.time >= c.resumeAt;
                case Coroutine other: return !endOfFrame && other.done;
                default: return !endOfFrame && c.waitFrame < Time.frameCount;
            }
        }

        static void StepReady(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToList())
                if (!c.done && Ready(c, endOfFrame)) Step(c);
        }

        static IEnumerable<MonoBehaviour> Running()
            => behaviours.ToList().Where(mb => !mb.destroyed && mb.enabledState && mb.gameObject.activeInHierarchy);

        /// <summary>Runs one frame.</summary>
        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            // The first frame gets a fixed 0.02, and every later frame gets the raw gap since the
            // previous one. Unity caps deltaTime at Time.maximumDeltaTime; this stub has no such
            // cap.
            Time.deltaTime = Time.frameCount == 0 ? 0.02f : (float)(now - lastFrame);
            Time.time = (float)now;
            lastFrame = now;
            Time.frameCount++;
            InputSystem.Keyboard.current.BeginFrame();

            behaviours.RemoveAll(mb => mb.destroyed);
            foreach (MonoBehaviour mb in Running())
                if (!mb.started && mb.enabledState)
                {
                    mb.started = true;
                    Call(mb, "Start");
                }
            foreach (MonoBehaviour mb in Running())
                if (mb.started && mb.enabledState) Call(mb, "Update");
            StepReady(false);
            foreach (MonoBehaviour mb in Running())
                if (mb.started && mb.enabledState) Call(mb, "LateUpdate");
            StepReady(true);
            foreach (Object o in toDestroy.ToList()) o.DestroyNow();
            toDestroy.Clear();
        }

        /// <summary>Runs frames for that many seconds (one at least) at Application.targetFrameRate, or until the application quits.</summary>
        public static void Run(double seconds)
        {
            double end = clock.Elapsed.TotalSeconds + seconds;
            do
            {
                double frameStart = clock.Elapsed.TotalSeconds;
                Frame();
                double frameTime = 1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
                double wait = frameStart + frameTime - clock.Elapsed.TotalSeconds;
                if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }
            while (!Application.quitting && clock.Elapsed.TotalSeconds < end);
        }

        public static void SendApplicationFocus(bool focus)
        {
            foreach (MonoBehaviour mb in Running()) Call(mb, "OnApplicationFocus", focus);
        }

        /// <summary>Ends the scene as Unity does on quit: OnDisable and OnDestroy for everything, then a clean state.</summary>
        public static void Shutdown()
        {
            foreach (GameObject root in GameObject.roots.ToList()) root.DestroyNow();
            GameObject.roots.Clear();
            behaviours.Clear();
            coroutines.Clear();
            toDestroy.Clear();
            Application.Reset();
        }
    }
}
