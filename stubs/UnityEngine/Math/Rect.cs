// Stand-in for the Unity engine: Rect (x, y, width, height), computed for real.
using System;
using System.Globalization;

namespace UnityEngine
{
	/// <summary>A 2D rectangle given by its minimum corner and size.</summary>
	[Serializable]
	public struct Rect : IEquatable<Rect>
	{
		float m_XMin;
		float m_YMin;
		float m_Width;
		float m_Height;

		public Rect(float x, float y, float width, float height)
		{
			m_XMin = x;
			m_YMin = y;
			m_Width = width;
			m_Height = height;
		}

		public static Rect zero { get { return new Rect(0f, 0f, 0f, 0f); } }

		public float x { get { return m_XMin; } set { m_XMin = value; } }
		public float y { get { return m_YMin; } set { m_YMin = value; } }
		public float width { get { return m_Width; } set { m_Width = value; } }
		public float height { get { return m_Height; } set { m_Height = value; } }

		/// <summary>
		/// Read-only here, whereas Unity's Rect also lets size and center be set: size changes the
		/// width and height, and center moves the rectangle while keeping its size.
		/// </summary>
		public Vector2 size { get { return new Vector2(m_Width, m_Height); } }
		public Vector2 center { get { return new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f); } }
		/// <summary>
		/// Only getters here, while Unity's Rect also lets xMin, yMin, xMax and yMax be set.
		/// Setting xMin or yMin keeps the opposite edge in place by changing the width or height,
		/// and setting xMax or yMax changes the width or height.
		/// </summary>
		public float xMin { get { return m_XMin; } }
		public float yMin { get { return m_YMin; } }
		public float xMax { get { return m_Width + m_XMin; } }
		public float yMax { get { return m_Height + m_YMin; } }

		public static bool operator ==(Rect lhs, Rect rhs)
		{
			return lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
		}

		public static bool operator !=(Rect lhs, Rect rhs) { return !(lhs == rhs); }

		public bool Equals(Rect other) { return this == other; }
		public override bool Equals(object other) { return other is Rect && Equals((Rect)other); }
		public override int GetHashCode() { return x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1); }

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
		}
	}
}
