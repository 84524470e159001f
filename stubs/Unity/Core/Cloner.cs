// Stand-in for Unity's Object.Instantiate: copies a hierarchy with its serialized fields (public or
// [SerializeField], [Serializable] classes by value), remaps references into the copy, then wakes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Vector3? position, Quaternion? rotation, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            if (original is GameObject || original is Component)
            {
                GameObject srcRoot = original is Component comp ? comp.gameObject : (GameObject)original;
                var pairs = new List<(Object, Object)>();
                GameObject root = CloneTree(srcRoot, null, map, pairs);
                foreach ((Object src, Object dst) in pairs) CopyFields(src, dst, map);
                root.name = srcRoot.name + "(Clone)";
                Transform rt = root.transform;
                if (parent == null || worldPositionStays)
                {
                    rt.position = srcRoot.transform.position;
                    rt.rotation = srcRoot.transform.rotation;
                }
                if (parent != null) rt.SetParent(parent, worldPositionStays);
                if (position.HasValue) rt.position = position.Value;
                if (rotation.HasValue) rt.rotation = rotation.Value;
                FinishBuild(root);
                EngineLoop.RefreshActivation(root);
                return map[original];
            }
            Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, map);
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Transform parentClone, Dictionary<Object, Object> map, List<(Object, Object)> pairs)
        {
            var dst = new GameObject(src.name, true);
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.SetActiveSilently(src.activeSelf);
            map[src] = dst;
            map[src.transform] = dst.transform;
            pairs.Add((src.transform, dst.transform));
            if (parentClone != null) dst.transform.SetParent(parentClone, false);
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.Attach(dst);
                dst.m_components.Add(cc);
                if (cc is MonoBehaviour mb) EngineLoop.RegisterBehaviour(mb);
                map[c] = cc;
                pairs.Add((c, cc));
            }
            for (int i = 0; i < src.transform.childCount; i++) CloneTree(src.transform.GetChild(i).gameObject, dst.transform, map, pairs);
            return dst;
        }

        private static void FinishBuild(GameObject go)
        {
            go.m_building = false;
            for (int i = 0; i < go.transform.childCount; i++) FinishBuild(go.transform.GetChild(i).gameObject);
        }

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute)) && (f.IsPublic || f.IsDefined(typeof(SerializeField))) && IsSerializableType(f.FieldType))
                        list.Add(f);
            return s_fields[type] = list.ToArray();
        }

        private static bool IsSerializableType(Type t)
        {
            // Any struct counts as serializable here, even one without [Serializable], so its
            // fields are copied into the clone; Unity does not serialize such a struct and would
            // leave the field at the value the new component starts with.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return IsSerializableType(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0]);
            return t.IsClass && !t.IsAbstract && t.IsDefined(typeof(SerializableAttribute), false);
        }

        private static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth));
        }

        private static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            // The copy follows the value's runtime type, while Unity serializes a plain field by
            // its declared type. So an instance of a derived class is copied whole here, but in
            // Unity it would come back as the base class.
            Type vt = value.GetType();
            if (vt.IsValueType || value is string) return value;
            if (depth > 10) return null;
            if (value is Array arr)
            {
                Type et = vt.GetElementType();
                Array copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), et, map, depth + 1), i);
                return copy;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = vt.GetGenericArguments()[0];
                var list = (IList)Activator.CreateInstance(vt);
                foreach (object e in (IList)value) list.Add(CopyValue(e, et, map, depth + 1));
                return list;
            }
            if (!vt.IsDefined(typeof(SerializableAttribute), false)) return null;
            object inst = vt.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(vt, true)
                : RuntimeHelpers.GetUninitializedObject(vt);
            CopyFields(value, inst, map, depth + 1);
            return inst;
        }
    }
}
