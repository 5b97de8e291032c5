// Stand-in for the Unity engine: RectOffset, the left/right/top/bottom insets of a rectangle
// (layout padding), computed for real.
using System;

namespace UnityEngine
{
	/// <summary>Insets on the four sides of a rectangle.</summary>
	[Serializable]
	public class RectOffset
	{
		public RectOffset()
		{
		}

		public RectOffset(int left, int right, int top, int bottom)
		{
			this.left = left;
			this.right = right;
			this.top = top;
			this.bottom = bottom;
		}

		public int left { get; set; }
		public int right { get; set; }
		public int top { get; set; }
		public int bottom { get; set; }

		public int horizontal
		{
			get { return left + right; }
		}

		public int vertical
		{
			get { return top + bottom; }
		}

		/// <summary>The rect grown by the insets.</summary>
		public Rect Add(Rect rect)
		{
			return new Rect(rect.x - left, rect.y - top, rect.width + left + right, rect.height + top + bottom);
		}

		/// <summary>The rect shrunk by the insets.</summary>
		public Rect Remove(Rect rect)
		{
			return new Rect(rect.x + left, rect.y + top, rect.width - left - right, rect.height - top - bottom);
		}

		public override string ToString()
		{
			return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
		}
	}
}
