// Stand-in for the Unity engine: MonoBehaviour, the base of scripts. The engine loop (Engine.cs)
// sends it Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy, found by name as Unity
// does; this file holds coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>Base class of the project's scripts.</summary>
	public class MonoBehaviour : Behaviour
	{
		internal bool m_Awoken;
		internal bool m_Started;
		internal bool m_StartQueued;
		internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

		// ---- coroutines ----

		/// <summary>Runs the routine up to its first yield now, then on the engine's frames.</summary>
		public Coroutine StartCoroutine(IEnumerator routine)
		{
			if (routine == null)
				throw new NullReferenceException("routine is null");
			if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine(this, routine);
			m_Coroutines.Add(c);
			Engine.RegisterCoroutine(c);
			c.Resume();
			return c;
		}

		public Coroutine StartCoroutine(string methodName)
		{
			return StartCoroutine(methodName, null);
		}

		public Coroutine StartCoroutine(string methodName, object value)
		{
			object result = Engine.CallByName(this, methodName, value, true);
			IEnumerator routine = result as IEnumerator;
			if (routine == null)
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			Coroutine c = StartCoroutine(routine);
			if (c != null)
				c.m_MethodName = methodName;
			return c;
		}

		public void StopCoroutine(Coroutine routine)
		{
			if (routine != null && routine.m_Owner == this)
				routine.Stop();
		}

		public void StopCoroutine(string methodName)
		{
			foreach (Coroutine c in m_Coroutines.ToArray())
			{
				if (c.m_MethodName == methodName)
					c.Stop();
			}
		}

		public void StopAllCoroutines()
		{
			foreach (Coroutine c in m_Coroutines.ToArray())
				c.Stop();
		}

		// ---- Invoke ----

		/// <summary>Calls the named method after time seconds of game time.</summary>
		public void Invoke(string methodName, float time)
		{
			Engine.AddInvoke(this, methodName, time, -1f);
		}

		public void InvokeRepeating(string methodName, float time, float repeatRate)
		{
			if (repeatRate <= 0.00001f && repeatRate != 0f)
				throw new UnityException("Invoke repeat rate has to be larger than 0.00001F)");
			Engine.AddInvoke(this, methodName, time, repeatRate);
		}
	}

	/// <summary>Base of the objects a coroutine can yield.</summary>
	public class YieldInstruction
	{
	}

	/// <summary>Suspends a coroutine for the given seconds of scaled game time.</summary>
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;

		public WaitForSeconds(float seconds)
		{
			m_Seconds = seconds;
		}
	}

	/// <summary>Resumes a coroutine at the end of the frame, after LateUpdate.</summary>
	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	/// <summary>A yield instruction that keeps the coroutine waiting while keepWaiting is true.</summary>
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }

		public object Current
		{
			get { return null; }
		}

		public bool MoveNext()
		{
			return keepWaiting;
		}

		public virtual void Reset()
		{
		}
	}

	/// <summary>An asynchronous operation; a coroutine that yields it resumes when it is done.</summary>
	public class AsyncOperation : YieldInstruction
	{
		bool m_IsDone;

		public bool isDone
		{
			get { return m_IsDone; }
		}

		/// <summary>Marks the operation done.</summary>
		internal void Complete()
		{
			m_IsDone = true;
		}
	}

	/// <summary>A running coroutine: a stack of nested routines and what the top one waits for.</summary>
	public sealed class Coroutine : YieldInstruction
	{
		enum WaitKind
		{
			None,
			NextFrame,
			Seconds,
			EndOfFrame,
			Coroutine,
			AsyncOperation,
		}

		internal readonly MonoBehaviour m_Owner;
		internal string m_MethodName;
		readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
		readonly List<Coroutine> m_Waiters = new List<Coroutine>();
		WaitKind m_Wait;
		int m_WaitFrame;
		float m_WaitUntil;
		Coroutine m_WaitCoroutine;
		AsyncOperation m_WaitOperation;
		bool m_Done;
		bool m_Running;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			m_Owner = owner;
			m_Stack.Push(routine);
		}

		internal bool IsDone
		{
			get { return m_Done; }
		}

		/// <summary>True when what the coroutine waits for has come (end-of-frame waits only in that phase).</summary>
		internal bool IsReady(bool endOfFramePhase)
		{
			if (m_Done || m_Running)
				return false;
			switch (m_Wait)
			{
				case WaitKind.None:
					return true;
				case WaitKind.NextFrame:
					return Time.frameCount > m_WaitFrame;
				case WaitKind.Seconds:
					return Time.frameCount > m_WaitFrame && Time.time >= m_WaitUntil;
				case WaitKind.EndOfFrame:
					return endOfFramePhase;
				case WaitKind.Coroutine:
					return m_WaitCoroutine.m_Done;
				case WaitKind.AsyncOperation:
					return m_WaitOperation.isDone;
			}
			return false;
		}

		/// <summary>Runs the routine until it yields something to wait for, or ends.</summary>
		internal void Resume()
		{
			if (m_Done || m_Running)
				return;
			m_Running = true;
			try
			{
				while (m_Stack.Count > 0)
				{
					if (m_Done)
						return;
					IEnumerator top = m_Stack.Peek();
					bool moved;
					try
					{
						moved = top.MoveNext();
					}
					catch (Exception e)
					{
						Debug.LogException(e, m_Owner);
						Stop();
						return;
					}
					if (m_Done)
						return;
					if (!moved)
					{
						m_Stack.Pop();
						continue;
					}
					if (SetWait(top.Current))
						return;
				}
				Stop();
			}
			finally
			{
				m_Running = false;
			}
		}

		/// <summary>Records what the coroutine waits for; false when it goes on at once (a nested routine).</summary>
		bool SetWait(object yielded)
		{
			m_WaitCoroutine = null;
			m_WaitOperation = null;
			m_WaitFrame = Time.frameCount;
			if (yielded == null)
			{
				m_Wait = WaitKind.NextFrame;
				return true;
			}
			WaitForSeconds seconds = yielded as WaitForSeconds;
			if (seconds != null)
			{
				m_Wait = WaitKind.Seconds;
				m_WaitUntil = Time.time + seconds.m_Seconds;
				return true;
			}
			if (yielded is WaitForEndOfFrame)
			{
				m_Wait = WaitKind.EndOfFrame;
				return true;
			}
			Coroutine other = yielded as Coroutine;
			if (other != null)
			{
				if (other.m_Done)
				{
					m_Wait = WaitKind.None;
					return false;
				}
				m_Wait = WaitKind.Coroutine;
				m_WaitCoroutine = other;
				other.m_Waiters.Add(this);
				return true;
			}
			AsyncOperation op = yielded as AsyncOperation;
			if (op != null)
			{
				if (op.isDone)
				{
					m_Wait = WaitKind.None;
					return false;
				}
				m_Wait = WaitKind.AsyncOperation;
				m_WaitOperation = op;
				return true;
			}
			IEnumerator nested = yielded as IEnumerator;
			if (nested != null)
			{
				m_Stack.Push(nested);
				m_Wait = WaitKind.None;
				return false;
			}
			m_Wait = WaitKind.NextFrame;
			return true;
		}

		/// <summary>Ends the coroutine (stopped, finished or failed); whatever waits on it goes on.</summary>
		internal void Stop()
		{
			if (m_Done)
				return;
			m_Done = true;
			m_Stack.Clear();
			m_Owner.m_Coroutines.Remove(this);
			Coroutine[] waiters = m_Waiters.ToArray();
			m_Waiters.Clear();
			foreach (Coroutine w in waiters)
			{
				if (!w.m_Done && w.m_Owner.m_GameObject != null && !w.m_Owner.m_Destroyed && w.m_Owner.m_GameObject.activeInHierarchy)
					w.Resume();
			}
		}
	}
}
