// Stand-in for the Unity engine: the copying behind Object.Instantiate. A GameObject is cloned
// with its whole hierarchy; each component is made anew and its serialized fields copied as
// Unity's serializer would (public or [SerializeField], not [NonSerialized], of serializable
// types), with references into the cloned hierarchy pointed at the clones. The engine's own
// components (this assembly) have all their fields copied, as their native state would be.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
	static class ObjectCloner
	{
		const int kMaxDepth = 10;
		const BindingFlags kFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
		static readonly Assembly s_EngineAssembly = typeof(Object).Assembly;
		static readonly Dictionary<Type, FieldInfo[]> s_FieldCache = new Dictionary<Type, FieldInfo[]>();

		internal static Object Clone(Object original, Vector3? position, Quaternion? rotation)
		{
			if (ReferenceEquals(original, null) || original.m_Destroyed)
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject go = original as GameObject;
			Component comp = original as Component;
			if (go == null && comp != null)
				go = comp.gameObject;
			if (go == null)
				return CloneAsset(original);

			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
			List<KeyValuePair<Component, Component>> pairs = new List<KeyValuePair<Component, Component>>();
			GameObject clone = CloneHierarchy(go, map, pairs);
			clone.name = go.name + "(Clone)";
			foreach (KeyValuePair<Component, Component> p in pairs)
			{
				CopyFields(p.Key, p.Value, map);
				Behaviour b = p.Key as Behaviour;
				if (b != null)
					((Behaviour)p.Value).m_Enabled = b.m_Enabled;
			}

			if (position.HasValue)
			{
				clone.m_Transform.position = position.Value;
				clone.m_Transform.rotation = rotation.Value;
			}

			clone.m_ActiveSelf = go.m_ActiveSelf;
			if (clone.activeInHierarchy)
				Engine.OnActiveInHierarchyChanged(clone, true);

			if (comp != null)
			{
				Object mapped;
				return map.TryGetValue(comp, out mapped) ? mapped : null;
			}
			return clone;
		}

		/// <summary>Clones the hierarchy; the new root is left inactive (no messages) until the caller activates it.</summary>
		static GameObject CloneHierarchy(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			GameObject dst = new GameObject(src.name, src.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
			// Keep the clone from waking while it is built: it activates once complete.
			dst.m_ActiveSelf = false;
			map[src] = dst;
			dst.tag = src.tag;
			dst.layer = src.layer;
			dst.isStatic = src.isStatic;
			dst.hideFlags = src.hideFlags;
			map[src.m_Transform] = dst.m_Transform;
			pairs.Add(new KeyValuePair<Component, Component>(src.m_Transform, dst.m_Transform));
			foreach (Component c in src.m_Components)
			{
				if (c is Transform || c.m_Destroyed)
					continue;
				Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.m_GameObject = dst;
				dst.m_Components.Add(copy);
				Engine.RegisterComponent(copy);
				map[c] = copy;
				pairs.Add(new KeyValuePair<Component, Component>(c, copy));
			}
			foreach (Transform child in src.m_Transform.m_Children)
			{
				GameObject childClone = CloneHierarchy(child.m_GameObject, map, pairs);
				childClone.m_Transform.SetParent(dst.m_Transform, false);
				childClone.m_ActiveSelf = child.m_GameObject.m_ActiveSelf;
			}
			return dst;
		}

		static Object CloneAsset(Object original)
		{
			Object copy = (Object)CreateBlank(original.GetType());
			Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceComparer.Instance);
			map[original] = copy;
			CopyFields(original, copy, map);
			copy.name = original.name + "(Clone)";
			return copy;
		}

		/// <summary>A new object of the type from its parameterless constructor, or with no constructor run when it has none.</summary>
		static object CreateBlank(Type type)
		{
			try
			{
				return Activator.CreateInstance(type, true);
			}
			catch (MissingMethodException)
			{
				return FormatterServices.GetUninitializedObject(type);
			}
		}

		static FieldInfo[] Fields(Type type)
		{
			FieldInfo[] fields;
			if (s_FieldCache.TryGetValue(type, out fields))
				return fields;
			List<FieldInfo> list = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
			{
				if (t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour))
					continue;
				bool engine = t.Assembly == s_EngineAssembly;
				foreach (FieldInfo f in t.GetFields(kFields))
				{
					if (!IsCopied(f, engine))
						continue;
					if (t == typeof(Transform) || t == typeof(RectTransform))
					{
						// Hierarchy links are rebuilt by the cloner; only the local values are copied.
						if (f.Name == "m_Parent" || f.Name == "m_Children")
							continue;
					}
					list.Add(f);
				}
			}
			fields = list.ToArray();
			s_FieldCache[type] = fields;
			return fields;
		}

		/// <summary>Every field of the engine's own types; a script's serialized fields (public or [SerializeField], not readonly, of a serializable type).</summary>
		static bool IsCopied(FieldInfo f, bool engine)
		{
			if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false))
				return false;
			if (typeof(Delegate).IsAssignableFrom(f.FieldType))
				return false;
			if (engine)
				return true;
			return !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializableType(f.FieldType);
		}

		static bool IsSerializableType(Type t)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal))
				return true;
			if (typeof(Object).IsAssignableFrom(t))
				return true;
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializableElement(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableElement(t.GetGenericArguments()[0]);
			if (t.IsInterface || t.IsAbstract || t.IsPointer)
				return false;
			if (t.Assembly == s_EngineAssembly && t.IsValueType)
				return true;
			return t.IsDefined(typeof(SerializableAttribute), false) && !(t.IsGenericType && t.Assembly != s_EngineAssembly && t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal));
		}

		static bool IsSerializableElement(Type t)
		{
			if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
				return false;
			return IsSerializableType(t);
		}

		static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
		{
			foreach (FieldInfo f in Fields(src.GetType()))
			{
				object value = f.GetValue(src);
				bool engine = f.DeclaringType.Assembly == s_EngineAssembly;
				object copied;
				if (TryCopyValue(value, map, 0, engine, out copied))
					f.SetValue(dst, copied);
			}
		}

		/// <summary>The value as a clone should hold it; false when the new object's own value should stay.</summary>
		static bool TryCopyValue(object value, Dictionary<Object, Object> map, int depth, bool engineField, out object result)
		{
			result = null;
			// A null value stays null here, also in a field whose type is a serializable class;
			// Unity's serializer has no null for such classes and gives the clone a new default
			// instance there instead.
			if (value == null)
				return true;
			if (value is Object)
			{
				Object mapped;
				result = map.TryGetValue((Object)value, out mapped) ? mapped : value;
				return true;
			}
			Type t = value.GetType();
			if (t.IsPrimitive || t.IsEnum || value is string || value is decimal)
			{
				result = value;
				return true;
			}
			if (depth >= kMaxDepth)
				return false;
			Array array = value as Array;
			if (array != null)
			{
				if (array.Rank != 1)
					return false;
				Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
				for (int i = 0; i < array.Length; i++)
				{
					object item;
					if (TryCopyValue(array.GetValue(i), map, depth + 1, engineField, out item))
						copy.SetValue(item, i);
					else if (engineField)
						copy.SetValue(array.GetValue(i), i);
				}
				result = copy;
				return true;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)value;
				IList copy = (IList)Activator.CreateInstance(t, list.Count);
				foreach (object o in list)
				{
					object item;
					if (TryCopyValue(o, map, depth + 1, engineField, out item))
						copy.Add(item);
					else
						copy.Add(engineField ? o : null);
				}
				result = copy;
				return true;
			}
			if (t.IsValueType)
			{
				// A struct without reference fields is copied whole here, private and
				// [NonSerialized] fields included, whereas Unity's serializer would carry over
				// only its serialized fields and leave the others at their defaults.
				if (t.Assembly == s_EngineAssembly || !HasReferenceFields(t))
				{
					result = value;
					return true;
				}
				object boxed = FormatterServices.GetUninitializedObject(t);
				CopyNested(value, boxed, map, depth + 1);
				result = boxed;
				return true;
			}
			if (t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && (t.Namespace == null || !t.Namespace.StartsWith("System", StringComparison.Ordinal)))
			{
				object copy = CreateBlank(t);
				CopyNested(value, copy, map, depth + 1);
				result = copy;
				return true;
			}
			// Anything else (events, delegates, dictionaries, ...) keeps the value the new object's constructor gave it.
			return false;
		}

		static bool HasReferenceFields(Type t)
		{
			foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (!f.FieldType.IsValueType)
					return true;
			}
			return false;
		}

		static void CopyNested(object src, object dst, Dictionary<Object, Object> map, int depth)
		{
			bool engine = src.GetType().Assembly == s_EngineAssembly;
			for (Type t = src.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(kFields))
				{
					if (!IsCopied(f, engine))
						continue;
					object copied;
					if (TryCopyValue(f.GetValue(src), map, depth, engine, out copied))
						f.SetValue(dst, copied);
				}
			}
		}

		sealed class ReferenceComparer : IEqualityComparer<Object>
		{
			public static readonly ReferenceComparer Instance = new ReferenceComparer();

			public bool Equals(Object x, Object y)
			{
				return ReferenceEquals(x, y);
			}

			public int GetHashCode(Object obj)
			{
				return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
			}
		}
	}
}
