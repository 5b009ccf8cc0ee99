/*
 * Lake component. On enable it caches its Water and all child MeshRenderers. In play mode, each
 * Update moves soundInstance to the point of the lake nearest the camera's audio listener. That
 * point is the listener position when it is over the lake, otherwise the closest point on
 * shoreSpline, and in both cases it is then aligned to water height. The grid properties turn the
 * maximum extents and resolution into cell and tile counts.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;

[ExecuteInEditMode]

public class Lake : MonoBehaviour
{
    public int resolution = 5;
    public int tileWidth = 10;
    public int maxWidth = 50;
    public int maxHeight = 50;

    public int gridWidth
    { 
        get {
            // Integer division, so maxWidth 50 and resolution 5 give 100 / 5 = 20 cells.
            return maxWidth*2/resolution;
        }
    }

    public int gridHeight
    {
        get {
            return maxHeight*2/resolution;
        }
    }

    public int gridWitdhInTiles
    {
        get {
            // Rounds up, so 20 cells with tileWidth 10 gives 2 tiles, and 21 cells gives 3.
            return Mathf.CeilToInt((float)gridWidth/(float)tileWidth);
        }
    }    

    public int gridHeightInTiles
    {
        get {
            return Mathf.CeilToInt((float)gridHeight/(float)tileWidth);
        }
    }   

    public GenerationMode generationMode = GenerationMode.StopAtTerrain;

    private Water water;

    private List<LakeTile> tiles = new List<LakeTile>();

    public Spline shoreSpline;
    public GameObject soundInstance;
    
    [SerializeField, HideInInspector]
    private bool[,] isNeeded;
    /// <summary>
    /// Captured only in Init. Renderers added later are not tested until the component is enabled
    /// again.
    /// </summary>
    private MeshRenderer[] tileRenderers;

    public enum GenerationMode
    {
        IgnoreTerrain,
        CullTerrain,
        StopAtTerrain
    }

    private class Vec2Int
    {
        public int x;
        public int z;

        public Vec2Int(int x, int z)
        {
            this.x = x;
            this.z = z;
        }
    }

    private class LakeTile
    {
        public GameObject go;
        public MeshRenderer meshRenderer;
        public MeshFilter meshFilter;
        public List<Vector3> vertices = new List<Vector3>();
        public List<Vector3> normals = new List<Vector3>();
        public List<Vector2> uvs = new List<Vector2>();
        public List<int> indices = new List<int>();
    }

    private void Init()
    {
        water = GetComponent<Water>();
        tileRenderers = GetComponentsInChildren<MeshRenderer>();
    }

    void OnEnable()
    {
        Init();
    }

    void Update()
    {
        UpdateSound();
    }

    void UpdateSound()
    {
        // Runs only in play mode, and only when the spline, the sound object, the camera control
        // and its listener all exist.
        if (!Application.isPlaying || !shoreSpline || !soundInstance ||
            !MonoBehaviourSingleton<CameraControl>.instance || !MonoBehaviourSingleton<CameraControl>.instance.audioListener)
        {
            return;
        }

        soundInstance.transform.position = GetClosestPointOnLakeToPosition(MonoBehaviourSingleton<CameraControl>.instance.audioListener.position);
    }


    Vector3 GetClosestPointOnLakeToPosition(Vector3 pos)
    {
        Vector3 result = transform.position;

        if (!shoreSpline)
        {
            Debug.LogWarning("Lake: GetClosestPointOnLakeToPosition() called, but there is no ShoreSpline set! Returning transform.position.", this);
            return result;
        }

        // The Vector3 is passed to a Vec2 parameter, so this test uses only the horizontal
        // position.
        if (IsPositionInLakeRuntime(pos))
        {
             result = pos;
        }
        else
        {
            result = shoreSpline.GetClosestPointToPosition(pos);
        }

        // The final height always comes from the water surface, whichever branch chose the point.
        return TerrainManager.AlignToWater(result, 0);
    }

    /// <summary>
    /// A point whose ground lies above the water level is rejected first. Otherwise it counts as in
    /// the lake when it falls inside any tile renderer's bounds.
    /// </summary>
    bool IsPositionInLakeRuntime(Vec2 pos)
    {
        float pHeight = TerrainManager.AlignToGround(pos, 0).y;
        float wHeight = TerrainManager.AlignToWater(pos, 0).y;
        if (pHeight > wHeight)
        {
            return false;
        }

        for(int i = 0, count = tileRenderers.Length; i < count; i++)
        {
            Bounds bounds = tileRenderers[i].bounds;
            // Expand adds 1000 to the box height, 500 above and 500 below, so the test effectively
            // checks only x and z.
            bounds.Expand(Vector3.up*1000);
            if (bounds.Contains(pos))
            {
                return true;
            }
        }

        return false;
    }
}
