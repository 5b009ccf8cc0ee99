/*
 * Buckets server units into a square grid of 16-unit cells laid over a square map centred on the
 * origin, so radius searches only scan nearby cells. Callers turn a position into a cell with
 * Vec2ToCell, then keep each unit listed in the right cell with AddToCell and RemoveFromCell.
 * Radius queries scan the rectangle of cells around the circle's bounding box and keep units whose
 * ServerPosition is strictly inside the radius. The list queries build a new list, while the
 * Enumerator walks the same cells lazily, one match per MoveNext.
 */
using Kite;
using System;
using System.Collections.Generic;
using UnityEngine;

class UnitGrid
{
    int MapWidth;

    float HalfMapWidth;

    int UnitGridCellWidth;

    float UnitGridCellWidthInv;

    int UnitGridWidth;

    int UnitGridSize;

    /// <summary>
    /// One list per cell in row-major order, indexed as x + z * UnitGridWidth.
    /// </summary>
    readonly List<ServerUnit>[] unitGrid;

    internal UnitGrid()
    {
        MapWidth = TerrainManager.Instance.mapWidth;
        HalfMapWidth = MapWidth * 0.5f;

        UnitGridCellWidth = 16;
        UnitGridCellWidthInv = 1f / UnitGridCellWidth;
        // Ceiling division so the grid covers the whole map, e.g. mapWidth 1000 gives (1000 + 15)
        // / 16 = 63 cells per side, spanning 1008 units.
        UnitGridWidth = (MapWidth + UnitGridCellWidth - 1) / UnitGridCellWidth;

        UnitGridSize = UnitGridWidth * UnitGridWidth;

        unitGrid = new List<ServerUnit>[UnitGridSize];
        for (int i = 0; i < UnitGridSize; i++)
        {
            unitGrid[i] = new List<ServerUnit>();
        }
    }

    internal int Vec2ToCell(Vec2 pos)
    {
        // Shifting by half the map width moves coordinates into 0..MapWidth. With mapWidth 1024, x
        // = 511.9 maps to 1023.9 / 16 = 63.99, so column 63. The cast truncates toward zero, so
        // points less than one cell past the low edge still land in column 0.
        int x = (int)((pos.x + HalfMapWidth) * UnitGridCellWidthInv);
        int z = (int)((pos.z + HalfMapWidth) * UnitGridCellWidthInv);
        if (x >= 0 && x < UnitGridWidth && z >= 0 && z < UnitGridWidth)
        {
            return x + z * UnitGridWidth;
        }
        else
        {
            // -1 marks a position off the grid; AddToCell and RemoveFromCell index the array
            // directly and throw on it.
            return -1;
        }
    }

    internal void AddToCell(ServerUnit unit, int cell)
    {
        unitGrid[cell].Add(unit);
    }

    internal void RemoveFromCell(ServerUnit unit, int cell)
    {
        unitGrid[cell].Remove(unit);
    }

    internal Enumerator GetUnitsInAround(Vec2 pos, float radius)
    {
        // Returned by value, so the caller must call MoveNext on its own copy.
        Enumerator result = new Enumerator();
        result.Start(this, pos, radius);
        return result;
    }

    internal List<ServerUnit> GetAllUnitsAroundFiltered(Vec2 pos, float radius, UnitType excludedUnitTypesMask = UnitType.None, Subtype excludedSubTypesMask = Subtype.None, AuxiliaryType excludedAuxTypesMask = AuxiliaryType.None)
    {
        List<ServerUnit> units = GetAllUnitsAround(pos, radius);
        // Walking backwards keeps RemoveAt from shifting unvisited entries.
        for (int i = units.Count - 1; i >= 0; --i)
        {
            ServerUnit unit = units[i];
            if (Utils.HasAnyFlag(unit.GetUnitType(), excludedUnitTypesMask)
                || Utils.HasAnyFlag(unit.prototype.subtype, excludedSubTypesMask)
                || Utils.HasAnyFlag(unit.prototype.auxType, excludedAuxTypesMask))
            {
                units.RemoveAt(i);
            }
        }
        return units;
    }

    internal List<ServerUnit> GetAllUnitsAround(Vec2 pos, float radius)
    {
        List<ServerUnit> result = new List<ServerUnit>();

        // Floor for the low edge and ceiling for the exclusive high edge, clamped to the grid.
        // With mapWidth 1024, pos.x 0 and radius 20: (512 - 20) / 16 = 30.75 gives 30 and (512 +
        // 20) / 16 = 33.25 gives 34, so columns 30 to 33.
        int minx = Mathf.Max(Mathf.FloorToInt((pos.x + HalfMapWidth - radius) * UnitGridCellWidthInv), 0);
        int maxx = Mathf.Min(Mathf.CeilToInt((pos.x + HalfMapWidth + radius) * UnitGridCellWidthInv), UnitGridWidth);

        int minz = Mathf.Max(Mathf.FloorToInt((pos.z + HalfMapWidth - radius) * UnitGridCellWidthInv), 0);
        int maxz = Mathf.Min(Mathf.CeilToInt((pos.z + HalfMapWidth + radius) * UnitGridCellWidthInv), UnitGridWidth);

        float sqrRadius = radius * radius;

        for (int z = minz; z < maxz; z++)
        {
            for (int x = minx; x < maxx; x++)
            {
                List<ServerUnit> cellUnits = unitGrid[x + z * UnitGridWidth];
                foreach (ServerUnit unit in cellUnits)
                {
                    // Squared distances avoid a square root; a unit exactly at the radius is left
                    // out.
                    if (((Vec2)unit.ServerPosition - pos).sqrMagnitude < sqrRadius)
                    {
                        result.Add(unit);
                    }
                }
            }
        }
        return result;
    }

    internal struct Enumerator
    {
        List<ServerUnit>[] unitGrid;

        List<ServerUnit>.Enumerator unitGridCellEnumerator;

        int minx;

        int maxx;

        int minz;

        int maxz;

        Vec2 pos;

        float sqrRadius;

        int x;

        int z;

        internal ServerUnit unit;

        /// <summary>
        /// Resume state: 0 not started, 1 paused after returning a unit, 2 finished.
        /// </summary>
        int ip;

        private int unitGridWidth;

        internal void Start(UnitGrid parent, Vec2 pos, float radius)
        {
            unitGrid = parent.unitGrid;
            minx = Mathf.Max(Mathf.FloorToInt((pos.x + parent.HalfMapWidth - radius) * parent.UnitGridCellWidthInv), 0);
            maxx = Mathf.Min(Mathf.CeilToInt((pos.x + parent.HalfMapWidth + radius) * parent.UnitGridCellWidthInv), parent.UnitGridWidth);

            minz = Mathf.Max(Mathf.FloorToInt((pos.z + parent.HalfMapWidth - radius) * parent.UnitGridCellWidthInv), 0);
            maxz = Mathf.Min(Mathf.CeilToInt((pos.z + parent.HalfMapWidth + radius) * parent.UnitGridCellWidthInv), parent.UnitGridWidth);

            unitGridWidth = parent.UnitGridWidth;

            this.pos = pos;
            sqrRadius = radius * radius;

            unit = null;

            ip = 0;
        }

        internal bool MoveNext()
        {
            if (ip == 2)
            {
                throw new System.InvalidOperationException();
            }

            // On resume, z, x and the current cell's enumerator are kept so the search continues
            // right after the last returned unit.
            bool resume = ip == 1;
            if (!resume)
            {
                z = minz;
            }

            for (; z < maxz; z++)
            {
                if (!resume)
                {
                    x = minx;
                }

                for (; x < maxx; x++)
                {
                    if (!resume)
                    {
                        unitGridCellEnumerator = unitGrid[x + z * unitGridWidth].GetEnumerator();
                    }
                    // Only the first cell after a resume reuses the saved enumerator; every later
                    // cell gets a fresh one.
                    resume = false;

                    // Adding or removing units in this cell while enumeration is paused makes this
                    // call throw.
                    while (unitGridCellEnumerator.MoveNext())
                    {
                        unit = unitGridCellEnumerator.Current;
                        if (((Vec2)unit.ServerPosition - pos).sqrMagnitude < sqrRadius)
                        {
                            this.ip = 1;
                            return true;
                        }
                    }
                }
            }

            unit = null;
            this.ip = 2;
            return false;
        }
    }
}
