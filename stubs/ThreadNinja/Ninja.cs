// Stand-in for Thread Ninja (CielaSpike): coroutines that jump to a background thread and back to the frame loop.
using System.Collections;
using System.Threading;
using UnityEngine;

namespace CielaSpike
{
    public static class Ninja
    {
        /// <summary>Yield it to run the rest of the routine on a background thread.</summary>
        public static readonly object JumpBack = new object();

        /// <summary>Yield it to run the rest of the routine on the frame loop again.</summary>
        public static readonly object JumpToUnity = new object();
    }

    // Runs the routine as a Unity coroutine; between JumpBack and JumpToUnity it runs on a thread, other yields ignored there
    public class Task : IEnumerator
    {
        readonly IEnumerator routine;
        volatile bool inBackground, ended;

        public object Current { get; private set; }

        public Task(IEnumerator routine) { this.routine = routine; }

        public bool MoveNext()
        {
            while (true)
            {
                if (inBackground)
                {
                    Current = null;
                    return true;
                }
                if (ended || !routine.MoveNext())
                {
                    return false;
                }
                if (routine.Current == Ninja.JumpBack)
                {
                    inBackground = true;
                    new Thread(RunInBackground) { IsBackground = true }.Start();
                    continue;
                }
                if (routine.Current == Ninja.JumpToUnity) continue;
                Current = routine.Current;
                return true;
            }
        }

        void RunInBackground()
        {
            try
            {
                while (true)
                {
                    if (!routine.MoveNext()) { ended = true; break; }
                    if (routine.Current == Ninja.JumpToUnity) break;
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                ended = true;
            }
            inBackground = false;
        }

        public void Reset() { }
    }

    public static class ThreadNinjaMonoBehaviourExtensions
    {
        public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine)
            => behaviour.StartCoroutineAsync(routine, out Task _);

        public static Coroutine StartCoroutineAsync(this MonoBehaviour behaviour, IEnumerator routine, out Task task)
        {
            task = new Task(routine);
            return behaviour.StartCoroutine(task);
        }
    }
}
