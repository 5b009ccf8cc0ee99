/*
 * Gives each mesh renderer under the tree its own copies of its shared materials, marked as
 * burning with the creation time. Unless the tree's trample effect type is None or OnlyContact, it
 * also attaches a fire effect prefab chosen by effect size. Update reports the effect as ended on
 * every call.
 */
using UnityEngine;
using System.Collections.Generic;

public class BurningTree
{
	internal Tree tree;

	// PUBLIC

	internal BurningTree(Tree tree)
	{
		this.tree = tree;

		// newly created materials, need to copy shared materials to material
		var materials = new Dictionary<Material, Material>();
		foreach (var meshRenderer in tree.GetComponentsInChildren<MeshRenderer>())
		{
			int count = meshRenderer.sharedMaterials.Length;
			Material[] matArray = new Material[count];
			for (int i = 0; i < count; ++i)
			{
				var material = meshRenderer.sharedMaterials[i];

				Material clone;
				// Clones are keyed by the original material, so a material used by several
				// renderers or slots gets one clone, and its burning parameters are set once.
				if (!materials.TryGetValue(material, out clone))
				{
					clone = new Material(material);
					clone.name += "(Clone)";

					// effect parameters
					clone.SetFloat("_TimeCreated", Time.time);
					clone.SetFloat("_Burning", 1.0f);

					materials.Add(material, clone);
				}

				matArray[i] = clone;
			}

			// overiding sharedMaterials by material
			meshRenderer.sharedMaterials = matArray;
		}

		if (tree.trampleProperties.effectType != Tree.TrampleProperties.EffectType.None && tree.trampleProperties.effectType != Tree.TrampleProperties.EffectType.OnlyContact)
		{
			// add fire effect
			GameObject effectPrefab = null;
			switch (tree.trampleProperties.effectSize)
			{
				case Tree.TrampleProperties.EffectSize.Small:
					effectPrefab = TerrainManager.Instance.trampleProperties.treeFireEffectSmallPrefab;
					break;
				case Tree.TrampleProperties.EffectSize.Normal:
					effectPrefab = TerrainManager.Instance.trampleProperties.treeFireEffectPrefab;
					break;
			}
			// The effect is attached to the tree's transform, so it follows the tree.
			EffectSystem.instance.CreateAttachedEffect(effectPrefab, tree.transform, true, true, false, true);
		}
	}

	// RETURNS: IsEffectEnded
	internal bool Update()
	{
		return true;
	}
}
