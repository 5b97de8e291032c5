// Stand-in for the Unity engine: the player loop that Unity runs by itself and that a host
// program drives here (Engine.Step / Engine.Run). Sends the MonoBehaviour messages in Unity's
// order, runs coroutines and Invoke, destroys objects at the end of the frame, and logs an
// exception thrown by a message and goes on, as Unity does.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
	/// <summary>
	/// The engine's frame loop and host settings. A host sets <see cref="ResourcesPath"/> and
	/// <see cref="PlayerPrefsPath"/>, creates its root objects, then calls <see cref="Step()"/> or
	/// <see cref="Run(int)"/>. Each frame: posted main-thread actions, finished async loads, Start,
	/// Update, Invoke, coroutines, LateUpdate, end-of-frame coroutines, then the Destroy calls that
	/// are due.
	/// </summary>
	public static class Engine
	{
		/// <summary>Frame length used by Step() and Run() when none is given (1/60 s).</summary>
		public const float DefaultDeltaTime = 1f / 60f;

		internal static readonly List<Transform> s_Roots = new List<Transform>();
		static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
		static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
		static readonly List<PendingDestroy> s_PendingDestroys = new List<PendingDestroy>();
		static readonly List<AsyncOperation> s_PendingOperations = new List<AsyncOperation>();
		static readonly ConcurrentQueue<Action> s_MainThread = new ConcurrentQueue<Action>();
		static readonly Dictionary<Type, MessageTable> s_Messages = new Dictionary<Type, MessageTable>();
		static int s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
		static bool s_InFrame;

		sealed class InvokeEntry
		{
			public MonoBehaviour Owner;
			public string Method;
			public float Due;
			public float Rate;
			public bool Cancelled;
		}

		struct PendingDestroy
		{
			public Object Target;
			public float Due;
		}

		sealed class MessageTable
		{
			public MethodInfo Awake;
			public MethodInfo OnEnable;
			public MethodInfo Start;
			public MethodInfo Update;
			public MethodInfo LateUpdate;
			public MethodInfo OnDisable;
			public MethodInfo OnDestroy;
		}

		// ---- host settings ----

		static string s_ResourcesPath;

		/// <summary>The folder that Resources.Load reads (Unity's Resources folders).</summary>
		public static string ResourcesPath
		{
			get { return s_ResourcesPath; }
			set
			{
				s_ResourcesPath = value;
				Resources.ClearCache();
			}
		}

		/// <summary>The file PlayerPrefs is kept in.</summary>
		public static string PlayerPrefsPath
		{
			get { return PlayerPrefs.FilePath; }
			set { PlayerPrefs.FilePath = value; }
		}

		/// <summary>Application.persistentDataPath.</summary>
		public static string PersistentDataPath { get; set; }

		/// <summary>True once Application.Quit was called; a host's Run stops there.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>True on the thread that runs the frames.</summary>
		public static bool IsMainThread
		{
			get { return Thread.CurrentThread.ManagedThreadId == s_MainThreadId; }
		}

		/// <summary>Queues an action to run on the main thread at the start of the next frame (thread-safe).</summary>
		public static void Post(Action action)
		{
			if (action != null)
				s_MainThread.Enqueue(action);
		}

		// ---- frames ----

		public static void Step()
		{
			Step(DefaultDeltaTime);
		}

		/// <summary>Runs one frame that advances unscaled time by deltaTime seconds.</summary>
		public static void Step(float deltaTime)
		{
			if (s_InFrame)
				throw new InvalidOperationException("Engine.Step called from inside a frame.");
			s_MainThreadId = Thread.CurrentThread.ManagedThreadId;
			s_InFrame = true;
			try
			{
				Time.BeginFrame(deltaTime);
				RunPosted();
				CompleteOperations();
				RunStarts();
				RunUpdate(false);
				RunInvokes();
				RunCoroutines(false);
				RunUpdate(true);
				RunCoroutines(true);
				RunDestroys(false);
			}
			finally
			{
				s_InFrame = false;
			}
		}

		public static void Run(int frames)
		{
			Run(frames, DefaultDeltaTime, false);
		}

		public static void Run(int frames, float deltaTime)
		{
			Run(frames, deltaTime, false);
		}

		/// <summary>Runs frames (stopping early on Application.Quit); paced: sleep so game time keeps up with real time.</summary>
		public static void Run(int frames, float deltaTime, bool paced)
		{
			RunUntil(() => false, frames, deltaTime, paced);
		}

		/// <summary>Runs frames until the condition holds (checked before each frame); false if maxFrames ran out first.</summary>
		public static bool RunUntil(Func<bool> condition, int maxFrames, float deltaTime = DefaultDeltaTime, bool paced = false)
		{
			Stopwatch clock = Stopwatch.StartNew();
			double gameSeconds = 0;
			for (int i = 0; i < maxFrames; i++)
			{
				if (condition())
					return true;
				if (QuitRequested)
					return false;
				Step(deltaTime);
				gameSeconds += deltaTime;
				if (paced)
				{
					double ahead = gameSeconds - clock.Elapsed.TotalSeconds;
					if (ahead > 0.0005)
						Thread.Sleep(TimeSpan.FromSeconds(ahead));
				}
			}
			return condition();
		}

		/// <summary>Destroys every object and clears the engine's state and clock (for tests).</summary>
		public static void Reset()
		{
			DestroyAll();
			s_Roots.Clear();
			s_GameObjects.Clear();
			s_Behaviours.Clear();
			s_StartQueue.Clear();
			s_Coroutines.Clear();
			s_Invokes.Clear();
			s_PendingDestroys.Clear();
			s_PendingOperations.Clear();
			Action ignored;
			while (s_MainThread.TryDequeue(out ignored))
			{
			}
			QuitRequested = false;
			Time.ResetClock();
		}

		static void DestroyAll()
		{
			foreach (Transform root in s_Roots.ToArray())
			{
				if (root.m_GameObject != null)
					DestroyNow(root.m_GameObject);
			}
			foreach (PendingDestroy p in s_PendingDestroys.ToArray())
				DestroyNow(p.Target);
			s_PendingDestroys.Clear();
		}

		// ---- frame phases ----

		static void RunPosted()
		{
			int count = s_MainThread.Count;
			Action action;
			while (count-- > 0 && s_MainThread.TryDequeue(out action))
			{
				try
				{
					action();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		/// <summary>Empties the list and returns what it held, so the entries may queue new ones while handled.</summary>
		static T[] TakeAll<T>(List<T> list)
		{
			T[] items = list.ToArray();
			list.Clear();
			return items;
		}

		static void CompleteOperations()
		{
			foreach (AsyncOperation op in TakeAll(s_PendingOperations))
				op.Complete();
		}

		/// <summary>Completes the operation at the start of the next frame.</summary>
		internal static void CompleteNextFrame(AsyncOperation op)
		{
			s_PendingOperations.Add(op);
		}

		static void RunStarts()
		{
			foreach (MonoBehaviour mb in TakeAll(s_StartQueue))
			{
				mb.m_StartQueued = false;
				if (!mb.m_Destroyed && !mb.m_Started && mb.isActiveAndEnabled)
					CallStart(mb);
			}
		}

		static void CallStart(MonoBehaviour mb)
		{
			mb.m_Started = true;
			MethodInfo start = Table(mb).Start;
			if (start == null)
				return;
			object result = Send(mb, start, null);
			IEnumerator routine = result as IEnumerator;
			if (routine != null && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
				mb.StartCoroutine(routine);
		}

		static void RunUpdate(bool late)
		{
			MonoBehaviour[] all = s_Behaviours.ToArray();
			foreach (MonoBehaviour mb in all)
			{
				if (mb.m_Destroyed || !mb.m_Awoken || !mb.isActiveAndEnabled)
					continue;
				if (!mb.m_Started)
				{
					if (late)
						continue;
					CallStart(mb);
					if (mb.m_Destroyed || !mb.isActiveAndEnabled)
						continue;
				}
				MessageTable table = Table(mb);
				MethodInfo m = late ? table.LateUpdate : table.Update;
				if (m != null)
					Send(mb, m, null);
			}
		}

		static void RunInvokes()
		{
			if (s_Invokes.Count == 0)
				return;
			InvokeEntry[] entries = s_Invokes.ToArray();
			foreach (InvokeEntry e in entries)
			{
				if (e.Cancelled)
					continue;
				if (e.Owner.m_Destroyed)
				{
					e.Cancelled = true;
					continue;
				}
				if (Time.time < e.Due || !e.Owner.m_GameObject.activeInHierarchy)
					continue;
				if (e.Rate > 0f)
					e.Due += e.Rate;
				else
					e.Cancelled = true;
				try
				{
					CallByName(e.Owner, e.Method, null, false);
				}
				catch (Exception ex)
				{
					Debug.LogException(ex, e.Owner);
				}
			}
			s_Invokes.RemoveAll(x => x.Cancelled);
		}

		static void RunCoroutines(bool endOfFrame)
		{
			if (s_Coroutines.Count == 0)
				return;
			Coroutine[] all = s_Coroutines.ToArray();
			foreach (Coroutine c in all)
			{
				if (c.IsDone)
					continue;
				MonoBehaviour owner = c.m_Owner;
				if (owner.m_Destroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
				{
					c.Stop();
					continue;
				}
				if (c.IsReady(endOfFrame))
					c.Resume();
			}
			s_Coroutines.RemoveAll(x => x.IsDone);
		}

		static void RunDestroys(bool all)
		{
			foreach (PendingDestroy p in TakeAll(s_PendingDestroys))
			{
				if (all || p.Due <= Time.time)
					DestroyNow(p.Target);
				else
					s_PendingDestroys.Add(p);
			}
		}

		// ---- registration ----

		internal static void RegisterGameObject(GameObject go)
		{
			s_GameObjects.Add(go);
			s_Roots.Add(go.m_Transform);
		}

		internal static void RegisterComponent(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
				s_Behaviours.Add(mb);
		}

		internal static void RegisterCoroutine(Coroutine c)
		{
			s_Coroutines.Add(c);
		}

		internal static IEnumerable<GameObject> LiveGameObjects()
		{
			foreach (GameObject go in s_GameObjects.ToArray())
			{
				if (!go.m_Destroyed)
					yield return go;
			}
		}

		/// <summary>Live objects of the type on active GameObjects (GameObjects and components), in creation order.</summary>
		internal static IEnumerable<Object> EnumerateLiveObjects(Type type)
		{
			bool wantGameObject = type.IsAssignableFrom(typeof(GameObject));
			foreach (GameObject go in s_GameObjects.ToArray())
			{
				if (go.m_Destroyed || !go.activeInHierarchy)
					continue;
				if (wantGameObject)
					yield return go;
				foreach (Component c in go.m_Components.ToArray())
				{
					if (!c.m_Destroyed && type.IsInstanceOfType(c))
						yield return c;
				}
			}
		}

		// ---- activation ----

		/// <summary>The component was added to an active object, or its object became active.</summary>
		internal static void ActivateComponent(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null)
			{
				c.OnEngineActivate();
				return;
			}
			MessageTable table = Table(mb);
			if (!mb.m_Awoken)
			{
				mb.m_Awoken = true;
				Send(mb, table.Awake, null);
				if (mb.m_Destroyed || mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy)
					return;
			}
			if (mb.m_Enabled)
			{
				Send(mb, table.OnEnable, null);
				QueueStart(mb);
			}
		}

		static void DeactivateComponent(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb == null)
			{
				c.OnEngineDeactivate();
				return;
			}
			mb.StopAllCoroutines();
			if (mb.m_Awoken && mb.m_Enabled)
				Send(mb, Table(mb).OnDisable, null);
		}

		static void QueueStart(MonoBehaviour mb)
		{
			if (!mb.m_Started && !mb.m_StartQueued)
			{
				mb.m_StartQueued = true;
				s_StartQueue.Add(mb);
			}
		}

		internal static void OnActiveInHierarchyChanged(GameObject go, bool active)
		{
			List<GameObject> changed = new List<GameObject>();
			CollectSubtree(go.m_Transform, changed, true);
			foreach (GameObject g in changed)
			{
				foreach (Component c in g.m_Components.ToArray())
				{
					if (c.m_Destroyed || g.activeInHierarchy != active)
						continue;
					if (active)
						ActivateComponent(c);
					else
						DeactivateComponent(c);
				}
			}
		}

		/// <summary>The object and those below it; activeSelfOnly: none below a child that is inactive itself.</summary>
		static void CollectSubtree(Transform t, List<GameObject> list, bool activeSelfOnly)
		{
			list.Add(t.m_GameObject);
			foreach (Transform child in t.m_Children)
			{
				if (!activeSelfOnly || child.m_GameObject.m_ActiveSelf)
					CollectSubtree(child, list, activeSelfOnly);
			}
		}

		internal static void OnBehaviourEnabledChanged(Behaviour b, bool enabled)
		{
			MonoBehaviour mb = b as MonoBehaviour;
			if (mb == null)
			{
				if (enabled)
					b.OnEngineActivate();
				else
					b.OnEngineDeactivate();
				return;
			}
			if (!mb.m_Awoken)
			{
				ActivateComponent(mb);
				return;
			}
			if (enabled)
			{
				Send(mb, Table(mb).OnEnable, null);
				QueueStart(mb);
			}
			else
			{
				Send(mb, Table(mb).OnDisable, null);
			}
		}

		// ---- destroy ----

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			if (obj.m_Destroyed)
				return;
			obj.m_DestroyPending = true;
			PendingDestroy p;
			p.Target = obj;
			p.Due = Time.time + Mathf.Max(0f, delay);
			s_PendingDestroys.Add(p);
		}

		internal static void DestroyNow(Object obj)
		{
			if (ReferenceEquals(obj, null) || obj.m_Destroyed)
				return;
			GameObject go = obj as GameObject;
			if (go != null)
			{
				DestroyGameObject(go);
				return;
			}
			Component c = obj as Component;
			if (c != null)
			{
				DestroyComponent(c);
				return;
			}
			obj.OnDestroyInternal();
		}

		static void DestroyGameObject(GameObject go)
		{
			if (go.m_BeingDestroyed)
				return;
			List<GameObject> subtree = new List<GameObject>();
			CollectSubtree(go.m_Transform, subtree, false);
			List<GameObject> active = new List<GameObject>();
			foreach (GameObject g in subtree)
			{
				g.m_BeingDestroyed = true;
				if (g.activeInHierarchy)
					active.Add(g);
			}
			foreach (GameObject g in active)
			{
				foreach (Component c in g.m_Components.ToArray())
				{
					if (!c.m_Destroyed)
						DeactivateComponent(c);
				}
			}
			foreach (GameObject g in subtree)
			{
				foreach (Component c in g.m_Components.ToArray())
				{
					MonoBehaviour mb = c as MonoBehaviour;
					if (mb != null && mb.m_Awoken && !mb.m_Destroyed)
						Send(mb, Table(mb).OnDestroy, null);
				}
			}
			go.m_Transform.DetachFromParent();
			foreach (GameObject g in subtree)
			{
				foreach (Component c in g.m_Components.ToArray())
					TearDownComponent(c);
				g.m_Components.Clear();
				g.OnDestroyInternal();
				s_GameObjects.Remove(g);
				s_Roots.Remove(g.m_Transform);
			}
		}

		static void DestroyComponent(Component c)
		{
			if (c is Transform)
				return;
			GameObject go = c.m_GameObject;
			bool active = go != null && !go.m_Destroyed && go.activeInHierarchy;
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				if (active)
					DeactivateComponent(mb);
				if (mb.m_Awoken)
					Send(mb, Table(mb).OnDestroy, null);
			}
			else if (active)
			{
				c.OnEngineDeactivate();
			}
			if (go != null)
				go.m_Components.Remove(c);
			TearDownComponent(c);
		}

		static void TearDownComponent(Component c)
		{
			if (c.m_Destroyed)
				return;
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				mb.StopAllCoroutines();
				CancelInvoke(mb);
				s_Behaviours.Remove(mb);
				s_StartQueue.Remove(mb);
			}
			c.OnDestroyInternal();
		}

		// ---- Invoke ----

		internal static void AddInvoke(MonoBehaviour owner, string method, float delay, float rate)
		{
			InvokeEntry e = new InvokeEntry();
			e.Owner = owner;
			e.Method = method;
			e.Due = Time.time + delay;
			e.Rate = rate;
			s_Invokes.Add(e);
		}

		/// <summary>Cancels every Invoke of the script (it is destroyed).</summary>
		static void CancelInvoke(MonoBehaviour owner)
		{
			foreach (InvokeEntry e in s_Invokes)
			{
				if (e.Owner == owner)
					e.Cancelled = true;
			}
			if (!s_InFrame)
				s_Invokes.RemoveAll(x => x.Cancelled);
		}

		// ---- messages ----

		static MessageTable Table(MonoBehaviour mb)
		{
			Type type = mb.GetType();
			MessageTable table;
			if (!s_Messages.TryGetValue(type, out table))
			{
				table = new MessageTable();
				table.Awake = FindMessage(type, "Awake");
				table.OnEnable = FindMessage(type, "OnEnable");
				table.Start = FindMessage(type, "Start");
				table.Update = FindMessage(type, "Update");
				table.LateUpdate = FindMessage(type, "LateUpdate");
				table.OnDisable = FindMessage(type, "OnDisable");
				table.OnDestroy = FindMessage(type, "OnDestroy");
				s_Messages[type] = table;
			}
			return table;
		}

		const BindingFlags kInstanceAll = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		/// <summary>The most derived method of that name taking no argument, as Unity finds messages.</summary>
		static MethodInfo FindMessage(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (MethodInfo m in t.GetMethods(kInstanceAll))
				{
					if (m.Name != name || m.IsGenericMethodDefinition)
						continue;
					if (m.GetParameters().Length == 0)
						return m;
				}
			}
			return null;
		}

		/// <summary>Calls a message (with the argument when it takes one), logging whatever it throws.</summary>
		static object Send(MonoBehaviour mb, MethodInfo m, object arg)
		{
			if (m == null)
				return null;
			try
			{
				object[] args = m.GetParameters().Length == 0 ? null : new object[] { arg };
				return m.Invoke(mb, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e, mb);
			}
			catch (Exception e)
			{
				Debug.LogException(e, mb);
			}
			return null;
		}

		/// <summary>SendMessage: calls the named method if the script has one; exceptions are logged.</summary>
		internal static bool InvokeByName(MonoBehaviour mb, string methodName, object value)
		{
			MethodInfo m = FindByName(mb.GetType(), methodName, value);
			if (m == null)
				return false;
			Send(mb, m, value);
			return true;
		}

		/// <summary>Calls the named method (Invoke, StartCoroutine(string)); exceptions go to the caller.</summary>
		internal static object CallByName(MonoBehaviour mb, string methodName, object value, bool allowArgument)
		{
			MethodInfo m = FindByName(mb.GetType(), methodName, allowArgument ? value : null);
			if (m == null)
			{
				Debug.LogError("Trying to Invoke method: " + mb.GetType().Name + "." + methodName + " couldn't be called.");
				return null;
			}
			object[] args = m.GetParameters().Length == 0 ? null : new object[] { value };
			try
			{
				return m.Invoke(mb, args);
			}
			catch (TargetInvocationException e)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException ?? e).Throw();
				throw;
			}
		}

		static MethodInfo FindByName(Type type, string name, object value)
		{
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
			{
				MethodInfo zero = null;
				MethodInfo one = null;
				foreach (MethodInfo m in t.GetMethods(kInstanceAll))
				{
					if (m.Name != name || m.IsGenericMethodDefinition)
						continue;
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
						one = m;
					else if (ps.Length == 0)
						zero = m;
				}
				MethodInfo found = value != null ? (one ?? zero) : (zero ?? one);
				if (found != null)
					return found;
			}
			return null;
		}
	}
}
