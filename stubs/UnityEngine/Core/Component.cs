// Stand-in for the Unity engine: Component and Behaviour, the bases of everything attached to a GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>Base of everything attached to a GameObject.</summary>
	public class Component : Object
	{
		internal GameObject m_GameObject;

		public GameObject gameObject
		{
			get { return m_GameObject; }
		}

		public Transform transform
		{
			get { return m_GameObject != null ? m_GameObject.m_Transform : null; }
		}

		public override string name
		{
			get { return m_GameObject != null ? m_GameObject.name : base.name; }
			set
			{
				if (m_GameObject != null)
					m_GameObject.name = value;
				else
					base.name = value;
			}
		}

		GameObject Owner
		{
			get
			{
				if (m_GameObject == null)
					throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but you are still trying to access it.");
				return m_GameObject;
			}
		}

		public T GetComponent<T>()
		{
			return Owner.GetComponent<T>();
		}

		public Component GetComponent(Type type)
		{
			return Owner.GetComponent(type);
		}

		public void GetComponents<T>(List<T> results)
		{
			Owner.GetComponents(results);
		}

		public T GetComponentInChildren<T>()
		{
			return Owner.GetComponentInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>()
		{
			return Owner.GetComponentsInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return Owner.GetComponentsInChildren<T>(includeInactive);
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			Owner.GetComponentsInChildren(includeInactive, results);
		}

		public T GetComponentInParent<T>()
		{
			return Owner.GetComponentInParent<T>();
		}

		/// <summary>Hook for engine components: the GameObject became active in the hierarchy (or the component was added to an active one).</summary>
		internal virtual void OnEngineActivate()
		{
		}

		/// <summary>Hook for engine components: the GameObject stopped being active in the hierarchy.</summary>
		internal virtual void OnEngineDeactivate()
		{
		}
	}

	/// <summary>A component that can be enabled and disabled.</summary>
	public class Behaviour : Component
	{
		internal bool m_Enabled = true;

		public bool enabled
		{
			get { return m_Enabled; }
			set
			{
				if (m_Enabled == value)
					return;
				m_Enabled = value;
				if (!m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy)
					Engine.OnBehaviourEnabledChanged(this, value);
			}
		}

		public bool isActiveAndEnabled
		{
			get { return m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy; }
		}
	}
}
