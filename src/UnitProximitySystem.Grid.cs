/*
 * Sorts live server units into a square grid of 64-unit cells that covers the map, then spreads
 * the per-unit proximity work over ten phases. ServerUpdate rebuilds the grid on every call and
 * advances the phase. When the phase wraps to 0 it clears the team detection matrix. It then
 * resets each active unit's budget and ages its shootable queues, but runs the full
 * UnitProximity.ServerUpdate only for alive units whose unitIdx matches the phase, or for every
 * unit on the first call. That per-unit update reads the grid and writes the matrix.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;

internal partial class UnitProximitySystem
{
    private const int phaseCount = 10;
    private int phase;
    private bool initialized;
    private int mapWidth;
    private float halfMapWidth;
    private int proximityGridCellWidth;
    private float proximityGridCellWidthInv;
    private int proximityGridWidth;
    private int proximityGridSize;
    private List<UnitGridRecord>[] proximityGrid;
    
    internal UnitProximitySystem()
    {
        mapWidth = MonoBehaviourSingletonEditMode<TerrainManager>.Instance.mapWidth;
        halfMapWidth = mapWidth * 0.5f;
        proximityGridCellWidth = 64;
        proximityGridCellWidthInv = 1f / proximityGridCellWidth;
        // Rounds up so a partial cell at the far edge still gets a column, e.g. mapWidth 1000
        // gives (1000 + 63) / 64 = 16 columns and 256 cells.
        proximityGridWidth = (mapWidth + proximityGridCellWidth - 1) / proximityGridCellWidth;
        proximityGridSize = proximityGridWidth * proximityGridWidth;
        proximityGrid = new List<UnitGridRecord>[proximityGridSize];
        for (int i = 0; i < proximityGridSize; ++i)
        {
            proximityGrid[i] = new List<UnitGridRecord>();
        }
    }

    internal enum RecordType
    {
        Unit,
        PatrolPoint
    }
    
    internal struct UnitGridRecord
    {
        internal RecordType type;
        internal ServerUnit unit;
    }

    /// <summary>
    /// Written as [observing team, observed team] by UnitProximity.ServerUpdate, and cleared only
    /// when the phase wraps, so an entry stays set for up to ten updates.
    /// </summary>
    internal bool[,] teamDetectionMatrix = new bool[4, 4];

    internal static TeamIdFlag TeamIdToFlag(TeamId team)
    {
        // Each team gets one bit, e.g. team 2 maps to 1 << 2 = 4.
        return (TeamIdFlag)(1 << (int)team);
    }

    internal static bool CheckTeamIdFlag(TeamIdFlag flag, TeamId team)
    {
        return (flag & (TeamIdFlag)(1 << (int)team)) != TeamIdFlag.None;
    }

    void SortUnitsIntoTheGrid()
    {
        // clear
        for (int i = 0; i < proximityGridSize; ++i)
        {
            proximityGrid[i].Clear();
        }

        // so here, take all the units and categorize it based on datas that the proximity grid needs
        {
            foreach (ServerUnit unit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
            { 
                if (unit.IsAlive())
                {
                    AddUnitToGrid(unit, unit.ServerPosition, RecordType.Unit);
                    if (unit.IsAirborneAircraft() && unit.currentCommand != null
                                                  && unit.currentCommand.IncludesPatrolActiveSegment())
                    {
                        // A patrolling airborne aircraft gets a second record pointing at the same
                        // unit, placed at its patrol position instead of its current position.
                        AddUnitToGrid(unit, unit.state.patrolPosition, RecordType.PatrolPoint);                       
                    }
                }
            }            
        }
    }

    void AddUnitToGrid(ServerUnit serverUnit, Vector3 position, RecordType rType)
    {
        UnitGridRecord unitGridRecord = new UnitGridRecord
        {
            unit = serverUnit,
            type = rType
        };
        
        // World coordinates are centred on the origin, so adding half the map width shifts them
        // into 0..mapWidth, e.g. x = -500 with a 1024 map gives 12 / 64, which is column 0.
        int x = (int)((position.x + halfMapWidth) * proximityGridCellWidthInv);
        int y = (int)((position.z + halfMapWidth) * proximityGridCellWidthInv);
        // Positions outside the grid are silently left out of every cell.
        if (x >= 0 && x < proximityGridWidth && y >= 0 && y < proximityGridWidth)
        {
            proximityGrid[x + y * proximityGridWidth].Add(unitGridRecord);
        }
    }

    internal void ServerUpdate()
    {
        SortUnitsIntoTheGrid();
        // A unit is fully updated once every ten calls, e.g. unitIdx 23 runs when phase is 3.
        phase = (phase + 1) % phaseCount;
        if (phase == 0)
        {
            for (int i = 0; i < 4; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    teamDetectionMatrix[i, j] = false;
                }
            }
        }

        for (int i1 = 0, i1ActiveServerUnitsCount = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits.Count; i1 < i1ActiveServerUnitsCount; ++i1)
        {
            ServerUnit unit = MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits[i1];
            
            // reset local number of calculations as 6 for proper frame update
            unit.proximity.numOfCalculationsLeftInFrame = 6;
            
            unit.proximity.UpdateShootableUnitsLifetime();

            // && binds tighter than ||, so the first call updates every active unit, dead ones
            // included.
            if (unit.unitIdx % phaseCount == phase && unit.IsAlive() || (!initialized))
            {
                unit.proximity.ServerUpdate(this);
            }
        }

        if (!initialized)
        {
            initialized = true;
        }
    }
}
