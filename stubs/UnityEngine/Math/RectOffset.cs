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

		public override string ToString()
		{
			return "RectOffset (l:" + left + " r:" + right + " t:" + top + " b:" + bottom + ")";
		}
	}
}
