/*
 * Scripts a landing mission: six players are put on two teams, enemy garrisons are placed inside
 * bunkers, trenches and buildings, and hidden holes are randomly filled with Japanese infantry.
 * Enemy groups for later stages are then hidden, and an intro camera cutscene ends by creating the
 * first objective. After that, completed objectives play chatter lines, and OnChatterEnded turns
 * each finished line into the next objective, a defeat or a victory. The flags obj2Completed,
 * obj3Completed and obj3Assigned let the second and third objectives finish in either order.
 * Reinforcements arrive as Player3 units by landing craft or paratrooper drop and are handed to
 * Player1 on arrival, while the server update sends empty landing boats away.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Kite;
using UnityEngine;

public class Addon2_US03_Saipan : Mission
{
	/// <summary>
	/// Returns the MissionTest singleton only when it is this mission's test type; the `as` cast
	/// yields null otherwise, so callers test it before use.
	/// </summary>
	internal Addon2_US03_Saipan_MissionTest missionTest
	{
		get
		{
			return MonoBehaviourSingleton<MissionTest>.instance as Addon2_US03_Saipan_MissionTest;
		}
	}

	/// <summary>
	/// Order matters here: the hidden holes are filled before the one-second hiding timer runs,
	/// InitSkills runs before own groups move to Player3, objectiveToHide exists before any
	/// objective can complete, and the cutscene starts last.
	/// </summary>
	internal override void OnStart()
	{
		this.year = 1944;
		this.month = 6;
		this.secondStarThreshold = 90000;
		this.thirdStarThreshold = 105000;
		// Player2 is the only Team2 player and the only Japanese one; every other player is a
		// Team1 US player.
		base.SetPlayerTeam(PlayerId.Player1, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player2, TeamId.Team2);
		base.SetPlayerTeam(PlayerId.Player3, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player4, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player5, TeamId.Team1);
		base.SetPlayerTeam(PlayerId.Player6, TeamId.Team1);
		base.SetPlayerNation(PlayerId.Player1, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player2, Nation.German);
		base.SetPlayerNation(PlayerId.Player3, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player4, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player5, Nation.Allied);
		base.SetPlayerNation(PlayerId.Player6, Nation.Allied);
		base.SetPlayerCountry(PlayerId.Player1, Country.UnitedStates);
		base.SetPlayerCountry(PlayerId.Player2, Country.Japan);
		base.SetPlayerCountry(PlayerId.Player3, Country.UnitedStates);
		base.SetPlayerCountry(PlayerId.Player4, Country.UnitedStates);
		base.SetPlayerCountry(PlayerId.Player5, Country.UnitedStates);
		base.SetPlayerCountry(PlayerId.Player6, Country.UnitedStates);
		MonoBehaviourSingleton<MissionHelper>.instance.ApplyChallangeModeOnEnemyUnits(true, 0.75f, true);
		// CheckLandingBoats reads this list on every 20th server frame, so it must exist before
		// server updates begin.
		this.landingBoats = new List<ServerUnit>();
		// These four lines form the pool PlayRandomChatterFromDictionary picks from when
		// AddArtilleryToPlayer grants artillery.
		this.artilleryAvailableChatters.Add("a2_us03_cmdr24", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr25", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr26", Portrait.USMC_Commander);
		this.artilleryAvailableChatters.Add("a2_us03_cmdr27", Portrait.USMC_Commander);
		// Each named garrison group is placed inside the unit found by its exact name.
		base.TeleportGroupInUnit("G_obj1_Beach_b_1", base.GetUnitByName("Bunker2_obj1_Beach_1"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_b_3", base.GetUnitByName("Bunker2_obj1_Beach_3"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_b_4", base.GetUnitByName("Bunker2_obj1_Beach_4"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_b_5", base.GetUnitByName("Bunker2_obj1_Beach_5"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_b_6", base.GetUnitByName("Bunker2_obj1_Beach_6"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_b_7", base.GetUnitByName("Bunker3_obj1_Beach_7"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_t_1", base.GetUnitByName("Trench_Obj1_Beach_1"), false);
		base.TeleportGroupInUnit("G_obj1_Beach_t_2", base.GetUnitByName("Trench_Obj1_Beach_2"), false);
		base.TeleportGroupInUnit("G_obj3_storehouse_1", base.GetUnitByName("Obj3_StoreHouse_1"), false);
		base.TeleportGroupInUnit("G_obj3_storehouse_2", base.GetUnitByName("Obj3_StoreHouse_2"), false);
		base.TeleportGroupInUnit("G_obj3_radiostation_1", base.GetUnitByName("Obj3_RadioTowerHouse"), false);
		base.TeleportGroupInUnit("G_obj3_hq_1", base.GetUnitByName("Obj3_CommandHQ"), false);
		// The share of empty holes that get a squad differs per group: 50%, 70% and 60%.
		this.FillJapaneseHiddenHoles(base.GetUnitGroup("G_obj1_HiddenHoles"), 50);
		this.FillJapaneseHiddenHoles(base.GetUnitGroup("G_obj2_HiddenHoles"), 70);
		this.FillJapaneseHiddenHoles(base.GetUnitGroup("G_obj3_HiddenHoles"), 60);
		// Only active groups that are enemies of Player1 are considered; obj3 bunker groups are
		// matched to a bunker by name suffix.
		foreach (UnitGroup group in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (group.GetActiveUnitCount(true, false) <= 0)
			{
				continue;
			}
			if (group.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
			{
				continue;
			}
			if (group.name.Contains("G_obj3_bunker_"))
			{
				string prefix = "G_obj3_bunker_";
				int prefixIndex = group.name.IndexOf(prefix);
				if (prefixIndex != -1)
				{
					// Takes everything after the prefix, so a group named "G_obj3_bunker_2" goes
					// into the unit "Obj3_Bunker_2".
					string suffix = group.name.Substring(prefixIndex + prefix.Length);
					base.TeleportGroupInUnit(group.name, base.GetUnitByName("Obj3_Bunker_" + suffix), false);
				}
			}
		}
		// After one second, active enemy groups for stages 2 to 4 are hidden. Obj3 bunker
		// garrisons and obj1 groups stay visible. The two hidden-hole groups are hidden by name
		// afterwards, whatever their alignment or unit count.
		base.StartTimer("DelayCall_HidingEnemyGroups", 1f, delegate
		{
			foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
			{
				if (unitGroup.GetActiveUnitCount(true, false) <= 0)
				{
					continue;
				}
				if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Enemy)
				{
					continue;
				}
				if (unitGroup.name.Contains("obj2"))
				{
					unitGroup.ShowUnitGroup(false);
				}
				else if (unitGroup.name.Contains("obj3") && !unitGroup.name.Contains("bunker"))
				{
					unitGroup.ShowUnitGroup(false);
				}
				else if (unitGroup.name.Contains("obj4"))
				{
					unitGroup.ShowUnitGroup(false);
				}
			}
			this.GetUnitGroup("G_obj2_HiddenHoles").ShowUnitGroup(false);
			this.GetUnitGroup("G_obj3_HiddenHoles").ShowUnitGroup(false);
		});
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkills();
		// Every active group allied to Player1 is handed to Player3 and hidden; StartCutscene then
		// shows G_player1_Core again.
		foreach (UnitGroup unitGroup in MonoBehaviourSingleton<GameLogic>.instance.unitGroups.Values)
		{
			if (unitGroup.GetActiveUnitCount(true, false) <= 0)
			{
				continue;
			}
			if (unitGroup.GetUnitGroupAlignment(PlayerId.Player1) != Unit.UnitAlignment.Own)
			{
				continue;
			}
			this.SetPlayerForUnitGroup(unitGroup, PlayerId.Player3);
			unitGroup.ShowUnitGroup(false);
		}
		// With player defeat turned off here, this class reaches Defeat only through the fourth
		// objective's failure chatter.
		MonoBehaviourSingleton<MissionHelper>.instance.playerDefeatEnabled = false;
		// One slot per objective; OnObjectiveCompleted fills index 0 to 3 and clears it after
		// hiding.
		this.objectiveToHide = new Objective[4];
		this.ConfigureArtillerySupport(PlayerId.Player1, 50, 1, this.navalTurrets);
		this.StartCutscene();
	}

	protected override void OnServerUpdate()
	{
		// The counter resets every 20 frames, so it stays small and the boat check runs on every
		// 20th frame.
		this.serverFrameCount += 1UL;
		if (this.serverFrameCount % 20UL == 0UL)
		{
			this.serverFrameCount = 0UL;
			this.CheckLandingBoats();
		}
	}

	/// <summary>
	/// A boat is released once it has no passengers and no cargo. The loop runs backwards so
	/// removing an entry does not skip the next one.
	/// </summary>
	private void CheckLandingBoats()
	{
		if (this.landingBoats.Count <= 0)
		{
			return;
		}
		for (int i = this.landingBoats.Count - 1; i >= 0; i--)
		{
			ServerUnit serverUnit = this.landingBoats[i];
			if (!serverUnit.crewManager.HasPassengers() && serverUnit.cargoManager.units.Count <= 0)
			{
				this.SendOutLandingBoat(serverUnit);
				this.landingBoats.Remove(serverUnit);
			}
		}
	}

	/// <summary>
	/// The exit point is the point nearest the boat on a segment 800 units long, centred on
	/// LandingCraftExit and laid along its rotated right axis. A boat whose projection lies more
	/// than 400 units to one side gets the segment's end point.
	/// </summary>
	private void SendOutLandingBoat(ServerUnit unit)
	{
		unit.SetPlayer(PlayerId.Player3);
		Location location = base.GetLocation("LandingCraftExit");
		Vec2 vec = location.position;
		Vec2 b = location.rotation * Vector3.right * 400f;
		Segment segment = new Segment(vec - b, vec + b);
		Vec2 exitPos = segment.ClosestPointOnSegment(unit.ServerPosition);
		// After five seconds the boat moves to the exit point, and the queued EraseSelf removes it
		// once the move is done.
		base.DelayCall(5f, delegate
		{
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.MoveToPoint);
			unitCommand.targetPoint = exitPos;
			unitCommand.blockOverride |= BlockMap.EBlockFlag.UnitCommandType_MoveToPoint;
			unit.ExecuteCommand(unitCommand, true);
			unit.QueueCommand(new UnitCommand(UnitCommandType.EraseSelf));
		});
	}

	/// <summary>
	/// Only rifle and officer units gain banzai charge and one extra grenade; every unit in the
	/// group still attack-moves.
	/// </summary>
	internal void AttackMoveWithBanzaiCharge(string unitGroupName, string locationName, MoveMode moveMode)
	{
		UnitGroup unitGroup = this.GetUnitGroup(unitGroupName);
		foreach (ServerUnit serverUnit in unitGroup.units)
		{
			if (this.CanBanzaiCharge(serverUnit))
			{
				serverUnit.state.banzaiChargeEnabled = true;
				serverUnit.state.resources.grenade++;
			}
		}
		this.AttackMoveToLocation(unitGroupName, locationName, moveMode, null);
	}

	/// <summary>
	/// The paratrooper plane also triggers this callback and is ignored; landed troops switch from
	/// their dropping player to Player1.
	/// </summary>
	internal void OnParatrooperLanded(ServerUnit landingUnit, UnitCommand command)
	{
		if (landingUnit.IsAircraft())
		{
			return;
		}
		landingUnit.SetPlayer(PlayerId.Player1);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(landingUnit);
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && this.missionTest)
		{
			this.missionTest.OnParatrooperLanded(landingUnit);
		}
		Debug.Log(string.Format(">>> Paratrooper landed: {0} <<<", landingUnit.name));
	}

	private void LandingCraftArrived(ServerUnit executor, UnitCommand ucmd)
	{
		// The 1-based arrival count picks the tank path, so the second craft to arrive unloads
		// onto "P_tankPath_2".
		this.obj3LandingCraftArrived++;
		string pathName = "P_tankPath_" + this.obj3LandingCraftArrived;
		// Cargo is copied into a new list now, so the delayed hand-over still reaches every unit
		// after the craft has unloaded.
		List<ServerUnit> cargoUnits = new List<ServerUnit>(executor.cargoManager.units);
		ServerUnit watercraft = executor;
		base.DelayCall(5f, delegate
		{
			foreach (ServerUnit serverUnit in cargoUnits)
			{
				serverUnit.SetPlayer(PlayerId.Player1);
				if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled && this.missionTest)
				{
					this.missionTest.OnShermanLanded(serverUnit);
				}
			}
			MonoBehaviourSingleton<GameLogic>.instance.AddGroupMovement(MovementGroup.CreateAISplineMovement(cargoUnits, UnitCommandType.MoveOnPath, MonoBehaviourSingleton<GameLogic>.instance.GetPath(pathName), MoveMode.Normal, null, null));
		});
		// Only the first arrival plays the reinforcement line and, ten seconds later, the minimap
		// warning.
		if (!this.obj3ReinforcementArrived)
		{
			this.MissionChatter(Portrait.USMC_Commander, "cmd_reinf", 0f, 2f, MissionVoiceMode.Normal);
			this.obj3ReinforcementArrived = true;
			base.DelayCall(10f, delegate
			{
				this.SendMinimapWarning(MinimapWarningType.Reinforcement, executor.ServerPosition);
			});
		}
		// Departure delay is (n-1)*10 + n*30 seconds: 30 s for the first craft, 70 s for the
		// second, 110 s for the third. The craft backs out on "<name>_turn", follows "<name>_out",
		// then erases itself.
		base.DelayCall((float)(this.obj3LandingCraftArrived - 1) * 10f + (float)this.obj3LandingCraftArrived * 30f, delegate
		{
			SplineData path = MonoBehaviourSingleton<GameLogic>.instance.GetPath(watercraft.name + "_turn");
			SplineData path2 = MonoBehaviourSingleton<GameLogic>.instance.GetPath(watercraft.name + "_out");
			UnitCommand unitCommand = new UnitCommand(UnitCommandType.EraseSelf);
			UnitCommand unitCommand2 = new UnitCommand(UnitCommandType.FollowSpline);
			unitCommand2.spline = path2;
			UnitCommand unitCommand3 = new UnitCommand(UnitCommandType.FollowSpline);
			unitCommand3.spline = path;
			unitCommand3.reverseMode = ReverseMode.ForceReverse;
			watercraft.ExecuteCommand(unitCommand3, true);
			watercraft.QueueCommand(unitCommand2);
			watercraft.QueueCommand(unitCommand);
		});
	}

	/// <summary>
	/// The Sherman is created for Player1 so its skills can be set up, then moved to Player3 on the
	/// next frame and loaded into a large landing craft on pathIn.
	/// </summary>
	private void CallInShermann(string pathIn)
	{
		ServerUnit createdUnit = base.CreateUnit(this.us_shermann, "L_obj3_ShermanCreate_Loc", PlayerId.Player1);
		MonoBehaviourSingleton<SkillSystem>.instance.InitSkill(createdUnit);
		base.DelayCallNextFrame(delegate
		{
			createdUnit.SetPlayer(PlayerId.Player3);
			string pathAppend = pathIn;
			string pathReverse = string.Empty;
			string dropPlayer = string.Empty;
			PlayerId player = PlayerId.Player3;
			List<ServerUnit> units = new List<ServerUnit>
			{
				createdUnit
			};
			ServerUnit serverUnit = base.CallLandingCraft(this.LargeHigginsBoat, pathAppend, pathReverse, dropPlayer, player, units, Player.DeliveryFlags.None, new UnitCommand.UnitCommandDelegate(this.LandingCraftArrived), null);
			// The craft is named after its path so LandingCraftArrived can find its "_turn" and
			// "_out" paths.
			serverUnit.name = pathIn;
		});
	}

	internal void AddArtilleryToPlayer(int amount)
	{
		this.PlayRandomChatterFromDictionary(this.artilleryAvailableChatters);
		// The artillery is granted two seconds after the chatter line starts.
		base.DelayCall(2f, delegate
		{
			this.AddArtillerySupport(PlayerId.Player1, amount);
		});
	}

	/// <summary>
	/// Sends three Sherman craft and the infantry reinforcement group at once. Ten seconds later,
	/// one paratrooper plane each goes to Player3, Player4 and Player5, and the drops follow 0, 5
	/// and 12 seconds after that.
	/// </summary>
	private void CallInReinforcement()
	{
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_1");
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_2");
		this.CallInShermann("P_player1_Reinforcement_2_Sherman_3");
		this.GetLocation("L_SmallHiggins_Exit").activeLocation = true;
		this.GetUnitGroup("G_player1_Reinforcement_2").ShowUnitGroup(true);
		this.AttackMoveOnPath("G_player1_Reinforcement_2", "P_reinforcementPath_1", MoveMode.EdgeWalk, null);
		base.DelayCall(10f, delegate
		{
			this.AddAirSupport(PlayerId.Player3, AircraftType.ParatrooperPlane, 1, 1);
			this.AddAirSupport(PlayerId.Player4, AircraftType.ParatrooperPlane, 1, 1);
			this.AddAirSupport(PlayerId.Player5, AircraftType.ParatrooperPlane, 1, 1);
			this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_1", PlayerId.Player3, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
			this.DelayCall(5f, delegate
			{
				this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_3", PlayerId.Player4, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
				this.DelayCall(7f, delegate
				{
					this.CallAirStrike(AircraftType.ParatrooperPlane, "L_obj3_paratrooperLoc_2", PlayerId.Player5, null, new UnitCommand.UnitCommandDelegate(this.OnParatrooperLanded), null, null);
				});
			});
		});
	}

	internal void PlayRandomChatterFromDictionary(Dictionary<string, Portrait> chatterList)
	{
		// Picks a key at a random position in the dictionary's key order and plays it with its
		// portrait.
		int index = ServerRandom.Range(0, chatterList.Count);
		string key = chatterList.Keys.ElementAt(index);
		Portrait portrait = chatterList[key];
		this.MissionChatter(portrait, key, 0f, 1f, MissionVoiceMode.Normal);
	}

	internal bool CanBanzaiCharge(ServerUnit unit)
	{
		return unit.prototype == this.JPrifle || unit.prototype == this.JPofficer;
	}

	private UnitPrototype GetRandomJapaneseInfantry()
	{
		// Rolls below 33 give a rifleman, 33 to 65 a machine gunner, and higher rolls a submachine
		// gunner.
		int roll = ServerRandom.Range(0, 100);
		if (roll >= 0 && roll < 33)
		{
			return this.JPrifle;
		}
		if (roll >= 33 && roll < 66)
		{
			return this.JPmg;
		}
		return this.JPsmg;
	}

	/// <summary>
	/// Only empty hidden-hole units are candidates. The count truncates, so 7 empty holes at 50%
	/// gives 3.5, which becomes 3. Each chosen hole gets four random infantry and is then removed
	/// from the list, so no hole is picked twice.
	/// </summary>
	private void FillJapaneseHiddenHoles(UnitGroup unitGroup, int percentOfHolesToFill)
	{
		List<ServerUnit> list = new List<ServerUnit>(unitGroup.units);
		list.RemoveAll((ServerUnit u) => u.prototype != this.JPHiddenHole);
		list.RemoveAll((ServerUnit u) => u.crewManager.units.Count > 0);
		int holesToFill = (int)((float)list.Count * (float)percentOfHolesToFill / 100f);
		for (int i = 0; i < holesToFill; i++)
		{
			int index = ServerRandom.Range(0, list.Count);
			ServerUnit serverUnit = list[index];
			for (int j = 0; j < 4; j++)
			{
				ServerUnit serverUnit2 = base.CreateUnit(this.GetRandomJapaneseInfantry(), serverUnit.ServerPosition, PlayerId.Player2);
				// Riflemen gain banzai charge and a grenade, submachine gunners gain an anti-tank
				// grenade, and machine gunners are left as they are.
				switch (serverUnit2.prototype.subtype)
				{
				case Subtype.Rifle:
					serverUnit2.state.banzaiChargeEnabled = true;
					serverUnit2.state.resources.grenade++;
					break;
				case Subtype.SMG:
					serverUnit2.state.resources.grenadeAT++;
					break;
				}
				base.TeleportUnitInUnit(serverUnit2, serverUnit, true);
			}
			list.Remove(serverUnit);
		}
	}

	private void SkipCutscene()
	{
	}

	/// <summary>
	/// The first objective is created 1.5 seconds after cutscene mode ends.
	/// </summary>
	private void EndCutscene()
	{
		this.DisableCameraCutsceneMode();
		base.DelayCall(1.5f, delegate
		{
			this.CreateObjective<Addon2_US03_Saipan_Obj1>("a2_us03_obj1", new object[0]);
		});
	}

	/// <summary>
	/// The camera follows P_Cutscene_1 for 17 seconds, then cuts to L_Cutscene_1 to L_Cutscene_4
	/// about four seconds apart. The last cut calls EndCutscene.
	/// </summary>
	private void StartCutscene()
	{
		this.EnableCameraCutsceneMode();
		this.cutsceneCamera.isAllEnemyUnitVisible = true;
		this.cutsceneCamera.ZoomTo(0f, 0f, null);
		this.cutsceneCamera.TurnTo(90f, 0f, null);
		UnitGroup unitGroup = this.GetUnitGroup("G_player1_Core");
		unitGroup.ShowUnitGroup(true);
		this.MoveToLocation("G_player1_Core", "L_obj1_StartMoveTo", MoveMode.EdgeWalk, null, -1);
		// Landing boats in the core group are registered here so the server update can send each
		// one away once it is empty.
		foreach (ServerUnit serverUnit in unitGroup.units)
		{
			if (serverUnit.prototype == this.SmallHigginsBoat || serverUnit.prototype == this.LargeHigginsBoat)
			{
				this.landingBoats.Add(serverUnit);
			}
		}
		this.cutsceneCamera.MoveOnPath("P_Cutscene_1", 0f, 17f, null, delegate()
		{
			this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_1").position, new float?(-45f), new float?(0f), delegate()
			{
				this.cutsceneCamera.TurnTo(45f, 15f, null);
				this.DelayCall(1f, delegate()
				{
					this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr06", 0f, 2f, MissionVoiceMode.Normal);
				});
				this.DelayCall(4f, delegate()
				{
					this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_2").position, null, null, delegate()
					{
						this.DelayCall(4f, delegate()
						{
							this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_3").position, null, null, delegate()
							{
								this.DelayCall(4f, delegate()
								{
									this.cutsceneCamera.TeleportTo(this.GetLocation("L_Cutscene_4").position, new float?(0f), new float?(1f), new ServerCamera.ServerCameraDelegate(this.EndCutscene));
								});
							});
						});
					});
				});
			});
		});
		// These timers run alongside the camera path and zoom and turn the camera during its first
		// leg.
		this.DelayCall(2f, delegate
		{
			this.cutsceneCamera.ZoomTo(1f, 15f, null);
			this.cutsceneCamera.TurnTo(0f, 15f, null);
		});
		this.DelayCall(5f, delegate
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr01", 0f, 2f, MissionVoiceMode.Normal);
		});
	}

	/// <summary>
	/// The first Player1 unit to enter any obj3 trigger assigns objective 3 once and disables every
	/// such trigger. cmdr20 ending creates the objective.
	/// </summary>
	internal override void OnUnitEnteredLocation(string locationName, ServerUnit unit)
	{
		if (!this.obj3Assigned && unit.state.player == PlayerId.Player1 && locationName.Contains("obj3AssignTrigger"))
		{
			this.obj3Assigned = true;
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr20", 0f, 2f, MissionVoiceMode.Normal);
			foreach (string locationKey in MonoBehaviourSingleton<GameLogic>.instance.locations.Keys)
			{
				if (locationKey.Contains("obj3AssignTrigger"))
				{
					this.DisableLocation(locationKey);
				}
			}
		}
		else if (unit.state.player == PlayerId.Player3 && unit.unitGroup && unit.unitGroup.name == "G_player1_Reinforcement_2" && locationName == "L_obj3_ReinforcementArriveLoc")
		{
			this.SetPlayerForUnitGroup("G_player1_Reinforcement_2", PlayerId.Player1);
			this.DisableLocation(locationName);
			this.SendMinimapWarning(MinimapWarningType.Reinforcement, base.GetLocation(locationName).position);
		}
	}

	/// <summary>
	/// Removing the previous index stops the same sound from playing twice in a row; at first it is
	/// -1, so all three variants can play. The sound repeats every 13 seconds until
	/// obj4_attackersArrived is set.
	/// </summary>
	private void HandleFarTankSounds()
	{
		List<int> list = new List<int>
		{
			1,
			2,
			3
		};
		list.Remove(this.previousSoundIndex);
		int index = ServerRandom.Range(0, list.Count);
		string soundName = "far_tank_noise_v" + list[index];
		this.previousSoundIndex = list[index];
		this.Play3DMissionSound(soundName);
		if (!this.obj4_attackersArrived)
		{
			base.DelayCall(13f, delegate
			{
				this.HandleFarTankSounds();
			});
		}
	}

	/// <summary>
	/// The objective is matched against the four fields, that field is cleared, and the objective
	/// is queued to be hidden 30 seconds later.
	/// </summary>
	internal void OnObjectiveCompleted(Objective objective)
	{
		this.SetObjectiveSuccess(objective);
		this.DestroyObjective(objective);
		int objectiveToHideIdx = -1;
		if (objective == this.firstObjective)
		{
			int activeUnitCount = this.GetUnitGroup("G_player1_Core").GetActiveUnitCount(true, false);
			// Ratio of surviving core units to the starting count: for example, 8 of 10 gives 0.8,
			// which is above 0.7 and plays cmdr04.
			if ((float)activeUnitCount / (float)this.playerStarterUnitCount > 0.7f)
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr04", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr05", 0f, 2f, MissionVoiceMode.Normal);
			}
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr09", 0f, 2f, MissionVoiceMode.Normal);
			this.firstObjective = null;
			objectiveToHideIdx = 0;
		}
		else if (objective == this.secondObjective)
		{
			this.obj2Completed = true;
			// Objectives 2 and 3 can finish in either order. Whichever finishes second starts the
			// tank sounds and plays cmdr16, and cmdr16 ending creates the final objective.
			base.DelayCall(10f, new Mission.TimeEvent.EndDelegate(this.CallInReinforcement));
			if (this.obj3Completed)
			{
				this.HandleFarTankSounds();
				this.MissionChatter(Portrait.USMC_Sergeant, "a2_us03_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
			}
			else if (this.obj3Assigned)
			{
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr21", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				// Objective 3 has not been assigned yet, so it is assigned here: cmdr11 ending
				// creates it, and the triggers are disabled so OnUnitEnteredLocation cannot assign
				// it again.
				this.obj3Assigned = true;
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr28", 0f, 5f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr11", 0f, 2f, MissionVoiceMode.Normal);
				foreach (string locationKey in MonoBehaviourSingleton<GameLogic>.instance.locations.Keys)
				{
					if (locationKey.Contains("obj3AssignTrigger"))
					{
						this.DisableLocation(locationKey);
					}
				}
			}
			this.secondObjective = null;
			objectiveToHideIdx = 1;
		}
		else if (objective == this.thirdObjective)
		{
			this.obj3Completed = true;
			if (!this.obj2Completed)
			{
				this.MissionChatter(Portrait.JP_Commander, "cmd_generic02", 0f, 0.5f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr19", 0f, 2f, MissionVoiceMode.Normal);
			}
			else
			{
				this.HandleFarTankSounds();
				this.MissionChatter(Portrait.USMC_Sergeant, "a2_us03_srgnt01", 0f, 2f, MissionVoiceMode.Normal);
				this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr16", 0f, 2f, MissionVoiceMode.Normal);
			}
			this.thirdObjective = null;
			objectiveToHideIdx = 2;
		}
		else if (objective == this.fourthObjective)
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr13", 0f, 2f, MissionVoiceMode.Normal);
			this.fourthObjective = null;
			objectiveToHideIdx = 3;
		}
		if (objectiveToHideIdx >= 0)
		{
			this.objectiveToHide[objectiveToHideIdx] = objective;
			// objectiveToHideIdx is captured for this call, so the timer hides and clears the
			// matching slot.
			base.StartTimer("t_DelayCall_HideObjective", 30f, delegate
			{
				this.HideObjective(this.objectiveToHide[objectiveToHideIdx]);
				Debug.Log(string.Format(">>> HIDING OBJECTIVE: {0} <<<", this.objectiveToHide[objectiveToHideIdx].objectiveLogic.GetType()));
				this.objectiveToHide[objectiveToHideIdx] = null;
			});
		}
	}

	/// <summary>
	/// Only a failed fourth objective leads to defeat: its chatter line ending calls Defeat.
	/// </summary>
	internal void OnObjectiveFailed(Objective objective)
	{
		this.SetObjectiveFailed(objective);
		this.DestroyObjective(objective);
		if (objective == this.fourthObjective)
		{
			this.MissionChatter(Portrait.USMC_Commander, "a2_us03_cmdr18_fail", 0f, 2f, MissionVoiceMode.Normal);
			this.fourthObjective = null;
		}
	}

	internal override void OnChatterEnded()
	{
		// The code of the line that just finished decides what comes next; unlisted codes do
		// nothing.
		string chatterCode = MonoBehaviourSingleton<MissionHelper>.instance.lastChatter.chatterCode;
		if (chatterCode != null)
		{
			if (chatterCode == "a2_us03_cmdr09")
			{
				this.CreateObjective<Addon2_US03_Saipan_Obj2>("a2_us03_obj2", new object[0]);
				return;
			}
			if (chatterCode == "a2_us03_cmdr11" || chatterCode == "a2_us03_cmdr20")
			{
				this.CreateObjective<Addon2_US03_Saipan_Obj3>("a2_us03_obj3", new object[0]);
				return;
			}
			if (chatterCode == "a2_us03_cmdr16")
			{
				this.CreateObjective<Addon2_US03_Saipan_Obj4>("a2_us03_obj4_final", new object[0]);
				return;
			}
			if (chatterCode == "a2_us03_cmdr18_fail")
			{
				base.DelayCall(3f, new Mission.TimeEvent.EndDelegate(this.Defeat));
				return;
			}
			if (chatterCode != "a2_us03_cmdr13")
			{
				return;
			}
			// cmdr13 is played when the fourth objective is completed, and it ends in ratings and
			// victory after three seconds.
			base.DelayCall(3f, new Mission.TimeEvent.EndDelegate(MonoBehaviourSingleton<MissionHelper>.instance.RatingsAndVictory));
		}
	}

	internal override void OnTimerEnded(string timer)
	{
	}

	internal ulong serverFrameCount;

	/// <summary>
	/// Passed to ConfigureArtillerySupport for Player1.
	/// </summary>
	public Unit[] navalTurrets;

	public UnitPrototype SmallHigginsBoat;

	public UnitPrototype LargeHigginsBoat;

	public UnitPrototype us_shermann;

	/// <summary>
	/// Prototype fields are compared by reference to pick banzai-capable units and hidden holes,
	/// and are used to spawn infantry.
	/// </summary>
	public UnitPrototype JPrifle;

	public UnitPrototype JPmg;

	public UnitPrototype JPHiddenHole;

	public UnitPrototype JPsmg;

	public UnitPrototype JPofficer;

	internal Dictionary<string, Portrait> artilleryAvailableChatters = new Dictionary<string, Portrait>();

	/// <summary>
	/// Set once, either by a trigger location or by completing objective 2 first.
	/// </summary>
	private bool obj3Assigned;

	private bool obj2Completed;

	private bool obj3Completed;

	internal Objective firstObjective;

	internal Objective secondObjective;

	internal Objective thirdObjective;

	internal Objective fourthObjective;

	/// <summary>
	/// Denominator for the survival ratio checked when the first objective is completed.
	/// </summary>
	internal int playerStarterUnitCount;

	/// <summary>
	/// Once this is true, HandleFarTankSounds stops scheduling itself.
	/// </summary>
	internal bool obj4_attackersArrived;

	internal List<ServerUnit> landingBoats;

	/// <summary>
	/// Counts landing craft arrivals and picks each craft's tank path and departure delay.
	/// </summary>
	private int obj3LandingCraftArrived;

	private bool obj3ReinforcementArrived;

	private Objective[] objectiveToHide;

	/// <summary>
	/// A value of -1 means no tank sound has played yet.
	/// </summary>
	private int previousSoundIndex = -1;
}
