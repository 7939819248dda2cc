// The stand-in's own frame loop (not a Unity API): steps one simulated frame of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Loop
    {
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static bool sorted = true;
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static float fixedClock;

        /// <summary>Engine subsystems hook into the frame here, in the order of the player loop.</summary>
        internal static event Action EarlyUpdate, PhysicsStep, AfterUpdate, BeforeGUI, AfterGUI, EndOfFrame, Resetting;
        internal static bool InFixedStep { get; private set; }

        internal static int OrderOf(Type type)
        {
            if (orders.TryGetValue(type, out int order)) return order;
            var attribute = (DefaultExecutionOrder)type.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
            return orders[type] = attribute?.order ?? 0;
        }

        internal static void Register(Behaviour b) { behaviours.Add(b); sorted = false; }
        internal static void Unregister(Behaviour b) => behaviours.Remove(b);

        static Behaviour[] Running()
        {
            if (!sorted)
            {
                // Ties in execution order run by creation id here; Unity promises no order for
                // them.
                var ordered = behaviours.OrderBy(b => b.ExecutionOrder).ThenBy(b => b.Id).ToList();
                behaviours.Clear();
                behaviours.AddRange(ordered);
                sorted = true;
            }
            return behaviours.ToArray();
        }

        static void Broadcast(string message)
        {
            foreach (Behaviour b in Running()) if (b.running && b.started) b.Send(message);
        }

        static void RunStarts()
        {
            foreach (Behaviour b in Running())
                if (b.running && !b.started) { b.started = true; b.Send("Start"); }
        }

        /// <summary>Runs one frame: time, input, fixed steps with physics, Update, coroutines, navigation, LateUpdate, OnGUI, end of frame.</summary>
        public static void Step()
        {
            SceneManagement.SceneManager.RunPendingLoad();
            Time.Advance();
            EarlyUpdate?.Invoke();
            RunStarts();
            fixedClock += Time.deltaTime;
            while (fixedClock >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                fixedClock -= Time.fixedDeltaTime;
                InFixedStep = true;
                Broadcast("FixedUpdate");
                PhysicsStep?.Invoke();
                InFixedStep = false;
            }
            RunStarts();
            Broadcast("Update");
            ResumeCoroutines(Coroutine.Phase.Update);
            AfterUpdate?.Invoke();
            RunStarts();
            Broadcast("LateUpdate");
            BeforeGUI?.Invoke();
            Broadcast("OnGUI");
            AfterGUI?.Invoke();
            ResumeCoroutines(Coroutine.Phase.EndOfFrame);
            EndOfFrame?.Invoke();
            FlushDestroys();
        }

        /// <summary>Steps frames until the simulated unscaled time has advanced by the given seconds.</summary>
        public static void Run(float seconds)
        {
            float end = Time.realtimeSinceStartup + seconds - 1e-4f;
            while (Time.realtimeSinceStartup < end && !Application.QuitRequested) Step();
        }

        internal static void QueueDestroy(Object obj) => destroyQueue.Add(obj);

        static void FlushDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                Object[] batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (Object o in batch) o.DestroyNow();
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            c.Advance();
            return c;
        }

        internal static void StopCoroutines(Behaviour owner)
        {
            foreach (Coroutine c in coroutines) if (c.owner == owner) c.stopped = true;
        }

        static void ResumeCoroutines(Coroutine.Phase phase)
        {
            foreach (Coroutine c in coroutines.ToArray()) if (!c.Done && c.Ready(phase)) c.Advance();
            coroutines.RemoveAll(c => c.Done);
        }

        /// <summary>Destroys every object, including those kept across loads, and clears the engine's state (tests start from here).</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go && go.transform.parent == null) go.DestroyNow();
            FlushDestroys();
            behaviours.Clear();
            coroutines.Clear();
            fixedClock = 0;
            Time.ResetClock();
            Application.ResetState();
            Screen.ResetState();
            SceneManagement.SceneManager.ResetState();
            Resetting?.Invoke();
        }
    }
}
