// Stand-in for the Unity engine: UnityEngine.Random, a real pseudo-random generator (xorshift128).
using System;

namespace UnityEngine
{
	/// <summary>Static random numbers, as Unity's Random.</summary>
	public static class Random
	{
		/// <summary>The generator state.</summary>
		[Serializable]
		public struct State
		{
			internal uint s0;
			internal uint s1;
			internal uint s2;
			internal uint s3;
		}

		static State s_State = Seeded(Environment.TickCount);

		static State Seeded(int seed)
		{
			State st;
			st.s0 = (uint)seed;
			st.s1 = st.s0 * 1812433253u + 1u;
			st.s2 = st.s1 * 1812433253u + 1u;
			st.s3 = st.s2 * 1812433253u + 1u;
			if ((st.s0 | st.s1 | st.s2 | st.s3) == 0)
				st.s0 = 1;
			return st;
		}

		public static State state
		{
			get { return s_State; }
			set { s_State = value; }
		}

		public static void InitState(int seed)
		{
			s_State = Seeded(seed);
		}

		[Obsolete("Use InitState")]
		public static int seed
		{
			get { return (int)s_State.s0; }
			set { InitState(value); }
		}

		static uint NextUInt()
		{
			uint t = s_State.s0;
			t ^= t << 11;
			t ^= t >> 8;
			s_State.s0 = s_State.s1;
			s_State.s1 = s_State.s2;
			s_State.s2 = s_State.s3;
			s_State.s3 = s_State.s3 ^ (s_State.s3 >> 19) ^ t;
			return s_State.s3;
		}

		/// <summary>A float in [0, 1], both ends included.</summary>
		public static float value
		{
			get { return (NextUInt() & 0x7FFFFFu) / 8388607f; }
		}

		/// <summary>A float in [min, max], both ends included.</summary>
		public static float Range(float min, float max)
		{
			return min + (max - min) * value;
		}

		/// <summary>An int in [min, max), max excluded (min when they are equal).</summary>
		public static int Range(int min, int max)
		{
			if (min == max)
				return min;
			if (min > max)
			{
				uint span = (uint)(min - max);
				return min - (int)(NextUInt() % span);
			}
			uint range = (uint)(max - min);
			return min + (int)(NextUInt() % range);
		}

		public static Vector2 insideUnitCircle
		{
			get
			{
				float angle = value * Mathf.PI * 2f;
				float r = Mathf.Sqrt(value);
				return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
			}
		}

		public static Vector3 onUnitSphere
		{
			get
			{
				float z = Range(-1f, 1f);
				float angle = value * Mathf.PI * 2f;
				float r = Mathf.Sqrt(1f - z * z);
				return new Vector3(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r, z);
			}
		}

		public static Vector3 insideUnitSphere
		{
			get { return onUnitSphere * Mathf.Pow(value, 1f / 3f); }
		}

		public static Quaternion rotation
		{
			get
			{
				Quaternion q = new Quaternion(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
				return q.normalized;
			}
		}

		public static Quaternion rotationUniform
		{
			get { return rotation; }
		}

		public static Color ColorHSV()
		{
			return ColorHSV(0f, 1f, 0f, 1f, 0f, 1f, 1f, 1f);
		}

		public static Color ColorHSV(float hueMin, float hueMax, float saturationMin, float saturationMax, float valueMin, float valueMax, float alphaMin, float alphaMax)
		{
			Color c = Color.HSVToRGB(Mathf.Lerp(hueMin, hueMax, value), Mathf.Lerp(saturationMin, saturationMax, value), Mathf.Lerp(valueMin, valueMax, value), true);
			c.a = Mathf.Lerp(alphaMin, alphaMax, value);
			return c;
		}
	}
}
