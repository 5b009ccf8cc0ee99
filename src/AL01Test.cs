/*
 * Drives an automated run of the AL01 mission on the server by reacting to game events: objective
 * creation, reinforcements handed to the player, unit groups wiped out and unit deaths.
 * OnServerStart first collects the named unit groups into lists and caches location positions, and
 * later handlers only reuse these. Each handler then issues move or attack-move orders to those
 * lists. OnObjectiveCreated records the current objective number, which decides how arriving
 * reinforcements are routed. Clearing each bridge's defenders makes one TNT carrier lay a charge,
 * run back and set it off; a death with br1Proto sends both para groups to the second fallback
 * point.
 */
using System.Collections.Generic;
using UnityEngine;

public class AL01Test : MissionTest
{
  /// <summary>
  /// Matched with == against each dead unit's prototype in OnUnitDied; only the first matching
  /// death has any effect.
  /// </summary>
  public UnitPrototype br1Proto;
  /// <summary>
  /// Officer units, which are also the first members of paraGroup1.
  /// </summary>
  private List<ServerUnit> officerParaGroup;
  /// <summary>
  /// Grows at runtime when the north squad joins during objective 3.
  /// </summary>
  private List<ServerUnit> paraGroup1;
  /// <summary>
  /// Grows at runtime when the south squad joins during objective 3.
  /// </summary>
  private List<ServerUnit> paraGroup2;
  private List<ServerUnit> northGroup;
  private List<ServerUnit> southGroup;
  /// <summary>
  /// Copy taken once at start, so units added to paraGroup1 or paraGroup2 later are not part of it.
  /// </summary>
  private List<ServerUnit> unitedGroup;
  /// <summary>
  /// Stays 0 until a recognized objective is created, then holds 1 to 5.
  /// </summary>
  private int currentObjective;
  /// <summary>
  /// Counts wipe-outs of the three artillery groups; it is bumped past 3 so the stop order is sent
  /// only once.
  /// </summary>
  private int artiGroupsWiped;
  private bool br1Died;
  /// <summary>
  /// Advanced once per serverFPS server frames, so it tracks roughly whole seconds since start;
  /// used only in log text.
  /// </summary>
  private ulong testTimerSec;
  private Vector3 preAttackVector3;
  private Vector3 radarVector3;
  private Vector3 hqVector3;
  private Vector3 depotVector3;
  private Vector3 upper0Vector3;
  private Vector3 upper1Vector3;
  private Vector3 upper2Vector3;
  private Vector3 middle1Vector3;
  private Vector3 middle2Vector3;
  private Vector3 lower1Vector3;
  private Vector3 lower2Vector3;

  public AL01Test()
    : base()
  {
  }

  protected override void OnServerStart()
  {
    this.officerParaGroup = new List<ServerUnit>(this.GetUnitGroup("G_officer").units);
    // Copying officerParaGroup puts the officer units in both lists, so orders to paraGroup1
    // include them.
    this.paraGroup1 = new List<ServerUnit>(this.officerParaGroup);
    this.paraGroup1.AddRange(this.GetUnitGroup("G_f1").units);
    this.paraGroup1.AddRange(this.GetUnitGroup("G_f2").units);
    this.paraGroup1.AddRange(this.GetUnitGroup("G_f3").units);
    this.paraGroup1.AddRange(this.GetUnitGroup("G_f4").units);
    this.paraGroup2 = new List<ServerUnit>(this.GetUnitGroup("G_f5").units);
    this.paraGroup2.AddRange(this.GetUnitGroup("G_f6").units);
    this.northGroup = new List<ServerUnit>(this.GetUnitGroup("G_northParaSquad").units);
    this.southGroup = new List<ServerUnit>(this.GetUnitGroup("G_southParaSquad").units);
    // Built after paraGroup1 and paraGroup2 are filled, so it holds every unit listed above at
    // this moment.
    this.unitedGroup = new List<ServerUnit>(this.paraGroup1);
    this.unitedGroup.AddRange(this.paraGroup2);
    this.unitedGroup.AddRange(this.northGroup);
    this.unitedGroup.AddRange(this.southGroup);
    // Cached once here; the path helpers and the objective 5 attack read these fields later.
    this.preAttackVector3 = this.GetLocation("L_test_preAttack").position;
    this.radarVector3 = this.GetLocation("L_test_radar").position;
    this.hqVector3 = this.GetLocation("L_test_hq").position;
    this.depotVector3 = this.GetLocation("L_OBJ_depot").position;
    this.upper0Vector3 = this.GetLocation("L_test_upper0").position;
    this.upper1Vector3 = this.GetLocation("L_test_upper1").position;
    this.upper2Vector3 = this.GetLocation("L_test_upper2").position;
    this.middle1Vector3 = this.GetLocation("L_test_middle1").position;
    this.middle2Vector3 = this.GetLocation("L_test_middle2").position;
    this.lower1Vector3 = this.GetLocation("L_test_lower1").position;
    this.lower2Vector3 = this.GetLocation("L_test_lower2").position;
  }

  protected override void OnServerUpdate()
  {
    // With a serverFPS of 20, only frames 0, 20, 40 and so on reach the increment, giving one tick
    // per second.
    if (MonoBehaviourSingleton<GameLogic>.instance.frameCount % GameLogic.serverFPS != 0)
      return;
    this.testTimerSec++;
  }

  internal override void OnObjectiveCreated(Objective obj)
  {
    // Compared against Type.ToString, which returns the full type name, namespace included, so a
    // match needs objective classes in the global namespace.
    string str = obj.objectiveLogic.GetType().ToString();
    if (str == "AL01_Obj1")
    {
      this.currentObjective = 1;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, obj-1 lett!-----------\n");
      // Only the officer units take this route; the first order has no flag and every later one
      // passes true, visiting f1, f2, f3, f5, f4, f6 in that order.
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f1").position);
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f2").position, true);
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f3").position, true);
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f5").position, true);
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f4").position, true);
      this.MoveToPoint(this.officerParaGroup, this.GetLocation("L_f6").position, true);
    }
    else if (str == "AL01_Obj2")
    {
      this.currentObjective = 2;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, obj-2 lett!-----------\n");
      // Both para groups wait 3 seconds before heading for the first bridge point.
      this.DelayCall(3f, () =>
      {
        this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_test_obj1a").position);
        this.AttackMoveToPoint(this.paraGroup2, this.GetLocation("L_test_obj1a").position);
        Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, két group indult első hídhoz 3seccel obj2 után.\n");
      });
    }
    else if (str == "AL01_Obj3")
    {
      this.currentObjective = 3;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, obj-3 lett!-----------\n");
      // After a 1 second delay the groups split: paraGroup1 goes north and paraGroup2 goes south,
      // each ending at the point where its lost squad is found.
      this.DelayCall(1f, () =>
      {
        this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_test_obj2north").position);
        this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_northSquadFound").position, true);
        this.AttackMoveToPoint(this.paraGroup2, this.GetLocation("L_test_obj2south").position);
        this.AttackMoveToPoint(this.paraGroup2, this.GetLocation("L_southSquadFound").position, true);
        Debug.Log(this.testTimerSec.ToString() + "s, AUTOTEST, elveszett groupokhoz: " + this.testTimerSec.ToString() + "sec\n");
      });
    }
    else if (str == "AL01_Obj4")
    {
      this.currentObjective = 4;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, obj-4 lett!-----------\n");
      // The first paradrop is called at once; the second comes 15 seconds later, together with the
      // sweep over the artillery points.
      this.CallAirStrike(AircraftType.ParatrooperPlane, this.GetLocation("L_test_paradrop1").position);
      this.DelayCall(15f, () =>
      {
        this.AttackMoveToPoint(this.unitedGroup, this.GetLocation("L_artiB3").position);
        this.AttackMoveToPoint(this.unitedGroup, this.GetLocation("L_artiB2").position, true);
        this.AttackMoveToPoint(this.unitedGroup, this.GetLocation("L_artiB1").position, true);
        this.AttackMoveToPoint(this.unitedGroup, this.GetLocation("L_artiB0").position, true);
        Debug.Log(this.testTimerSec.ToString() + "s, AUTOTEST, ágyúkereső csapatok indulnak!\n");
        this.CallAirStrike(AircraftType.ParatrooperPlane, this.GetLocation("L_test_paradrop2").position);
      });
    }
    else
    {
      // Objective types not handled above leave currentObjective unchanged.
      if (!(str == "AL01_Obj5"))
        return;
      this.currentObjective = 5;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, obj-5 lett!-----------\n");
      this.DelayCall(2f, () =>
      {
        // The whole force moves through a staging point, then the radar, then the HQ.
        this.AttackMoveToPoint(this.unitedGroup, this.preAttackVector3);
        this.AttackMoveToPoint(this.unitedGroup, this.radarVector3, true);
        this.AttackMoveToPoint(this.unitedGroup, this.hqVector3, true);
      });
    }
  }

  /// <summary>
  /// Each path helper waits 1 second and then orders the units of the given group through its
  /// waypoints. This route ends at the HQ by way of the radar.
  /// </summary>
  private void UpperPath(UnitGroup actualGroup)
  {
    this.DelayCall(1f, () =>
    {
      this.MoveToPoint(actualGroup.units, this.upper0Vector3);
      this.AttackMoveToPoint(actualGroup.units, this.upper1Vector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.upper2Vector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.radarVector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.hqVector3, true);
      Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, " + actualGroup.name + " indult!\n");
    });
  }

  /// <summary>
  /// Passes the HQ and then finishes at the depot.
  /// </summary>
  private void MiddlePath(UnitGroup actualGroup)
  {
    this.DelayCall(1f, () =>
    {
      this.AttackMoveToPoint(actualGroup.units, this.middle1Vector3);
      this.AttackMoveToPoint(actualGroup.units, this.middle2Vector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.hqVector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.depotVector3, true);
      Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, " + actualGroup.name + " indult!\n");
    });
  }

  /// <summary>
  /// Visits the depot before finishing at the HQ.
  /// </summary>
  private void LowerPath(UnitGroup actualGroup)
  {
    this.DelayCall(1f, () =>
    {
      this.AttackMoveToPoint(actualGroup.units, this.lower1Vector3);
      this.AttackMoveToPoint(actualGroup.units, this.lower2Vector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.depotVector3, true);
      this.AttackMoveToPoint(actualGroup.units, this.hqVector3, true);
      Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, " + actualGroup.name + "-nek move parancs kiadva!\n");
    });
  }

  internal override void OnUnitGroupReceivedForPlayer(UnitGroup reinfGroup)
  {
    // During objective 3 only the two lost squads matter; their units join the para group that
    // went looking for them.
    if (this.currentObjective == 3)
    {
      if (reinfGroup.name == "G_northParaSquad")
      {
        this.paraGroup1.AddRange(reinfGroup.units);
        this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_town").position);
        Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, g1 városba indul: " + this.testTimerSec.ToString() + (object) "sec\n");
      }
      else
      {
        if (!(reinfGroup.name == "G_southParaSquad"))
          return;
        this.paraGroup2.AddRange(reinfGroup.units);
        // The south group waits 20 seconds. Then every unit now in paraGroup2, earlier members
        // included, has both stance fields set to Standing before it attacks the town.
        this.DelayCall(20f, () =>
        {
          foreach (ServerUnit unit in this.paraGroup2)
          {
            unit.state.baseStance = UnitState.Stance.Standing;
            unit.state.stance = UnitState.Stance.Standing;
          }
          this.AttackMoveToPoint(this.paraGroup2, this.GetLocation("L_town").position);
          Debug.Log(this.testTimerSec.ToString() + (object) "s, AUTOTEST, g2 városba indul: " + this.testTimerSec.ToString() + (object) "sec\n");
        });
      }
    }
    else
    {
      // Reinforcements arriving at objectives other than 3, 4 or 5 are ignored.
      if (this.currentObjective != 4 && this.currentObjective != 5)
        return;
      Debug.Log(this.testTimerSec + "s, AUTOTEST, group p1 lett: " + reinfGroup.name + "\n");
      // Passengers are unloaded for every group, even one whose name matches none of the lists
      // below and so gets no route.
      this.UnloadPassengers(reinfGroup.units, false);
      if (reinfGroup.name == "G_L_jeep1" || reinfGroup.name == "G_H_antiAir1" || reinfGroup.name == "G_L_jeep2" || reinfGroup.name == "G_L_12inf2" || reinfGroup.name == "G_H_sherman2")
        this.UpperPath(reinfGroup);
      else if (reinfGroup.name == "G_H_halftrack1" || reinfGroup.name == "G_H_20inf1" || reinfGroup.name == "G_H_20inf2" || reinfGroup.name == "G_H_Hellcat2")
        this.MiddlePath(reinfGroup);
      else if (reinfGroup.name == "G_H_sherman1" || reinfGroup.name == "G_L_12inf1" || reinfGroup.name == "G_L_12inf_south" || reinfGroup.name == "G_H_antiAir2" || reinfGroup.name == "G_H_halftrack2")
        this.LowerPath(reinfGroup);
    }
  }

  /// <summary>
  /// Matches UnitCommandDelegate so it can run when the first bridge's LayTNT command completes; it
  /// selects the first fallback point.
  /// </summary>
  private void RunBackFirst(ServerUnit executor, UnitCommand command)
  {
    this.RunBack(executor, this.GetLocation("L_test_obj1a"));
  }

  private void RunBackSecond(ServerUnit executor, UnitCommand command)
  {
    this.RunBack(executor, this.GetLocation("L_test_obj1b"));
  }

  /// <summary>
  /// Sends the executor back, then looks up the first live TNT unit owned by player 0 in
  /// activeServerUnits order and schedules its detonation.
  /// </summary>
  private void RunBack(ServerUnit executor, Location location)
  {
    ServerUnit tntUnit = null;
    this.MoveToPoint(executor, location.position);
    foreach (ServerUnit activeServerUnit in MonoBehaviourSingleton<GameLogic>.instance.activeServerUnits)
    {
      // The search takes the first match it finds, so with several charges on the map it may not
      // be the one just laid.
      if (activeServerUnit.state.player == 0 && activeServerUnit.prototype.type == UnitType.TNT && activeServerUnit.IsAlive())
      {
        tntUnit = activeServerUnit;
        break;
      }
    }
    UnitCommand cmdDetonateTnt = new UnitCommand(UnitCommandType.DetonateTNT);
    // The 6 second delay gives the runner time to get away before the charge goes off.
    this.DelayCall(6f, () => this.AddTestCommand(tntUnit, cmdDetonateTnt, false));
  }

  internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
  {
    if (unitGroup.name == "G_bridgeDef1")
    {
      Debug.Log(this.testTimerSec + "s, AUTOTEST, hid1 tiszta\n");
      // Only the first paraGroup1 unit that carries TNT is ordered to lay it; if none carries any,
      // the bridge is left standing.
      foreach (ServerUnit unit in this.paraGroup1)
      {
        if (unit.state.resources.tnt > 0)
        {
          UnitCommand c = new UnitCommand(UnitCommandType.LayTNT)
          {
            targetPoint = this.GetLocation("L_bridge1").position
          };
          c.CompletionDelegate += new UnitCommand.UnitCommandDelegate(this.RunBackFirst);
          this.AddTestCommand(unit, c);
          break;
        }
      }
    }
    else if (unitGroup.name == "G_bridgeDef2")
    {
      Debug.Log(this.testTimerSec + "s, AUTOTEST, hid2 tiszta\n");
      // When the second bridge is clear, paraGroup1 moves on to f5 while a paraGroup2 carrier
      // deals with the second bridge.
      this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_f5").position);
      foreach (ServerUnit unit in this.paraGroup2)
      {
        if (unit.state.resources.tnt > 0)
        {
          UnitCommand c = new UnitCommand(UnitCommandType.LayTNT)
          {
            targetPoint = this.GetLocation("L_bridge2").position
          };
          c.CompletionDelegate += new UnitCommand.UnitCommandDelegate(this.RunBackSecond);
          this.AddTestCommand(unit, c);
          break;
        }
      }
    }
    else if (unitGroup.name == "G_artiSupport")
    {
      Debug.Log(this.testTimerSec + "s, AUTOTEST, wiped arti support\n");
      ++this.artiGroupsWiped;
    }
    else if (unitGroup.name == "G_arti1")
    {
      Debug.Log(this.testTimerSec + "s, AUTOTEST, wiped arti1\n");
      ++this.artiGroupsWiped;
    }
    else if (unitGroup.name == "G_arti2")
    {
      Debug.Log(this.testTimerSec + "s, AUTOTEST, wiped arti2\n");
      ++this.artiGroupsWiped;
    }
    // Checked after every wipe-out, whatever the group. Example: arti1, arti2 and artiSupport
    // wiped make 3, the united force stops, and the counter moves to 4 so the stop is not
    // repeated.
    if (this.artiGroupsWiped != 3)
      return;
    ++this.artiGroupsWiped;
    this.StopUnits(this.unitedGroup, false);
    Debug.Log(this.testTimerSec + "s, AUTOTEST, ágyú csoport wiped, stop united\n");
  }

  internal override void OnUnitDied(ServerUnit unit)
  {
    // br1Died latches after the first match, so the advance to the second fallback point is
    // ordered only once.
    if (this.br1Died || !(unit.prototype == this.br1Proto))
      return;
    this.br1Died = true;
    this.AttackMoveToPoint(this.paraGroup1, this.GetLocation("L_test_obj1b").position);
    this.AttackMoveToPoint(this.paraGroup2, this.GetLocation("L_test_obj1b").position);
  }
}
