using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the range feedbacks that an order being aimed shows for each selected unit: creates them,
/// passes the aimed target on to all of them, updates, fades and removes them.
/// </summary>
public class UnitRangeFeedbackManager : MonoBehaviourSingleton<UnitRangeFeedbackManager>
{
	public Material inRangeAreaDecalMaterial;
	public Material inRangeAreaArtilleryStrikeDecalMaterial;
	public Material outOfRangeAreaDecalMaterial;
	public Material restrictedRangeAreaDecalMaterial;
	public float restrictedRangeAreaDecalRadius;
	public Material centralMarkerMaterial;
	public Material inRangeTrajectoryMaterial;
	public Material inRangeArtilleryStrikeTrajectoryMaterial;
	public Material inRangeFlakTrajectoryMaterial;
	public Material outOfRangeTrajectoryMaterial;
	public Material inRangeGhostMaterial;
	public Material outOfRangeGhostMaterial;
	public Material outOfRangeMovePathMaterial;
	public Material verticalPathMaterial;

	/// <summary>
	/// The feedbacks of crews in each building during one update, so that each takes its own
	/// gunner spot; emptied at the start of every update.
	/// </summary>
	internal Dictionary<BuildingFeedback, List<UnitRangeFeedback>> buildingCrewFeedbacks = new Dictionary<BuildingFeedback, List<UnitRangeFeedback>>();

	List<UnitRangeFeedback> feedbacks = new List<UnitRangeFeedback>();

	internal UnitRangeFeedback CreateFeedback(Unit unit, UnitRangeFeedback.Type type)
	{
		UnitRangeFeedback feedback = new UnitRangeFeedback();
		feedback.unit = unit;
		feedback.type = type;
		feedback.Init();
		feedbacks.Add(feedback);
		return feedback;
	}

	internal UnitRangeFeedback CreateFeedback(Unit unit, Vector3 targetPos, UnitRangeFeedback.Type type)
	{
		UnitRangeFeedback feedback = CreateFeedback(unit, type);
		feedback.SetTargetPos(targetPos);
		return feedback;
	}

	internal void ClientUpdate()
	{
		buildingCrewFeedbacks.Clear();
		foreach (UnitRangeFeedback feedback in feedbacks.ToArray())
		{
			if (!feedback.unit)
			{
				RemoveFeedback(feedback);
				continue;
			}
			feedback.ClientUpdate();
		}
	}

	internal void SetEnabled(bool enabled)
	{
		foreach (UnitRangeFeedback feedback in feedbacks)
		{
			feedback.SetEnabled(enabled);
		}
	}

	internal void SetTargetUnit(Unit targetUnit)
	{
		foreach (UnitRangeFeedback feedback in feedbacks)
		{
			feedback.targetUnit = targetUnit;
		}
	}

	internal void SetTargetPosition(Vector3 targetPos)
	{
		foreach (UnitRangeFeedback feedback in feedbacks)
		{
			feedback.SetTargetPos(targetPos);
		}
	}

	/// <summary>
	/// Gives the feedbacks the points in turn, starting again from the first point when there are
	/// more feedbacks than points.
	/// </summary>
	internal void SetTargetPositions(Vector3[] targetPositions)
	{
		for (int i = 0; i < feedbacks.Count && targetPositions.Length > 0; i++)
		{
			feedbacks[i].SetTargetPos(targetPositions[i % targetPositions.Length]);
		}
	}

	internal void RemoveFeedback(UnitRangeFeedback feedback)
	{
		if (feedbacks.Remove(feedback))
		{
			feedback.OnRemove();
		}
	}

	internal void RemoveAllFeedbacks()
	{
		foreach (UnitRangeFeedback feedback in feedbacks)
		{
			feedback.OnRemove();
		}
		feedbacks.Clear();
		buildingCrewFeedbacks.Clear();
	}

	internal void FadeOutAllFeedbacks()
	{
		foreach (UnitRangeFeedback feedback in feedbacks.ToArray())
		{
			feedback.FadeOut();
		}
	}
}
