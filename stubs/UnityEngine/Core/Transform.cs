// Stand-in for the Unity engine: Transform, the position, rotation and scale of a GameObject and
// its place in the hierarchy (parent, children, sibling order), local and world.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>The coordinate space of Translate and Rotate.</summary>
	public enum Space
	{
		World = 0,
		Self = 1,
	}

	/// <summary>Position, rotation, scale and the parent/child hierarchy of a GameObject.</summary>
	public class Transform : Component, IEnumerable
	{
		internal Transform m_Parent;
		internal readonly List<Transform> m_Children = new List<Transform>();
		Vector3 m_LocalPosition = Vector3.zero;
		internal Quaternion m_LocalRotation = Quaternion.identity;
		internal Vector3 m_LocalScale = Vector3.one;

		internal Transform()
		{
		}

		public bool hasChanged { get; set; }

		// ---- local values (RectTransform keeps x/y as anchoredPosition) ----

		internal virtual Vector3 GetLocalPosition()
		{
			return m_LocalPosition;
		}

		internal virtual void SetLocalPosition(Vector3 value)
		{
			m_LocalPosition = value;
		}

		public Vector3 localPosition
		{
			get { return GetLocalPosition(); }
			set
			{
				SetLocalPosition(value);
				hasChanged = true;
			}
		}

		public Quaternion localRotation
		{
			get { return m_LocalRotation; }
			set
			{
				m_LocalRotation = value.Normalized();
				hasChanged = true;
			}
		}

		public Vector3 localScale
		{
			get { return m_LocalScale; }
			set
			{
				m_LocalScale = value;
				hasChanged = true;
			}
		}

		public Vector3 localEulerAngles
		{
			get { return m_LocalRotation.eulerAngles; }
			set { localRotation = Quaternion.Euler(value); }
		}

		// ---- world values ----

		public Vector3 position
		{
			get { return m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition); }
			set { localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value); }
		}

		public Quaternion rotation
		{
			get { return m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
			set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
		}

		public Vector3 eulerAngles
		{
			get { return rotation.eulerAngles; }
			set { rotation = Quaternion.Euler(value); }
		}

		/// <summary>The world scale, as the product of the scales up the hierarchy (rotation skew ignored, as in Unity's approximation).</summary>
		public Vector3 lossyScale
		{
			get { return m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale); }
		}

		public Vector3 up
		{
			get { return rotation * Vector3.up; }
			set { rotation = Quaternion.FromToRotation(Vector3.up, value); }
		}

		public Vector3 forward
		{
			get { return rotation * Vector3.forward; }
			set { rotation = Quaternion.LookRotation(value); }
		}

		public Matrix4x4 localToWorldMatrix
		{
			get
			{
				Matrix4x4 local = Matrix4x4.TRS(localPosition, m_LocalRotation, m_LocalScale);
				return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
			}
		}

		public Matrix4x4 worldToLocalMatrix
		{
			get { return localToWorldMatrix.inverse; }
		}

		public Vector3 TransformPoint(Vector3 position)
		{
			return localToWorldMatrix.MultiplyPoint3x4(position);
		}

		public Vector3 InverseTransformPoint(Vector3 position)
		{
			return worldToLocalMatrix.MultiplyPoint3x4(position);
		}

		public Vector3 TransformDirection(Vector3 direction)
		{
			return rotation * direction;
		}

		public void Translate(Vector3 translation, Space relativeTo)
		{
			if (relativeTo == Space.World)
				position += translation;
			else
				position += TransformDirection(translation);
		}

		public void Translate(Vector3 translation, Transform relativeTo)
		{
			if (relativeTo != null)
				position += relativeTo.TransformDirection(translation);
			else
				position += translation;
		}

		public void Rotate(Vector3 eulers)
		{
			Rotate(eulers, Space.Self);
		}

		public void Rotate(Vector3 eulers, Space relativeTo)
		{
			Quaternion q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self)
				localRotation = m_LocalRotation * q;
			else
				rotation = q * rotation;
		}

		public void Rotate(float xAngle, float yAngle, float zAngle)
		{
			Rotate(new Vector3(xAngle, yAngle, zAngle), Space.Self);
		}

		public void Rotate(Vector3 axis, float angle)
		{
			Rotate(axis, angle, Space.Self);
		}

		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			if (relativeTo == Space.Self)
				localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
			else
				rotation = Quaternion.AngleAxis(angle, axis) * rotation;
		}

		public void RotateAround(Vector3 point, Vector3 axis, float angle)
		{
			Quaternion q = Quaternion.AngleAxis(angle, axis);
			position = point + q * (position - point);
			rotation = q * rotation;
		}

		public void LookAt(Transform target)
		{
			// A null target throws here, and a destroyed one is still read, where Unity checks the
			// target and does nothing for either.
			LookAt(target.position, Vector3.up);
		}

		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 dir = worldPosition - position;
			if (dir.sqrMagnitude > 1e-12f)
				rotation = Quaternion.LookRotation(dir, worldUp);
		}

		// ---- hierarchy ----

		public Transform parent
		{
			get { return m_Parent; }
			// Setting the parent of a RectTransform through this property logs nothing here,
			// unlike Unity, which warns and advises SetParent with worldPositionStays set to
			// false.
			set { SetParent(value, true); }
		}

		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.m_Parent != null)
					t = t.m_Parent;
				return t;
			}
		}

		public int childCount
		{
			get { return m_Children.Count; }
		}

		public void SetParent(Transform parent)
		{
			SetParent(parent, true);
		}

		/// <summary>Moves this transform under the parent (null: to the root), keeping its world values or its local ones.</summary>
		public void SetParent(Transform parent, bool worldPositionStays)
		{
			if (!ReferenceEquals(parent, null) && parent.m_Destroyed)
				parent = null;
			if (ReferenceEquals(parent, m_Parent))
				return;
			for (Transform p = parent; p != null; p = p.m_Parent)
			{
				if (p == this)
				{
					Debug.LogError("Cannot set the parent of " + name + " to itself or one of its children.");
					return;
				}
			}
			Vector3 worldPos = Vector3.zero;
			Quaternion worldRot = Quaternion.identity;
			Vector3 worldScale = Vector3.one;
			if (worldPositionStays)
			{
				worldPos = position;
				worldRot = rotation;
				worldScale = lossyScale;
			}
			bool wasActive = m_GameObject != null && m_GameObject.activeInHierarchy;
			DetachFromParent();
			m_Parent = parent;
			if (parent != null)
				parent.m_Children.Add(this);
			else
				Engine.s_Roots.Add(this);
			if (worldPositionStays)
			{
				rotation = worldRot;
				position = worldPos;
				Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
				m_LocalScale = new Vector3(
					parentScale.x != 0f ? worldScale.x / parentScale.x : worldScale.x,
					parentScale.y != 0f ? worldScale.y / parentScale.y : worldScale.y,
					parentScale.z != 0f ? worldScale.z / parentScale.z : worldScale.z);
			}
			hasChanged = true;
			bool isActive = m_GameObject != null && m_GameObject.activeInHierarchy;
			if (wasActive != isActive)
				Engine.OnActiveInHierarchyChanged(m_GameObject, isActive);
		}

		internal void DetachFromParent()
		{
			if (m_Parent != null)
				m_Parent.m_Children.Remove(this);
			else
				Engine.s_Roots.Remove(this);
			m_Parent = null;
		}

		List<Transform> Siblings
		{
			get { return m_Parent != null ? m_Parent.m_Children : Engine.s_Roots; }
		}

		public Transform GetChild(int index)
		{
			if (index < 0 || index >= m_Children.Count)
				throw new UnityException("Transform child out of bounds");
			return m_Children[index];
		}

		public int GetSiblingIndex()
		{
			return Siblings.IndexOf(this);
		}

		public void SetSiblingIndex(int index)
		{
			List<Transform> siblings = Siblings;
			siblings.Remove(this);
			if (index < 0)
				index = 0;
			if (index > siblings.Count)
				index = siblings.Count;
			siblings.Insert(index, this);
		}

		public void SetAsFirstSibling()
		{
			SetSiblingIndex(0);
		}

		public void SetAsLastSibling()
		{
			SetSiblingIndex(int.MaxValue);
		}

		/// <summary>Finds a child by name, or by a path of names such as "a/b" (inactive children included).</summary>
		public Transform Find(string n)
		{
			if (n == null)
				throw new ArgumentNullException("n");
			Transform current = this;
			foreach (string part in n.Split('/'))
			{
				if (part.Length == 0)
					continue;
				if (part == "..")
				{
					current = current.m_Parent;
				}
				else
				{
					Transform next = null;
					foreach (Transform child in current.m_Children)
					{
						if (child.name == part)
						{
							next = child;
							break;
						}
					}
					current = next;
				}
				if (current == null)
					return null;
			}
			return current;
		}

		public IEnumerator GetEnumerator()
		{
			return new ChildEnumerator(this);
		}

		/// <summary>Walks the children by index, as Unity's does, so removing the current child while walking skips one.</summary>
		sealed class ChildEnumerator : IEnumerator
		{
			readonly Transform m_Outer;
			int m_Index = -1;

			public ChildEnumerator(Transform outer)
			{
				m_Outer = outer;
			}

			public object Current
			{
				get { return m_Outer.GetChild(m_Index); }
			}

			public bool MoveNext()
			{
				m_Index++;
				return m_Index < m_Outer.childCount;
			}

			public void Reset()
			{
				m_Index = -1;
			}
		}
	}
}
