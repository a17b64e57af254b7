// Stand-in of the Unity engine for the ChurchGlass mod: coroutines and the yield instructions.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class WaitForEndOfFrame
    {
    }

    public class WaitForSecondsRealtime
    {
        internal readonly float waitTime;

        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal bool m_done;
        // Who waits for this one to end.
        internal Coroutine m_waiter;
        // What this one waits for: next frame number, a real time, end of frame, or another coroutine.
        internal int m_resumeFrame;
        internal float m_resumeRealtime = float.NegativeInfinity;
        internal int m_endOfFrame = -1;
        internal bool m_waitingForChild;

        internal Coroutine()
        {
        }
    }

    internal static class Coroutines
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            s_running.Add(c);
            Step(c);
            return c;
        }

        // Advances the routine to its next yield and records what it waits for.
        private static void Step(Coroutine c)
        {
            if (c.m_done)
            {
                return;
            }
            bool more;
            try
            {
                more = c.m_routine.MoveNext();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                more = false;
            }
            if (!more)
            {
                Finish(c);
                return;
            }
            c.m_resumeFrame = 0;
            c.m_resumeRealtime = float.NegativeInfinity;
            c.m_endOfFrame = -1;
            c.m_waitingForChild = false;
            object y = c.m_routine.Current;
            switch (y)
            {
                case WaitForSecondsRealtime w:
                    c.m_resumeFrame = NextFrame();
                    c.m_resumeRealtime = Time.realtimeSinceStartup + w.waitTime;
                    break;
                case WaitForEndOfFrame _:
                    // No rendering happens in this stub, unlike Unity: end-of-frame routines
                    // resume in the phase after LateUpdate. A yield made outside a frame, or
                    // during that phase, waits for the next frame's phase.
                    c.m_endOfFrame = EngineLoop.InFrame && !EngineLoop.s_inEndOfFrame ? Time.frameCount : Time.frameCount + 1;
                    break;
                case Coroutine child:
                    WaitFor(c, child);
                    break;
                case IEnumerator nested:
                    WaitFor(c, Start(c.m_owner, nested));
                    break;
                default:
                    // Every other yielded value, not only null, resumes on the next frame here;
                    // Unity waits on instructions such as WaitForFixedUpdate or an AsyncOperation
                    // until they are done.
                    c.m_resumeFrame = NextFrame();
                    break;
            }
        }

        private static int NextFrame()
        {
            return Time.frameCount + 1;
        }

        private static void WaitFor(Coroutine c, Coroutine child)
        {
            if (child == null || child.m_done)
            {
                c.m_resumeFrame = NextFrame();
                return;
            }
            c.m_waitingForChild = true;
            child.m_waiter = c;
        }

        private static void Finish(Coroutine c)
        {
            c.m_done = true;
            s_running.Remove(c);
            Coroutine waiter = c.m_waiter;
            c.m_waiter = null;
            if (waiter != null && !waiter.m_done && waiter.m_waitingForChild)
            {
                // The waiting routine goes on at once.
                Step(waiter);
            }
        }

        private static bool OwnerAlive(Coroutine c)
        {
            return !c.m_owner.m_destroyed && c.m_owner.gameObject.activeInHierarchy;
        }

        internal static void RunUpdatePhase()
        {
            foreach (Coroutine c in new List<Coroutine>(s_running))
            {
                if (c.m_done || c.m_waitingForChild || c.m_endOfFrame >= 0)
                {
                    continue;
                }
                if (!OwnerAlive(c))
                {
                    Stop(c);
                    continue;
                }
                if (Time.frameCount >= c.m_resumeFrame && Time.realtimeSinceStartup >= c.m_resumeRealtime)
                {
                    Step(c);
                }
            }
        }

        internal static void RunEndOfFramePhase()
        {
            foreach (Coroutine c in new List<Coroutine>(s_running))
            {
                if (c.m_done || c.m_endOfFrame < 0 || c.m_endOfFrame > Time.frameCount)
                {
                    continue;
                }
                if (!OwnerAlive(c))
                {
                    Stop(c);
                    continue;
                }
                Step(c);
            }
        }

        private static void Stop(Coroutine c)
        {
            c.m_done = true;
            c.m_waiter = null;
            s_running.Remove(c);
        }

        internal static void StopAll(MonoBehaviour owner)
        {
            foreach (Coroutine c in new List<Coroutine>(s_running))
            {
                if (ReferenceEquals(c.m_owner, owner))
                {
                    Stop(c);
                }
            }
        }
    }
}
