/*
 * Asset describing one grass patch type: the plant model, placement settings, the combined patch
 * mesh and precomputed patch variations. Each variation keeps plant offsets relative to the patch
 * center plus four orderings of its plants, one for each camera yaw quadrant that Grass computes.
 * Grass reads the ordering for the current quadrant to pack per-plant shader data in that order.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Stores grass patch plant data and its sorted patch variations
/// </summary>
[Serializable]
public class GrassPatch : ScriptableObject
{
	#region class GrassModel
	[System.Serializable]
	public class GrassModel
	{
		public GameObject sharedModel;

		[Range(0, 2)]
		public float baseScale = 1;
		[HideInInspector]
		public Mesh mesh;
		[HideInInspector]
		public Material[] materials;
	}
	#endregion

	#region class Indices
	[System.Serializable]
	public class Indices
	{
		/// <summary>
		/// Plant indices stored as floats; Grass casts them back to int for lookups and also writes
		/// them unchanged into the shader data's w component.
		/// </summary>
		public float[] indices;
	}
	#endregion    

	#region class PatchVariation
	[System.Serializable]
	public class PatchVariation
	{
		public Vec2[] relativePositions;

		/// <summary>
		/// One entry per camera quadrant 0..3, matching Grass.cameraAngleIndex.
		/// </summary>
		public Indices[] indicesByAngle = new Indices[4];

		public Vector4[] rotations;
		public Vector4[] scales;
        
        /// <summary>
        /// relativePositions must be set first; each quadrant starts from the order 0..count-1 and
        /// is then sorted.
        /// </summary>
        public void InitIndices()
        {
            int count = relativePositions.Length;
            // 4 angles --> 4 sorted index lists
            for (int j = 0; j < 4; j++)
            {
                indicesByAngle[j] = new Indices();
                indicesByAngle[j].indices = new float[count];
                for (int i = 0; i < count; i++)
                {
                    indicesByAngle[j].indices[i] = i;
                }
                SortIndices(j);
            }
        }

		/// <summary>
		/// Exchange sort in O(n²): each slot is compared with every later slot and swapped when it
		/// orders after it, leaving the list ascending by ComparePositions.
		/// </summary>
		private void SortIndices(int angleIndex = 0)
		{
			int count = relativePositions.Length;
			for (int i = 0; i < count; i++)
			{
				for (int j = i + 1; j < count; j++)
				{
					if (ComparePositions(relativePositions[(int)indicesByAngle[angleIndex].indices[i]], relativePositions[(int)indicesByAngle[angleIndex].indices[j]], angleIndex) > 0)
					{
						// swap
						SwapIndices(i, j, angleIndex);
					}
				}
			}
		}

		/// <summary>
		/// Quadrant 0 sorts by z descending, 1 by x descending, 2 by z ascending and 3 by x
		/// ascending; e.g. z values 1, 3, 2 at quadrant 0 give the order [1, 2, 0].
		/// </summary>
		private int ComparePositions(Vec2 a, Vec2 b, int angleIndex)
		{
			if (angleIndex == 1)
			{
				return -a.x.CompareTo(b.x);
			}
			else if (angleIndex == 2)
			{
				return a.z.CompareTo(b.z);
			}
			else if (angleIndex == 3)
			{
				return a.x.CompareTo(b.x);
			}
			else
			{
				return -a.z.CompareTo(b.z);
			}
		}

		private void SwapIndices(int i, int j, int a)
		{
			float tempId = indicesByAngle[a].indices[i];
			indicesByAngle[a].indices[i] = indicesByAngle[a].indices[j];
			indicesByAngle[a].indices[j] = tempId;
		}
	}
	#endregion

	public enum GridType
	{
		Square,
		Triangle
	}

	public GrassModel model;

	public float patchWidth = 8;

	// placement
	public GridType gridType = GridType.Triangle;

	[ConditionalHideRange(-45, 45, "gridType", ReferenceValue = (int)GridType.Square)]
	public float gridRotation;

	public float rowDistance = 2.295f;

	// conditional row/plant distance bind
	[ConditionalHide("gridType", ReferenceValue = (int)GridType.Square)]
	public float plantDistance = 1.035f;

	// random displacement
	public float minRandomDisplacement;
	public float maxRandomDisplacement = 1;

	public float maxRandomRotation = 360;
	public float minRandomScaling = 0.9f;
	public float maxRandomScaling = 1.1f;

	public float baseRotation;
	public float maxRandomTilt;

	public bool isTrampleable = false;

	private GameObject lastSharedModel;

	[HideInInspector]
	public float maxPlantHeight;
	[HideInInspector]
	public int maxPlantCount;

	[HideInInspector]
	public List<PatchVariation> variations = new List<PatchVariation>();

	internal const int patchVariationCount = 5;

	private const int numRandomVariations = 64;

	[SerializeField]
	[HideInInspector]
	private Quaternion[] randomRotations;

	[SerializeField]
	[HideInInspector]
	private Vector3[] randomScaling;

	[SerializeField]
	[HideInInspector]
	public Mesh patchMesh;

	/// <summary>
	/// Null when no model or materials are set; otherwise the model's first material.
	/// </summary>
	public Material material
	{
		get
		{
			if (model != null && model.materials != null && model.materials.Length > 0)
			{
				return model.materials[0];
			}

			return null;
		}
	}

	[HideInInspector]
	public int version = 1;

	public Texture2D instancePropertyTex;
}
