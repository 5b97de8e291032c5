// Stand-in for the Unity engine: UnityEngine.Object, the base of every engine object.
// Unity's "== null" is true for a destroyed object; the bool conversion tests the same.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>Flags that hide an object from the editor or keep it from being saved (held only).</summary>
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61,
	}

	/// <summary>Base class of every object the engine knows about.</summary>
	public class Object
	{
		static int s_NextInstanceId = 1;

		readonly int m_InstanceId;
		internal bool m_Destroyed;
		internal bool m_DestroyPending;
		string m_Name;

		public Object()
		{
			m_InstanceId = s_NextInstanceId++;
			m_Name = "";
		}

		/// <summary>The object's name; for a component, the name of its GameObject.</summary>
		public virtual string name
		{
			get { return m_Name; }
			set { m_Name = value ?? ""; }
		}

		public HideFlags hideFlags { get; set; }

		/// <summary>True while the object has not been destroyed.</summary>
		internal bool IsAlive
		{
			get { return !m_Destroyed; }
		}

		public override string ToString()
		{
			return name + " (" + GetType().FullName + ")";
		}

		public override bool Equals(object other)
		{
			if (!ReferenceEquals(other, null) && !(other is Object))
				return false;
			return CompareBaseObjects(this, other as Object);
		}

		public override int GetHashCode()
		{
			return m_InstanceId;
		}

		static bool CompareBaseObjects(Object x, Object y)
		{
			bool xNull = ReferenceEquals(x, null);
			bool yNull = ReferenceEquals(y, null);
			if (xNull && yNull)
				return true;
			if (yNull)
				return !x.IsAlive;
			if (xNull)
				return !y.IsAlive;
			return ReferenceEquals(x, y);
		}

		public static bool operator ==(Object x, Object y)
		{
			return CompareBaseObjects(x, y);
		}

		public static bool operator !=(Object x, Object y)
		{
			return !CompareBaseObjects(x, y);
		}

		public static implicit operator bool(Object exists)
		{
			return !CompareBaseObjects(exists, null);
		}

		// ---- Instantiate ----

		public static Object Instantiate(Object original)
		{
			return ObjectCloner.Clone(original, null, null);
		}

		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)ObjectCloner.Clone(original, null, null);
		}

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
		{
			return (T)ObjectCloner.Clone(original, position, rotation);
		}

		// ---- Destroy ----

		/// <summary>Destroys the object at the end of the frame (or t seconds later).</summary>
		public static void Destroy(Object obj)
		{
			Destroy(obj, 0f);
		}

		public static void Destroy(Object obj, float t)
		{
			if (CanDestroy(obj))
				Engine.ScheduleDestroy(obj, t);
		}

		public static void DestroyImmediate(Object obj)
		{
			DestroyImmediate(obj, false);
		}

		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (CanDestroy(obj))
				Engine.DestroyNow(obj);
		}

		/// <summary>False for null and for a Transform (logged: its GameObject is what gets destroyed).</summary>
		static bool CanDestroy(Object obj)
		{
			if (ReferenceEquals(obj, null))
				return false;
			if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not allowed; destroy the GameObject instead (" + obj.name + ").");
				return false;
			}
			return true;
		}

		/// <summary>Called when the object is destroyed; the engine's own types tear down here.</summary>
		internal virtual void OnDestroyInternal()
		{
			m_Destroyed = true;
		}

		/// <summary>There are no scene loads, so this only checks the object is a root.</summary>
		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (go == null && target is Component)
				go = ((Component)target).gameObject;
			if (go != null && go.transform.parent != null)
				Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects.");
		}

		// ---- Find ----

		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object o in Engine.EnumerateLiveObjects(type))
				return o;
			return null;
		}

		public static T[] FindObjectsOfType<T>() where T : Object
		{
			List<T> result = new List<T>();
			foreach (Object o in Engine.EnumerateLiveObjects(typeof(T)))
				result.Add((T)o);
			return result.ToArray();
		}
	}
}
