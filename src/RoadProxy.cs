/*
 * A composite proxy for Road objects that draws on the Decals bundle and sets material flags
 * through Road.SetMaterialFlags, using properties.layer.
 */
using System;
using UnityEngine;

[ExecuteInEditMode]
public class RoadProxy : CompositeProxy
{
	public Road.RoadProperties properties;

	public Road.RoadSurfaceProperties surfaceProperties;

	private RoadProxy()
	{
		assetType = AssetBundleManager.AssetBundleNames.Decals;
		objectTypes = new Type[1] { typeof(Road) };
	}

	public override void SetupMaterials(Material src, Material dest)
	{
		Road.SetMaterialFlags(src, dest, properties.layer);
	}
}
