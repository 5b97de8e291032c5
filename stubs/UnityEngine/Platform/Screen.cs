// Stand-in for the Unity engine: Screen and Resolution. There is no display; the size and dpi
// are values the host may set (defaults: 1280x720 at 160 dpi).
using System;

namespace UnityEngine
{
	/// <summary>A display mode.</summary>
	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }

		public override string ToString()
		{
			return width + " x " + height + " @ " + refreshRate + "Hz";
		}
	}

	/// <summary>The size of the (virtual) screen.</summary>
	public static class Screen
	{
		static int s_Width = 1280;
		static int s_Height = 720;

		public static int width
		{
			get { return s_Width; }
		}

		public static int height
		{
			get { return s_Height; }
		}

		public static float dpi { get; set; } = 160f;

		public static bool fullScreen { get; set; } = true;

		public static Resolution currentResolution
		{
			get
			{
				Resolution r = new Resolution();
				r.width = s_Width;
				r.height = s_Height;
				r.refreshRate = 60;
				return r;
			}
		}

		public static Resolution[] resolutions
		{
			get { return new Resolution[] { currentResolution }; }
		}

		public static void SetResolution(int width, int height, bool fullscreen, int preferredRefreshRate)
		{
			if (width <= 0 || height <= 0)
				return;
			s_Width = width;
			s_Height = height;
			fullScreen = fullscreen;
		}
	}
}
