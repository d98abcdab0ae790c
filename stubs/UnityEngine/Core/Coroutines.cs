// Stand-in for part of the Unity engine: coroutines (StartCoroutine, StopCoroutine, yield instructions) run by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A running coroutine, as returned by StartCoroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
            Stack.Push(routine);
        }

        internal MonoBehaviour Owner { get; }
        internal IEnumerator Routine { get; }
        internal Stack<IEnumerator> Stack { get; } = new Stack<IEnumerator>();
        internal object Waiting { get; set; }
        internal double ResumeTime { get; set; }
        internal int YieldFrame { get; set; }
        internal bool Done { get; set; }
    }

    /// <summary>Base of the engine's yield instructions.</summary>
    public class YieldInstruction
    {
    }

    /// <summary>Resumes once the given seconds of game time have passed (in the first frame after that, after Update).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }

        internal float Seconds { get; }
    }

    /// <summary>Resumes at the end of the current frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield instruction that waits while <see cref="keepWaiting"/> is true (checked each frame after Update).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current => null;

        public bool MoveNext() => keepWaiting;

        public virtual void Reset()
        {
        }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitUntil(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;

        public WaitWhile(Func<bool> predicate)
        {
            m_Predicate = predicate;
        }

        public override bool keepWaiting => m_Predicate();
    }

    public partial class MonoBehaviour
    {
        /// <summary>
        /// Runs <paramref name="routine"/> at once up to its first yield, then PlayerLoop resumes it:
        /// <c>yield return null</c> (or any other value) the next frame after Update;
        /// WaitForSeconds after that much game time; WaitForEndOfFrame at the end of this frame;
        /// an IEnumerator, a Coroutine or an AsyncOperation once it has finished. A coroutine stops
        /// when its GameObject is deactivated or destroyed (not when the behaviour is disabled).
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }

            if (!isActiveAndEnabled)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!", this);
                return null;
            }

            var coroutine = new Coroutine(this, routine);
            Coroutines.Start(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(c => c == routine);

        public void StopCoroutine(IEnumerator routine) => Coroutines.Stop(c => c.Owner == this && c.Routine == routine);

        public void StopAllCoroutines() => Coroutines.Stop(c => c.Owner == this);
    }

    /// <summary>The running coroutines, stepped by PlayerLoop after Update and at the end of the frame.</summary>
    static class Coroutines
    {
        static readonly List<Coroutine> s_Running = new List<Coroutine>();

        public static void Start(Coroutine coroutine)
        {
            s_Running.Add(coroutine);
            Step(coroutine);
        }

        public static void Stop(Predicate<Coroutine> match)
        {
            foreach (var coroutine in s_Running.FindAll(match))
            {
                coroutine.Done = true;
            }

            s_Running.RemoveAll(c => c.Done);
        }

        public static void Clear() => s_Running.Clear();

        /// <summary>Resumes the coroutines whose wait is over: at the end of the frame only those waiting for it.</summary>
        public static void Run(bool endOfFrame)
        {
            foreach (var coroutine in s_Running.ToArray())
            {
                if (coroutine.Done)
                {
                    continue;
                }

                var owner = coroutine.Owner;
                if (owner == null || owner.gameObject == null || !owner.gameObject.activeInHierarchy)
                {
                    coroutine.Done = true;
                    continue;
                }

                if (endOfFrame == (coroutine.Waiting is WaitForEndOfFrame) && Ready(coroutine))
                {
                    Step(coroutine);
                }
            }

            s_Running.RemoveAll(c => c.Done);
        }

        static bool Ready(Coroutine coroutine)
        {
            switch (coroutine.Waiting)
            {
                case WaitForSeconds _:
                    return Time.timeAsDouble >= coroutine.ResumeTime;
                case Coroutine other:
                    return other.Done;
                case AsyncOperation operation:
                    return operation.isDone;
                case WaitForEndOfFrame _:
                    return true;
                default:
                    return Time.frameCount > coroutine.YieldFrame;
            }
        }

        /// <summary>Advances the coroutine to its next wait (through nested enumerators), or marks it done.</summary>
        static void Step(Coroutine coroutine)
        {
            coroutine.Waiting = null;
            while (coroutine.Stack.Count > 0 && !coroutine.Done)
            {
                var top = coroutine.Stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine.Owner);
                    coroutine.Done = true;
                    return;
                }

                if (!moved)
                {
                    coroutine.Stack.Pop();
                    continue;
                }

                coroutine.YieldFrame = Time.frameCount;
                if (top is CustomYieldInstruction)
                {
                    // Still waiting: try again next frame.
                    return;
                }

                var current = top.Current;
                switch (current)
                {
                    case IEnumerator nested:
                        coroutine.Stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        coroutine.Waiting = wait;
                        coroutine.ResumeTime = Time.timeAsDouble + wait.Seconds;
                        return;
                    default:
                        coroutine.Waiting = current;
                        return;
                }
            }

            coroutine.Done = true;
        }
    }
}
