/*
 * A component run in edit mode as well as play mode that loads a prop model by modelName from the
 * Props asset bundle, instantiates it as its child and can remove it again. CreateAssetInstance
 * stores the child in modelInstance, and DestroyAssetInstance uses that field to destroy it.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class PropProxy : AssetProxy
{
	[HideInInspector]
	public string modelName;

	[HideInInspector]
	public string assetPath;

	private bool showHierarchy;

	[HideInInspector]
	public string propData;

	private GameObject modelInstance;

	/// <summary>
	/// Sets the bundle category that CreateAssetInstance passes to the loader.
	/// </summary>
	private PropProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.Props;
	}

	public override void DestroyAssetInstance()
	{
		// The bool conversion uses Unity's null check, which is also false for an already
		// destroyed object; DestroyImmediate is used because it works in edit mode as well as play
		// mode.
		if ((bool)modelInstance)
		{
			UnityEngine.Object.DestroyImmediate(modelInstance);
			modelInstance = null;
		}
	}

	public override void CreateAssetInstance()
	{
		// Unity's overloaded equality makes this true when the component has been destroyed while
		// the C# object is still referenced.
		if (this == null)
		{
			return;
		}
		GameObject gameObject = AssetBundleManager.LoadAsset<GameObject>(assetType, modelName);
		if (!gameObject)
		{
			Debug.Log("Could not load model: " + modelName);
			return;
		}
		modelInstance = UnityEngine.Object.Instantiate(gameObject);
		base.gameObject.name = gameObject.name;
		base.gameObject.tag = "Prop";
		// Captures the fresh instance's local transform, because assigning parent keeps the world
		// pose and would rewrite the local values. For example, with no rotation or scale, a model
		// at (0,1,0) under a proxy at (10,0,0) would get local (-10,1,0); reapplying makes it
		// (0,1,0), world (10,1,0).
		Vector3 localPosition = modelInstance.transform.localPosition;
		Quaternion localRotation = modelInstance.transform.localRotation;
		Vector3 localScale = modelInstance.transform.localScale;
		modelInstance.transform.parent = base.transform;
		modelInstance.transform.localPosition = localPosition;
		modelInstance.transform.localRotation = localRotation;
		modelInstance.transform.localScale = localScale;
		// DontSave is always set so the instance is never written into the scene; HideInHierarchy
		// is added only when showHierarchy is false.
		SetHideFlags(modelInstance, (!showHierarchy) ? (HideFlags.HideInHierarchy | HideFlags.DontSave) : HideFlags.DontSave);
		// Passing true also collects renderers on inactive children.
		Renderer[] componentsInChildren = modelInstance.GetComponentsInChildren<Renderer>(true);
		foreach (Renderer renderer in componentsInChildren)
		{
			// Disables renderers named with p_ or sitting under a parent named so; every renderer
			// has a parent here, since even the root was parented to the proxy.
			if (renderer.name.StartsWith("p_") || renderer.transform.parent.name.StartsWith("p_"))
			{
				renderer.enabled = false;
			}
		}
	}
}
