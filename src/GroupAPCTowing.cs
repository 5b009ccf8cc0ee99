using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System;

/// <summary>
/// Controles towing behaviour for APCs and towables
/// </summary>
public class GroupAPCTowing
{
    public List<TowingAPC> towingAPCs = new List<TowingAPC>(); // currently towing
    public List<ServerUnit> freeTowables = new List<ServerUnit>(); // towables which can be towed

    GroupAPCTowing() { }
    public GroupAPCTowing(UnitGroup unitGroup) { this.UnitGroup = unitGroup; }

    public UnitGroup UnitGroup { get; private set; }

    public void Update()
    {
        // Iterates over a copy because the loop body can reassign towables between APCs.
        foreach (TowingAPC tow in towingAPCs.ToList())
        {
            // BUGFIX: Single APC had been trapped on her way by playing in an ego shooter and not taking care of the apc
            float sqrDist = tow.GetSqrDistanceBetweenAPCAndTowable();
            // 2500 is a squared distance, so this only reconsiders APCs still driving to a towable
            // more than 50 units away.
            if (tow.ApcOnWayToTowable && (sqrDist > 2500))
            {
                ServerUnit towable = tow.Towable;

                TowingAPC cheaperTow = TryGetClosestAPCForTowable(towable);
                if (cheaperTow != null)
                {
                    float sqrDist2 = Vector3.SqrMagnitude(towable.ServerPosition - cheaperTow.APC.ServerPosition);
                    if (cheaperTow != null && sqrDist2 < sqrDist)
                    {
                        // Requires the new APC to be more than 50 squared units closer, so two
                        // APCs at similar range do not keep trading the same towable every frame.
                        if (Mathf.Abs(sqrDist2 - sqrDist) > 2500) // difference must be more than 50 units, else it will never finish its goal
                        {
                            tow.DeassignTowable();
                            cheaperTow.AssignTowable(towable);
                            // Skips Update for the APC that just lost its towable this frame.
                            continue;
                        }
                    }
                }
            }
            tow.Update();
        }

        // Check if a Towable is dead or destroyed, it gets deassigned from its APC then
        for (int i = towingAPCs.Count - 1; i > -1; i--)
        {
            TowingAPC towingAPC = towingAPCs[i];

            if (towingAPC.IsTowingActive && towingAPC.Towable.IsDeadOrDestroyed)
                towingAPC.DeassignTowable();
        }

        // Remove every FreeTowable that is dead
        for (int j = freeTowables.Count - 1; j > -1; j--)
            if (freeTowables[j].IsDeadOrDestroyed)
                RemoveFreeTowable(freeTowables[j]);

        // If for some reason the APC does not exist any more or its prototype changed (building prototype updated) remove the APC and reassign
        for (int j = towingAPCs.Count - 1; j > -1; j--)
        {
            TowingAPC towingAPC = towingAPCs[j];

            if (!towingAPC.IsAPCValid)
            {
                towingAPC.DeassignTowable();
                // Removing by index is only sound because the loop runs from the end.
                towingAPCs.RemoveAt(j);
            }
        }


        // If towables are available but all apc's are sleeping assign them
        if(!UnitGroup.isGroupInCombat)
        {
            if (towingAPCs.Any(t => t.CanAPCTow))
            {
                // The query is lazy, so Count and ElementAt re-run the filter; assigning a towable
                // can change CanAPCTow and shift the indices.
                var waiters = towingAPCs.Where(ta => ta.CanAPCTow);

                // Assign to every idle APC an available Towable
                for (int i = waiters.Count() - 1; i > -1; i--)
                {
                    // APC already marked as waiting forced via DeassignCurrentAssignmentIfAny or no free towables found
                    TowingAPC apcWaiting = waiters.ElementAt(i);
                    // An APC that still holds its towable gets that towable assigned again, so no
                    // new search is made for it.
                    ServerUnit closestTow = apcWaiting.Towable ?? TryGetClosestTowableForAPC(apcWaiting);
                    if (closestTow == null)
                        continue;

                    apcWaiting.AssignTowable(closestTow);
                }
            }
        }
    }

    /// <summary>
    /// Is any APC towing and handling these towables? Then ignore it.
    /// </summary>
    /// <param name="unit"></param>
    /// <returns></returns>
    public bool TryAddFreeTowable(ServerUnit unit)
    {
        Unit.UnitAlignment alignment = unit.GetUnitAlignment(UnitGroup.GetPlayer().ident);
        // A unit is listed once, only if it is towed, not already towed, not fortified, and either
        // hostile or own from the group player's view.
        bool pushed = unit.Prototype.IsTowed() && !unit.IsBeingTowed() && !freeTowables.Contains(unit) && !unit.state.isFortified &&
            (alignment == Unit.UnitAlignment.Hostile || alignment == Unit.UnitAlignment.Own); 
        if(pushed)
            freeTowables.Add(unit);
        return pushed;
    }

    /// <summary>
    /// Removes all relationships to this towable
    /// </summary>
    /// <param name="unit"></param>
    public void RemoveFreeTowable(ServerUnit unit)
    {
        // We intentionally do not want to deassign anything here
        freeTowables.Remove(unit);
    }

    /// <summary>
    /// The very special case a constructed APC does not have a towable?
    /// </summary>
    /// <param name="apc"></param>
    public void HandleAPCGettingIdle(ServerUnit apc)
    {
        // Only Transporter units are handled; other units and null return without change.
        if (apc == null || apc.prototype.subtype != Subtype.Transporter)
            return;

        TowingAPC towingAPC = towingAPCs.Find(t => t.APC == apc);
        ServerUnit closestTowable = freeTowables.Where(ft => ServerUnit.CheckTowing(apc, ft)).
            OrderBy(ft => Vector3.SqrMagnitude(apc.ServerPosition - ft.ServerPosition)).FirstOrDefault();
        if (towingAPC != null && closestTowable != null)
            towingAPC.AssignTowable(closestTowable);
        else if (towingAPC == null)
            towingAPCs.Add(new TowingAPC(UnitGroup, apc, closestTowable));
    }

    public ServerUnit TryGetClosestFreeTowable(ServerUnit tractor)
    {

        // Ignores whether this tractor can tow the unit; TryGetClosestTowableForAPC applies that
        // check.
        return freeTowables.OrderBy(ft => Vector3.SqrMagnitude(tractor.ServerPosition - ft.ServerPosition)).FirstOrDefault();

    }

    /// <summary>
    /// Get the free towable closest to the APC, and which the APC class is able to transport
    /// </summary>
    /// <param name="towingAPC"></param>
    /// <returns></returns>
    public ServerUnit TryGetClosestTowableForAPC(TowingAPC towingAPC)
    {
        return freeTowables.Where(ft => ServerUnit.CheckTowing(towingAPC.APC, ft)).
            OrderBy(ft => Vector3.SqrMagnitude(ft.ServerPosition - towingAPC.APC.ServerPosition)).FirstOrDefault();
    }

    public TowingAPC TryGetClosestAPCForTowableIfFree(ServerUnit towable)
    {
        TowingAPC assignedTowingAPC = GetCurrentAPCForTowable(towable);
        if (assignedTowingAPC != null)
            return assignedTowingAPC;

        return TryGetClosestAPCForTowable(towable);
    }

    public TowingAPC TryGetClosestAPCForTowable(ServerUnit towable)
    {
        // Only idle APCs that can tow and pass CheckTowing for this unit are considered, nearest
        // by squared distance.
        return towingAPCs.Where(ta => !ta.IsTowingActive && ta.CanAPCTow && ServerUnit.CheckTowing(ta.APC, towable)).
           OrderBy(ta => Vector3.SqrMagnitude(towable.ServerPosition - ta.APC.ServerPosition)).FirstOrDefault();
    }

    public TowingAPC GetCurrentAPCForTowable(ServerUnit towable)
    {
        return towingAPCs.Find(ta => ta.Towable == towable);
    }
}
