// Stand-in for Unity's player loop and Time: the host drives frames with EngineLoop.RunFrame, which
// runs Start, FixedUpdate, Update and LateUpdate on live behaviours and then carries out Destroy.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float due)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void RunFrame(float dt)
        {
            Time.deltaTime = dt;
            // Frame and fixed steps are both dt here, so FixedUpdate runs exactly once per frame,
            // and any fixedDeltaTime the code sets is overwritten on the next frame. Unity runs
            // FixedUpdate on its own fixed step, zero or several times per frame.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            Time.frameCount++;
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_started && mb.m_awoken && mb.isActiveAndEnabled)
                {
                    mb.m_started = true;
                    Call(mb, "Start");
                }
            RunPhase("FixedUpdate");
            RunPhase("Update");
            RunPhase("LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Runs frames of dt until the given number of seconds has passed.</summary>
        public static void RunSeconds(float seconds, float dt = 0.02f)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            for (int i = 0; i < frames; i++) RunFrame(dt);
        }

        private static void RunPhase(string method)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb.m_started && mb.isActiveAndEnabled) Call(mb, method);
        }

        internal static IEnumerable<GameObject> LiveObjects()
        {
            foreach (GameObject go in s_objects.ToArray())
                if (!go.m_destroyed) yield return go;
        }

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void RegisterBehaviour(MonoBehaviour mb) => s_behaviours.Add(mb);

        private static MethodInfo Find(Type type, string method)
        {
            if (s_methods.TryGetValue((type, method), out MethodInfo mi)) return mi;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && mi == null; t = t.BaseType)
                mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            s_methods[(type, method)] = mi;
            return mi;
        }

        private static void Call(MonoBehaviour mb, string method)
        {
            MethodInfo mi = Find(mb.GetType(), method);
            if (mi == null) return;
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        /// <summary>Awake and OnEnable for a component whose object is active in the hierarchy.</summary>
        internal static void Activate(Component c)
        {
            if (!(c is MonoBehaviour mb) || mb.m_destroyed) return;
            if (!mb.m_awoken)
            {
                mb.m_awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabled && !mb.m_onEnableCalled && !mb.m_destroyed && mb.gameObject.activeInHierarchy)
            {
                mb.m_onEnableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        private static void Deactivate(Component c)
        {
            if (c is MonoBehaviour mb && mb.m_onEnableCalled)
            {
                mb.m_onEnableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!(b is MonoBehaviour mb) || !mb.m_awoken || !mb.gameObject.activeInHierarchy) return;
            if (mb.enabled) Activate(mb);
            else Deactivate(mb);
        }

        /// <summary>Brings the subtree's behaviours in line with its active-in-hierarchy state.</summary>
        internal static void RefreshActivation(GameObject go)
        {
            bool now = go.activeInHierarchy;
            if (now != go.m_activeInHierarchyCached)
            {
                go.m_activeInHierarchyCached = now;
                foreach (Component c in go.m_components.ToArray())
                    if (now) Activate(c); else Deactivate(c);
            }
            for (int i = 0; i < go.transform.childCount; i++) RefreshActivation(go.transform.GetChild(i).gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            // A Transform passed to Destroy throws here, while Unity only logs an error and
            // carries on.
            if (obj is Transform) throw new InvalidOperationException("Can't destroy Transform component of '" + obj.name + "'.");
            s_pendingDestroy.Add((obj, Time.time + Mathf.Max(0f, delay)));
        }

        private static void FlushDestroyed()
        {
            var due = new List<Object>();
            for (int i = s_pendingDestroy.Count - 1; i >= 0; i--)
                if (s_pendingDestroy[i].due <= Time.time + 1e-4f)
                {
                    due.Insert(0, s_pendingDestroy[i].obj);
                    s_pendingDestroy.RemoveAt(i);
                }
            foreach (Object o in due) DestroyNow(o);
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyTree(go);
                    go.transform.DetachForDestroy();
                    break;
                case Transform _:
                    throw new InvalidOperationException("Can't destroy Transform component.");
                case Component c:
                    if (c.gameObject.activeInHierarchy) Deactivate(c);
                    if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
                    c.gameObject.RemoveComponent(c);
                    Forget(c);
                    c.OnObjectDestroyed();
                    break;
                default:
                    // A destroyed ScriptableObject gets no OnDisable or OnDestroy call here,
                    // though Unity sends both.
                    obj.OnObjectDestroyed();
                    break;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyTree(go.transform.GetChild(i).gameObject);
            foreach (Component c in go.m_components.ToArray())
            {
                if (go.activeInHierarchy) Deactivate(c);
                if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
                Forget(c);
            }
            s_objects.Remove(go);
            go.OnObjectDestroyed();
        }

        private static void Forget(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
        }
    }
}
