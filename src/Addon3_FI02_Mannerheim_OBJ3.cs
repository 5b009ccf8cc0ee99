using System;

/// <summary>
/// Last objective: destroy the left bunker, then clear the left and right camps. The bunker's
/// marker goes when the bunker is destroyed, a camp's marker once no enemy is left in it; with
/// all three done the objective succeeds and the mission is won after the closing line.
/// </summary>
[Serializable]
public class Addon3_FI02_Mannerheim_OBJ3 : ObjectiveLogic
{
	private Addon3_FI02_Mannerheim m;

	private ServerUnit leftBunker;

	private Marker leftBunkerMarker;

	private Marker leftTargetMarker;

	private Marker rightTargetMarker;

	private bool completed;

	private int frameCount;

	public override void OnStart()
	{
		m = (Addon3_FI02_Mannerheim)MonoBehaviourSingleton<Mission>.instance;
		m.activeObjective = objective;
		m.lastObjectiveName = objective.objectiveLogic.GetType().ToString();
		m.StopCreatingGenericAttackers();
		leftBunker = GetUnitByName("B_obj3_LeftBunker_1");
		leftBunkerMarker = objective.AddMarker("L_obj3_leftBunker", MarkerType.Destroy, MarkerSize.Small);
		leftTargetMarker = objective.AddMarker("L_obj3_leftTarget", MarkerType.Attack, MarkerSize.Large);
		rightTargetMarker = objective.AddMarker("L_obj3_rightTarget", MarkerType.Attack, MarkerSize.Large);
	}

	public override void OnUnitDied(ServerUnit unit)
	{
		if (unit == leftBunker && leftBunkerMarker != null)
		{
			leftBunkerMarker.Destroy();
			leftBunkerMarker = null;
		}
	}

	public override void OnServerUpdate()
	{
		if (completed || ++frameCount % 20 != 0)
		{
			return;
		}
		if (leftTargetMarker != null && GetPlayerUnitCount(PlayerId.Player2, "L_obj3_leftTarget") == 0)
		{
			leftTargetMarker.Destroy();
			leftTargetMarker = null;
		}
		if (rightTargetMarker != null && GetPlayerUnitCount(PlayerId.Player2, "L_obj3_rightTarget") == 0)
		{
			rightTargetMarker.Destroy();
			rightTargetMarker = null;
		}
		if (leftBunkerMarker == null && leftTargetMarker == null && rightTargetMarker == null)
		{
			Complete();
		}
	}

	public override void OnSkipObjective()
	{
		Complete();
	}

	private void Complete()
	{
		if (completed)
		{
			return;
		}
		completed = true;
		objective.RemoveMarkers();
		SetObjectiveSuccess();
		MissionChatter(Portrait.FIN_Commander, "cmd_generic03");
	}

	public override void OnChatterEnded()
	{
		if (completed && MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode == "cmd_generic03")
		{
			DestroyObjective();
			MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory();
		}
	}
}
