/*
 * Tracks one attempt to capture a vehicle with crew candidates sent from a unit group. Each
 * candidate's load command reports to OnLoadCommandFinalized. It counts the loads and marks the
 * attempt finished once every living candidate has loaded. It also finishes early when all
 * candidates are dead, or the vehicle is gone or owned by another player. Finalize, given the
 * player who should now own the vehicle, then chooses one of three paths. The vehicle may be
 * handed to a free towing APC, treated as stationary so the crew return to the group, or added to
 * the group with its current command. IsValid combines the same conditions for callers checking
 * whether the attempt is still live.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class VehicleCapture
{
    /// <summary>
    /// Counts every load callback, including those from candidates who die later.
    /// </summary>
    private int loadedUnitCount;
    private bool isFinished;

    public VehicleCapture(UnitGroup groupToSend, List<ServerUnit> crewCandidates, ServerUnit vehicleToCapture)
    {
        GroupToSend = groupToSend;
        CrewCandidates = crewCandidates;
        VehicleToCapture = vehicleToCapture;
    }

    public bool IsAnyCrewCandidatesAlive => CrewCandidates.Count(c => { return c.IsAlive(); }) > 0;

    /// <summary>
    /// Also invalid once any candidate already belongs to a unit group.
    /// </summary>
    public bool IsValid => isFinished == false &&
         VehicleToCapture != null &&
         VehicleToCapture.IsAlive() == true &&
         IsAnyCrewCandidatesAlive == true &&
         DoCandidatesHaveUnitGroup == false;

    public bool DoCandidatesHaveUnitGroup => CrewCandidates.Any(c => c.unitGroup != null);

    public bool IsStationary
    {
        get
        {
            if (VehicleToCapture == null)
            {
                return false;
            }

            // A towed prototype always counts as stationary.
            return VehicleToCapture.prototype.IsTowed() || VehicleToCapture.IsStationaryOrAbandoned();
        }
    }

    public bool IsPlannedToBeTowed { get; set; }

    public List<ServerUnit> CrewCandidates { get; private set; }
    public UnitGroup GroupToSend { get; private set; }
    public ServerUnit VehicleToCapture { get; private set; }
    public UnitCommand IssuedCommand { get; private set; }
    public TowingAPC TowedByAPC { get; private set; }

    public void OnLoadCommandFinalized(ServerUnit executor, UnitCommand command)
    {
        IssuedCommand = command;

        loadedUnitCount++;

        // The dead are left out on each call, so a death lowers the target. With 3 candidates, one
        // dying after two have loaded means 2 of 2, and the attempt finishes.
        var crewCandidatesExceptDead = CrewCandidates.Where(c => c.isDead == false).ToList();

        if (crewCandidatesExceptDead.Count == 0 ||
            this.VehicleToCapture == null ||
            this.VehicleToCapture.IsDeadOrDestroyed == true ||
            (this.VehicleToCapture.IsAbandoned() == false && this.VehicleToCapture.state.player != executor.state.player))
        {
            //everyone is dead or vehicle has changed new owner. Finish 
            Finish(command);
            return;
        }

        if (loadedUnitCount < crewCandidatesExceptDead.Count)
        {
            return;
        }

        Finish(command);
    }

    void Finish(UnitCommand command)
    {
        if (command.FinalizeDelegate != null)
        {
            // Unsubscribing stops later finalizations of the same command from reaching this
            // object.
            command.FinalizeDelegate -= OnLoadCommandFinalized;
        }
        this.isFinished = true;
    }

    public void Finalize(PlayerId player)
    {
        // Work goes on only if the vehicle is alive, not abandoned and owned by the given player.
        bool isVehicleStillValidAndHaveSameOwner = VehicleToCapture != null && VehicleToCapture.IsAlive() && VehicleToCapture.IsAbandoned() == false && VehicleToCapture.state.player == player;

        if (GroupToSend == null || isVehicleStillValidAndHaveSameOwner == false)
        {
            return;
        }

        var isTowingActive = TowedByAPC != null && TowedByAPC.IsTowingActive;
        // Towing needs a towed prototype that is not Heavy, an APC towing component on the group,
        // and at least two active crew.
        var hasToBeTowedAndIsTowable = VehicleToCapture.Prototype.IsTowed() && VehicleToCapture.Prototype.towingClass != TowingClass.Heavy && GroupToSend.APCTowing != null && VehicleToCapture.CrewManager.GetActiveCrewNumber() >= 2;

        // The vehicle gets the group's current command whether or not a free APC was assigned. Any
        // assigned APC is kept in TowedByAPC for FinalizeStationaryCapture.
        if (isTowingActive == false && hasToBeTowedAndIsTowable == true)
        {
            if (hasToBeTowedAndIsTowable)
            {
                TowingAPC closestFreeAPC = GroupToSend.APCTowing.TryGetClosestAPCForTowableIfFree(VehicleToCapture);

                if (closestFreeAPC != null)
                {
                    var towingResult = closestFreeAPC.AssignTowable(VehicleToCapture);

                    if (towingResult == true)
                    {
                        TowedByAPC = closestFreeAPC;
                    }
                }
            }

            GroupToSend.ExecuteCurrentCommandOnNewUnit(VehicleToCapture);

            if (IssuedCommand != null)
            {
                Finish(IssuedCommand);
            }
        }
        else if (IsStationary == true)
        {
            FinalizeStationaryCapture(GroupToSend);
        }
        else
        {
            // A mobile vehicle joins the sending group unless it is already in it.
            if (GroupToSend.HasUnit(VehicleToCapture) == false)
            {
                GroupToSend.AddUnit(VehicleToCapture, true);
            }

            GroupToSend.ExecuteCurrentCommandOnNewUnit(VehicleToCapture);
        }
    }

    public void FinalizeStationaryCapture(UnitGroup crewUnitGroup)
    {
        // While the APC is still on its way, nothing changes, including the pending capture entry.
        if (TowedByAPC != null && TowedByAPC.ApcOnWayToTowable == true)
        {
            return;
        }

        VehicleToCapture.GetPlayer().PendingVehicleCaptures.Remove(this);

        // True when the vehicle is missing or destroyed.
        bool VehicleToCaptureNotNullAndNoDead = VehicleToCapture == null || VehicleToCapture.IsDeadOrDestroyed;

        foreach (var crewCandidate in CrewCandidates)
        {
            if (crewCandidate == null)
            {
                continue;
            }

            // Each living candidate is unloaded if the vehicle stands, then removed and re-added
            // so it takes the group's current command. Dead candidates are only removed.
            var crewCandidateDead = crewCandidate.IsDeadOrDestroyed;

            if ((crewCandidateDead == false) && VehicleToCaptureNotNullAndNoDead == false)
            {
                VehicleToCapture.CrewManager.UnloadUnit(crewCandidate);
            }

            if (crewUnitGroup.HasUnit(crewCandidate) == true)
            {
                crewUnitGroup.RemoveUnit(crewCandidate);
            }

            if (crewCandidateDead == false)
            {
                crewUnitGroup.AddUnit(crewCandidate, true);
                crewUnitGroup.ExecuteCurrentCommandOnNewUnit(crewCandidate);
            }
        }

        // The vehicle finally leaves its own group, so only the crew carry on with the command.
        if (VehicleToCapture.unitGroup != null && VehicleToCapture.unitGroup.HasUnit(VehicleToCapture) == true)
        {
            VehicleToCapture.unitGroup.RemoveUnit(VehicleToCapture);
        }
    }
}
