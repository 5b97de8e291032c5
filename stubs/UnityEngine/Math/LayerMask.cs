// Stand-in for the Unity engine: LayerMask, a 32-bit set of layers; layer names are the engine's
// built-in ones.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	/// <summary>A set of layers as a bit mask.</summary>
	[Serializable]
	public struct LayerMask
	{
		static readonly string[] s_Names = new string[32];

		int m_Mask;

		static LayerMask()
		{
			s_Names[0] = "Default";
			s_Names[1] = "TransparentFX";
			s_Names[2] = "Ignore Raycast";
			s_Names[4] = "Water";
			s_Names[5] = "UI";
		}

		public int value
		{
			get { return m_Mask; }
			set { m_Mask = value; }
		}

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }

		public static implicit operator LayerMask(int intVal)
		{
			LayerMask m;
			m.m_Mask = intVal;
			return m;
		}

		/// <summary>The layer's index, or -1 for a name no layer has.</summary>
		public static int NameToLayer(string layerName)
		{
			for (int i = 0; i < 32; i++)
			{
				if (s_Names[i] == layerName)
					return i;
			}
			return -1;
		}
	}
}
