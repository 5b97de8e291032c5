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

		public string tag
		{
			get { return m_GameObject.tag; }
			set { m_GameObject.tag = value; }
		}

		public bool CompareTag(string tag)
		{
			return m_GameObject.CompareTag(tag);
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

		public Component GetComponent(string type)
		{
			return Owner.GetComponent(type);
		}

		public bool TryGetComponent<T>(out T component)
		{
			return Owner.TryGetComponent(out component);
		}

		public T[] GetComponents<T>()
		{
			return Owner.GetComponents<T>();
		}

		public void GetComponents<T>(List<T> results)
		{
			Owner.GetComponents(results);
		}

		public Component[] GetComponents(Type type)
		{
			return Owner.GetComponents(type);
		}

		public T GetComponentInChildren<T>()
		{
			return Owner.GetComponentInChildren<T>();
		}

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			return Owner.GetComponentInChildren<T>(includeInactive);
		}

		public Component GetComponentInChildren(Type type)
		{
			return Owner.GetComponentInChildren(type);
		}

		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			return Owner.GetComponentInChildren(type, includeInactive);
		}

		public T[] GetComponentsInChildren<T>()
		{
			return Owner.GetComponentsInChildren<T>();
		}

		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			return Owner.GetComponentsInChildren<T>(includeInactive);
		}

		public void GetComponentsInChildren<T>(List<T> results)
		{
			Owner.GetComponentsInChildren(results);
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
		{
			Owner.GetComponentsInChildren(includeInactive, results);
		}

		public Component[] GetComponentsInChildren(Type type)
		{
			return Owner.GetComponentsInChildren(type);
		}

		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			return Owner.GetComponentsInChildren(type, includeInactive);
		}

		public T GetComponentInParent<T>()
		{
			return Owner.GetComponentInParent<T>();
		}

		public T GetComponentInParent<T>(bool includeInactive)
		{
			return Owner.GetComponentInParent<T>(includeInactive);
		}

		public Component GetComponentInParent(Type type)
		{
			return Owner.GetComponentInParent(type);
		}

		public T[] GetComponentsInParent<T>()
		{
			return Owner.GetComponentsInParent<T>();
		}

		public T[] GetComponentsInParent<T>(bool includeInactive)
		{
			return Owner.GetComponentsInParent<T>(includeInactive);
		}

		public void SendMessage(string methodName)
		{
			Owner.SendMessage(methodName);
		}

		public void SendMessage(string methodName, object value)
		{
			Owner.SendMessage(methodName, value);
		}

		public void SendMessage(string methodName, object value, SendMessageOptions options)
		{
			Owner.SendMessage(methodName, value, options);
		}

		public void SendMessage(string methodName, SendMessageOptions options)
		{
			Owner.SendMessage(methodName, options);
		}

		public void BroadcastMessage(string methodName)
		{
			Owner.BroadcastMessage(methodName);
		}

		public void BroadcastMessage(string methodName, object parameter)
		{
			Owner.BroadcastMessage(methodName, parameter);
		}

		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			Owner.BroadcastMessage(methodName, parameter, options);
		}

		public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
		{
			Owner.SendMessageUpwards(methodName, value, options);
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
