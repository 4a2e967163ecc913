// Stand-in for Unity's Object.Instantiate (Unity engine): copies a hierarchy and its components' fields, remapping references into the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is ScriptableObject || !(original is GameObject) && !(original is Component))
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, new Dictionary<object, object>());
                copy.m_Name = original.m_Name + "(Clone)";
                if (copy is ScriptableObject so) HostLoop.AwakeScriptable(so);
                return copy;
            }
            GameObject srcRoot = original is GameObject g ? g : ((Component)original).m_GameObject;
            Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject dstRoot;
            HostLoop.BeginDefer();
            try
            {
                dstRoot = CopyTree(srcRoot, null, map);
                dstRoot.m_Name = srcRoot.m_Name + "(Clone)";
                foreach (KeyValuePair<object, object> kv in new List<KeyValuePair<object, object>>(map))
                {
                    if (kv.Key is Component sc && !(sc is Transform)) CopyFields(sc, kv.Value, map);
                }
                Transform t = dstRoot.Tr;
                Transform srcT = srcRoot.Tr;
                if (position.HasValue)
                {
                    // Position and rotation given: they are world values, under the parent if any.
                    if (parent != null) t.SetParent(parent, false);
                    t.rotation = rotation ?? Quaternion.identity;
                    t.position = position.Value;
                }
                else if (parent != null)
                {
                    if (worldSpace)
                    {
                        t.m_LocalPosition = srcT.position;
                        t.m_LocalRotation = srcT.rotation;
                        t.m_LocalScale = srcT.lossyScale;
                        t.SetParent(parent, true);
                    }
                    else
                    {
                        t.SetParent(parent, false);
                    }
                }
                else
                {
                    t.m_LocalPosition = srcT.position;
                    t.m_LocalRotation = srcT.rotation;
                    t.m_LocalScale = srcT.lossyScale;
                }
            }
            finally
            {
                HostLoop.EndDefer();
            }
            return (Object)map[original];
        }

        private static GameObject CopyTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            Type transformType = src.Tr.GetType();
            GameObject dst = transformType == typeof(Transform) ? new GameObject(src.m_Name) : new GameObject(src.m_Name, transformType);
            dst.m_Layer = src.m_Layer;
            dst.m_Tag = src.m_Tag;
            dst.isStatic = src.isStatic;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            Transform st = src.Tr;
            Transform dt = dst.Tr;
            map[st] = dt;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            if (!(dt.GetType() == typeof(Transform))) CopyFields(st, dt, map);
            if (parent != null)
            {
                dt.m_Parent = parent;
                parent.m_Children.Add(dt);
            }
            // Active state is set before components so an inactive prefab part stays asleep.
            dst.m_ActiveSelf = src.m_ActiveSelf;
            foreach (Component c in src.m_Components)
            {
                if (c.m_Destroyed || c is Transform) continue;
                Component.s_Owner = dst;
                Component nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.m_GameObject = dst;
                dst.m_Components.Add(nc);
                if (nc is Behaviour nb)
                {
                    nb.m_Enabled = ((Behaviour)c).m_Enabled;
                    HostLoop.RegisterClone(nb);
                }
                map[c] = nc;
            }
            foreach (Transform child in st.m_Children)
            {
                if (!child.m_Destroyed) CopyTree(child.m_GameObject, dt, map);
            }
            return dst;
        }

        // Engine types keep their state in private fields, so all are copied; game types copy what Unity serializes.
        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                List<FieldInfo> list = new List<FieldInfo>();
                Assembly engine = typeof(Object).Assembly;
                for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || f.IsLiteral) continue;
                        // A public or [SerializeField] field of a game type is copied whatever its
                        // type. Unity skips fields whose type it cannot serialize, such as
                        // dictionaries, so in Unity the copy keeps its own initial value for them.
                        if (t.Assembly != engine && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false) && !f.IsDefined(typeof(SerializeReference), false)) continue;
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        list.Add(f);
                    }
                }
                FieldInfo[] arr = list.ToArray();
                s_Fields[type] = arr;
                return arr;
            }
        }

        private static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in FieldsOf(src.GetType()))
            {
                object v = f.GetValue(src);
                f.SetValue(dst, CloneValue(v, map, 0));
            }
        }

        private static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            // Here a null value stays null. Unity's serializer cannot keep null in a field of a
            // plain serializable class, so in Unity the copy holds a new default instance there.
            if (v == null) return null;
            if (v is Object uo) return map.TryGetValue(uo, out object m) ? m : uo;
            Type t = v.GetType();
            // Past a nesting depth of 16, the value is shared with the original. Unity's
            // serializer instead stops copying at a depth of 10.
            if (t.IsPrimitive || t.IsEnum || v is string || depth > 16) return v;
            // A struct is kept as one boxed copy, so Object references and lists inside it are
            // neither remapped nor duplicated. Unity copies a serializable struct field by field.
            if (t.IsValueType) return v;
            if (v is Array arr)
            {
                Array copy = (Array)arr.Clone();
                if (!t.GetElementType().IsPrimitive && arr.Rank == 1)
                {
                    for (int i = 0; i < arr.Length; i++) copy.SetValue(CloneValue(arr.GetValue(i), map, depth + 1), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)v;
                IList copy = (IList)Activator.CreateInstance(t, list.Count);
                foreach (object item in list) copy.Add(CloneValue(item, map, depth + 1));
                return copy;
            }
            // Engine state kept in dictionaries and sets is copied too, so the clone doesn't share it.
            if (t.IsGenericType && (t.GetGenericTypeDefinition() == typeof(Dictionary<,>) || t.GetGenericTypeDefinition() == typeof(HashSet<>)))
            {
                Type[] ga = t.GetGenericArguments();
                Type from = ga.Length == 2 ? typeof(IDictionary<,>).MakeGenericType(ga) : typeof(IEnumerable<>).MakeGenericType(ga);
                ConstructorInfo ctor = t.GetConstructor(new[] { from });
                return ctor != null ? ctor.Invoke(new[] { v }) : v;
            }
            // A plain [Serializable] class is copied by value, as Unity's serializer does; other objects are shared.
            if (t.IsDefined(typeof(SerializableAttribute), false) && !t.Assembly.GetName().Name.StartsWith("System") && t.Assembly != typeof(object).Assembly)
            {
                object copy = RuntimeHelpers.GetUninitializedObject(t);
                // Every instance field is copied, including private and [NonSerialized] ones.
                // Unity copies only the fields it serializes.
                foreach (FieldInfo f in AllFields(t)) f.SetValue(copy, CloneValue(f.GetValue(v), map, depth + 1));
                return copy;
            }
            return v;
        }

        private static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!f.IsLiteral) yield return f;
                }
            }
        }
    }

    public static partial class HostLoop
    {
        // A cloned behaviour joins the loop; its Awake comes when the clone is in place (EndDefer).
        internal static void RegisterClone(Behaviour b)
        {
            Register(b);
            if (b.m_GameObject.activeInHierarchy) Activate(b);
        }
    }
}
