// Stand-in for Unity's UnityEngine.Object, ScriptableObject, Debug and the attributes the code uses:
// destroyed objects compare equal to null, and Instantiate deep-copies as Unity does.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;
        private string m_name = "";
        internal bool m_destroyed;

        public virtual string name
        {
            get => m_name;
            set => m_name = value ?? "";
        }

        public int GetInstanceID() => m_instanceId;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !IsNull(o);

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));

        public override int GetHashCode() => m_instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            EngineLoop.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            EngineLoop.DestroyNow(obj);
        }

        /// <summary>
        /// An empty body: Unity moves the target to a scene that survives scene loads, and nothing
        /// of the kind happens here.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Called when the object is really destroyed; subclasses detach themselves.</summary>
        internal virtual void OnObjectDestroyed() => m_destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, null, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, null, null, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, position, rotation, null, true);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, position, rotation, parent, true);

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, null, null, false);

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in EngineLoop.LiveObjects())
            {
                if (!go.activeInHierarchy) continue;
                T c = go.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var list = new List<T>();
            foreach (GameObject go in EngineLoop.LiveObjects())
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            // No Awake or OnEnable runs on the new instance, unlike Unity's CreateInstance, which
            // calls both.
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            return so;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;

        internal static void Log(LogType type, string message, string trace)
        {
            Console.WriteLine("[" + type + "] " + message);
            logMessageReceived?.Invoke(message, trace ?? "", type);
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Application.Log(LogType.Warning, message?.ToString(), null);
        public static void LogError(object message) => Application.Log(LogType.Error, message?.ToString(), null);
        public static void LogException(Exception exception) => Application.Log(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.ToString());
    }
}
