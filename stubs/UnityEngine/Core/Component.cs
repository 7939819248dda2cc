// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour: the script messages and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public bool CompareTag(string value) => gameObject.CompareTag(value);

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform destroys its whole GameObject here, while Unity refuses with
            // an error and keeps both.
            if (this is Transform) { gameObject.DestroyNow(); return; }
            if (this is Behaviour b) b.Destroyed(gameObject.activeInHierarchy);
            destroyed = true;
            gameObject.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool awoken, running, started;
        Dictionary<string, Action> messages;

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (!awoken || destroyed || !gameObject.activeInHierarchy) return;
                if (value) Enable(); else Disable();
            }
        }
        public bool isActiveAndEnabled => enabledValue && awoken && !destroyed && gameObject.activeInHierarchy;

        /// <summary>The stand-in's hooks for engine components (Camera, NavMeshAgent, Canvas...).</summary>
        internal virtual void EngineEnable() { }
        internal virtual void EngineDisable() { }

        internal void Activated()
        {
            if (!awoken)
            {
                awoken = true;
                Send("Awake");
                if (destroyed || !gameObject.activeInHierarchy) return;
            }
            if (enabledValue && !running) Enable();
        }

        internal void Deactivated()
        {
            if (running) Disable();
            StandIn.Loop.StopCoroutines(this);
        }

        internal void Destroyed(bool wasActive)
        {
            if (running) Disable();
            StandIn.Loop.StopCoroutines(this);
            if (awoken) Send("OnDestroy");
        }

        void Enable()
        {
            running = true;
            EngineEnable();
            StandIn.Loop.Register(this);
            Send("OnEnable");
        }

        void Disable()
        {
            running = false;
            StandIn.Loop.Unregister(this);
            Send("OnDisable");
            EngineDisable();
        }

        internal object Send(string message)
        {
            Action call = Message(message);
            if (call == null) return null;
            try { call(); }
            catch (Exception e) { Debug.LogException(e, this); }
            return null;
        }

        internal Action Message(string message)
        {
            messages ??= new Dictionary<string, Action>();
            if (messages.TryGetValue(message, out Action call)) return call;
            MethodInfo method = MessageMethod(GetType(), message);
            if (method != null && method.ReturnType == typeof(void)) call = (Action)Delegate.CreateDelegate(typeof(Action), this, method);
            else if (method != null && method.ReturnType == typeof(IEnumerator) && this is MonoBehaviour mb)
                call = () => mb.StartCoroutine((IEnumerator)method.Invoke(this, null));
            return messages[message] = call;
        }

        static readonly Dictionary<(Type, string), MethodInfo> methodCache = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo MessageMethod(Type type, string message, params Type[] args)
        {
            if (methodCache.TryGetValue((type, message + args.Length), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Behaviour); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (found != null) break;
            }
            return methodCache[(type, message + args.Length)] = found;
        }

        /// <summary>Sends a message with one argument, as OnCollisionEnter(Collision) or OnApplicationPause(bool).</summary>
        internal void Send(string message, object argument)
        {
            // Only a method taking exactly this argument's type is found; Unity also calls such a
            // message when it is declared with no parameter, as OnCollisionEnter().
            MethodInfo method = MessageMethod(GetType(), message, argument.GetType());
            if (method == null) return;
            try { method.Invoke(this, new[] { argument }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException, this); }
        }

        internal int ExecutionOrder => StandIn.Loop.OrderOf(GetType());
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return StandIn.Loop.StartCoroutine(this, routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
    }
}
