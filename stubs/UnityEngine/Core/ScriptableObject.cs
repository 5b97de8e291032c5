// Stand-in for the Unity engine: ScriptableObject, a data object not attached to a GameObject.
// CreateInstance sends it Awake and OnEnable; destroying it sends OnDisable and OnDestroy.
using System;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>Base of data objects that live outside the scene.</summary>
	public class ScriptableObject : Object
	{
		const BindingFlags kAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)CreateInstance(typeof(T));
		}

		public static ScriptableObject CreateInstance(Type type)
		{
			if (type == null || !typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("Instance of " + type + " couldn't be created because it is not a ScriptableObject type.");
				return null;
			}
			ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
			so.SendMessageToSelf("Awake");
			so.SendMessageToSelf("OnEnable");
			return so;
		}

		public static ScriptableObject CreateInstance(string className)
		{
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type t = a.GetType(className, false);
				if (t != null)
					return CreateInstance(t);
			}
			Debug.LogError("Instance of " + className + " couldn't be created because there is no script with that name.");
			return null;
		}

		void SendMessageToSelf(string message)
		{
			for (Type t = GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(message, kAll | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m == null)
					continue;
				try
				{
					m.Invoke(this, null);
				}
				catch (TargetInvocationException e)
				{
					Debug.LogException(e.InnerException ?? e, this);
				}
				return;
			}
		}

		internal override void OnDestroyInternal()
		{
			if (!m_Destroyed)
			{
				SendMessageToSelf("OnDisable");
				SendMessageToSelf("OnDestroy");
			}
			base.OnDestroyInternal();
		}
	}
}
