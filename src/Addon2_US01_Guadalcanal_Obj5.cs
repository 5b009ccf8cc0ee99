/// <summary>
/// Runs a timed defence: every 20 server frames a tick counter goes up, and at ticks 5, 70, 140 and
/// 210 one more enemy group is revealed and sent to attack-move toward its own target. The first
/// wipe-out of each of those four groups is recorded. Once all four are gone in state 1, the marker
/// is removed and the objective succeeds, and after the chatter that follows, the next objective
/// replaces this one. If a Player2 unit reaches the fail location in state 1 instead, failure and
/// defeat follow once its chatter ends.
/// </summary>
public class Addon2_US01_Guadalcanal_Obj5 : ObjectiveLogic
{

	private Addon2_US01_Guadalcanal m;

	/// <summary>
	/// Phase: 1 defending, 2 won and waiting for chatter, 3 handed on, 10 lost and waiting for
	/// chatter, 11 failed.
	/// </summary>
	private int stateObj5;

	private int timerObj5;

	/// <summary>
	/// Tick of the second wave. The counter starts at 1, so this tick comes after 69 increments,
	/// which is 1380 server frames.
	/// </summary>
	private const int DelayAtom = 70;

	private Marker markerObj5;

	private bool attack1Wiped;

	private bool attack2Wiped;

	private bool attack3Wiped;

	private bool attack4Wiped;

	public override void OnStart()
	{
		this.stateObj5 = 1;
		this.m = (Addon2_US01_Guadalcanal)MonoBehaviourSingleton<Mission>.instance;
		this.markerObj5 = this.objective.AddMarker("L_obj5", MarkerType.Defend, MarkerSize.Large);
		this.timerObj5 = 1;
	}

	public override void OnServerUpdate()
	{
		if (this.m.serverFrameCount % 20uL == 0uL && 0 < this.timerObj5)
		{
			this.timerObj5++;
			if (this.timerObj5 == 5)
			{
				this.ShowUnitGroup("G_JP_obj5_1", true);
				this.AttackMoveToLocation("G_JP_obj5_1", "L_obj5_1target", MoveMode.EdgeWalk, null);
			}
			else if (this.timerObj5 == DelayAtom)
			{
				this.ShowUnitGroup("G_JP_obj5_2", true);
				this.AttackMoveToLocation("G_JP_obj5_2", "L_obj5_2target", MoveMode.EdgeWalk, null);
			}
			else if (this.timerObj5 == 140)
			{
				this.ShowUnitGroup("G_JP_obj5_3", true);
				this.AttackMoveToLocation("G_JP_obj5_3", "L_obj5_3target", MoveMode.EdgeWalk, null);
			}
			else if (this.timerObj5 == 210)
			{
				this.ShowUnitGroup("G_JP_obj5_4", true);
				this.AttackMoveToLocation("G_JP_obj5_4", "L_obj5_4target", MoveMode.EdgeWalk, null);
			}
		}
	}

	public override void OnUnitGroupWipedOut(UnitGroup wipedGroup)
	{
		if (!this.attack1Wiped && wipedGroup.name == "G_JP_obj5_1")
		{
			this.attack1Wiped = true;
			this.MissionChatter(Portrait.USMC_Rifle, "a2_us01_redneck_04", 0f, 2f, MissionVoiceMode.Normal);
			this.MissionChatter(Portrait.USMC_Sergeant, "a2_us01_sgt07", 0f, 2f, MissionVoiceMode.Normal);
		}
		if (!this.attack2Wiped && wipedGroup.name == "G_JP_obj5_2")
		{
			this.attack2Wiped = true;
		}
		if (!this.attack3Wiped && wipedGroup.name == "G_JP_obj5_3")
		{
			this.attack3Wiped = true;
		}
		if (!this.attack4Wiped && wipedGroup.name == "G_JP_obj5_4")
		{
			this.attack4Wiped = true;
		}
		// Checked after every wipe-out. The state 1 test stops success from firing once failure
		// has begun or success has already run.
		if (this.stateObj5 == 1 && this.attack1Wiped && this.attack2Wiped && this.attack3Wiped && this.attack4Wiped)
		{
			this.stateObj5 = 2;
			this.markerObj5.Destroy();
			this.SetObjectiveSuccess();
			this.MissionChatter(Portrait.USMC_Commander, "a2_us01_cmdr04", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (this.stateObj5 == 1 && unit.state.player == PlayerId.Player2 && locationName == "L_obj5_fail")
		{
			this.stateObj5 = 10;
			this.MissionChatter(Portrait.USMC_Commander, "a2_cmd_generic19", 0f, 2f, MissionVoiceMode.Radio);
		}
	}

	public override void OnChatterEnded()
	{
		// State moves on before the objective is created, so a later chatter end cannot create
		// Obj6 a second time.
		if (this.stateObj5 == 2)
		{
			this.stateObj5 = 3;
			this.CreateObjective<Addon2_US01_Guadalcanal_Obj6>("a2_us01_obj6", new object[0]);
			this.DestroyObjective();
		}
		else if (this.stateObj5 == 10)
		{
			this.stateObj5 = 11;
			this.SetObjectiveFailed();
			this.Defeat();
		}
	}
}
