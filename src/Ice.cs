/*
 * Models a rectangular ice sheet made of square tiles and centred on the transform. It answers
 * whether a point or a rectangle lies on that sheet, and it breaks the sheet. CreateHole handles
 * one point and CreateHoleInArea handles a set of points. Both scan the tile list, switch each
 * affected tile from its intact model to its damaged model, and attach or re-initialise a
 * SinkingIcePiece on each damaged piece in range. They then spawn crack decals under the GameLogic
 * temp store.
 */
using System.Collections.Generic;

using Kite;
using UnityEngine;


/// <summary>
/// ExecuteInEditMode makes OnEnable run in the editor too, so tileStore is also looked up outside
/// play mode.
/// </summary>
[ExecuteInEditMode]
public class Ice : MonoBehaviour
{
    public GameObject iceTilePrefab;
    public GameObject iceCrackAroundImpactHolePrefab;
    public GameObject iceCrackAroundVehicleHolePrefab;
    public Material material;
    public Material shatteredPieceMaterial;

    /// <summary>
    /// The footprint spans tileWidth * columns along x and tileWidth * rows along z, centred on the
    /// transform. With the defaults 6, 2 and 2 it is a 12 by 12 square reaching 6 units each way
    /// from the centre.
    /// </summary>
    public float tileWidth = 6f;
    public int columns = 2;
    public int rows = 2;
    public GenerationMode generationMode = GenerationMode.CullTerrain;
    /// <summary>
    /// Serialized but hidden in the inspector. Entries may be null or have missing models, and both
    /// hole methods skip such tiles.
    /// </summary>
    [SerializeField, HideInInspector]
    private List<Tile> tiles = new List<Tile>();

    /// <summary>
    /// Found by the child name "Tiles" in OnEnable, and null when no such child exists.
    /// </summary>
    internal Transform tileStore;

    /// <summary>
    /// Used both as the spacing between edge crack decals in CreateHoleInArea and as the size input
    /// for those decals.
    /// </summary>
    private const float crackRadius = 3f;

    private void OnEnable()
    {
        tileStore = transform.Find("Tiles");
    }


    /// <summary>
    /// The footprint test is inclusive on all four edges and ignores y. Only points inside it go on
    /// to a height check. The runtime check asks TerrainManager for the surface type and sampled
    /// height. The edit-time check uses the raw terrain height only.
    /// </summary>
    internal bool IsPositionOnIce(Vector3 position, bool runtime = true)
    {
        Vec2 min = new Vec2(transform.position.x - tileWidth * (columns * 0.5f),
                            transform.position.z - tileWidth * (rows  * 0.5f));
        Vec2 max = new Vec2(transform.position.x + tileWidth * (columns * 0.5f),
                            transform.position.z + tileWidth * (rows  * 0.5f));

        bool OnIce = position.x >= min.x && position.x <= max.x &&
                     position.z >= min.z && position.z <= max.z;

        if (OnIce) 
        {
            if (runtime) 
            {
                var terrainHeight = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.SampleHeight(position);
                var surfaceInfo = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSurfaceInfo(position, true);
                // Inside the footprint, a point counts as on the ice only over the listed surface
                // types and no more than 2 units below the sampled terrain height. There is no
                // upper limit here.
                OnIce = (surfaceInfo.terrain == SurfaceTypes.TerrainType.Ice ||
                         surfaceInfo.terrain == SurfaceTypes.TerrainType.Riverbed ||
                         surfaceInfo.terrain == SurfaceTypes.TerrainType.Ford ||
                         surfaceInfo.terrain == SurfaceTypes.TerrainType.InfantryOnlyFord )
                         && position.y > terrainHeight - 2;
            } 
            else 
            {
                float terrainHeight = Utils.GetRawTerrainHeight(position);
                // Both bounds are strict. For a terrain height of 10, y must lie strictly between
                // 8 and 10.2.
                OnIce = position.y < terrainHeight + 0.2f && // Allow for small variations in height, ie vehicles going up ramps or broken terrain seams etc
                        position.y > terrainHeight - 2;
            }
        }

        return OnIce;
    }

    /// <summary>
    /// Uses the same footprint as IsPositionOnIce, with world z mapped onto the Rect's y axis, so
    /// area must be given in x and z as well.
    /// </summary>
    internal bool IsOverlappingIce(Rect area)
    {
        Vec2 min = new Vec2(transform.position.x - tileWidth * (columns * 0.5f),
                            transform.position.z - tileWidth * (rows  * 0.5f));
        Vec2 max = new Vec2(transform.position.x + tileWidth * (columns * 0.5f),
                            transform.position.z + tileWidth * (rows  * 0.5f));

        return area.Overlaps(Rect.MinMaxRect(min.x, min.z, max.x, max.z));
    }
  
    /// <summary>
    /// Bounds.Expand grows the total size, so Expand(radius * 2) pushes each face out by radius. A
    /// tile is inspected when position lies within radius of its box. The crack decal at the end is
    /// spawned even when no tile was touched.
    /// </summary>
    internal void CreateHole(Vector3 position, float radius, bool impact, bool forceNoSound = false)
    {
        for (int i = 0; i < tiles.Count; i++)
        {
            if (tiles[i] == null || !tiles[i].normalModel || !tiles[i].damagedModel)
            {
                continue;
            }
            Bounds bounds = tiles[i].bounds;
            bounds.Expand(radius*2);
            if (bounds.Contains(position))
            {
                // Guards the model swap so it happens once per tile. A tile whose box is reached
                // but which has no piece within radius keeps its intact model.
                bool createdHole = false;
                foreach (GameObject pieceGo in tiles[i].damagedModelPieces)
                {
                    if (!pieceGo)
                    {
                        continue;
                    }
                    // Full 3D distance from the piece's pivot, so height differences also count.
                    float distance = (pieceGo.transform.position - position).magnitude;
                    if (distance < radius)
                    {

                        if (!createdHole)
                        {
                            if (tiles[i].normalModel.activeSelf)
                            {
                                tiles[i].normalModel.SetActive(false);
                            }
                            if (!tiles[i].damagedModel.activeSelf)
                            {
                                tiles[i].damagedModel.SetActive(true);
                            }
                            createdHole = true;
                        }
                        // True when the piece lies in the outer 0.5-unit band of the radius. With
                        // radius 3, a piece at distance 2.7 gives 0.3, which is true. A piece at
                        // distance 1 gives 2, which is false.
                        bool closeToHole = (radius - distance) < 0.5f;

                        var or = pieceGo.GetComponent<SinkingIcePiece>(); // or := or(iginal)
                        if (or) 
                        {
                            // We have been shattered earlier. Can we get shattered again?
                            // Yes, multiple times. However, we can only remove a piece if the 
                            // new explosive shatters it, or is close enought to cause a fully
                            // accurate shattering. If the original shattering is more accurate
                            // (i.e. pieceremoved == closeToHole) then the new shattering should
                            // not do anything with that piece. The important thing is that we 
                            // have Not One destroyed vehicle being left floating on the ice.
                            if ((!closeToHole && !or.staysAfloat) || 
                                (closeToHole && or.staysAfloat)) 
                            {
                                // An existing piece is left as it is when closeToHole equals its
                                // staysAfloat. It is re-initialised only when the two differ.
                                continue;
                            }
                        }

                        if (!or) 
                        {
                            or = pieceGo.AddComponent<SinkingIcePiece>();
                        }
                        or.Init(position, shatteredPieceMaterial, closeToHole);
                    }
                }

            }
        }

        // The prefab is chosen by impact. Scale is radius * 0.18 on every axis, so radius 5 gives
        // 0.9.
        GameObject crackAroundHoleGo = Instantiate(impact ? iceCrackAroundImpactHolePrefab : iceCrackAroundVehicleHolePrefab, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);
        crackAroundHoleGo.transform.position = position;
        IceCrackAlphaDecal crack = crackAroundHoleGo.GetComponent<IceCrackAlphaDecal>();
        crack.Init(radius * 0.18f * Vector3.one, forceNoSound);
    }

    /// <summary>
    /// Works like CreateHole over many hole centres. A tile qualifies when its box, pushed out by
    /// radius, overlaps area in x and z. A piece qualifies when some point lies within radius of it
    /// in the Vec2 plane. Afterwards crack decals are laid around the edges of area.
    /// </summary>
    internal void CreateHoleInArea(Rect area, List<Vec2> points, float radius)
    {
        for(int i = 0; i < tiles.Count; i++)
        {
            if (tiles[i] == null || !tiles[i].normalModel || !tiles[i].damagedModel)
            {
                continue;
            }
            Bounds bounds = tiles[i].bounds;
            bounds.Expand(radius*2);
            Rect tileRect = Rect.MinMaxRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z);
            if (!tileRect.Overlaps(area))
            {
                continue;
            }
            bool createdHole = false;
            // Computed once per tile, so the inner loop can compare squared distances without
            // taking square roots.
            float sqrRadius = Utils.Sqr(radius);

            foreach (GameObject pieceGo in tiles[i].damagedModelPieces)
            {
                if (!pieceGo)
                {
                    continue;
                }

                Vec2 closestPoint = Vec2.zero;
                bool foundPoint = false;
                // Takes the first point in list order that lies within radius, not the nearest
                // one. That point becomes the hole centre for this piece.
                foreach(Vec2 p in points)
                {
                    float distSqr = ((Vec2)pieceGo.transform.position - p).sqrMagnitude;
                    if (distSqr < sqrRadius)
                    {
                        closestPoint = p;
                        foundPoint = true;
                        break;
                    }
                }
                if(!foundPoint)
                {
                    continue;
                }

                if (!createdHole)
                {
                    if (tiles[i].normalModel.activeSelf)
                    {
                        tiles[i].normalModel.SetActive(false);
                    }
                    if (!tiles[i].damagedModel.activeSelf)
                    {
                        tiles[i].damagedModel.SetActive(true);
                    }
                    createdHole = true;
                }

                // Drawn fresh for each piece, with about a 20% chance of true. It takes the role
                // that closeToHole has in CreateHole, including the staysAfloat comparison below.
                bool totallyShattered = UnityEngine.Random.Range(0f, 1f) < 0.2f;
                var or = pieceGo.GetComponent<SinkingIcePiece>(); // or := or(iginal)
                if (or) 
                {
                    // We have been shattered earlier. Can we get shattered again?
                    // Yes, multiple times. However, we can only remove a piece if the 
                    // new explosive shatters it, or is close enought to cause a fully
                    // accurate shattering. If the original shattering is more accurate
                    // (i.e. pieceremoved == closeToHole) then the new shattering should
                    // not do anything with that piece.
                    if ((!totallyShattered && !or.staysAfloat) || 
                        (totallyShattered && or.staysAfloat)) 
                    {
                        continue;
                    }
                }

                if (!or) 
                {
                    or = pieceGo.AddComponent<SinkingIcePiece>();
                }
                // The hole centre keeps the piece's own height and takes x and z from the matched
                // point.
                or.Init(new Vector3(closestPoint.x, pieceGo.transform.position.y, closestPoint.z), shatteredPieceMaterial, totallyShattered);
            }
        }

        // Rect y holds world z. An area 10 units wide gives RoundToInt(3.33) = 3 cracks per long
        // edge, at min.x, min.x + 3 and min.x + 6.
        int xCracks = Mathf.RoundToInt((area.max.x - area.min.x) / crackRadius);
        int zCracks = Mathf.RoundToInt((area.max.y - area.min.y) / crackRadius);

        // Each pass places one crack on the lower z edge and one on the upper z edge at the same
        // x.
        for(int i = 0; i < xCracks; i++)
        {
            GameObject crackAroundHoleGo = Instantiate(iceCrackAroundImpactHolePrefab, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);
            crackAroundHoleGo.transform.position = TerrainManager.AlignToGround(new Vec2(area.min.x + i * crackRadius,  area.min.y), 0);
            IceCrackAlphaDecal crack = crackAroundHoleGo.GetComponent<IceCrackAlphaDecal>();
            // Sound is suppressed for every edge crack. The scale is 3 * 0.18 = 0.54.
            crack.Init(crackRadius * 0.18f * Vector3.one, true);


            GameObject crackAroundHoleGo1 = Instantiate(iceCrackAroundImpactHolePrefab, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);
            crackAroundHoleGo1.transform.position = TerrainManager.AlignToGround(new Vec2(area.min.x + i * crackRadius, area.max.y), 0);
            IceCrackAlphaDecal crack1 = crackAroundHoleGo1.GetComponent<IceCrackAlphaDecal>();
            crack1.Init(crackRadius * 0.18f * Vector3.one, true);
        }

        // Fills in the two x edges, skipping the first and last steps. With zCracks = 4 only i = 1
        // and 2 run, and with zCracks of 2 or less no side cracks are made.
        for(int i = 1; i < zCracks - 1; i++)
        {
            GameObject crackAroundHoleGo = Instantiate(iceCrackAroundImpactHolePrefab, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);
            crackAroundHoleGo.transform.position = TerrainManager.AlignToGround(new Vec2(area.min.x, area.min.y + i * crackRadius), 0);
            IceCrackAlphaDecal crack = crackAroundHoleGo.GetComponent<IceCrackAlphaDecal>();
            crack.Init(crackRadius * 0.18f * Vector3.one, true);

            GameObject crackAroundHoleGo1 = Instantiate(iceCrackAroundImpactHolePrefab, MonoBehaviourSingleton<GameLogic>.instance.tempStore.transform);
            crackAroundHoleGo1.transform.position = TerrainManager.AlignToGround(new Vec2(area.max.x, area.min.y + i * crackRadius), 0);
            IceCrackAlphaDecal crack1 = crackAroundHoleGo1.GetComponent<IceCrackAlphaDecal>();
            crack1.Init(crackRadius * 0.18f * Vector3.one, true);
        }
    }

    /// <summary>
    /// Serializable so that tile data is saved inside the hidden tiles list. The hole methods read
    /// bounds and expand it before use.
    /// </summary>
    [System.Serializable]
    class Tile
    {
        public GameObject tileObject;
        public GameObject normalModel;
        public GameObject damagedModel;
        /// <summary>
        /// Entries may be destroyed objects, and both hole methods skip them.
        /// </summary>
        public List<GameObject> damagedModelPieces;
        public Bounds bounds;
    }

    public enum GenerationMode
    {
        IgnoreTerrain,
        CullTerrain
    }
}
