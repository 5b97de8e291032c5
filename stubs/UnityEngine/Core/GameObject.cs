// Stand-in for the Unity engine: GameObject, the holder of components, with active state,
// tag, layer, Find and the component queries.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>An object in the scene: a Transform and the components added to it.</summary>
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_Components = new List<Component>();
		internal Transform m_Transform;
		internal bool m_ActiveSelf = true;
		internal bool m_BeingDestroyed;
		string m_Tag = "Untagged";
		int m_Layer;

		public GameObject(string name) : this(name, Type.EmptyTypes)
		{
		}

		public GameObject(string name, params Type[] components)
		{
			this.name = name ?? "GameObject";
			bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
			m_Transform = rect ? new RectTransform() : new Transform();
			m_Transform.m_GameObject = this;
			m_Components.Add(m_Transform);
			Engine.RegisterGameObject(this);
			if (components != null)
			{
				foreach (Type t in components)
				{
					if (!typeof(Transform).IsAssignableFrom(t))
						AddComponent(t);
				}
			}
		}

		public GameObject gameObject
		{
			get { return this; }
		}

		public Transform transform
		{
			get { return m_Transform; }
		}

		public bool activeSelf
		{
			get { return m_ActiveSelf; }
		}

		/// <summary>Active itself and every parent active.</summary>
		public bool activeInHierarchy
		{
			get
			{
				if (m_Destroyed)
					return false;
				Transform t = m_Transform;
				while (t != null)
				{
					if (!t.m_GameObject.m_ActiveSelf)
						return false;
					t = t.m_Parent;
				}
				return true;
			}
		}

		public void SetActive(bool value)
		{
			if (m_Destroyed || m_ActiveSelf == value)
				return;
			bool before = activeInHierarchy;
			m_ActiveSelf = value;
			bool after = activeInHierarchy;
			if (before != after)
				Engine.OnActiveInHierarchyChanged(this, after);
		}

		public string tag
		{
			get { return m_Tag; }
			// Any non-empty string is stored as the tag here, and null or empty becomes
			// "Untagged"; Unity instead throws a UnityException when the tag is not defined in the
			// project's tag list.
			set { m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
		}

		public int layer
		{
			get { return m_Layer; }
			set
			{
				if (value < 0 || value > 31)
				{
					Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
					return;
				}
				m_Layer = value;
			}
		}

		public bool isStatic { get; set; }

		// ---- components ----

		public T AddComponent<T>() where T : Component
		{
			return (T)AddComponent(typeof(T));
		}

		public Component AddComponent(Type componentType)
		{
			if (m_Destroyed)
				throw new MissingReferenceException("The object of type 'GameObject' has been destroyed but you are still trying to access it.");
			if (componentType == null || !typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract || componentType.IsInterface)
			{
				Debug.LogError("AddComponent asking for invalid type " + componentType);
				return null;
			}
			if (typeof(Transform).IsAssignableFrom(componentType))
			{
				if (componentType == typeof(RectTransform) && !(m_Transform is RectTransform))
					return ReplaceTransformWithRectTransform();
				if (componentType.IsInstanceOfType(m_Transform))
					return m_Transform;
				Debug.LogError("Can't add component '" + componentType.Name + "' to " + name + " because such a component is already added to the game object!");
				return null;
			}
			// Only m_Type0 of each RequireComponent attribute is ensured here, whereas Unity adds
			// every type the attribute names, which can be up to three.
			foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
				EnsureComponent(req.m_Type0);
			Component c = (Component)Activator.CreateInstance(componentType, true);
			AttachComponent(c);
			return c;
		}

		void EnsureComponent(Type t)
		{
			if (t != null && GetComponent(t) == null)
				AddComponent(t);
		}

		/// <summary>Attaches a newly created component and sends its Awake/OnEnable if the object is active.</summary>
		internal void AttachComponent(Component c)
		{
			c.m_GameObject = this;
			m_Components.Add(c);
			Engine.RegisterComponent(c);
			if (activeInHierarchy)
				Engine.ActivateComponent(c);
		}

		RectTransform ReplaceTransformWithRectTransform()
		{
			Transform old = m_Transform;
			RectTransform rt = new RectTransform();
			rt.m_GameObject = this;
			rt.m_LocalRotation = old.m_LocalRotation;
			rt.m_LocalScale = old.m_LocalScale;
			Vector3 localPosition = old.localPosition;
			rt.m_Parent = old.m_Parent;
			rt.m_Children.AddRange(old.m_Children);
			foreach (Transform child in old.m_Children)
				child.m_Parent = rt;
			List<Transform> siblings = old.m_Parent != null ? old.m_Parent.m_Children : Engine.s_Roots;
			int idx = siblings.IndexOf(old);
			if (idx >= 0)
				siblings[idx] = rt;
			old.m_Children.Clear();
			old.m_Parent = null;
			old.m_Destroyed = true;
			m_Components[0] = rt;
			m_Transform = rt;
			rt.localPosition = localPosition;
			return rt;
		}

		public T GetComponent<T>()
		{
			return (T)(object)GetComponent(typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_Components)
			{
				if (type.IsInstanceOfType(c) && !c.m_Destroyed)
					return c;
			}
			return null;
		}

		public Component GetComponent(string type)
		{
			foreach (Component c in m_Components)
			{
				if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type))
					return c;
			}
			return null;
		}

		public void GetComponents<T>(List<T> results)
		{
			results.Clear();
			foreach (Component c in m_Components)
			{
				if (c is T && !c.m_Destroyed)
					results.Add((T)(object)c);
			}
		}

		public T GetComponentInChildren<T>()
		{
			return GetComponentInChildren<T>(false);
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return (T)(object)GetComponentInChildren(typeof(T), includeInactive);
		}

		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			List<Component> found = new List<Component>();
			CollectInChildren(m_Transform, type, includeInactive, found, true);
			return found.Count > 0 ? found[0] : null;
		}

		public T[] GetComponentsInChildren<T>()
		{
			return GetComponentsInChildren<T>(false);
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			GetComponentsInChildren(includeInactive, list);
			return list.ToArray();
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			results.Clear();
			List<Component> found = new List<Component>();
			CollectInChildren(m_Transform, typeof(T), includeInactive, found, false);
			foreach (Component c in found)
				results.Add((T)(object)c);
		}

		static bool CollectInChildren(Transform t, Type type, bool includeInactive, List<Component> found, bool firstOnly)
		{
			GameObject go = t.m_GameObject;
			if (!includeInactive && !go.activeInHierarchy)
				return false;
			foreach (Component c in go.m_Components)
			{
				if (type.IsInstanceOfType(c) && !c.m_Destroyed)
				{
					found.Add(c);
					if (firstOnly)
						return true;
				}
			}
			for (int i = 0; i < t.m_Children.Count; i++)
			{
				if (CollectInChildren(t.m_Children[i], type, includeInactive, found, firstOnly) && firstOnly)
					return true;
			}
			return false;
		}

		public T GetComponentInParent<T>()
		{
			return GetComponentInParent<T>(false);
		}

		public T GetComponentInParent<T>(bool includeInactive)
		{
			return (T)(object)GetComponentInParent(typeof(T), includeInactive);
		}

		public Component GetComponentInParent(Type type, bool includeInactive)
		{
			for (Transform t = m_Transform; t != null; t = t.m_Parent)
			{
				GameObject go = t.m_GameObject;
				if (!includeInactive && !go.activeInHierarchy)
					continue;
				foreach (Component c in go.m_Components)
				{
					if (type.IsInstanceOfType(c) && !c.m_Destroyed)
						return c;
				}
			}
			return null;
		}

		// ---- messages ----

		/// <summary>Calls the named method on every MonoBehaviour of this object; an error is logged when none has it.</summary>
		public void SendMessage(string methodName, object value)
		{
			if (!activeInHierarchy)
				return;
			bool received = false;
			foreach (Component c in m_Components.ToArray())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				if (mb != null && !mb.m_Destroyed)
					received |= Engine.InvokeByName(mb, methodName, value);
			}
			if (!received)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		// ---- find ----

		/// <summary>Finds an active GameObject by name, or by a path such as "Root/Child".</summary>
		public static GameObject Find(string name)
		{
			if (string.IsNullOrEmpty(name))
				return null;
			bool rooted = name[0] == '/';
			string path = rooted ? name.Substring(1) : name;
			int slash = path.IndexOf('/');
			string first = slash < 0 ? path : path.Substring(0, slash);
			string rest = slash < 0 ? null : path.Substring(slash + 1);
			foreach (GameObject go in Engine.LiveGameObjects())
			{
				if (rooted && go.m_Transform.m_Parent != null)
					continue;
				if (go.name != first)
					continue;
				Transform t = rest == null ? go.m_Transform : go.m_Transform.Find(rest);
				if (t != null && t.m_GameObject.activeInHierarchy)
					return t.m_GameObject;
			}
			return null;
		}
	}

	/// <summary>Thrown when a destroyed engine object is used.</summary>
	public class MissingReferenceException : Exception
	{
		public MissingReferenceException(string message) : base(message)
		{
		}
	}

	/// <summary>The engine's own exception type.</summary>
	public class UnityException : Exception
	{
		public UnityException(string message) : base(message)
		{
		}
	}
}
