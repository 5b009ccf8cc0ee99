using UnityEngine;

/// <summary>
/// Base of the scene objects that stand in for bundle assets: the instance is built from the
/// bundle named by assetType when the proxy is enabled and removed when it is disabled.
/// </summary>
[ExecuteInEditMode]
public abstract class AssetProxy : MonoBehaviour
{
	protected AssetBundleManager.AssetBundleNames assetType;

	public abstract void CreateAssetInstance();

	public abstract void DestroyAssetInstance();

	protected virtual void OnEnable()
	{
		CreateAssetInstance();
	}

	protected virtual void OnDisable()
	{
		DestroyAssetInstance();
	}

	/// <summary>
	/// Parents child under this proxy and keeps the child's own local pose.
	/// </summary>
	protected void AssignAsChild(GameObject child)
	{
		Vector3 p = child.transform.localPosition;
		Quaternion q = child.transform.localRotation;
		Vector3 s = child.transform.localScale;
		child.transform.parent = transform;
		child.transform.localPosition = p;
		child.transform.localRotation = q;
		child.transform.localScale = s;
	}

	/// <summary>
	/// Sets the hide flags on the object and everything below it.
	/// </summary>
	protected static void SetHideFlags(GameObject root, HideFlags flags)
	{
		HierarchyHider.SetupHideFlags(root, flags);
	}
}
