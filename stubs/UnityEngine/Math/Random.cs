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
	}
}
