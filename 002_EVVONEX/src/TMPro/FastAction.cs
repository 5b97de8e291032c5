/*
 * Multicast callback lists for zero to three arguments. Each class keeps its delegates in a linked
 * list for ordered invocation, plus a dictionary from each delegate to its list node. Add appends
 * a delegate only if it is not already present, and Remove unlinks it through the stored node
 * without scanning the list. Call invokes the remaining delegates in the order they were added,
 * and the four classes repeat the same logic with different argument counts.
 */
using System;
using System.Collections.Generic;

namespace TMPro
{
    public class FastAction
	{
		/// <summary>
		/// The two collections must stay in step: each node in delegates has exactly one dictionary
		/// entry pointing to it.
		/// </summary>
		private LinkedList<Action> delegates = new LinkedList<Action>();
		private Dictionary<Action, LinkedListNode<Action>> lookup = new Dictionary<Action, LinkedListNode<Action>>();

		public void Add(Action rhs)
		{
			// The duplicate check uses delegate equality, so adding the same method on the same
			// target twice keeps one entry and produces one call.
			if (lookup.ContainsKey(rhs))
				return;

			lookup[rhs] = delegates.AddLast(rhs);
		}

		public void Remove(Action rhs)
		{
			LinkedListNode<Action> node;
			// Removing a delegate that was never added, or was already removed, does nothing.
			if (lookup.TryGetValue(rhs, out node))
			{
				lookup.Remove(rhs);
				delegates.Remove(node);
			}
		}

		public void Call()
		{
			// Next is read after each invocation, so a delegate added during Call is appended and
			// reached in the same pass.
			for (var curNode = delegates.First; curNode != null; curNode = curNode.Next)
			{
				curNode.Value();
			}
		}
	}


	/// <summary>
	/// Same scheme as FastAction, passing one argument to every delegate.
	/// </summary>
	public class FastAction<A>
	{
		private LinkedList<Action<A>> delegates = new LinkedList<Action<A>>();
		private Dictionary<Action<A>, LinkedListNode<Action<A>>> lookup = new Dictionary<Action<A>, LinkedListNode<Action<A>>>();

		public void Add(Action<A> rhs)
		{
			if (lookup.ContainsKey(rhs))
				return;

			lookup[rhs] = delegates.AddLast(rhs);
		}

		public void Remove(Action<A> rhs)
		{
			LinkedListNode<Action<A>> node;
			if (lookup.TryGetValue(rhs, out node))
			{
				lookup.Remove(rhs);
				delegates.Remove(node);
			}
		}

		public void Call(A a)
		{
			for (var curNode = delegates.First; curNode != null; curNode = curNode.Next)
			{
				curNode.Value(a);
			}
		}
	}


	public class FastAction<A, B>
	{
		private LinkedList<Action<A, B>> delegates = new LinkedList<Action<A, B>>();
		private Dictionary<Action<A, B>, LinkedListNode<Action<A, B>>> lookup = new Dictionary<Action<A, B>, LinkedListNode<Action<A, B>>>();

		public void Add(Action<A,B> rhs)
		{
			if (lookup.ContainsKey(rhs))
				return;

			lookup[rhs] = delegates.AddLast(rhs);
		}

		public void Remove(Action<A,B> rhs)
		{
			LinkedListNode<Action<A,B>> node;
			if (lookup.TryGetValue(rhs, out node))
			{
				lookup.Remove(rhs);
				delegates.Remove(node);
			}
		}

		public void Call(A a, B b)
		{
			for (var curNode = delegates.First; curNode != null; curNode = curNode.Next)
			{
				curNode.Value(a, b);
			}
		}
	}


	public class FastAction<A, B, C >
	{
		private LinkedList<Action<A, B, C>> delegates = new LinkedList<Action<A, B, C>>();
		private Dictionary<Action<A, B, C>, LinkedListNode<Action<A, B, C>>> lookup = new Dictionary<Action<A, B, C>, LinkedListNode<Action<A, B, C>>>();

		public void Add(Action<A, B, C> rhs)
		{
			if (lookup.ContainsKey(rhs))
				return;

			lookup[rhs] = delegates.AddLast(rhs);
		}

		public void Remove(Action<A, B, C> rhs)
		{
			LinkedListNode<Action<A, B, C>> node;
			if (lookup.TryGetValue(rhs, out node))
			{
				lookup.Remove(rhs);
				delegates.Remove(node);
			}
		}

		public void Call(A a, B b, C c)
		{
			for (var curNode = delegates.First; curNode != null; curNode = curNode.Next)
			{
				curNode.Value(a, b, c);
			}
		}
	}

}
