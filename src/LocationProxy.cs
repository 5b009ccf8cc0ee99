/*
 * Spawns the location prefab as a child of this proxy, named after the proxy, and passes the
 * proxy's active flag to its Location component before running that component's startup methods
 * directly.
 */
using UnityEngine;

[ExecuteInEditMode]
public class LocationProxy: AssetProxy
{
	public bool activeLocation;

	private GameObject instance;

	LocationProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.Prefabs; 
	}

	public override void DestroyAssetInstance()
	{
		if (instance) 
		{
			DestroyImmediate (instance);
			instance = null;
		}
	}

	public override void CreateAssetInstance()
	{
		if (this == null)
		{
			return;
		}

		GameObject prefab = AssetBundleManager.LoadAsset<GameObject>(assetType, "Assets/Prefabs/Location.prefab");
		if (!prefab)
		{
			Debug.Log("Could not load Location.prefab");
			return;
		}

		instance = GameObject.Instantiate<GameObject>(prefab);
		if (instance)
		{
            instance.name = name;

            Vector3 p = instance.transform.localPosition;
            Quaternion q = instance.transform.localRotation;
            Vector3 s = instance.transform.localScale;

            // Local transform values are restored after parenting, keeping the prefab's placement
            // relative to the proxy.
            instance.transform.parent = transform;

            instance.transform.localPosition = p;
            instance.transform.localRotation = q;
            instance.transform.localScale = s;
			Location location = instance.GetComponent<Location>();
			if (location) 
			{
				// The flag is set before Awake and Start are called explicitly, so both run with
				// the proxy's value.
				location.activeLocation = activeLocation;
				location.Awake ();
				location.Start ();
			}

			// DontSave keeps the spawned copy out of the saved scene.
			SetHideFlags (instance, HideFlags.DontSave);
		}
	}
}
