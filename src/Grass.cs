/*
 * Draws a set of grass patches each frame with Graphics.DrawMesh, passing one
 * MaterialPropertyBlock per patch that packs per-plant bend rotations, hidden flags and a draw
 * order. The camera frustums and the camera's yaw quadrant are static and shared by all Grass
 * instances. The first instance to update each frame refreshes them, guarded by the frame flags.
 * Trample writes bends or hides plants into the patch's materialProperyData.
 * DiscoverTrampledPatches copies those changes into the visible arrays only once the local player
 * can see the patch. LoadPatchMaterialPropertyBlockData then uploads the visible arrays in play
 * mode, or the raw data in the editor.
 */
using System;
using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Draws grass patches and handles trampling of their plants
/// </summary>
[ExecuteInEditMode]
public class Grass : MonoBehaviour
{

	/// <summary>
	/// Shared by every Grass instance; holds at most the main camera's frustum after
	/// UpdateCameraFrustums.
	/// </summary>
	private static List<Frustum> cameraFrustums = new List<Frustum>();
	internal static bool frustumsUpdatedThisFrame = false;

	// keep track of profile stats
	private static Profiler.Section profileGrassUpdate = new Profiler.Section("Grass.Update", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateDiscoverTrampledPatches = new Profiler.Section("Grass.Update/DiscoverTrampledPatches", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateCalcPatchTransformMx = new Profiler.Section("Grass.Update/CalculatePlantTransformMatrix", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateCullArea = new Profiler.Section("Grass.Update/CullArea", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateCullPatch = new Profiler.Section("Grass.Update/CullPatch", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateDrawMesh = new Profiler.Section("Grass.Update/DrawMesh", Profiler.Frame.Client);
	private static Profiler.Section profileGrassLoadPatchMaterialPropertyBlockData = new Profiler.Section("Grass.LoadPatchMaterialPropertyBlockData", Profiler.Frame.Client);
	private static Profiler.Section profileGrassUpdateCameraFrustums = new Profiler.Section("Grass.Update/UpdateCameraFrustums", Profiler.Frame.Client);

	/// <summary>
	/// Camera yaw quadrant 0..3, which selects one of the four sorted index lists of a patch
	/// variation.
	/// </summary>
	private static int cameraAngleIndex = 0;
	private static bool cameraAngleIndexChanged = true;
	private static bool cameraAngleIndexUpdatedThisFrame = false;

	#region class Patch
	/// <summary>
	/// A patch holds two copies of its per-plant state. Trample edits materialProperyData, while
	/// the visible arrays hold what is actually sent to the shader in play mode.
	/// </summary>
	[System.Serializable]
	public class Patch
	{
		public int variationIndex;
		public Vec2 centerPos; // world coordinates
		public Bounds bounds;

		[System.Serializable]
		public struct MaterialPropertyBlockData
		{
			public float[] shouldDraw;
			internal Vector4[] trampleRotations;
		}
		public Grass.Patch.MaterialPropertyBlockData materialProperyData;
		internal MaterialPropertyBlock materialProperties;
		internal float[] trampleValues;
		internal Vector4[] visibleTrampleRotations;
		internal float[] visibleShouldDraws;
		internal bool visible;
		/// <summary>
		/// Set by Trample; stays set until DiscoverTrampledPatches sees the patch as visible.
		/// </summary>
		internal bool trampledButNotDiscovered;

		internal bool needsToUpdatePropertyBlock = true;

		/// <summary>
		/// Every per-plant array of the patch is sized by this count.
		/// </summary>
		public int plantCount { get { return materialProperyData.shouldDraw.Length; } }
	}
	#endregion
	public bool debugGizmos;

	[SerializeField]
	[HideInInspector]
	public Bounds bounds;

	public GrassPatch grassPatchAsset;

	[HideInInspector]
	public int patchAssetVersion = 1;

	[SerializeField]
	[HideInInspector]
	public List<Patch> patches = new List<Patch>();

	#region private fields
	/// <summary>
	/// Reused scratch buffer, reallocated only when a patch with a different plant count is loaded.
	/// </summary>
	private Vector4[] patchData;
	#endregion

	/// <summary>
	/// In the editor no InitPatches runs here; property blocks are created lazily by
	/// LoadPatchMaterialPropertyBlockData during Update.
	/// </summary>
	private void Start()
	{
		if (Application.isPlaying)
		{
			// preinit game instance of this patch
			InitPatches();
		}
	}

	/// <summary>
	/// The steps run in a fixed order: angle quadrant, property block reload, trample discovery,
	/// frustums, area culling, then drawing. Discovery runs after the reload, so plants changed
	/// there reach the shader on the next frame.
	/// </summary>
	internal void Update()
	{
		profileGrassUpdate.Begin();

		if (!grassPatchAsset)
		{
			profileGrassUpdate.End();
			return;
		}

		if (!cameraAngleIndexUpdatedThisFrame)
		{
			UpdateCameraAngleIndex();
		}

		// reload properties if anything changed
		LoadPatchMaterialPropertyBlockData();

		if (Application.isPlaying && grassPatchAsset.isTrampleable)
		{
			profileGrassUpdateDiscoverTrampledPatches.Begin();
			DiscoverTrampledPatches();
			profileGrassUpdateDiscoverTrampledPatches.End();
		}

		if (!frustumsUpdatedThisFrame)
		{
			UpdateCameraFrustums();
		}

		profileGrassUpdateCullArea.Begin();
		bool inView = false;
		for (int c = 0, ccount = cameraFrustums.Count; c < ccount; c++)
		{
			// A CheckBounds result of 0 or less counts as inside; with no frustums the area is
			// never in view and nothing is drawn.
			if (cameraFrustums[c].CheckBounds(bounds) <= 0)
			{
				inView = true;
				break;
			}
		}
		profileGrassUpdateCullArea.End();
		if (!inView)
		{
			profileGrassUpdate.End();
			return;
		}

		DrawPatches();

		profileGrassUpdate.End();
	}

	// with a run-after-all-Updates class we could call this once per frame
	private void LateUpdate()
	{
		// Any instance's LateUpdate clears the shared flag, so the first Update of the next frame
		// recomputes the quadrant.
		cameraAngleIndexUpdatedThisFrame = false;
	}

	/// <summary>
	/// Uses the main camera in play mode and the current camera in the editor; without a camera the
	/// index is kept and reported as unchanged.
	/// </summary>
	private static void UpdateCameraAngleIndex()
	{
		Camera c = Application.isPlaying ? CameraControl.main : Camera.current;

		int oldIndex = cameraAngleIndex;

		if (c)
		{
			float a = c.transform.eulerAngles.y;
			// Yaw 90 gives quadrant 1, 180 gives 2 and 270 gives 3; 30 or 350 fall through to 0.
			if (45f < a && a <= 135f)
			{
				cameraAngleIndex = 1;
			}
			else if (135f < a && a <= 225f)
			{
				cameraAngleIndex = 2;
			}
			else if (225f < a && a <= 315f)
			{
				cameraAngleIndex = 3;
			}
			else
			{
				cameraAngleIndex = 0;
			}
		}

		cameraAngleIndexChanged = (oldIndex != cameraAngleIndex);
		cameraAngleIndexUpdatedThisFrame = true;
	}

	private void DiscoverTrampledPatches()
	{
		Profiler.BeginSample("Grass.DiscoverTrampledPatches");

		for (int p = 0; p < patches.Count; p++)
		{
			Patch patch = patches[p];

			if (!patch.trampledButNotDiscovered)
			{
				continue;
			}

			// only check once per visibility update
			if (MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.updatedThisFrame)
			{
				// Visibility is refreshed only on frames when the visibility system updated;
				// otherwise the value stored by Trample or an earlier check is reused.
				patch.visible = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(patch.centerPos);
			}

			if (patch.visible)
			{
				for (int i = 0; i < patch.plantCount; i++)
				{
					// Checks the same array that Trample wrote for this detail level, bend
					// rotations or draw flags, and copies only changed plants.
					if (GraphicsSettings.vegetationBehaviourDetail >= 1)
					{
						if (patch.visibleTrampleRotations[i] != patch.materialProperyData.trampleRotations[i])
						{
							patch.visibleTrampleRotations[i] = patch.materialProperyData.trampleRotations[i];
							patch.needsToUpdatePropertyBlock = true;
						}
					}
					else
					{
						if (patch.visibleShouldDraws[i] != patch.materialProperyData.shouldDraw[i])
						{
							patch.visibleShouldDraws[i] = patch.materialProperyData.shouldDraw[i];
							patch.needsToUpdatePropertyBlock = true;
						}
					}
				}
				// The flag clears only for a visible patch, so plants trampled out of sight keep
				// their old look until the patch is seen.
				patch.trampledButNotDiscovered = false;
			}
		}

		Profiler.EndSample();
	}

	private void DrawPatches()
	{
		if (patches == null || patches.Count == 0)
		{
			return;
		}

		for (int p = 0, count = patches.Count; p < count; p++)
		{
			Patch patch = patches[p];

			profileGrassUpdateCullPatch.Begin();
			// Starts at 1, which means outside every frustum; the patch is skipped unless some
			// frustum returns 0 or less.
			int minIntersection = 1;
			for (int c = 0, ccount = cameraFrustums.Count; c < ccount; c++)
			{
				int intersection = cameraFrustums[c].CheckBounds(patch.bounds);
				if (intersection < minIntersection)
				{
					minIntersection = intersection;
				}
				if (minIntersection <= 0)
				{
					break;
				}
			}
			profileGrassUpdateCullPatch.End();
			if (minIntersection == 1)
			{
				continue;
			}

			profileGrassUpdateCalcPatchTransformMx.Begin();
			// Only translation to the patch center; no rotation or scale is applied to the patch
			// as a whole.
			Matrix4x4 matrix = Matrix4x4.TRS((Vector3)patch.centerPos, Quaternion.identity, Vector3.one);
			profileGrassUpdateCalcPatchTransformMx.End();

			profileGrassUpdateDrawMesh.Begin();
			// Draws submesh 0 on layer 0 for all cameras, with this patch's own property block.
			Graphics.DrawMesh(grassPatchAsset.patchMesh, matrix, grassPatchAsset.material, 0, null, 0, patch.materialProperties);
			profileGrassUpdateDrawMesh.End();
		}
	}

	private void UpdateCameraFrustums()
	{
		profileGrassUpdateCameraFrustums.Begin();

		cameraFrustums.Clear();
		if (MonoBehaviourSingleton<CameraControl>.instance)
		{
			cameraFrustums.Add(MonoBehaviourSingleton<CameraControl>.instance.mainCameraFrustum);
		}
		frustumsUpdatedThisFrame = true;

		profileGrassUpdateCameraFrustums.End();
	}

	private void InitPatches(bool forceReInitPropertyBlock = false)
	{
		// Forces the first load to write patch data even though the quadrant has not changed.
		cameraAngleIndexChanged = true;

		InitPatchMaterialPropertyBlockData();

		LoadPatchMaterialPropertyBlockData(forceReInitPropertyBlock);
	}

	private void LoadCompressedPatchData(Grass.Patch patch)
	{
		// In play mode the shader gets only the discovered, visible state; in the editor it gets
		// the stored data directly.
		Vector4[] trampleRotations = Application.isPlaying ? patch.visibleTrampleRotations : patch.materialProperyData.trampleRotations;
		float[] shouldDraws = Application.isPlaying ? patch.visibleShouldDraws : patch.materialProperyData.shouldDraw;

		if (patchData == null || patchData.Length != patch.plantCount)
		{
			patchData = new Vector4[patch.plantCount];
		}

		for (int i = 0, count = patch.plantCount; i < count; i++)
		{
			// Slot i holds the plant at position i of the order sorted for the current camera
			// quadrant.
			int plantIndex = (int)grassPatchAsset.variations[patch.variationIndex].indicesByAngle[cameraAngleIndex].indices[i];
			Vector3 trampleRotation = trampleRotations[plantIndex];
			// q and -q are the same rotation, so flipping keeps w at 0 or above and only xyz needs
			// storing.
			if (trampleRotations[plantIndex].w < 0)
			{
				trampleRotation *= -1;
			}

			float index = grassPatchAsset.variations[patch.variationIndex].indicesByAngle[cameraAngleIndex].indices[i];
			// w carries the plant index, or -1 for a hidden plant; e.g. with sorted order [3, 0,
			// ...] and plant 3 hidden, patchData[0].w is -1.
			if (shouldDraws[(int)index] <= 0)
			{
				index = -1f; // ensure valid indexing
			}

			patchData[i] = new Vector4(trampleRotation.x, trampleRotation.y, trampleRotation.z, index);
		}

		patch.materialProperties.SetVectorArray("_PatchData", patchData);
	}

	private void LoadPatchMaterialPropertyBlockData(bool forceReInit = false)
	{
		profileGrassLoadPatchMaterialPropertyBlockData.Begin();

		for (int p = 0, count = patches.Count; p < count; p++)
		{
			// A quadrant change reorders every patch that already has a block, even one that
			// otherwise needs no update.
			if (cameraAngleIndexChanged && patches[p].materialProperties != null)
			{
				LoadCompressedPatchData(patches[p]);
			}

			if (!patches[p].needsToUpdatePropertyBlock && patches[p].materialProperties != null && !forceReInit)
			{
				continue;
			}

			// otherwise (re)init!
			if (patches[p].materialProperties == null || forceReInit)
			{
				// A new block gets the shared instance texture and this patch's variation index
				// before the packed data is added.
				patches[p].materialProperties = new MaterialPropertyBlock();
				patches[p].materialProperties.SetTexture("_InstancePropertyTex", grassPatchAsset.instancePropertyTex);
				patches[p].materialProperties.SetFloat("_PatchVariationIndex", patches[p].variationIndex);
			}

			LoadCompressedPatchData(patches[p]);

			patches[p].needsToUpdatePropertyBlock = false;
		}

		profileGrassLoadPatchMaterialPropertyBlockData.End();
	}

	private void InitPatchMaterialPropertyBlockData()
	{
		for (int p = 0; p < patches.Count; p++)
		{
			float[] trampleArray = new float[patches[p].plantCount];
			Vector4[] rotationArray = new Vector4[patches[p].plantCount];
			float[] shouldDrawArray = new float[patches[p].plantCount];
			for (int i = 0; i < patches[p].plantCount; i++)
			{
				trampleArray[i] = 0;
				rotationArray[i] = new Vector4(0, 0, 0, 1);
				shouldDrawArray[i] = patches[p].materialProperyData.shouldDraw[i];
			}
			patches[p].trampleValues = trampleArray;
			patches[p].visibleTrampleRotations = rotationArray;
			patches[p].visibleShouldDraws = shouldDrawArray;
			// Separate arrays for the edited and the visible rotations, so Trample's writes stay
			// unseen until discovery copies them; every plant starts with the identity quaternion
			// (0,0,0,1).
			patches[p].materialProperyData.trampleRotations = new Vector4[patches[p].plantCount];
			patches[p].visibleTrampleRotations.CopyTo(patches[p].materialProperyData.trampleRotations, 0);
		}
	}

    // bend or hide the plants of nearby patches within a radius
    internal void Trample(Vector3 pos, Vector3 forward, float radius, float maxTrampleValue, bool impact)
	{
		Profiler.BeginSample("Grass.Trample");

		// Clamped to 0..1, which also keeps the unclamped rotation lerp below within identity to
		// full bend.
		maxTrampleValue = Mathf.Clamp01(maxTrampleValue);

		float diameter = 0;
		if (impact)
		{
			// On impact the given value is the outer reach and the full-bend radius is half of it;
			// e.g. 2 gives a reach of 2 and a radius of 1.
			diameter = radius;
			radius = .5f * diameter;
		}
		else
		{
			// Otherwise the reach is 20% beyond the radius, e.g. radius 2 gives 2.4, and a radius
			// of 0 or less gives a reach of 1.
			diameter = radius <= 0 ? 1 : radius * 1.2f;
		}

		Bounds expandedBounds = bounds;
		// Bounds.Expand grows the size by this amount, so each side moves out by one reach.
		expandedBounds.Expand(2 * diameter);
		if (!expandedBounds.Contains(pos))
		{
			Profiler.EndSample();
			return;
		}

		// Despite its name this is the reach squared; plants closer than the reach are affected.
		float radiusSqr = diameter * diameter;

		for (int p = 0; p < patches.Count; p++)
		{
			Patch patch = patches[p];

			Bounds patchBounds = patch.bounds;
			patchBounds.Expand(2 * diameter);
			if (!patchBounds.Contains(pos))
			{
				continue;
			}

			bool hasTrampledPlants = false;
			for (int i = 0; i < patch.plantCount; i++)
			{
				if (patch.materialProperyData.shouldDraw[i] == 0)
				{
					continue;
				}

				// Plants already bent at least this far are left alone, so a weaker trample never
				// reduces an earlier one.
				if (patch.trampleValues[i] >= maxTrampleValue)
				{
					continue;
				}

				// Ground position of the plant's pivot, from the patch center plus the variation's
				// relative offset.
				Vector3 pivot = TerrainManager.AlignToGround((Vec2)((Vector3)patch.centerPos + (Vector3)grassPatchAsset.variations[patch.variationIndex].relativePositions[i]), 0);
				// Points from the trampler to the plant, so plants bend away from it.
				Vector3 scale = pivot - pos;
				float dist = scale.sqrMagnitude;
				if (dist < radiusSqr)
				{
					if (GraphicsSettings.vegetationBehaviourDetail >= 1)
					{
						float sqrt = Mathf.Sqrt(dist);
						// Impacts add a random sideways offset within the radius; movement blends
						// the direction halfway toward forward.
						if (impact)
						{
							scale += (Vector3)ClientRandom.PosAround(Vec2.zero, 0f, radius);
						}
						else
						{
							scale = Vector3.Lerp(scale, forward, 0.5f);
						}
						Quaternion rot = Quaternion.FromToRotation(Vector3.up, scale);

						if (sqrt > radius)
						{
							// Falls off linearly between radius and reach, e.g. radius 2, reach
							// 2.4 and distance 2.2 give 1 - 0.2 / 0.4 = 0.5 of the maximum.
							float val = 1 - ((sqrt - radius) / (diameter - radius));
							float newVal = val * maxTrampleValue;
							if (newVal > patch.trampleValues[i])
							{
								patch.trampleValues[i] = newVal;
							}
						}
						else
						{
							patch.trampleValues[i] = maxTrampleValue;
						}

						rot = Quaternion.LerpUnclamped(Quaternion.identity, rot, patch.trampleValues[i]);
						patch.materialProperyData.trampleRotations[i] = new Vector4(rot.x, rot.y, rot.z, rot.w);
					}
					else
					{
						// At low vegetation detail a trampled plant is hidden instead of bent.
						patch.materialProperyData.shouldDraw[i] = 0;
					}

					hasTrampledPlants = true;
				}
			}
			if (hasTrampledPlants)
			{
				// Visibility is checked right away so that discovery can act even before the
				// visibility system's next update.
				patch.trampledButNotDiscovered = true;
				patch.visible = MonoBehaviourSingletonEditMode<VisibilitySystem>.Instance.IsPointVisibleByLocalPlayer(patch.centerPos);
			}
		}

		Profiler.EndSample();
	}
}
