// Stand-in for the Unity engine: UnityEngine.LayerMask. Unity's built-in layers keep their numbers;
// the project's own layer names get free numbers (8 to 31) in the order they are first asked for.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	[Serializable]
	public struct LayerMask
	{
		static readonly string[] s_Names = BuiltinNames();
		static string[] BuiltinNames()
		{
			string[] names = new string[32];
			names[0] = "Default";
			names[1] = "TransparentFX";
			names[2] = "Ignore Raycast";
			names[4] = "Water";
			names[5] = "UI";
			return names;
		}

		public static int NameToLayer(string layerName)
		{
			if (string.IsNullOrEmpty(layerName)) return -1;
			int free = -1;
			for (int i = 0; i < 32; i++)
			{
				if (s_Names[i] == layerName) return i;
				if (free < 0 && i >= 8 && s_Names[i] == null) free = i;
			}
			if (free >= 0) s_Names[free] = layerName;
			return free;
		}
	}
}
