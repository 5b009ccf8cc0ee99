/*
 * Editor-created asset of building detail materials, with random corner and side material pickers
 * plus corner scale and side width settings.
 */
using System;
using UnityEngine;

[CreateAssetMenu(fileName = "BuildingDetailSet.asset", menuName = "Kite/Building Detail Set", order = 0)]
public class BuildingDetailSet : ScriptableObject
{
    public Material[] cornerMaterials;
    public Material[] sideMaterials;

    public float cornerScale = 1;
    public float sideWidth = 10;

    internal Material GetRandomCornerMaterial()
    {
        // Integer Range excludes its upper bound, so the index runs from 0 to Length-1; an empty
        // array throws.
        return cornerMaterials[UnityEngine.Random.Range(0, cornerMaterials.Length)];
    }

    internal Material GetRandomSideMaterial()
    {
        return sideMaterials[UnityEngine.Random.Range(0, sideMaterials.Length)];
    }
}
