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
        private static long nextSeq;
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Routines = new List<Coroutine>();
        private bool awoken, onEnabled, started;
        private long seq;

        internal bool Running => onEnabled && !destroyed;

        internal override void OnAttached()
        {
            seq = ++nextSeq;
            Live.Add(this);
        }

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
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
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

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Routines.Add(coroutine);
            coroutine.Advance();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.owner == this) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Routines) if (c.owner == this) c.done = true;
        }

        internal static void RunFrame()
        {
            List<MonoBehaviour> frame = Live.Where(b => b.Running).OrderBy(b => b.Order).ThenBy(b => b.seq).ToList();
            foreach (MonoBehaviour b in frame)
            {
                if (!b.Running) continue;
                if (!b.started)
                {
                    b.started = true;
                    b.Send("Start");
                }
                if (b.Running) b.Send("Update");
            }
            foreach (Coroutine c in Routines.ToArray())
                if (!c.done && c.Ready()) c.Advance();
            Routines.RemoveAll(c => c.done);
            Animator.Advance(Time.deltaTime);
            foreach (MonoBehaviour b in frame)
                if (b.Running && b.started) b.Send("LateUpdate");
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;
        public int order { get; }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waiting;
        private int yieldFrame;
        private float resumeAt;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal bool Ready()
        {
            if (!owner || !owner.gameObject.activeInHierarchy)
            {
                done = true;
                return false;
            }
            if (yieldFrame >= Time.frameCount) return false;
            switch (waiting)
            {
                case WaitForSeconds _: return Time.time >= resumeAt;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            while (!done)
            {
                if (stack.Count == 0)
                {
                    done = true;
                    return;
                }
                IEnumerator top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!moved)
                {
                    stack.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }
                waiting = top.Current;
                yieldFrame = Time.frameCount;
                if (waiting is WaitForSeconds wait) resumeAt = Time.time + wait.seconds;
                return;
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        // Runs one frame: time advances, pending loads finish, bodies move, then Update,
        // coroutines, animators and LateUpdate run on live behaviours.
        public static void Step(float deltaTime)
        {
            frameCount++;
            unscaledTime += deltaTime;
            Time.deltaTime = deltaTime;
            time += Time.deltaTime;
            AsyncOperation.CompleteDue();
            Rigidbody.Integrate(Time.deltaTime);
            MonoBehaviour.RunFrame();
        }
    }
}
