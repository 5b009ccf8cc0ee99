/*
 * Manages the markers of one objective. Every add or remove is sent as a server event tagged with
 * this objective, and markerList tracks the markers added. The public AddMarker overloads look up
 * a location or take a position and pass it to the private AddMarker, which fills the marker's
 * fields. AddArtilleryMarker adds a centre marker plus one marker per artillery target point, and
 * Marker.Destroy and RemoveMarkers both go through RemoveMarker.
 */
using System;
using UnityEngine;
using Kite;
using System.Collections.Generic;
using System.Linq;

public class Objective
{
	private void Dispose()
	{
		this.RemoveMarkers();
	}

	internal void AddEvent(ServerObjectiveEvent ev)
	{
		// Tags the event with this objective before it is queued.
		ev.objective = this;
		GameLogic.instance.AddEvent(ev);
	}

	public void RemoveMarkers()
	{
		// Walks backwards because RemoveMarker shrinks markerList; a forward loop would skip every
		// other marker.
		for (int i = this.markerList.Count - 1; i >= 0; i--)
		{
			this.RemoveMarker(this.markerList[i]);
		}
	}

	public void RemoveMarker(Marker marker)
	{
		// The removal event is posted even for a marker that is not in the list, in which case
		// List.Remove simply returns false.
		AddEvent(new OnRemoveMarker(marker));
		this.markerList.Remove(marker);
	}

	public Marker AddMarker(string locationName, MarkerType type = MarkerType.Normal, MarkerSize size = MarkerSize.Large)
	{
		Marker marker = new Marker();
		// If the lookup or the add throws, for instance because the location is null, the error is
		// logged and the new marker is still returned, so callers never get null.
		try
		{
			Location location = MonoBehaviourSingleton<GameLogic>.instance.GetLocation(locationName);
			this.AddMarker(marker, location.position, type, size, MarkerMode.All);
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("Invalid parameters: AddMarker(string locationName) " + ex);
		}
		return marker;
	}

    public Marker AddMarker(Vector3 position, MarkerType type = MarkerType.Normal, MarkerSize size = MarkerSize.Large)
	{
		Marker marker = new Marker();
		this.AddMarker(marker, position, type, size, MarkerMode.All);
		return marker;
	}

	internal Marker[] AddArtilleryMarker(Vector3 centre, float orientation, PlayerId ownerPlayer, MarkerType centreType, MarkerSize centreSize, MarkerType targetType, MarkerSize targetSize, bool alignGuns)
	{
		// An unknown player gives null rather than an empty array.
		Player player = MonoBehaviourSingleton<GameLogic>.instance.GetPlayer(ownerPlayer);
		if (player == null)
		{
			return null;
		}
		// The final orientation is the player's default strike direction for this centre plus the
		// offset, so a default of 90° with an offset of 30° gives 120°. That sum is used for
		// aiming the guns and for the target points.
		Angle angle = Angle.FromDegrees(player.GetDefaultArtilleryStrikeDirection((Vec2)centre));
		angle += Angle.FromDegrees(orientation);
		orientation = angle.degrees;
		if (alignGuns)
		{
			player.AimArtilleryStrike(centre, orientation);
		}
		Vector3[] artilleryTargetPoints = player.GetArtilleryTargetPoints(centre, orientation);
		// Slot 0 is the centre marker (NoTerrain) and the following slots are the target points
		// (NoMinimap), so 3 target points give 4 markers.
		Marker[] markers = new Marker[artilleryTargetPoints.Length + 1];
		markers[0] = new Marker();
		this.AddMarker(markers[0], centre, centreType, centreSize, MarkerMode.NoTerrain);
		int i = 0;
		int targetPointCount = artilleryTargetPoints.Length;
		while (i < targetPointCount)
		{
			int markerIndex = i + 1;
			markers[markerIndex] = new Marker();
			this.AddMarker(markers[markerIndex], artilleryTargetPoints[i], targetType, targetSize, MarkerMode.NoMinimap);
			i++;
		}
		return markers;
	}

	private void AddMarker(Marker marker, Vector3 position, MarkerType type, MarkerSize size, MarkerMode mode)
	{
		// The event gets the arguments directly, and the marker's own fields are filled in
		// afterwards.
		AddEvent(new OnAddMarkerEvent(marker, position, type, size, mode));
		marker.objective = this;
		marker.position = position;
		marker.type = type;
		marker.size = size;
		marker.mode = mode;
		this.markerList.Add(marker);
        if (GameLogic.instance.autotestEnabled)
        {
            MonoBehaviourSingleton<MissionTest>.instance.OnMarkerCreated(marker);
        }
    }    

	internal enum ObjectiveState
	{
		Normal,
		Success,
		Failed
	}

	internal ObjectiveLogic objectiveLogic;

	internal List<Marker> markerList = new List<Marker>();

	internal string text;

	internal object[] list;

	internal Objective.ObjectiveState state;
}
