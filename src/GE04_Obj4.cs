/// <summary>
/// Runs the fourth GE04 objective: it marks every front section whose entry is 0 and shows progress
/// as wipedFrontCounter × 10. It also adds air support and a delayed bombing tip, which is skipped
/// once a heavy bomber has been called. When all 10 sections are wiped it reports success, and
/// after the chatter it sets frontWiped and removes itself.
/// </summary>
[System.Serializable]
public class GE04_Obj4 : ObjectiveLogic
{
	private GE04 m;

	private int stateObj4;

	private int lastKnownWipedFrontNum;

	/// <summary>
	/// Cleared once a heavy bomber is called, so the airstrike tip is not shown to a player who
	/// already used one.
	/// </summary>
	private bool tutorialEnabled = true;

	public override void OnStart()
	{
		stateObj4 = 1;
		m = (GE04)MonoBehaviourSingleton<Mission>.instance;
		// The count is scaled by 10 for the text, so 3 wiped sections show as 30.
		UpdateObjectiveText("ge04_obj04", m.wipedFrontCounter * 10);
		lastKnownWipedFrontNum = m.wipedFrontCounter;
		for (int i = 0; i <= 9; i++)
		{
			if (m.frontSection[i] == 0)
			{
				m.frontMark[i] = objective.AddMarker("L_weakMarker" + i, MarkerType.Normal, MarkerSize.Large);
			}
		}
		if (m.GetCurrentChallenge() != ChallengeType.First)
		{
			AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
			AddAirSupport(PlayerId.Player1, AircraftType.ParatrooperPlane, 1, 1);
			AddAirSupport(PlayerId.Player1, AircraftType.HeavyBomber, 1, 1);
			// The timer is started only outside the First challenge, so the tip can appear only
			// then.
			StartTimer("StartVideo2", 20f);
			MissionChatter(Portrait.GE_Commander, "cmd_generic07");
		}
	}

	public override void OnTimerEnded(string name)
	{
		if (name == "StartVideo2" && tutorialEnabled)
		{
			MonoBehaviourSingleton<MissionHelper>.instance.StartTutorialPopup("TipAirstrikeMidcore", "ge04_bombing");
		}
	}

	public override void OnServerUpdate()
	{
		// Changes are checked only every 20th server frame.
		if (m.serverFrameCount % 20 == 0 && lastKnownWipedFrontNum != m.wipedFrontCounter)
		{
			UpdateObjectiveText("ge04_obj04", m.wipedFrontCounter * 10);
			lastKnownWipedFrontNum = m.wipedFrontCounter;
			if (m.wipedFrontCounter == 5 && m.GetCurrentChallenge() != ChallengeType.First)
			{
				AddAirSupport(PlayerId.Player1, AircraftType.TacBomber, 2, 2);
				MissionChatter(Portrait.GE_Commander, "cmd_generic07");
			}
			// This reads the freshly updated copy, so success fires on the tick that first sees
			// 10.
			if (lastKnownWipedFrontNum == 10)
			{
				SetObjectiveSuccess();
				stateObj4 = 2;
				MissionChatter(Portrait.GE_Commander, "cmd_generic02");
			}
		}
	}

	public override void OnAirCalled(ServerUnit airplane)
	{
		if (airplane.aircraftType == AircraftType.HeavyBomber)
		{
			tutorialEnabled = false;
		}
	}

	public override void OnChatterEnded()
	{
		if (stateObj4 == 2)
		{
			stateObj4 = 3;
			// This flag is set only after the success chatter ends, not when success is first
			// reported.
			m.frontWiped = true;
			DestroyObjective();
		}
	}
}
