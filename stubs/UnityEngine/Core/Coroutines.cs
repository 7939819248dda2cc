// Stand-in for UnityEngine's coroutine handles and yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    /// <summary>
    /// The seconds are counted in scaled game time, as in Unity: Coroutine.Ready compares Time.time
    /// with the resume time set when the wait was yielded.
    /// </summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1;
                return false;
            }
        }
    }

    /// <summary>
    /// Only isDone exists here, and its setter is internal. Unity's AsyncOperation also has
    /// progress, priority, allowSceneActivation and a completed event.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, EndOfFrame }
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal bool stopped;
        object waiting;
        float resumeAt;
        int yieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
        internal bool Done => stopped || stack.Count == 0 || !owner;

        internal bool Ready(Phase phase)
        {
            if (phase == Phase.Update && Time.frameCount <= yieldFrame) return false;
            switch (waiting)
            {
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= resumeAt;
                case Coroutine other: return phase == Phase.Update && other.Done;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update;
            }
        }

        /// <summary>Runs the routine up to its next yield; a yielded IEnumerator runs nested, in the same frame.</summary>
        internal void Advance()
        {
            waiting = null;
            while (!Done)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (System.Exception e) { Debug.LogException(e, owner); stopped = true; return; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                if (current is CustomYieldInstruction custom)
                {
                    if (!custom.keepWaiting) continue;
                    stack.Push(custom);
                }
                waiting = current;
                yieldFrame = Time.frameCount;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.seconds;
                return;
            }
        }
    }
}
