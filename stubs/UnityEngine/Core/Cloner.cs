// Stand-in for Unity's serialization rules as used by Instantiate and JsonUtility (see README):
// which fields count as serialized, deep copies with Object references remapped inside the clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class SerialFields
    {
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Assembly s_Engine = typeof(Object).Assembly;

        /// <summary>Engine stand-in types (this assembly) keep all their state; game types follow Unity's rules.</summary>
        internal static bool IsEngineType(Type t) { return t.Assembly == s_Engine; }

        static bool IsFrameworkType(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns == "System" || ns.StartsWith("System.") || ns.StartsWith("Microsoft.");
        }

        internal static bool IsListType(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

        internal static bool IsSerializableType(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType());
            if (IsListType(t)) return IsSerializableType(t.GetGenericArguments()[0]);
            if (t.IsPointer || t.IsByRef || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            if (IsFrameworkType(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Nullable<>)) return false;
            if (IsEngineType(t)) return !typeof(IEnumerable).IsAssignableFrom(t) || t.IsValueType;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        /// <summary>The serialized instance fields of a type, base classes first, stopping at the core base types.</summary>
        internal static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            }
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && !IsCoreBase(t); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            List<FieldInfo> list = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                bool engine = IsEngineType(t);
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
#pragma warning disable SYSLIB0050 // [NonSerialized] is how Unity scripts opt out of serialization
                    if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
#pragma warning restore SYSLIB0050
                    // Interface and abstract field types fail this check even with
                    // [SerializeReference], which Unity does serialize. Here such fields keep
                    // whatever value the clone's field initializer gave them.
                    if (!IsSerializableType(f.FieldType)) continue;
                    bool include = engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
                    if (include) list.Add(f);
                }
            }
            FieldInfo[] result = list.ToArray();
            lock (s_Fields)
            {
                s_Fields[type] = result;
            }
            return result;
        }

        static bool IsCoreBase(Type t)
        {
            return t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
                || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(GameObject);
        }

        internal static object NewInstance(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            try
            {
                return Activator.CreateInstance(t, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(t);
            }
        }

        /// <summary>Deep copy of a serialized value; Object references are looked up in map (else kept).</summary>
        internal static object Copy(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            // Null stays null in this stub. Unity's serializer gives a null array, list or
            // [Serializable] class field a new empty or default instance, and leaves only Object
            // references null.
            if (value == null) return null;
            if (value is Object o)
            {
                if (map != null && map.TryGetValue(o, out Object mapped)) return mapped;
                return o;
            }
            // The value's runtime type decides what is copied, so a derived object in a base-typed
            // field keeps its type and extra fields. Outside [SerializeReference], Unity
            // serializes by the field's declared type and drops the derived part.
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return value;
            if (depth > 10) return null;
            if (t.IsArray)
            {
                Array src = (Array)value;
                Type elem = t.GetElementType();
                Array dst = Array.CreateInstance(elem, src.Length);
                for (int i = 0; i < src.Length; i++) dst.SetValue(Copy(src.GetValue(i), elem, map, depth + 1), i);
                return dst;
            }
            if (IsListType(t))
            {
                IList src = (IList)value;
                IList dst = (IList)Activator.CreateInstance(t);
                Type elem = t.GetGenericArguments()[0];
                foreach (object item in src) dst.Add(Copy(item, elem, map, depth + 1));
                return dst;
            }
            if (!IsSerializableType(t)) return value;
            // Each occurrence gets its own copy, so two [SerializeReference] fields that share one
            // object end up with separate objects. Unity keeps that sharing inside the clone.
            object copy = t.IsValueType ? value : NewInstance(t);
            CopyFields(value, copy, t, map, depth + 1);
            return copy;
        }

        internal static void CopyFields(object src, object dst, Type t, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(t))
            {
                f.SetValue(dst, Copy(f.GetValue(src), f.FieldType, map, depth));
            }
        }
    }

    internal static class Cloner
    {
        /// <summary>Instantiate of a GameObject hierarchy: fresh components, copied serialized fields, remapped references.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, bool worldStays, bool setPose,
            Vector3 position, Quaternion rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
            List<GameObject> sources = new List<GameObject>();
            GameObject.CollectSubtree(source.transform, sources);
            bool asset = PrefabScope.IsActive;

            // 1. Objects and transforms, inactive roots while building so nothing gets messages early.
            List<GameObject> clones = new List<GameObject>(sources.Count);
            foreach (GameObject src in sources)
            {
                GameObject clone = GameObject.CreateWithTransform(src.m_Name, src.m_Transform.GetType());
                clone.m_ActiveSelf = src.m_ActiveSelf;
                clone.m_Tag = src.m_Tag;
                clone.m_Layer = src.m_Layer;
                clone.isStatic = src.isStatic;
                clone.hideFlags = src.hideFlags;
                map[src] = clone;
                map[src.m_Transform] = clone.m_Transform;
                clones.Add(clone);
            }
            GameObject root = clones[0];
            bool rootWasActive = root.m_ActiveSelf;
            root.m_ActiveSelf = false;

            for (int i = 0; i < sources.Count; i++)
            {
                Transform st = sources[i].m_Transform, ct = clones[i].m_Transform;
                ct.m_LocalPosition = st.m_LocalPosition;
                ct.m_LocalRotation = st.m_LocalRotation;
                ct.m_LocalScale = st.m_LocalScale;
                if (i > 0)
                {
                    Transform cp = (Transform)map[st.m_Parent];
                    ct.m_Parent = cp;
                    cp.m_Children.Add(ct);
                }
            }

            // 2. Components, created fresh (field initializers run).
            List<(Component src, Component dst)> pairs = new List<(Component, Component)>();
            for (int i = 0; i < sources.Count; i++)
            {
                foreach (Component sc in sources[i].m_Components)
                {
                    if (sc.m_Destroyed) continue;
                    if (sc is Transform)
                    {
                        pairs.Add((sc, clones[i].m_Transform));
                        continue;
                    }
                    Component cc;
                    try
                    {
                        cc = (Component)Activator.CreateInstance(sc.GetType(), true);
                    }
                    catch (TargetInvocationException e)
                    {
                        Debug.LogException(e.InnerException ?? e);
                        continue;
                    }
                    cc.m_GameObject = clones[i];
                    clones[i].m_Components.Add(cc);
                    map[sc] = cc;
                    pairs.Add((sc, cc));
                }
            }

            // 3. Serialized fields, with references into the source hierarchy remapped.
            foreach (var (sc, cc) in pairs)
            {
                if (sc is Behaviour sb) ((Behaviour)cc).m_Enabled = sb.m_Enabled;
                SerialFields.CopyFields(sc, cc, sc.GetType(), map, 0);
            }

            // 4. Placement.
            Transform rt = root.m_Transform;
            if (parent != null)
            {
                if (setPose || !worldStays)
                {
                    rt.m_Parent = parent;
                    parent.m_Children.Add(rt);
                    if (setPose)
                    {
                        rt.position = position;
                        rt.rotation = rotation;
                    }
                }
                else
                {
                    // instantiateInWorldSpace: the source's world pose is kept under the new parent.
                    Vector3 p = source.transform.position;
                    Quaternion r = source.transform.rotation;
                    rt.m_Parent = parent;
                    parent.m_Children.Add(rt);
                    rt.position = p;
                    rt.rotation = r;
                }
            }
            else if (setPose)
            {
                rt.m_LocalPosition = position;
                rt.m_LocalRotation = Quaternion.Normalize(rotation);
            }
            root.m_Name = source.m_Name + "(Clone)";
            if (!asset && parent != null && parent.m_GameObject.m_IsPrefabAsset)
            {
                foreach (GameObject c in clones)
                {
                    c.m_IsPrefabAsset = true;
                    EngineLoop.UnregisterGameObject(c);
                }
                asset = true;
            }

            // 5. Hooks, then activation (Awake/OnEnable) once the whole clone is built.
            root.m_ActiveSelf = rootWasActive;
            foreach (var (sc, cc) in pairs)
            {
                if (cc is Transform) continue;
                try
                {
                    cc.OnAttached();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, cc);
                }
            }
            if (!asset && root.activeInHierarchy && !EngineLoop.s_Deferring)
            {
                foreach (GameObject c in clones) EngineLoop.ActivateGameObject(c);
            }
            return root;
        }

        /// <summary>Instantiate of a non-GameObject asset (ScriptableObject, Material, Mesh ...).</summary>
        internal static Object CloneAsset(Object original)
        {
            Type t = original.GetType();
            ConstructorInfo copyCtor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { t }, null);
            Object copy;
            if (copyCtor != null && !(original is ScriptableObject))
            {
                copy = (Object)copyCtor.Invoke(new object[] { original });
            }
            else
            {
                copy = (Object)SerialFields.NewInstance(t);
                SerialFields.CopyFields(original, copy, t, null, 0);
            }
            copy.hideFlags = original.hideFlags;
            if (copy is ScriptableObject so) so.SendAwakeAndEnable();
            return copy;
        }

        internal sealed class ReferenceComparer : IEqualityComparer<Object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(Object x, Object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(Object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
