using System;
using UnityEngine;

/// <summary>
/// Put on a tree prefab: how the tree reacts to vehicles (stands or falls) and which fire and
/// falling effects it uses.
/// </summary>
public class Tree : MonoBehaviour
{
	[Serializable]
	public class TrampleProperties
	{
		public enum Interaction
		{
			None,
			Fall
		}

		public enum EffectType
		{
			None,
			OnlyContact,
			Normal,
			Bare,
			Pine
		}

		public enum EffectSize
		{
			Small,
			Normal
		}

		public Interaction interactionWithLightVehicle = Interaction.Fall;
		public Interaction interactionWithHeavyVehicle = Interaction.Fall;
		public EffectType effectType = EffectType.Normal;
		public EffectSize effectSize = EffectSize.Normal;
	}

	public TrampleProperties trampleProperties = new TrampleProperties();
}
