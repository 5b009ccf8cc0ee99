using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The client side of a prop's or building's destruction: its model parts sorted by destruction
/// level (children named DamageNN belong to level NN, Ruin to the last level, the rest to the
/// intact level 0), the effects and decal of each level, and the collision boxes of each level.
/// With effects, the parts are swapped a moment after the transition effect starts, so the effect
/// hides the swap; ClientUpdate completes such a pending swap.
/// </summary>
public class PropDamageModel
{
	[Flags]
	internal enum DamageFlags
	{
		None = 0,
		SkipEffects = 1
	}

	internal const float modelSwapDelay = 0.15f;

	internal List<GameObject>[] damageModels = new List<GameObject>[0];
	internal int currentLevel = -1;
	internal bool hasPendingChange { get { return pendingLevel >= 0; } }

	private GameObject modelObject;
	private PropDestructionData destruction;
	private int pendingLevel = -1;
	private float pendingTime;
	private Effect continuousEffect;

	internal void Init(GameObject modelObject, PropDestructionData destruction)
	{
		this.modelObject = modelObject;
		this.destruction = destruction;
		int levels = destruction != null && destruction.integrityLevels != null && destruction.integrityLevels.Length > 0
			? destruction.integrityLevels.Length
			: PropDestructionData.DetectIntegrityCount(modelObject);
		damageModels = new List<GameObject>[levels];
		for (int i = 0; i < levels; ++i)
		{
			damageModels[i] = new List<GameObject>();
		}
		foreach (var renderer in modelObject.GetComponentsInChildren<MeshRenderer>(true))
		{
			damageModels[GetLevelOfPart(renderer.name, levels)].Add(renderer.gameObject);
		}
		currentLevel = -1;
		pendingLevel = -1;
		if (destruction != null && destruction.integrityLevels != null && !destruction.manualCollision)
		{
			for (int i = 0; i < destruction.integrityLevels.Length; ++i)
			{
				destruction.integrityLevels[i].collisionProxy = BuildHitBox(damageModels[i]);
			}
		}
	}

	/// <summary>
	/// DamageNN goes to level NN, Ruin (or Destroyed) to the last level, anything else is intact.
	/// </summary>
	internal static int GetLevelOfPart(string name, int levels)
	{
		int at = name.IndexOf("Damage", StringComparison.OrdinalIgnoreCase);
		int level;
		if (at >= 0 && at + 8 <= name.Length && int.TryParse(name.Substring(at + 6, 2), out level))
		{
			return Mathf.Clamp(level, 0, levels - 1);
		}
		if (name.IndexOf("Ruin", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Destroyed", StringComparison.OrdinalIgnoreCase) >= 0)
		{
			return levels - 1;
		}
		return 0;
	}

	private PropHitBox BuildHitBox(List<GameObject> parts)
	{
		var bounds = new List<Bounds>();
		Matrix4x4 toModel = modelObject.transform.worldToLocalMatrix;
		foreach (var part in parts)
		{
			var filter = part.GetComponent<MeshFilter>();
			if (!filter || !filter.sharedMesh) continue;
			Bounds local = filter.sharedMesh.bounds;
			Matrix4x4 m = toModel * part.transform.localToWorldMatrix;
			var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
			for (int i = 0; i < 8; ++i)
			{
				var corner = new Vector3((i & 1) == 0 ? local.min.x : local.max.x, (i & 2) == 0 ? local.min.y : local.max.y, (i & 4) == 0 ? local.min.z : local.max.z);
				b.Encapsulate(m.MultiplyPoint3x4(corner));
			}
			bounds.Add(b);
		}
		return new PropHitBox { bounds = bounds.ToArray() };
	}

	/// <summary>
	/// Moves the model to a destruction level (0 = intact). Returns true when the level changed.
	/// </summary>
	internal bool OnClientDamage(Kite.Vec2 source, int destructionLevel, DamageFlags flags = DamageFlags.None)
	{
		if (damageModels.Length == 0) return false;
		destructionLevel = Mathf.Clamp(destructionLevel, 0, damageModels.Length - 1);
		if (destructionLevel == currentLevel) return false;
		bool previousKnown = currentLevel >= 0;
		currentLevel = destructionLevel;

		bool effects = (flags & DamageFlags.SkipEffects) == 0 && previousKnown && HasLevelData(destructionLevel);
		if (!effects)
		{
			Effect.DetachAndStop(continuousEffect);
			continuousEffect = null;
			ShowLevel(destructionLevel);
			pendingLevel = -1;
			return true;
		}

		var level = destruction.integrityLevels[destructionLevel];
		var position = modelObject.transform.position;
		Quaternion directed = Quaternion.LookRotation(DirectionFrom(source, position));
		if (level.transitionEffect.prefab)
		{
			MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(level.transitionEffect.prefab, position, Orient(level.transitionEffect.orientation, directed), true, true);
		}
		Effect.DetachAndStop(continuousEffect);
		continuousEffect = null;
		if (level.continuousEffect.prefab)
		{
			continuousEffect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(level.continuousEffect.prefab, position, Orient(level.continuousEffect.orientation, directed));
		}
		if (level.decal.material)
		{
			float rotation = level.decal.orientation == EffectOrientation.Directed ? directed.eulerAngles.y : UnityEngine.Random.Range(0f, 360f);
			MonoBehaviourSingletonEditMode<DecalManager>.Instance.CreateDecal(level.decal.material, (Kite.Vec2)position, rotation, level.decal.scale * level.decal.scaleFactor);
		}

		if (level.transitionEffect.prefab)
		{
			pendingLevel = destructionLevel;
			pendingTime = Time.time + modelSwapDelay;
		}
		else
		{
			ShowLevel(destructionLevel);
			pendingLevel = -1;
		}
		return true;
	}

	/// <summary>
	/// Completes a delayed model swap; true on the frame the swap is made.
	/// </summary>
	internal bool ClientUpdate()
	{
		if (pendingLevel < 0 || Time.time < pendingTime) return false;
		ShowLevel(pendingLevel);
		pendingLevel = -1;
		return true;
	}

	private bool HasLevelData(int level)
	{
		return destruction != null && destruction.integrityLevels != null && level < destruction.integrityLevels.Length && modelObject;
	}

	private void ShowLevel(int level)
	{
		for (int i = 0; i < damageModels.Length; ++i)
		{
			for (int j = 0; j < damageModels[i].Count; ++j)
			{
				if (damageModels[i][j]) damageModels[i][j].SetActive(i == level);
			}
		}
	}

	private static Vector3 DirectionFrom(Kite.Vec2 source, Vector3 position)
	{
		var dir = new Vector3(position.x - source.x, 0f, position.z - source.z);
		return dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
	}

	private static Quaternion Orient(EffectOrientation orientation, Quaternion directed)
	{
		return orientation == EffectOrientation.Directed ? directed : Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
	}
}
