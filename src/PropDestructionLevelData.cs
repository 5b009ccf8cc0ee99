using System;
using UnityEngine;

/// <summary>
/// What a prop shows at one integrity level: the effect played when it reaches the level, the
/// effect that runs while it stays there, the decal left on the ground, and its collision.
/// </summary>
[Serializable]
public struct PropDestructionLevelData
{
	[Serializable]
	public struct EffectData
	{
		public GameObject prefab;
		public EffectOrientation orientation;
	}

	[Serializable]
	public struct DecalData
	{
		public Material material;
		public EffectOrientation orientation;
		public float scale;
		public float scaleFactor;
	}

	public EffectData transitionEffect;
	public EffectData continuousEffect;
	public DecalData decal;
	public PropHitBox collisionProxy;
}
