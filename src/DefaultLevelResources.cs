/*
 * Defines an asset, created from the editor's Create menu, that groups default references for
 * building a level. These are sunlight and game-logic prefabs, camera prefabs with and without
 * rain or snow, terrain textures and material, a skybox material, a default unit prototype,
 * location and sketch prefabs, and a music container. It has no logic, and the fields are filled
 * in the inspector under the headers shown.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "DefaultLevelResources.asset", menuName = "Kite/Default Level Resources Asset", order = 11)]
public class DefaultLevelResources : ScriptableObject
{
    [Header("Basic")]
    public GameObject sunlightPrefab;
    public GameObject gameLogicPrefab;

    [Header("Camera")]
    public GameObject cameraPrefab;
    public GameObject cameraWithRainPrefab;
    public GameObject cameraWithSnowPrefab;

    [Header("Terrain")]
    public Texture2D terrainColorTexture;
    public Texture2D terrainNormalTexture;
    public Material terrainMaterial;

    [Header("Weather")]
    public Material skyboxMaterial;

    [Header("Design")]
    public UnitPrototype defaultUnitPrototype;
    public GameObject locationPrefab;
    public GameObject levelSketchPrefab;

    [Header("Audio")]
    public GameObject emptyLevelMusicContainerPrefab;
}
