/*
 * Scripts an automated run of mission AL03 on the server, steering the player's units and calling
 * air strikes as the mission moves on. OnServerStart caches four player groups by name, and
 * OnObjectiveCreated records the stage as a number from 1 to 6 by matching the objective logic's
 * type name. OnUnitGroupReceivedForPlayer and OnUnitGroupWipedOut then choose orders by that
 * stage, by which group was handed over and by which enemy group was destroyed, often deferring
 * them with DelayCall. The cached groups, the stage number and the scratch list tempUnitList are
 * shared across all these callbacks, and the handlers read the group fields that only
 * OnServerStart assigns.
 */
using System.Collections.Generic;
using UnityEngine;




/// <summary>
/// Overrides the MissionTest server hooks; every order goes through inherited helpers such as
/// AttackMoveToPoint, MoveToPoint, CallAirStrike, DelayCall and AddTestCommand.
/// </summary>
public class AL03Test : MissionTest
	{
    										
		/// <summary>
		/// Player groups stored once in OnServerStart; the handlers compare an incoming group
		/// against these references with ==, so a branch runs only for the exact object stored
		/// here.
		/// </summary>
		UnitGroup coreGroup;
		UnitGroup reinf1Group;
		UnitGroup reinf2Group;
		UnitGroup reinf3Group;

    /// <summary>
    /// Scratch list that each selection from coreGroup overwrites; every use refills it just before
    /// issuing orders, including inside delayed callbacks, so a callback works on coreGroup's
    /// members at the time it runs, not when it was scheduled.
    /// </summary>
    List<ServerUnit> tempUnitList;

		/// <summary>
		/// Stage of the mission: 0 until the first objective is created, then 1 to 6;
		/// OnUnitGroupReceivedForPlayer branches on it.
		/// </summary>
		int currentObjective;







    /// <summary>
    /// Guards the one-time log in OnServerUpdate; set on the first update and never reset.
    /// </summary>
    bool wasUpdate = false;
    
    
    
    
    
    
    
    
	protected override void OnServerStart ()
		{
			// Reads the core group's unit count straight from GetUnitGroup because the field is
			// assigned only on the following lines.
			Debug.Log("   >>> Frame: " + GameLogic.instance.frameCount + ", msec: " + System.DateTime.Now.Millisecond + ", AL03Test : MissionTest.OnServerStart, Core unit szám: " + GetUnitGroup("G_player1_Core").units.Count + "\n");

      // The four names here must match the mission's group names exactly; OnUnitGroupWipedOut, by
      // contrast, matches enemy groups by name each time.
      coreGroup = GetUnitGroup("G_player1_Core");
      reinf1Group = GetUnitGroup("G_p1_reinf1");
      reinf2Group = GetUnitGroup("G_p1_reinf2");
      reinf3Group = GetUnitGroup("G_p1_reinf3");
			}





	protected override void OnServerUpdate ()
		{
			// Only the first update logs, so the core group's size can be compared with the count
			// logged at start.
			if (!wasUpdate)
				{
					wasUpdate = true;
					Debug.Log("   >>> Frame: " + GameLogic.instance.frameCount + ", msec: " + System.DateTime.Now.Millisecond + ", AL03Test : MissionTest.OnServerUpdate, Core unit szám: " + GetUnitGroup("G_player1_Core").units.Count + "\n");
					}
			}


	
    
    
    
    
    
    
    
    
	internal override void OnObjectiveCreated(Objective obj)
	  {
		  // Type.ToString returns the namespace-qualified name, so these comparisons match only
		  // logic classes declared outside any namespace; a type that matches none leaves
		  // currentObjective unchanged.
		  string objName = obj.objectiveLogic.GetType().ToString();
      
		  if (objName == "AL03_Obj1")
		    {
          currentObjective = 1;
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-1 lett!-----------\n");
          }

		  else 
        if (objName == "AL03_Obj2")
		  {
        currentObjective = 2;
        Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-2 lett!-----------\n");
        }  

		  else if (objName == "AL03_Obj3")
		    {
          currentObjective = 3;
          // Objective 3 opens with a recon flight over L_obj3_2, the point most later objective-3
          // orders converge on.
          CallAirStrike(AircraftType.Recon , GetLocation("L_obj3_2").position , 0f);
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, RECON call air1 -----------\n");
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-3 lett!-----------\n");
          }
          
      else if (objName == "AL03_Obj4")
		    {
          currentObjective = 4;
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-4 lett!-----------\n");
          }

      else if (objName == "AL03_Obj5")
		    {
          currentObjective = 5;
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-5 lett!-----------\n");
          }

      else if (objName == "AL03_Obj6")
		    {
          currentObjective = 6;
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, obj-6 lett!-----------\n");
                    
          //_______________mindent a crossroadok fele.....
          
          
          
          AttackMoveToPoint(reinf3Group.units , GetLocation("L_pzwfXR1").position , false);    
          // Each chain starts with the flag false and continues with true for the same units;
          // reinf3 and reinf2 visit XR1, XR2, XR3 while reinf1 and the core visit them in reverse
          // order.
          AttackMoveToPoint(reinf3Group.units , GetLocation("L_pzwfXR2").position , true);    
          AttackMoveToPoint(reinf3Group.units , GetLocation("L_pzwfXR3").position , true);    
          
          AttackMoveToPoint(reinf2Group.units , GetLocation("L_pzwfXR1").position , false);    
          AttackMoveToPoint(reinf2Group.units , GetLocation("L_pzwfXR2").position , true);    
          AttackMoveToPoint(reinf2Group.units , GetLocation("L_pzwfXR3").position , true);    
          
          AttackMoveToPoint(reinf1Group.units , GetLocation("L_pzwfXR3").position , false);    
          AttackMoveToPoint(reinf1Group.units , GetLocation("L_pzwfXR2").position , true);    
          AttackMoveToPoint(reinf1Group.units , GetLocation("L_pzwfXR1").position , true);    
                  
    
        // Core vehicles and infantry are selected separately so each list gets its own chain;
        // tempUnitList is refilled before the infantry chain, so the vehicle orders are already
        // issued when it is overwritten.
        tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR3").position , false);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR2").position , true);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR1").position , true);    
      
        tempUnitList = GetInfantryFromList(coreGroup.units);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR3").position , false);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR2").position , true);
        AttackMoveToPoint(tempUnitList, GetLocation("L_pzwfXR1").position , true);    
        
        
        // Three tactical bombers hit crossroads 1, 2 and 3 with delay arguments 1, 4 and 7, after
        // all the ground orders above have been issued.
        DelayCall(1f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad1").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air2 -----------\n");
          });
          
        DelayCall(4f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad2").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air3 -----------\n");
          });
          
        DelayCall(7f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad3").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air4 -----------\n");
          });    
        }
    }
    
    
    
    
    
    
    
    
    
    
    
		  
		  
	internal override void OnUnitGroupReceivedForPlayer(UnitGroup changedToP1Group)
    {

      Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, group p1 lett: " + changedToP1Group.name + "\n");


		  // Passengers are unloaded from every group handed to the player, whatever the stage; for
		  // stage 6, or any group not matched below, this is the only action.
		  UnloadPassengers(changedToP1Group.units , false);


		  // A value below 2 covers both 0, before any objective exists, and stage 1.
		  if (currentObjective < 2)
		    {

  		    if (changedToP1Group == coreGroup)
  		      {       		      
  		      // Infantry gets its route after delay 1 and vehicles theirs after delay 4, both
  		      // through L_obj1b but with separate first and last points.
  		      DelayCall(1f, () => 
		        {
  		      tempUnitList = GetInfantryFromList(coreGroup.units);
  					AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj1c").position , false); 
  					AttackMoveToPoint(tempUnitList, GetLocation("L_obj1b").position, true);
  					AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj1a").position, true);
  					});
  					
  		      DelayCall(4f, () => 
		        {
  		      tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
  					AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj1c_tank").position , false);
  					AttackMoveToPoint(tempUnitList, GetLocation("L_obj1b").position, true);
  					AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj1a_tank").position, true);
  					});
            }
        }
		    
		  else if (currentObjective == 2)
		    {								
				// Stage 2 reacts only to reinf1Group arriving: the core moves out at delay 1 and
				// reinf1 itself follows at delay 6 toward L_obj2_1.
				if (changedToP1Group == reinf1Group)
				  {			   			  
				DelayCall(1f, () => 
				  {
				tempUnitList = GetInfantryFromList(coreGroup.units);
				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_1_inf").position , false);
				tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false , false);
				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_1_tank").position , false);
				Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, core indult\n");
				});
				
				DelayCall(6f, () => 
				  {
				AttackMoveToPoint(reinf1Group.units , GetLocation("L_obj2_1").position , false);
				Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, reinf 1 indult\n");
				});
				  }
			  }
			  
			else if (currentObjective == 3)
			  {   
		    // Stage 3 reacts to reinf2Group arriving with a timed sequence: ground moves at delay
		    // 1, core infantry pushed on at 8, recon and core vehicles at 12, bombers at 18 and
		    // 22.
		    if (changedToP1Group == reinf2Group)
		      {					
				DelayCall(1f, () => 
				  {
  				// reinf1 gets two plain moves and then two attack moves ending at L_obj3_2, while
  				// reinf2 only gets plain moves.
  				MoveToPoint(reinf1Group.units , GetLocation("L_test_obj3_reinf1a").position , false);
  				MoveToPoint(reinf1Group.units , GetLocation("L_test_obj3_reinf1b").position , true);
  				AttackMoveToPoint(reinf1Group.units , GetLocation("L_test_obj3_reinf1c").position , true);
  				AttackMoveToPoint(reinf1Group.units , GetLocation("L_obj3_2").position , true);
	  							  
	  			MoveToPoint(reinf2Group.units , GetLocation("L_test_obj3_reinf2a").position , false);
	  			MoveToPoint(reinf2Group.units , GetLocation("L_test_obj3_reinf2b").position , true);
	  			MoveToPoint(reinf2Group.units , GetLocation("L_test_obj3_reinf2c").position , true);
				  
				tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_2_tank").position , false);

				tempUnitList = GetInfantryFromList(coreGroup.units);
				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_2_inf").position , false);
				
				// Support units come from a separate helper with its own flags and are sent to
				// their own point.
				tempUnitList = GetSupportFromList(coreGroup.units , true , true , false);									
				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_support").position , false);
				Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, reinf 1 és 2 indult\n");
				});
				
				DelayCall(8f, () => 
				  {
        tempUnitList = GetInfantryFromList(coreGroup.units);
  			// Both calls pass true, unlike the first call of the other chains, and they end at
  			// L_obj3_2 like reinf1's route.
  			AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj3_reinf1c").position , true);
  			AttackMoveToPoint(tempUnitList, GetLocation("L_obj3_2").position , true);
  			});
  			
  			DelayCall(12f, () => 
				  {
          // A second recon over L_obj3_2, the point already scouted when objective 3 was created.
          CallAirStrike(AircraftType.Recon , GetLocation("L_obj3_2").position , 0f);
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, RECON call air5 -----------\n");

          tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
        	AttackMoveToPoint(tempUnitList, GetLocation("L_obj3_2").position , true);
				  });
  			
  			DelayCall(18f, () => 
				  {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_obj3_2").position , 0f);
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air6 -----------\n");
				  });
  			
  			DelayCall(22f, () => 
				  {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_obj3_1").position , 0f);
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air7 -----------\n");
				  });				  
			   }	
			  }  
			  
			 
			else if (currentObjective == 4 || currentObjective == 5)
			  {
	      // Stages 4 and 5 share one branch triggered by reinf3Group arriving: six bomber strikes
	      // cycle crossroads 1, 2 and 3 twice at delays 1, 12, 14, 21, 24 and 27.
	      if (changedToP1Group == reinf3Group)
		      {
		      
        DelayCall(1f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad1").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air8 -----------\n");
          });
          
        DelayCall(12f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad2").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air9 -----------\n");
          });
          
        DelayCall(14f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad3").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air10 -----------\n");
          });
          
        DelayCall(21f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad1").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air11 -----------\n");
          });
          
        DelayCall(24f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad2").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air12 -----------\n");
          });
          
        DelayCall(27f , () => 
          {
          CallAirStrike(AircraftType.TacBomber , GetLocation("L_crossroad3").position , 0f);     
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air13 -----------\n");
          });
		      
          // Written last, but with delay 20 this ground push falls between the strikes at 14 and
          // 21; it sends all four groups toward the objective-3 area and L_test_obj5_reinf2.
          DelayCall(20f , () => 
            {
            AttackMoveToPoint(reinf3Group.units , GetLocation("L_obj3_1").position , false);
            AttackMoveToPoint(reinf2Group.units , GetLocation("L_test_obj5_reinf2").position , false);      

            tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
            AttackMoveToPoint(tempUnitList, GetLocation("L_obj3_2").position , false);

            tempUnitList = GetInfantryFromList(coreGroup.units);
            AttackMoveToPoint(tempUnitList, GetLocation("L_obj3_2").position , false);

            AttackMoveToPoint(reinf1Group.units , GetLocation("L_test_obj3_2ndBridge").position , false);
            AttackMoveToPoint(reinf1Group.units , GetLocation("L_obj3_2").position , true);
            });
            }
			}
        
		}
		
		

		
	/// <summary>
	/// Matches enemy groups by name and ignores currentObjective, so each branch runs whenever that
	/// group is reported wiped out.
	/// </summary>
	internal override void OnUnitGroupWipedOut(UnitGroup unitGroup)
    {	
    
		if (unitGroup.name == "G_bridgeDef1")
		  {
      // Only the first core unit in list order with tnt above zero gets the LayTNT command; the
      // break keeps later units from getting one too.
      foreach (ServerUnit unit in coreGroup.units)
        {
        // The loop runs over the player's core group units; if none has TNT left,
        // the bridge is not mined.
        if (unit.state.resources.tnt > 0)
          {

          // A new command is built for the chosen unit and given its target point before
          // AddTestCommand queues it.
          UnitCommand layTNT = new UnitCommand(UnitCommandType.LayTNT); 
          layTNT.targetPoint = GetLocation("L_bridge1").position; 
          
          AddTestCommand(unit , layTNT , false);
          
          break;
          }
        }
      
       }

     
		   
		  else if (unitGroup.name == "G_ge_obj2_1")
		     {
		         
        // After G_ge_obj2_1 falls, reinf1 and the core advance at delay 10 and support follows at
        // delay 20, each callback reselecting its units.
        DelayCall(10f, () => 
          { 
          AttackMoveToPoint(reinf1Group.units, GetLocation("L_obj2_meet").position , false);

		      tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
          AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_2_tank").position, false);

  				tempUnitList = GetInfantryFromList(coreGroup.units);
  				AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_2_inf").position, false);        
          Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, G_ge_obj2_1 wiped\n");
          });
          
        DelayCall(20f, () => 
          { 
		      tempUnitList = GetSupportFromList(coreGroup.units , true, true , false);
          AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj2_support").position, false);
          });
    		 }
		  
		
		  else if (unitGroup.name == "G_ge_bridge1")
		  {
      // Orders here go out at once, with no DelayCall: vehicles, infantry and both reinforcement
      // groups attack-move, support only moves, and a bomber hits L_pzwfXR2.
      tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
      AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj4_tank").position, false);
      
      tempUnitList = GetInfantryFromList(coreGroup.units);
      AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj4_inf").position, false);
      
      AttackMoveToPoint(reinf1Group.units , GetLocation("L_test_obj4_reinf1").position , false);
      AttackMoveToPoint(reinf2Group.units , GetLocation("L_test_obj4_reinf2").position , false);
      
      tempUnitList = GetSupportFromList(coreGroup.units , true, true , false);
      MoveToPoint(tempUnitList, GetLocation("L_test_obj4_support").position, false);
      CallAirStrike(AircraftType.TacBomber , GetLocation("L_pzwfXR2").position , 0f);     
      Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air14 -----------\n");

		  }
		  
			
		  else if (unitGroup.name == "G_ge_bridge2")
		  {
      // Mixes immediate and delayed steps: recon now, a bomber at delay 3, and a second recon with
      // reinf2's attack at delay 15; the ground orders in between run at once.
      CallAirStrike(AircraftType.Recon , GetLocation("L_obj3_1").position , 0f);
      Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, RECON call air15 -----------\n");
      
      DelayCall(3f , () => 
        {
        CallAirStrike(AircraftType.TacBomber , GetLocation("L_pzwfXR3").position , 0f);     
        Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, TAC call air16 -----------\n");
        });
        
      AttackMoveToPoint(reinf1Group.units , GetLocation("L_test_obj3_2ndBridge").position , false);
      
      tempUnitList = GetCombatVehiclesFromList(coreGroup.units , true, true , true , true , false, false);
      // Core vehicles use a plain MoveToPoint to the second bridge while infantry and reinf1
      // attack-move to the same point.
      MoveToPoint(tempUnitList, GetLocation("L_test_obj3_2ndBridge").position, false);
      
      tempUnitList = GetInfantryFromList(coreGroup.units);
      AttackMoveToPoint(tempUnitList, GetLocation("L_test_obj3_2ndBridge").position, false);
      
      DelayCall(15f , () => 
        {
        CallAirStrike(AircraftType.Recon , GetLocation("L_obj3_1").position , 0f);
        Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, RECON call air17 -----------\n");

        // reinf2 heads for L_obj3_1 together with the second recon over that point.
        AttackMoveToPoint(reinf2Group.units , GetLocation("L_obj3_1").position , false);

        });
        
      // Logged before either delayed callback of this branch has run.
      Debug.Log(GameLogic.instance.frameCount + ". frame, AUTOTEST, G_ge_bridge2 wiped\n");

		  }
		  
		  
				  
     
    }
 



  	
  }
