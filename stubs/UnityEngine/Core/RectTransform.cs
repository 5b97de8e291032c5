// Stand-in for the Unity engine: RectTransform, the 2D layout rectangle of UI objects
// (anchors, pivot, anchored position, size delta), computed against the parent's rect.
using System;

namespace UnityEngine
{
	/// <summary>A Transform with a rectangle laid out against its parent's rectangle.</summary>
	public class RectTransform : Transform
	{
		public enum Edge
		{
			Left = 0,
			Right = 1,
			Top = 2,
			Bottom = 3,
		}

		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1,
		}

		Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
		Vector2 m_AnchoredPosition = Vector2.zero;
		Vector2 m_SizeDelta = new Vector2(100f, 100f);
		Vector2 m_Pivot = new Vector2(0.5f, 0.5f);
		float m_LocalZ;

		internal RectTransform()
		{
		}

		/// <summary>The parent's rect, or an empty one at the origin when the parent is not a RectTransform.</summary>
		Rect ParentRect
		{
			get
			{
				RectTransform p = m_Parent as RectTransform;
				return p != null ? p.rect : new Rect(0f, 0f, 0f, 0f);
			}
		}

		Vector2 AnchorReference
		{
			get
			{
				Rect p = ParentRect;
				return new Vector2(
					p.xMin + p.width * (m_AnchorMin.x + (m_AnchorMax.x - m_AnchorMin.x) * m_Pivot.x),
					p.yMin + p.height * (m_AnchorMin.y + (m_AnchorMax.y - m_AnchorMin.y) * m_Pivot.y));
			}
		}

		internal override Vector3 GetLocalPosition()
		{
			Vector2 p = AnchorReference + m_AnchoredPosition;
			return new Vector3(p.x, p.y, m_LocalZ);
		}

		internal override void SetLocalPosition(Vector3 value)
		{
			Vector2 reference = AnchorReference;
			m_AnchoredPosition = new Vector2(value.x - reference.x, value.y - reference.y);
			m_LocalZ = value.z;
		}

		public Vector2 anchorMin
		{
			get { return m_AnchorMin; }
			set { m_AnchorMin = value; }
		}

		public Vector2 anchorMax
		{
			get { return m_AnchorMax; }
			set { m_AnchorMax = value; }
		}

		public Vector2 anchoredPosition
		{
			get { return m_AnchoredPosition; }
			// Unlike the localPosition setter, the setters of this class leave hasChanged as it
			// was, while Unity flags the transform as changed when a layout value moves it.
			set { m_AnchoredPosition = value; }
		}

		public Vector3 anchoredPosition3D
		{
			get { return new Vector3(m_AnchoredPosition.x, m_AnchoredPosition.y, m_LocalZ); }
			set
			{
				m_AnchoredPosition = new Vector2(value.x, value.y);
				m_LocalZ = value.z;
			}
		}

		public Vector2 sizeDelta
		{
			get { return m_SizeDelta; }
			set { m_SizeDelta = value; }
		}

		public Vector2 pivot
		{
			get { return m_Pivot; }
			set { m_Pivot = value; }
		}

		public Vector2 offsetMin
		{
			get { return m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot); }
			set
			{
				Vector2 offset = value - offsetMin;
				m_SizeDelta -= offset;
				m_AnchoredPosition += Vector2.Scale(offset, Vector2.one - m_Pivot);
			}
		}

		public Vector2 offsetMax
		{
			get { return m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot); }
			set
			{
				Vector2 offset = value - offsetMax;
				m_SizeDelta += offset;
				m_AnchoredPosition += Vector2.Scale(offset, m_Pivot);
			}
		}

		/// <summary>The rectangle in this transform's own space, with the pivot at the origin.</summary>
		public Rect rect
		{
			get
			{
				Rect p = ParentRect;
				float w = p.width * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
				float h = p.height * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
				return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
			}
		}

		public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
		{
			int axis = (edge == Edge.Top || edge == Edge.Bottom) ? 1 : 0;
			bool end = edge == Edge.Top || edge == Edge.Right;
			float anchorValue = end ? 1f : 0f;
			Vector2 v = m_AnchorMin;
			v[axis] = anchorValue;
			m_AnchorMin = v;
			v = m_AnchorMax;
			v[axis] = anchorValue;
			m_AnchorMax = v;
			v = m_SizeDelta;
			v[axis] = size;
			m_SizeDelta = v;
			v = m_AnchoredPosition;
			v[axis] = end ? -inset - size * (1f - m_Pivot[axis]) : inset + size * m_Pivot[axis];
			m_AnchoredPosition = v;
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			Rect p = ParentRect;
			float parentSize = i == 0 ? p.width : p.height;
			Vector2 v = m_SizeDelta;
			v[i] = size - parentSize * (m_AnchorMax[i] - m_AnchorMin[i]);
			m_SizeDelta = v;
		}

		/// <summary>Corners in local space: bottom-left, top-left, top-right, bottom-right.</summary>
		public void GetLocalCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4)
			{
				Debug.LogError("Calling GetLocalCorners with an array that is null or has less than 4 elements.");
				return;
			}
			Rect r = rect;
			fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
			fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
			fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
			fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		public void GetWorldCorners(Vector3[] fourCornersArray)
		{
			if (fourCornersArray == null || fourCornersArray.Length < 4)
			{
				Debug.LogError("Calling GetWorldCorners with an array that is null or has less than 4 elements.");
				return;
			}
			GetLocalCorners(fourCornersArray);
			Matrix4x4 m = localToWorldMatrix;
			for (int i = 0; i < 4; i++)
				fourCornersArray[i] = m.MultiplyPoint3x4(fourCornersArray[i]);
		}
	}
}
