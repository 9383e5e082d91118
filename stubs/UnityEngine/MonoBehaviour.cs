// Stand-in for Unity's Behaviour, MonoBehaviour (lifecycle messages, coroutines), Time and the
// player loop; Time.Step(deltaTime) runs one frame (the one member Unity itself does not have).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        [SerializeField] private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (this is MonoBehaviour b) MonoBehaviour.Sync(b);
            }
        }

        public bool isActiveAndEnabled => !destroyed && m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        private bool awoken, onEnabled;

        internal bool Running => onEnabled && !destroyed;

        internal override void OnAttached() => Live.Add(this);

        internal override void Kill()
        {
            base.Kill();
            Live.Remove(this);
            StopAllCoroutines();
        }

        internal static void Sync(MonoBehaviour b)
        {
            if (b.destroyed) return;
            bool active = b.gameObject.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                b.Send("Awake");
                if (b.destroyed) return;
                active = b.gameObject.activeInHierarchy;
            }
            bool want = active && b.enabled;
            if (want && !b.onEnabled)
            {
                b.onEnabled = true;
                b.Send("OnEnable");
            }
            else if (!want && b.onEnabled)
            {
                b.Disable();
            }
            if (!active) b.StopAllCoroutines();
        }

        internal void Disable()
        {
            if (!onEnabled) return;
            onEnabled = false;
            Send("OnDisable");
        }

        internal void SendDestroy()
        {
            if (!awoken) return;
            awoken = false;
            Send("OnDestroy");
        }

        internal void Send(string message)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            method?.Invoke(this, null);
        }

        private int Order
        {
            get
            {
                Type type = GetType();
                if (!Orders.TryGetValue(type, out int order))
                    Orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
                return order;
            }
        }

        /// <summary>
        /// The coroutine starts here even when the owner's GameObject is inactive, while Unity
        /// refuses to start a coroutine on an inactive GameObject and logs an error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            Routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Routines) if (c.owner == this) c.done = true;
        }

        internal static void RunFrame()
        {
            // Live is in the order the behaviours were added; the sort keeps that order within one execution order.
            List<MonoBehaviour> frame = Live.Where(b => b.Running).OrderBy(b => b.Order).ToList();
            // This loop sends no Start message before a behaviour's first Update, unlike Unity,
            // which calls Start once before that first Update.
            foreach (MonoBehaviour b in frame)
                if (b.Running) b.Send("Update");
            foreach (Coroutine c in Routines.ToArray())
                if (!c.done && c.Ready()) c.Advance();
            Routines.RemoveAll(c => c.done);
            Animator.Advance(Time.deltaTime);
            foreach (MonoBehaviour b in frame)
                if (b.Running) b.Send("LateUpdate");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    // Runs its routine up to each yield. The plug-in's routines yield loads (AsyncOperation) only,
    // and go on once the load is done.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        /// <summary>
        /// A routine that yields null or a wait object fails here, with a NullReferenceException
        /// for null and an InvalidCastException for other types, while Unity would wait a frame or
        /// the given time.
        /// </summary>
        internal bool Ready() => ((AsyncOperation)routine.Current).isDone;

        internal void Advance()
        {
            if (!routine.MoveNext()) done = true;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }

        // Runs one frame: time advances, pending loads finish, bodies move, then Update,
        // coroutines, animators and LateUpdate run on live behaviours.
        public static void Step(float deltaTime)
        {
            unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            time += Time.deltaTime;
            AsyncOperation.CompleteDue();
            Rigidbody.Integrate(Time.deltaTime);
            MonoBehaviour.RunFrame();
        }
    }
}
