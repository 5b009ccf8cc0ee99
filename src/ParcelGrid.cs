/*
 * Splits the map into a column-major array of equally sized Parcel cells anchored at the active
 * terrain's position. It maps world points to the cell that contains them and draws the grid lines
 * for debugging. The column and row counts are fixed at construction from TerrainManager's map
 * width.
 */
using UnityEngine;
using System;

using Kite;

[Serializable]
public class ParcelGrid
{
    public Int32 parcelWidth;
    public Int32 parcelHeight;
    private Int32 parcelColumnCount;
    private Int32 parcelRowCount;
    public Parcel[] parcels;

    internal ParcelGrid(Int32 parcelWidth = 16, Int32 parcelHeight = 16)
    {
        this.parcelWidth = parcelWidth;
        this.parcelHeight = parcelHeight;

        // Rounds up so a partial cell at the far edge still gets a parcel. For example, a map
        // width of 1000 with parcel width 16 gives 62.5, so 63 columns.
        parcelColumnCount = Mathf.CeilToInt((Single)TerrainManager.Instance.mapWidth / parcelWidth);
        parcelRowCount = Mathf.CeilToInt((Single)TerrainManager.Instance.mapWidth / parcelHeight);

        parcels = new Parcel[parcelColumnCount * parcelRowCount];

        for (Int32 columnI = 0; columnI < parcelColumnCount; ++columnI)
        {
            for (Int32 rowI = 0; rowI < parcelRowCount; ++rowI)
            {
                // Uses a column-major layout, and GetParcelByIndex relies on the same formula.
                // With 64 rows, column 2 row 5 is index 133.
                parcels[columnI * parcelRowCount + rowI] = new Parcel(parcelWidth, parcelHeight) { gridPositionX = columnI, gridPositionZ = rowI };
            }
        }
    }

    internal Parcel GetParcelByIndex(Int32 x, Int32 z)
    {
        // There is no bounds check, so x and z must lie within the column and row counts.
        return parcels[x * parcelRowCount + z];
    }

    internal Parcel GetParcelOfPoint(Vec2 point)
    {
        Vec2 terrainPos = (Vec2)Terrain.activeTerrain.GetPosition();
        // Clamping before flooring snaps points outside the map to the nearest edge parcel. An
        // offset of 40 with width 16 gives 2.5, which floors to 2, and an offset of -3 clamps to
        // 0.
        Int32 targetParcelColumnIndex = Mathf.FloorToInt(Mathf.Clamp((point.x - terrainPos.x) / parcelWidth, 0, parcelColumnCount - 1));
        Int32 targetParcelRowIndex = Mathf.FloorToInt(Mathf.Clamp((point.z - terrainPos.z) / parcelHeight, 0, parcelRowCount - 1));

        return GetParcelByIndex(targetParcelColumnIndex, targetParcelRowIndex);
    }

    internal void DrawGrid()
    {
        for (Int32 columnI = 0; columnI < parcelColumnCount; ++columnI)
        {
            for (Int32 rowI = 0; rowI < parcelRowCount; ++rowI)
            {
                Vector3 terrainPos = Terrain.activeTerrain.GetPosition();
                Vector3 bottomLeftCorner = terrainPos;
                bottomLeftCorner.x += columnI * parcelWidth;
                bottomLeftCorner.z += rowI * parcelHeight;
                // Corner heights are sampled from the terrain so the lines sit on the ground
                // surface.
                bottomLeftCorner.y = Utils.GetRawTerrainHeight(bottomLeftCorner);

                Vector3 bottomRightCorner = bottomLeftCorner;
                bottomRightCorner.x += parcelWidth;
                bottomRightCorner.y = Utils.GetRawTerrainHeight(bottomRightCorner);

                Vector3 topLeftCorner = bottomLeftCorner;
                topLeftCorner.z += parcelHeight;
                topLeftCorner.y = Utils.GetRawTerrainHeight(topLeftCorner);

                Color parcelColor = Color.Lerp(Color.green, Color.black, 0.5f);

                // Each cell draws only its bottom and left edges, and neighbouring cells supply
                // the rest. Duration 0 shows the lines for one frame, and depthTest false draws
                // them through geometry.
                Debug.DrawLine(bottomLeftCorner, bottomRightCorner, parcelColor, 0f, false);
                Debug.DrawLine(bottomLeftCorner, topLeftCorner, parcelColor, 0f, false);
            }
        }
    }
}
