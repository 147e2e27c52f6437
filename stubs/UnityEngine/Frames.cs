// Stand-in for the engine's player loop. Frames.Run is the stand-in's own entry (the engine has no such
// call): the example and the tests run frames with it, at a fixed deltaTime.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Frames
    {
        public const float DeltaTime = 0.02f;

        private static readonly List<Component> tracked = new List<Component>();
        private static readonly List<(Object obj, float at)> toDestroy = new List<(Object, float)>();

        internal static void Track(Component c) => tracked.Add(c);

        internal static void DestroyLater(Object obj, float delay) => toDestroy.Add((obj, Time.time + delay));

        public static void Run(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Step();
            }
        }

        private static void Step()
        {
            Time.Advance(DeltaTime);
            Controls.NextFrame();
            tracked.RemoveAll(c => c.destroyed);
            List<MonoBehaviour> behaviours = tracked.OfType<MonoBehaviour>()
                .OrderBy(b => Messages.Of(b.GetType()).Order)
                .ToList();

            foreach (MonoBehaviour b in behaviours)
            {
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Call(b, Messages.Of(b.GetType()).Start, startsCoroutine: true);
                }
            }
            // FixedUpdate runs exactly once per frame here, whatever fixedDeltaTime is set to.
            // Unity runs it zero or more times per frame to keep pace with fixedDeltaTime.
            Each(behaviours, m => m.FixedUpdate);
            Each(behaviours, m => m.Update);
            AI.NavMeshAgent.StepAll(DeltaTime);
            Resume(behaviours, Coroutine.Wait.Frame);
            Each(behaviours, m => m.LateUpdate);
            Application.RaiseBeforeRender();
            Rendering.RenderPipelineManager.RenderCameras();
            Resume(behaviours, Coroutine.Wait.EndOfFrame);
            DestroyDue();
        }

        private static void Each(List<MonoBehaviour> behaviours, Func<Messages, System.Reflection.MethodInfo> message)
        {
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.started && b.isActiveAndEnabled)
                {
                    Call(b, message(Messages.Of(b.GetType())), startsCoroutine: false);
                }
            }
        }

        private static void Call(MonoBehaviour b, System.Reflection.MethodInfo method, bool startsCoroutine)
        {
            if (method == null)
            {
                return;
            }
            try
            {
                object result = method.Invoke(b, null);
                if (startsCoroutine && result is IEnumerator routine)
                {
                    b.StartCoroutine(routine);
                }
            }
            catch (System.Reflection.TargetInvocationException e)
            {
                // The engine logs an exception from a message and carries on with the frame.
                Debug.LogException(e.InnerException);
            }
        }

        private static void Resume(List<MonoBehaviour> behaviours, Coroutine.Wait stage)
        {
            foreach (MonoBehaviour b in behaviours.Concat(tracked.OfType<MonoBehaviour>().Except(behaviours)).ToList())
            {
                foreach (Coroutine c in b.coroutines.ToList())
                {
                    if (c.Ready(stage))
                    {
                        c.Step();
                    }
                }
            }
        }

        private static void DestroyDue()
        {
            foreach ((Object obj, float at) in toDestroy.Where(d => d.at <= Time.time + 1E-04f).ToList())
            {
                toDestroy.Remove((obj, at));
                Object.DestroyNow(obj);
            }
        }

        // The end of a scene: every object that isn't kept on load is destroyed.
        internal static void ClearScene()
        {
            foreach (GameObject go in GameObject.Live.Where(g => g.transform.parent == null && !g.keptOnLoad && !g.asset).ToList())
            {
                Object.DestroyNow(go);
            }
            toDestroy.RemoveAll(d => d.obj is null || !d.obj.Alive);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        /// <summary>
        /// This is always 0.02 seconds here, whereas Unity measures it from each frame's real
        /// duration.
        /// </summary>
        public static float deltaTime => Frames.DeltaTime;

        public static float fixedDeltaTime { get; set; } = Frames.DeltaTime;

        /// <summary>
        /// This equals game time here, so it advances 0.02 per frame; Unity reads a real clock for
        /// it.
        /// </summary>
        public static float realtimeSinceStartup => time;

        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            time += dt;
            frameCount++;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { Frame, EndOfFrame }

        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitingOn;
        private float resumeAt;
        private int steppedFrame = -1;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            Routine = routine;
            stack.Push(routine);
        }

        internal IEnumerator Routine { get; }

        internal bool Finished { get; private set; }

        internal void Stop()
        {
            Finished = true;
            owner.coroutines.Remove(this);
        }

        internal bool Ready(Wait stage)
        {
            if (Finished || stage == Wait.Frame && steppedFrame == Time.frameCount)
            {
                // A routine that yielded this frame waits for the next one.
                return false;
            }
            switch (waitingOn)
            {
                case WaitForEndOfFrame _:
                    return stage == Wait.EndOfFrame;
                case WaitForSeconds _:
                    return stage == Wait.Frame && Time.time + 1E-04f >= resumeAt;
                case Coroutine c:
                    return stage == Wait.Frame && c.Finished;
                default:
                    return stage == Wait.Frame;
            }
        }

        // Runs the routine to its next yield.
        internal void Step()
        {
            steppedFrame = Time.frameCount;
            while (!Finished)
            {
                IEnumerator current = stack.Peek();
                bool more;
                try
                {
                    more = current.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                        return;
                    }
                    continue;
                }
                object yielded = current.Current;
                if (yielded is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waitingOn = yielded;
                resumeAt = Time.time + (yielded is WaitForSeconds s ? s.seconds : 0f);
                return;
            }
        }
    }
}
