/// <summary>
/// Reveals two allied groups and an attacking group aimed at L_obj6, then widens the level limits.
/// The first Player1 unit to enter L_obj6 in state 1 makes the objective succeed. When the
/// following chatter ends, Obj7 is created and this objective is destroyed.
/// </summary>
public class Addon2_US01_Guadalcanal_Obj6 : ObjectiveLogic
{

	private int stateObj6;

	private Marker markerObj6;

	public override void OnStart()
	{
		this.stateObj6 = 1;
		this.markerObj6 = this.objective.AddMarker("L_obj6", MarkerType.Move, MarkerSize.Large);
		this.ShowUnitGroup("G_allyObj71", true);
		this.ShowUnitGroup("G_allyObj72", true);
		this.ShowUnitGroup("G_obj6attackers", true);
		this.AttackMoveToLocation("G_obj6attackers", "L_obj6", MoveMode.Directional, null);
		this.IncreaseLevelLimits();
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (unit.state.player == PlayerId.Player1 && locationName == "L_obj6" && this.stateObj6 == 1)
		{
			this.stateObj6 = 2;
			this.SetObjectiveSuccess();
			this.markerObj6.Destroy();
			this.MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr05", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnChatterEnded()
	{
		if (this.stateObj6 == 2)
		{
			// Setting state 3 first stops later chatter ends from creating Obj7 again.
			this.stateObj6 = 3;
			this.CreateObjective<Addon2_US01_Guadalcanal_Obj7>("a2_us01_obj7", new object[0]);
			this.DestroyObjective();
		}
	}
}
