// Stand-in for the Unity engine: Mathf, float maths as Unity defines it (computed for real).
using System;

namespace UnityEngine
{
	/// <summary>Float maths helpers.</summary>
	public static class Mathf
	{
		public const float PI = 3.14159274f;
		public const float Infinity = float.PositiveInfinity;
		public const float NegativeInfinity = float.NegativeInfinity;
		public const float Deg2Rad = PI * 2f / 360f;
		public const float Rad2Deg = 1f / Deg2Rad;
		public static readonly float Epsilon = float.Epsilon;

		public static float Sin(float f) { return (float)Math.Sin(f); }
		public static float Cos(float f) { return (float)Math.Cos(f); }
		public static float Tan(float f) { return (float)Math.Tan(f); }
		public static float Atan2(float y, float x) { return (float)Math.Atan2(y, x); }
		public static float Sqrt(float f) { return (float)Math.Sqrt(f); }
		public static float Abs(float f) { return Math.Abs(f); }
		public static int Abs(int value) { return Math.Abs(value); }
		public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
		public static float Exp(float power) { return (float)Math.Exp(power); }
		public static float Ceil(float f) { return (float)Math.Ceiling(f); }
		public static float Floor(float f) { return (float)Math.Floor(f); }
		public static float Round(float f) { return (float)Math.Round(f); }
		public static int FloorToInt(float f) { return (int)Math.Floor(f); }

		/// <summary>1 for zero or positive, -1 for negative.</summary>
		public static float Sign(float f) { return f >= 0f ? 1f : -1f; }

		public static float Min(float a, float b) { return a < b ? a : b; }
		public static int Min(int a, int b) { return a < b ? a : b; }
		public static float Max(float a, float b) { return a > b ? a : b; }
		public static int Max(int a, int b) { return a > b ? a : b; }

		public static float Clamp(float value, float min, float max)
		{
			if (value < min)
				value = min;
			else if (value > max)
				value = max;
			return value;
		}

		public static int Clamp(int value, int min, int max)
		{
			if (value < min)
				value = min;
			else if (value > max)
				value = max;
			return value;
		}

		public static float Clamp01(float value)
		{
			if (value < 0f)
				return 0f;
			return value > 1f ? 1f : value;
		}

		public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }
		public static float LerpUnclamped(float a, float b, float t) { return a + (b - a) * t; }

		public static float LerpAngle(float a, float b, float t)
		{
			float delta = Repeat(b - a, 360f);
			if (delta > 180f)
				delta -= 360f;
			return a + delta * Clamp01(t);
		}

		public static float MoveTowards(float current, float target, float maxDelta)
		{
			if (Abs(target - current) <= maxDelta)
				return target;
			return current + Sign(target - current) * maxDelta;
		}

		public static float MoveTowardsAngle(float current, float target, float maxDelta)
		{
			float delta = DeltaAngle(current, target);
			if (-maxDelta < delta && delta < maxDelta)
				return target;
			target = current + delta;
			return MoveTowards(current, target, maxDelta);
		}

		public static bool Approximately(float a, float b)
		{
			return Abs(b - a) < Max(1E-06f * Max(Abs(a), Abs(b)), Epsilon * 8f);
		}

		public static float Repeat(float t, float length)
		{
			return Clamp(t - Floor(t / length) * length, 0f, length);
		}

		public static float PingPong(float t, float length)
		{
			t = Repeat(t, length * 2f);
			return length - Abs(t - length);
		}

		public static float DeltaAngle(float current, float target)
		{
			float delta = Repeat(target - current, 360f);
			if (delta > 180f)
				delta -= 360f;
			return delta;
		}

		// ---- Perlin noise: classic 2D gradient noise, mapped to about [0, 1] ----

		static readonly int[] s_Perm = BuildPermutation();

		/// <summary>
		/// This table belongs to the stub, so PerlinNoise here gives different values from Unity's
		/// PerlinNoise for the same x and y. Code that checks exact noise values taken from Unity
		/// will not match.
		/// </summary>
		static int[] BuildPermutation()
		{
			int[] p = new int[512];
			int[] basePerm = new int[256];
			for (int i = 0; i < 256; i++)
				basePerm[i] = i;
			// A fixed shuffle so the noise is the same on every run.
			uint state = 2463534242u;
			for (int i = 255; i > 0; i--)
			{
				state ^= state << 13;
				state ^= state >> 17;
				state ^= state << 5;
				int j = (int)(state % (uint)(i + 1));
				int tmp = basePerm[i];
				basePerm[i] = basePerm[j];
				basePerm[j] = tmp;
			}
			for (int i = 0; i < 512; i++)
				p[i] = basePerm[i & 255];
			return p;
		}

		static float Fade(float t) { return t * t * t * (t * (t * 6f - 15f) + 10f); }

		static float Grad(int hash, float x, float y)
		{
			switch (hash & 7)
			{
				case 0: return x + y;
				case 1: return -x + y;
				case 2: return x - y;
				case 3: return -x - y;
				case 4: return x;
				case 5: return -x;
				case 6: return y;
				default: return -y;
			}
		}

		/// <summary>2D Perlin noise in about [0, 1]; the same point always gives the same value.</summary>
		public static float PerlinNoise(float x, float y)
		{
			int xi = FloorToInt(x) & 255;
			int yi = FloorToInt(y) & 255;
			float xf = x - Floor(x);
			float yf = y - Floor(y);
			float u = Fade(xf);
			float v = Fade(yf);
			int aa = s_Perm[s_Perm[xi] + yi];
			int ab = s_Perm[s_Perm[xi] + yi + 1];
			int ba = s_Perm[s_Perm[xi + 1] + yi];
			int bb = s_Perm[s_Perm[xi + 1] + yi + 1];
			float x1 = LerpUnclamped(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
			float x2 = LerpUnclamped(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
			float n = LerpUnclamped(x1, x2, v);
			// The result is clamped to 0..1 here, while Unity's PerlinNoise can return values
			// slightly below 0 or above 1.
			return Clamp01((n + 1f) * 0.5f);
		}
	}
}
