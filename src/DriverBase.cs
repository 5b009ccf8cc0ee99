/*
 * Runs the per-update movement of a server unit's driver: it accepts movement commands, holds a
 * steering proxy that the unit chases, and decides when a command has arrived, stopped or failed.
 * RequestMove and RequestDetour turn a UnitCommand into a DriverCommand, and ServerUpdate then
 * runs UpdateMovement once per update, unless towing or a tow request takes over instead.
 * UpdateMovement sets up range and alignment goals, advances the proxy speed, and hands the step
 * to the subclass MoveTowards, the post-processor and the locomotor. A command given by
 * RequestMove is stored in mainCommand, while a detour replaces only currentCommand; RevokeDetour
 * hands control back to mainCommand. Arrival runs through OnArrived and PostArrival, which reset
 * the proxy and report completion to the unit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using Kite;
using Path = Kite.Path;

/// <summary>
/// Abstract driver for one ServerUnit. ServerStart must run first, and AddDefaultSupplements or
/// AddSupplements must have supplied a locomotor and post-processor, because the reset and update
/// paths call into both.
/// </summary>
public abstract class DriverBase
{
	/// <summary>
	/// Steering target that the unit chases. It keeps its own position and rotation, and it works
	/// out heading and speed from how far each position assignment moves it.
	/// </summary>
	[Serializable]
	internal struct DriverProxy
	{
		private Vec2 _position;
		private Vec2 _heading;
		private Angle _rotation;
		private float _speed;

		/// <summary>
		/// True only when the last position change was large enough to give a direction of travel.
		/// Until then, heading follows the rotation instead.
		/// </summary>
		private bool _validHeading;
		private bool _separateSteering;

		internal	Vec2	position
		{
			get
			{
				return _position;
			}

			// Each assignment counts as one step of arriveSpeedThreshold seconds. For example, a
			// move from (0,0) to (0.1,0) gives speed 0.1 / 0.05 = 2 and heading (1,0).
			set
			{
				Vec2	movementVector	=	value - _position;
				float	movementMagnitude	=	movementVector.magnitude;

				// Steps of headingEpsilon (0.001) or less give no usable direction. Speed is then
				// zero and heading falls back to the current rotation.
				if (movementMagnitude > headingEpsilon)
				{
					_speed		=	movementMagnitude / arriveSpeedThreshold;
					_heading	=	movementVector.normalized;
					_validHeading	=	true;
				}
				else
				{
					_speed		=	0.0f;
					_heading	=	Vec2.Rotate(Vec2.forward, _rotation.degrees);
					_validHeading	=	false;
				}

				_position	=	value;
			}
		}
		
		internal	Vec2	heading
		{
			get
			{
				return _heading;
			}
		}

		internal	Angle	rotation
		{
			get
			{
				return _rotation;
			}

			// A rotation change updates the heading only while no movement direction is known, so
			// a valid travel heading is kept.
			set
			{
				_rotation	=	value;

				if (!_validHeading)
				{
					_heading	=	Vec2.Rotate(Vec2.forward, _rotation.degrees);
				}
			}
		}

		internal	float	speed
		{
			get
			{
				return _speed;
			}
		}

		internal	bool	separateSteering
		{
			get
			{
				return _separateSteering;
			}

			set
			{
				_separateSteering	=	value;
			}
		}

		/// <summary>
		/// Puts the proxy at rest on the given pose with a rotation-based heading. Unlike the
		/// position setter, it computes no speed from the jump.
		/// </summary>
		internal	void	Reset(Vec2 position, Angle rotation)
		{
			_position	=	position;
			_rotation	=	rotation;

			_speed		=	0.0f;
			_heading	=	Vec2.Rotate(Vec2.forward, _rotation.degrees);
			_validHeading	=	false;
		}
	}

	/// <summary>
	/// Locomotion targets. Reset leaves maxDistance at positive infinity, so no distance limit
	/// applies.
	/// </summary>
	[Serializable]
	internal struct LocomotionProxy
	{
		internal	Vec2	targetVelocity;
		internal	Angle	targetRotation;
		internal	float	maxDistance;
		internal	bool	separateSteering;

		internal	void	Reset(Angle rotation)
		{
			targetRotation		=	rotation;
			targetVelocity		=	Vec2.zero;
			maxDistance			=	float.PositiveInfinity;
			separateSteering	=	false;
		}
	}
	
	/// <summary>
	/// Smallest proxy step, in world units, that still counts as a direction of travel.
	/// </summary>
	const float	headingEpsilon = 0.001f;

	/// <summary>
	/// Base drivers support no movement flags. Subclasses can override this.
	/// </summary>
	internal virtual	bool	CheckMovementFlags(MovementFlags flags)
	{
		return false;
	}

	internal		DriverProperties	prototype;
	
	/// <summary>
	/// Mutable per-driver movement state that UpdateProxySpeed, HasArrived and the stop and reset
	/// helpers read and write.
	/// </summary>
	[Serializable]
	internal struct DriverState
	{
		internal	DriverProxy			driverProxy;
		internal	LocomotionProxy		locomotionProxy;

		internal	float				proxySpeed;
		internal	float				proxyAcceleration;

		internal	ArrivalState		proxyArriving;
		/// <summary>
		/// Holds the arrival state that Brake saved, so CancelBrake can restore it.
		/// </summary>
		internal	ArrivalState		proxyArrivingBackup;

		internal	bool				giveUp;
		internal	bool				reverseRequest;
		internal	bool				invertCommand;

		internal	bool				flyBy;
		internal	Angle				flyByHeading;

		internal	bool				brake;
		/// <summary>
		/// Holds the brake flag that Brake saved, so CancelBrake can restore it.
		/// </summary>
		internal	bool				brakeBackup;
		/// <summary>
		/// Set by PrepareToMove when a movement command is taken and cleared at the start of each
		/// ServerUpdate. IsDynamic reads it so nearby drivers treat this unit as moving.
		/// </summary>
		internal	bool				willMove;
		/// <summary>
		/// Set by ResetProxy and cleared each ServerUpdate. A towed slave reads its master's flag
		/// and resets its own proxy in the same update.
		/// </summary>
		internal	bool				reset;
	}

	internal				DriverState		currentState;

	private					UnitCommand			_stanceTransitionCommand;
	internal				UnitCommand			stanceTransitionCommand
	{
		get
		{
			return _stanceTransitionCommand;
		}

		// Keeps the synced isTransitioningStance flag in step. A ChangeWeapon transition still
		// blocks commands through IsTransitioningStance but is not reported as a stance change.
		set
		{
			_stanceTransitionCommand	=	value;
			syncState.isTransitioningStance	= _stanceTransitionCommand != null && _stanceTransitionCommand.commandType != UnitCommandType.ChangeWeapon;
		}
	}

	/// <summary>
	/// Seconds left in the current stance transition. Zero means the transition has not started
	/// yet.
	/// </summary>
	internal				float				stanceTransitionCounter;

	internal				bool				elevationRush;

	protected				bool				_towingValid;
	internal				bool				towingRodValid;

	internal				Vector3				mastertowingOffset	=	Vector3.zero;
	internal				Vector3				slavetowingOffset	=	Vector3.zero;
	internal				Vector3				towingRodOffset		=	Vector3.zero;

	/// <summary>
	/// A command as the driver runs it, with progress flags, path data and an optional completion
	/// callback.
	/// </summary>
	internal class DriverCommand
	{
		internal		UnitCommand			command;
		internal		object				requester;

		internal		bool				initialized;
		internal		bool				processed;
		internal		bool				completed;
		/// <summary>
		/// Set when the command is being stopped. Once set after initialization, Update stops
		/// refreshing the target point.
		/// </summary>
		internal		bool				drop;
		/// <summary>
		/// Skips the approach movement after a misaligned stop at range. SetCurrentCommand carries
		/// it over to closely related commands, and UpdateMovement clears it only when the unit is
		/// out of range.
		/// </summary>
		internal		bool				dropMovement;
		internal		float				targetPhase				=	1.0f;

		internal		bool				pathLost;
		internal		int					pathReconnectIdx;


		internal		bool				entryProcessed;
		internal		Vec2				entryPoint;

		internal		float				phase;
		internal		SplineData			explicitePath;
		internal		List<Vec2>			groupPath;
		internal		bool				ignoreGroupPath;
		internal		bool				ignoreGroupPathProcessed;

		internal		CompletionDelegate	driverDelegate;

		/// <summary>
		/// Refreshes targetPoint from the target unit. This runs every update until the command is
		/// both initialized and dropped, so it tracks moving targets.
		/// </summary>
		internal		void	Update(DriverBase ownerDriver)
		{
			if (command == null)
			{
				return;
			}

			if (command.targetUnit != null)
			{
				if (!drop || !initialized)
				{
					command.targetPoint		=	command.targetUnit.ServerPosition;

					// The first matching case sets a special approach point: an entrance for
					// loading, an engineer spot on a bridge or engineering target, a demolish
					// point on an obstacle, or a yaw-rotated offset from the target.
					if (command.IsLoadType() && (command.targetUnit.IsBuilding() || command.targetUnit.IsSupplyDepot() || command.targetUnit.IsWaterVehicle()))
					{
						command.targetUnit.GetClosestEntrance(ownerDriver.unit, ownerDriver, out command.targetPoint, out command.intParam);
					}
					else if (command.IsAttacking() && command.targetUnit.IsBridge())
					{
						command.targetPoint	=	command.targetUnit.GetClosestAccessibleBridgeEngineerPosition(ownerDriver.unit);
					}
					else if (command.IsEngineeringCommand())
					{
						command.targetUnit.GetEngineerPosition(ownerDriver.unit, out command.targetPoint);
					}
					else if (command.IsAttacking() && command.targetUnit.IsObstacle())
					{
						command.targetPoint	=	command.targetUnit.GetCloseDemolishPoint(ownerDriver.unit.ServerPosition);
					}
					else if (Utils.HasFlag(command.flags2, CommandFlags2.OffsetTarget))
					{
						command.targetPoint	=	command.targetPoint + (Vector3)Vec2.Rotate(command.offset, command.targetUnit.ServerYaw.degrees);
					}

					initialized	=	true;
				}
			}
		}

		internal		bool	IsAnimatedMovement()
		{
			return command != null && command.commandType == UnitCommandType.FollowLine;
		}

		internal delegate void CompletionDelegate(object requester);
	}


	/// <summary>
	/// Distance allowance used for lag. It is not read anywhere in this class.
	/// </summary>
	internal	const		float	LagRange = 5.0f;

	/// <summary>
	/// Width of the band in UpdateProxySpeed where the proxy ahead of the unit is not slowed down,
	/// before the 5-unit fade begins.
	/// </summary>
	private		const		float	RushTolerance		=	2.0f;

	internal					float	elevationRequest	=	-1.0f;					//Negative value is a null, the semantics are great than 0 is the height asked by command

	/// <summary>
	/// Used both as the fixed per-update time step (timers, stance counter, proxy speed integration
	/// and proxy velocity) and as the speed below which arrival is accepted.
	/// </summary>
	protected		const		float	arriveSpeedThreshold			=	0.05f;

	private			const		float	arriveDistance					=	0.5f;
	private			const		float	arriveDistanceSqr				=	arriveDistance * arriveDistance;
	private			const		float	precisionDistanceSqr			=	0.1f * 0.1f;

	/// <summary>
	/// Arrival radius for units whose proxy cannot slow down, such as aircraft that have to fly
	/// past a point.
	/// </summary>
	private			const		float	arriveDistanceNonDecelerating	=	10.0f;
			
	/// <summary>
	/// The command requested through RequestMove. A detour can temporarily replace currentCommand
	/// while mainCommand is kept.
	/// </summary>
	internal		DriverBase.DriverCommand	mainCommand;
	internal		DriverBase.DriverCommand	currentCommand;

	/// <summary>
	/// Counts down from 5 seconds after any movement command. While it is positive,
	/// BreaksVehicleStealth reports true.
	/// </summary>
	private			float				hideTimeout						=	0.0f;
	internal		float				binocularsTimer					=	0.0f;

	/// <summary>
	/// A 15-unit radius squared. Units boarding the same target ignore each other when this close
	/// to its entry point.
	/// </summary>
	private	const	float				boardingEvasionTurnOffThresholdSqr	=	15.0f * 15.0f;

	internal PathGenerator 			pathGenerator;
	internal DriverPostProcessor	postProcessor;
	internal LocomotorBase			locomotor;
	
	internal		ServerUnit			unit;

	protected enum ArrivalResult
	{
		EnRoute,
		Arrived,
		Paused,
		Failed
	}

	/// <summary>
	/// Predicted steering state for one frame. Instances link to each other through previous and
	/// next, and subclasses return them from GetPredictionInfo.
	/// </summary>
	internal class ProxyInfo
	{
		protected	Vec2	_position;
		internal		Angle	orientation;
		internal		Vec2	auxPosition;
		
		internal		float	proxyAcceleration;
		internal		float	proxySpeed;
		internal		Vec2	proxyVelocity;
		
		internal		ArrivalState	arriving;
		
		internal		bool	reverse;
		internal		bool	brake;
		internal		bool	wait;

		internal		bool	slave;			//Required for tow/regular move swap decision

		internal		bool	restrictedMovement;

		internal		int		maneuverIndex;
		internal		int		maneuverID;
		internal		float	maneuverParam;
		
		internal		int		frameId		=	-1;
		
		internal		Vec2	position
		{
			get
			{
				return _position;
			}

			// Like DriverProxy, the delta is divided by the 0.05 s step, so a 0.1 move gives a
			// velocity of 2 in that direction.
			set
			{
				Vec2	delta	=	value - _position;
				
				proxyVelocity	=	delta / arriveSpeedThreshold;

				_position	=	value;
			}
		}
		
		/// <summary>
		/// Reset goes through the position setter and then zeroes proxyVelocity, so the jump to
		/// serverPos leaves no stray velocity.
		/// </summary>
		internal void Reset(int frame, Vec2 serverPos, Vec2 auxPos, Angle serverDir, bool keepSlave)
		{
			frameId			=	frame;
			position		=	serverPos;
			auxPosition		=	auxPos;
			orientation		=	serverDir;
			proxySpeed		=	0.0f;
			proxyAcceleration	=	0.0f;
			proxyVelocity	=	Vec2.zero;

			arriving		=	ArrivalState.FreeMoving;
			
			reverse			=	false;
			brake			=	false;
			wait			=	false;

			if (!keepSlave)
			{
				slave	=	false;
			}

			restrictedMovement	=	false;

			maneuverIndex	=	0;
			maneuverID		=	0;
			maneuverParam	=	0.0f;
		}

		internal void ResetManeuver()
		{
			maneuverIndex	=	0;
			maneuverID		=	0;
			maneuverParam	=	0.0f;
		}

		/// <summary>
		/// Continues from another frame as the next frame id. It writes _position directly,
		/// skipping the setter, and zeroes velocity instead of copying it.
		/// </summary>
		internal void CopyFrom(ProxyInfo info)
		{
			frameId			=	info.frameId + 1;
			_position		=	info.position;
			auxPosition		=	info.auxPosition;
			orientation		=	info.orientation;
			proxySpeed		=	info.proxySpeed;
			proxyAcceleration		=	info.proxyAcceleration;
			proxyVelocity	=	Vec2.zero;
			arriving		=	info.arriving;
			reverse			=	info.reverse;
			brake			=	info.brake;
			wait			=	info.wait;
			slave			=	info.slave;

			maneuverIndex	=	info.maneuverIndex;
			maneuverID		=	info.maneuverID;
			maneuverParam	=	info.maneuverParam;

			restrictedMovement	=	info.restrictedMovement;
		}

		/// <summary>
		/// A proxy counts as moving while it has speed, or is speeding up from a standstill.
		/// </summary>
		internal bool		IsMoving()
		{
			return proxySpeed > 0.0f || proxyAcceleration > 0.0f;
		}

		internal		ProxyInfo	previous;
		internal		ProxyInfo	next;
	}

	/// <summary>
	/// A prototype can tow if it is a default tractor, has any towing mode, is a rescue vehicle, or
	/// the player owns the Hook skill for its subtype.
	/// </summary>
	internal static	bool	ValidateTowing(UnitPrototype prototype, PlayerId player)
	{
		return prototype.defaultTractor || prototype.towingMode != TowingMode.None || Utils.HasFlag(prototype.auxType, AuxiliaryType.RescueVehicle) || MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(player, SkillType.Hook, prototype.subtype);
	}

	internal		bool	towingValid
	{
		get
		{
			// The raw flag and the prototype and player check must both hold.
			return _towingValid && ValidateTowing(unit.prototype, unit.state.player);
		}
	}

	internal		bool	towingValidRaw
	{
		get
		{
			return _towingValid;
		}
	}

	internal		bool	towingOrRescueTowingValid
	{
		get
		{
			return _towingValid || unit.CanRescueTow();
		}
	}

	/// <summary>
	/// Finds where a unit must stand and which way it must face to link to its towing partner. The
	/// result is false, with point and alignment unchanged, if either unit has no driver or no
	/// vehicle server model.
	/// </summary>
	internal static	bool	GetInstantTowingLocation(ServerUnit tractor, ServerUnit trailer, TowingOptions opts, ref Vector3 point, ref float alignment)
	{
		VehicleServerModel	tractorModel	=	tractor.serverModel as VehicleServerModel;
		VehicleServerModel	trailerModel	=	trailer.serverModel as VehicleServerModel;

		DriverBase			tractorDriver	=	tractor.currentDriver;
		DriverBase			trailerDriver	=	trailer.currentDriver;

		if (tractorDriver != null && trailerDriver != null && tractorModel != null && trailerModel != null)
		{
			// With TrailerAsReference the trailer's slave hook is used with the tractor's master
			// offset. With TractorAsReference the tractor's master hook is used with the trailer's
			// slave and rod offsets.
			ServerTransform	hook		=	opts != TowingOptions.TractorAsReference ? trailerModel.slaveTowingHook : tractorModel.masterTowingHook;
			Vector3			offset		=	opts != TowingOptions.TractorAsReference ? tractorDriver.mastertowingOffset : trailerDriver.slavetowingOffset + trailerDriver.towingRodOffset;

			float			direction	=	1.0f;

			// Against the tractor, the hook's forward direction is flipped unless the trailer uses
			// PassiveReverse towing.
			if (opts == TowingOptions.TractorAsReference && trailer.prototype.towingMode != TowingMode.PassiveReverse)
			{
				direction	=	-1.0f;
			}

			Angle			hookAngle	=	Angle.FromDir(hook.rotation * Vector3.forward * direction);
			// The negated offset is turned into the hook's heading and added to the hook position.
			// Alignment returns that hook heading in degrees.
			Vec2			hookOffset	=	Vec2.Rotate(-offset, hookAngle.degrees);

			point		=	hook.position + (Vector3)hookOffset;
			alignment	=	hookAngle.degrees;

			return true;
		}

		return false;
	}

	/// <summary>
	/// Approach range for a tow request is the sum of the trailer's slave-plus-rod offset length
	/// and the tractor's master offset length. If the trailer has no driver, the two avoidMinRange
	/// values are added instead.
	/// </summary>
	internal static	float	GetTowingApproachRange(DriverBase tractorDriver, ServerUnit trailer)
	{
		DriverBase	trailerDriver	=	trailer.currentDriver;

		if (tractorDriver != null && trailerDriver != null)
		{
			Vec2	trailerOffset	=	trailerDriver.slavetowingOffset + trailerDriver.towingRodOffset;
			Vec2	tractorOffset	=	tractorDriver.mastertowingOffset;

			return trailerOffset.magnitude + tractorOffset.magnitude;
		}

		return tractorDriver.unit.prototype.avoidMinRange + trailer.prototype.avoidMinRange;
	}

	/// <summary>
	/// The retarget threshold grows with distance as 2.5 + distance * 0.0875. For example, a
	/// previous target 100 away needs the new target to differ by more than 11.25 before this
	/// returns true.
	/// </summary>
	internal static	bool	CheckTargetChangeThreshold(Vector3 targetingPosition, Vector3 prevTarget, Vector3 newTarget)
	{
		Vector3	toPrevious	=	prevTarget - targetingPosition;
		float	distance	=	toPrevious.magnitude;

		float	threshold	=	2.5f + distance * 0.005f * 17.5f;

		return (prevTarget - newTarget).magnitude > threshold;
	}

	/// <summary>
	/// Binds the driver to its unit and properties, then resets the proxy before snapping the
	/// unit's height. Airborne aircraft are set to the cruise height and other units to the ground.
	/// Naval aircraft drivers keep their height.
	/// </summary>
	internal virtual	void	ServerStart(ServerUnit unit, DriverInfo proto)
	{
		this.prototype	=	proto.Properties;

		this.unit	=	unit;

		ResetProxy();

		if (prototype.type != DriverType.NavalAircraftDriver)
		{
			if (unit.IsAirborneAircraft())
			{
				unit.ServerPosition	=	new Vector3(unit.ServerPosition.x, prototype.moveHeight, unit.ServerPosition.z);
			}
			else
			{
				unit.ServerPosition	=	TerrainManager.AlignToGround(unit.ServerPosition, 0.0f);
			}
		}

		locomotor.Initialize(this);
	}

	internal virtual	void	OnBecomeActive()
	{
	}

	internal virtual	void	OnBecomeInactive()
	{
	}

	internal virtual	void	OnDestroy()
	{
	}

	internal virtual	void	Reset()
	{
		ResetProxy();
	}
	
	internal	void	AddDefaultSupplements()
	{
		postProcessor	=	new DriverPostProcessor();
		locomotor		=	new LocomotorBase();
	}

	internal	void	AddSupplements(PathGenerator	pathGenerator, DriverPostProcessor postProcessor, LocomotorBase locomotor)
	{
		this.pathGenerator	=	pathGenerator;
		this.postProcessor	=	postProcessor;
		this.locomotor		=	locomotor;
	}

	internal	UnitDriverState		syncState
	{
		get
		{
			return unit.state.currentDriverState;
		}
	}

	static Profiler.Section	profileUpdateMovement	=	new Profiler.Section("DriverBase.UpdateMovement", Profiler.Frame.Server);
	/// <summary>
	/// Runs once per server update. It runs the tow handling or the regular movement step, then
	/// sets the stealth, binoculars and ram effects and publishes the speed limits to syncState.
	/// </summary>
	internal virtual	void	ServerUpdate()
	{
		// During the pre-game countdown the proxy is held at the unit and nothing else runs.
		if (MonoBehaviourSingleton<GameLogic>.instance.isCountingDown)
		{
			ResetProxy();
			return;
		}

		if (hideTimeout > 0)
		{
			hideTimeout -= arriveSpeedThreshold;
		}

		if (binocularsTimer > 0)
		{
			binocularsTimer	-= arriveSpeedThreshold;
		}

		currentState.willMove	=	false;
		currentState.reset		=	false;

		// True means the regular UpdateMovement step runs. Tow requests, active towing and a slave
		// that is fortifying set it to false.
		bool	bailMovement	=	true;

		if (currentCommand != null)
		{
			// Only for a unit that can be towed, with a unit-target command whose target is not
			// yet linked to it for towing.
			if (unit.CanBeTowedOrRescueTowed() && currentCommand.command.IncludesUnitTarget() && !ServerUnit.CheckTowingOrRescueTowing(unit, currentCommand.command.targetUnit))
			{
				if (currentCommand.command.IsTowRequestType() && unit.prototype.towingMode != TowingMode.Cascade)
				{
					// The tow or rescue-tow request is sent to the target only once, in the first
					// update before processed is set.
					if (!currentCommand.processed)
					{
						UnitCommandType	towType	=	!ServerUnit.CheckRescueTowing(currentCommand.command.targetUnit, unit) ? UnitCommandType.RequestTow : UnitCommandType.RequestRescueTow;

						currentCommand.command.targetUnit.ExecuteCommand(new UnitCommand(towType, unit), true);
					}

					currentCommand.processed	=	true;
					
					bailMovement	=	false;
				}
				else if (currentCommand.command.IsTowingType())
				{
					// If the towing master is gone, dead or sinking, the unit stops at once and
					// the trailer link is cleared.
					if (!unit.HasMasterUnit() || unit.state.masterUnit.isDead || unit.state.masterUnit.IsSinking())
					{
						InstantStop();

						unit.SetTractor(null);
						unit.AddEvent(new OnSetTrailerEvent(null));
					}
					else
					{
						currentCommand.processed	=	true;

						// Resets this proxy in the same update as the master's reset, so the
						// trailer does not chase a stale proxy.
						if (unit.state.masterUnit.currentDriver != null && unit.state.masterUnit.currentDriver.currentState.reset)
						{
							ResetProxy(true);
						}

						UpdateTowing();
					}

					bailMovement	=	false;
				}
			}
		}

		if (unit.HasSlaveUnit() && unit.state.slaveUnit.state.fortifiedState != 0.0f && unit.state.slaveUnit.state.fortifiedBunkerState != 0.0f)
		{
			bailMovement	=	false;
		}

		if (bailMovement)
		{
			profileUpdateMovement.Begin();

			UpdateMovement();
			
			profileUpdateMovement.End();
		}

		// Any command that includes movement restarts the 5-second stealth-break window and the
		// binoculars timer.
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IncludesMovement())
		{
			hideTimeout		=	5.0f;

			binocularsTimer	=	SkillSystemPrototype.instance.skillParams.binocularsTime;
		}

		if (currentCommand != null && currentCommand.command.commandType == UnitCommandType.AttackUnitWithRAM)
		{
			// A ram attack hits once the target is within 5 units, then stops instantly and queues
			// a Stop command.
			float distToTarget = (unit.ServerPosition - currentCommand.command.targetUnit.ServerPosition).magnitude;

			if (distToTarget < 5.0f)
			{
				unit.damageSystem.Ram(unit, currentCommand.command.targetUnit);
				InstantStop();
				unit.ExecuteCommand(new UnitCommand(UnitCommandType.Stop), true);
			}
		}

		// Published every update so that clients get the current skill-adjusted limits.
		syncState.maxMoveSpeed	=	MoveSpeed;
		syncState.maxAcceleration	=	Acceleration;
		syncState.maxTurnRadius =	TurnRadius;
	}

	internal	virtual SplineData GetCurrentSplineInfo(out float phase)
	{
		phase = currentCommand.phase;
		return currentCommand.explicitePath;
	}

	/// <summary>
	/// Base speed before terrain and other modifiers. Patrol speed replaces move speed, crawling
	/// speed overrides both for a lying unit, and reversing takes 70%.
	/// </summary>
	internal		float	GetNaturalTopSpeed()
	{
		bool patrolling		=	currentCommand != null && Utils.HasAnyFlag(currentCommand.command.flags, CommandFlags.Patrol);

		float moveSpeed		=	!patrolling ? MoveSpeed : prototype.PatrolSpeed;
		
		if (unit.GetStance() == UnitState.Stance.Lying)
		{
			moveSpeed		=	prototype.CrawlingSpeed;
		}
		else if (syncState.reverseProcessed)
		{
			moveSpeed		*=	0.7f;
		}

		// Banzai charge bonus of 30%
		bool hasBanzaiBonus = (currentCommand != null && unit.primaryGunner != null && unit.primaryGunner.weaponInfo.gunnerType == GunnerType.BanzaiCharge
			&& currentCommand.command.targetUnit != null);

		// A banzai-charge gunner within 30 units of its command target gets 1.3 times the speed.
		// For example, 4 becomes 5.2.
		if (hasBanzaiBonus)
		{
			float distToTarget = (currentCommand.command.targetUnit.ServerPosition - unit.ServerPosition).magnitude;

			if (distToTarget < 30.0f)
			{
				moveSpeed *= 1.3f;
			}
		}

		return moveSpeed;
	}

	/// <summary>
	/// Gives only a multiplier, and returns 1 when patrolling. For example, a damaged engine (0.5)
	/// on a unit that is not fully crewed (0.8) gives 0.4, before terrain and towing factors.
	/// </summary>
	internal	float	GetSpeedModifiers(Vec2 position, float moveSpeed)
	{
		float	slowdownMulti = 1f;

		bool patrolling	=	currentCommand != null && Utils.HasAnyFlag(currentCommand.command.flags, CommandFlags.Patrol);

		if (!patrolling)
		{
			if (unit.state.engineDamaged)
			{
				slowdownMulti	*=	0.5f;
			}

			if (unit.GetUnitType() != UnitType.Aircraft)
			{
				slowdownMulti	*=	MonoBehaviourSingletonEditMode<TerrainManager>.Instance.GetSpeedMultiplier((Vector3)position, prototype.locomotion);
			}


			if (unit.HasSlaveUnit())
			{
				slowdownMulti *= GameParams.UnitParams.towingSpeedMultipliers[(int)unit.prototype.towingClass, (int)unit.state.slaveUnit.prototype.towingClass];
			}

			if (!unit.completelyCrewed)
			{
				slowdownMulti	*=	0.8f;
			}

			moveSpeed /= DriverProperties.KPH_TO_MPS;

			if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags, CommandFlags.Flee))
			{
				// Flee adds the scatter speed bonus as a ratio: (extra + speed) / speed. A speed
				// of 4 with an extra of 2 gives a factor of 1.5.
				float	deltaScatterSpeed	=	(SkillSystemPrototype.instance.skillParams.scatterExtraMoveSpeed + moveSpeed) / moveSpeed;

				slowdownMulti	*=	deltaScatterSpeed;
			}

			moveSpeed			*=	DriverProperties.KPH_TO_MPS;
		}
		
		return slowdownMulti;
	}

	internal		float	GetMaxSpeed()
	{
		return GetMaxSpeed(unit.ServerPosition);
	}

	protected	virtual	float	GetMaxSpeed(Vec2 position)			//The fire and forget vserion
	{
		bool	brake;

		return GetMaxSpeed(position, out brake);
	}

	/// <summary>
	/// Effective top speed is the smallest of natural speed times modifiers, the group limit and
	/// the command limit. groupBrake reports whether a group or support wait forces a stop.
	/// </summary>
	protected	float	GetMaxSpeed(Vec2 position, out bool groupBrake)
	{
		float	commandSpeed		=	float.MaxValue;

		if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.LimitSpeed))
		{
			// LimitSpeed commands store their speed times 100 in intParam, so 550 gives a cap of
			// 5.5.
			commandSpeed	=	currentCommand.command.intParam / 100f;
		}


		float	groupSpeed			=	float.MaxValue;
		
		groupBrake					=	false;
		
		MovementGroup	group		=	(currentCommand != null) ? currentCommand.command.group : null;

		if (unit.IsWaitingForSupport || unit.IsWaitingForTowingUnit)
		{
			//Stop supported unit till support weapon is ready
			groupSpeed		=	0.0f;
			groupBrake		=	true;
		}
		else if (group != null)
		{
			// While the unit waits for its group, the cap is 0 and braking is requested.
			groupSpeed		=	!unit.isWaitingForGroup ? group.maxSpeed : 0f;
			groupBrake		=	unit.isWaitingForGroup;
		}

		float	moveSpeed		=	GetNaturalTopSpeed();

		float	slowdownMulti	=	GetSpeedModifiers(position, moveSpeed);
		
		return	Mathf.Min(moveSpeed * slowdownMulti, groupSpeed, commandSpeed);
	}

	internal	float	GetAcceleration(bool getIndividualAcceleration = false)
	{
		float	commandAcceleration		=	float.MaxValue;

		if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.LimitSpeed))
		{
			// LimitSpeed commands store acceleration times 100 in intParam2.
			commandAcceleration	=	currentCommand.command.intParam2 / 100f;
		}


		float	groupAcceleration		=	float.MaxValue;

		// The group acceleration applies unless the caller asks for the unit's own value.
		if (!getIndividualAcceleration && unit.movementGroup != null)
		{
			groupAcceleration			=	unit.movementGroup.acceleration;
		}

		return	Mathf.Min(Acceleration, groupAcceleration, commandAcceleration);
	}

	/// <summary>
	/// Distance needed to change speed from v1 to v2. It is (0.5·Δv² + v1·v2) / a, which gives
	/// v²/2a when v1 is 0. For example, 0 to 10 at 2 needs 25.
	/// </summary>
	internal	static	float	GetAccelerationRange(float v1, float v2, float acceleration)
	{
		float	deltaSpeed	=	v2 - v1;
		
		return Mathf.Abs((0.5f * Utils.Sqr(deltaSpeed) + v1 * v2) / acceleration);
	}
	
	/// <summary>
	/// Constant acceleration that changes speed from v1 to v2 over dist. For example, 10 to 0 over
	/// 25 needs 2. A dist of zero divides by zero.
	/// </summary>
	internal	static	float	GetTargetAcceleration(float v1, float v2, float dist)
	{
		return	0.5f * Utils.Sqr(v1 - v2) / dist;
	}

	/// <summary>
	/// Braking uses the larger of a full stop in 0.5 s and a stop within 1.5 units. At speed 3 this
	/// gives max(6, 3) = 6, and at speed 12 it gives max(24, 48) = 48.
	/// </summary>
	internal	static	float	GetBrakeAcceleration(float currentSpeed)
	{
		float				idleMotorAcceleration		=	currentSpeed / 0.5f;
		
		float				brakeAcceleration	=	GetTargetAcceleration(currentSpeed, 0.0f, 1.5f);

		return	Mathf.Max(idleMotorAcceleration, brakeAcceleration);
	}

	/// <summary>
	/// Aircraft proxies cannot slow down. They always request full speed and use the wider arrival
	/// radius.
	/// </summary>
	protected	bool	CanProxyDecelerate()
	{
		return unit.GetUnitType() != UnitType.Aircraft;
	}

	/// <summary>
	/// Moves the proxy speed toward the requested speed for one step and returns how far the proxy
	/// should move in that step. A non-positive deltaTime returns 0 and changes nothing.
	/// </summary>
	protected	virtual	float	UpdateProxySpeed(float deltaTime)
	{
		if (deltaTime <= 0.0f)
		{
			return	0.0f;
		}

		Vec2	position		=	unit.ServerPosition;

		bool	brake;
		
		float	maxSpeed		=	GetMaxSpeed(position, out brake);

		// While arriving or stopping, decelerating units request speed 0. Others request the
		// current maximum.
		float	requestedSpeed	=	currentState.proxyArriving == ArrivalState.FreeMoving || !CanProxyDecelerate() ? maxSpeed : 0.0f;

		float	acceleration		=	GetAcceleration();
		
		// Default step at constant speed. The branches below switch to the constant-acceleration
		// distance v·t + ½·a·t².
		float	arriveDistance	=	currentState.proxySpeed * deltaTime;
		
		currentState.proxyAcceleration	=	0.0f;
		
		// When braking, acceleration becomes at least the 0.5-second stop rate and the 1.5-unit
		// stopping-distance rate. These are the same terms as GetBrakeAcceleration.
		if (currentState.brake || brake)
		{
			float	idleMotorAcceleration		=	currentState.proxySpeed / 0.5f;

			float	brakeAcceleration	=	0.5f * currentState.proxySpeed * currentState.proxySpeed / 1.5f;

			acceleration	=	Mathf.Max(acceleration, idleMotorAcceleration);

			acceleration	=	Mathf.Max(acceleration, brakeAcceleration);
		}

		Vec2	deltaPosition	=	currentState.driverProxy.position - position;

		//If the target is moving away from us, we need to slow down
		float	angle			=	Vec2.Dot(deltaPosition, currentState.driverProxy.heading);

		if (angle > 0.0f)		//Target moving away
		{
			// There is no slowdown up to 2 units ahead. The scale then falls linearly to 0 at 7
			// units ahead. For example, a dot of 4.5 gives (4.5 - 2) / 5 = 0.5, which halves the
			// speed.
			float	scale	=	1.0f - Mathf.Clamp((angle - RushTolerance) / (5.0f), 0.0f, 1.0f);

			currentState.proxySpeed		*=	scale;
		}

		if (currentState.proxySpeed > requestedSpeed && CanProxyDecelerate())
		{
			arriveDistance	=	currentState.proxySpeed * deltaTime + 0.5f * acceleration * deltaTime * deltaTime;
			
			currentState.proxySpeed	-=	acceleration * deltaTime;
			currentState.proxyAcceleration	=	-acceleration;
			
			// Clamped so deceleration never drops below the requested speed.
			if (currentState.proxySpeed <= requestedSpeed)
			{
				currentState.proxySpeed	=	requestedSpeed;
			}
		}
		else if (currentState.proxySpeed < requestedSpeed)
		{
			// Cruise commands jump straight to the requested speed with no ramp-up.
			if (currentCommand != null && Utils.HasFlag(currentCommand.command.flags, CommandFlags.Cruise))
			{
				currentState.proxySpeed		=	requestedSpeed;
				currentState.proxyAcceleration	=	0.0f;

				arriveDistance	=	currentState.proxySpeed * deltaTime;
			}
			else
			{
				arriveDistance	=	currentState.proxySpeed * deltaTime + 0.5f * acceleration * deltaTime * deltaTime;

				currentState.proxySpeed	+=	acceleration * deltaTime;
				currentState.proxyAcceleration	=	acceleration;

				if (currentState.proxySpeed >= requestedSpeed)
				{
					currentState.proxySpeed	=	requestedSpeed;
				}
			}
		}

		return arriveDistance;
	}

	/// <summary>
	/// Arrival radius is 0.5 for decelerating units. Airborne naval aircraft use the larger of the
	/// command tolerance and 10. Other non-decelerating units use 10.
	/// </summary>
	protected	float	GetArriveDistance()
	{
		if (CanProxyDecelerate())
		{
			return arriveDistance;
		}
		else if (unit.IsAirborneNavalAircraft() && currentCommand != null)
		{
			return Mathf.Max(currentCommand.command.arrivalTolerance, arriveDistanceNonDecelerating);
		}
		else
		{
			return arriveDistanceNonDecelerating;
		}
	}

	private	float	GetArriveDistanceSqr()
	{
		float	dist	=	GetArriveDistance();

		return Utils.Sqr(dist);
	}

	/// <summary>
	/// Failure is reported as soon as the proxy gives up. Otherwise arrival is only checked when
	/// the proxy is arriving or stopping, not free moving.
	/// </summary>
	protected	virtual	bool	HasArrived(out ArrivalResult state)
	{
		if (currentState.proxyArriving == ArrivalState.GiveUp)
		{
			state	=	ArrivalResult.Failed;
			return true;
		}

		if (currentState.proxyArriving != ArrivalState.FreeMoving)
		{
			Vec2	position		=	unit.ServerPosition;

			Vec2	deltaPosition	=	currentState.driverProxy.position - position;

			float	arriveDistanceSqr	=	GetArriveDistanceSqr();

			// Decelerating units need to get within 0.1 units, unless they have already slowed
			// down. Others accept anywhere inside the arrival radius.
			float	targetingDistance	=	CanProxyDecelerate() ? precisionDistanceSqr : arriveDistanceSqr;
			
			Vec2	heading			=	currentState.driverProxy.heading;

			float	angle			=	Vec2.Dot(deltaPosition, heading);
			float	distanceSqr		=	deltaPosition.sqrMagnitude;

			// A negative dot product means the unit has passed the proxy along its heading. That
			// counts as being close enough to test arrival.
			if (angle < 0.0f || distanceSqr < arriveDistanceSqr)
			{
				// Aligned commands also need the unit to be nearly stopped or to face within half
				// the alignment tolerance.
				if (currentCommand.command.IncludesAlignment())
				{
					//If slow enough or pointing at least roughly torward the target
					if (currentState.proxySpeed < arriveSpeedThreshold || CheckCommandAlignment())
					{
						state	=	ArrivalResult.Arrived;
						return true;
					}
				}
				else if (currentState.proxySpeed < arriveSpeedThreshold || distanceSqr < targetingDistance)
				{
					state	=	ArrivalResult.Arrived;
					return true;
				}
			}
		}

		state	=	ArrivalResult.EnRoute;

		return false;
	}

	internal	void	GiveUp()
	{
		currentState.giveUp		=	true;
	}

	/// <summary>
	/// Clears the arrival, brake, reverse and give-up state and snaps the proxy back to the unit.
	/// It does not complete the command; PostArrival does that.
	/// </summary>
	public		void	OnArrived()
	{
		SetProxyBrake(false);
		SetProxyArriving(ArrivalState.FreeMoving);
		currentState.invertCommand	=	false;
		currentState.reverseRequest	=	false;
		currentState.giveUp			=	false;

		ResetProxy();

		postProcessor.OnArrive();
	}

	/// <summary>
	/// Any change of command starts from a free-moving, unbraked proxy with no pending reverse,
	/// inversion or fly-by.
	/// </summary>
	protected	virtual	void	OnCommandChanged(CommandComparisonResult comparison)
	{
		if (currentCommand != null)
		{
			SetProxyBrake(false);
			SetProxyArriving(ArrivalState.FreeMoving);
			currentState.giveUp		=	false;
			currentState.invertCommand	=	false;
			currentState.flyBy			=	false;
			currentState.reverseRequest	=	false;
		}
	}

	protected	virtual	void	OnCommandProcessed()
	{
		FlushProxy(currentState.reverseRequest);
	}

	protected	virtual	void	SetProxyArriving(ArrivalState arrive)
	{
		currentState.proxyArriving	=	arrive;
	}

	protected	virtual	void	SetProxyBrake(bool brake)
	{
		currentState.brake		=	brake;
	}

	/// <summary>
	/// Saves the current brake and arrival state before forcing a stop, so CancelBrake can put it
	/// back after a stance transition.
	/// </summary>
	protected	void	Brake()
	{
		currentState.brakeBackup			=	currentState.brake;
		currentState.proxyArrivingBackup	=	currentState.proxyArriving;

		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);
	}

	protected	void	CancelBrake()
	{
		SetProxyBrake(currentState.brakeBackup);
		SetProxyArriving(currentState.proxyArrivingBackup);
	}

	/// <summary>
	/// Drops the main command and brakes. A command still moving is only marked to drop and
	/// finishes through arrival. A stationary unit completes at once without notifying the unit.
	/// </summary>
	protected	void	Stop()
	{
		mainCommand		=	null;

		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);

		if (currentCommand != null)
		{
			if (syncState.isMoving)
			{
				currentCommand.drop		=	true;
			}
			else
			{
				PostArrival(false);
			}
		}
	}

	/// <summary>
	/// Like Stop, but it always completes right away, whether or not the unit is moving.
	/// </summary>
	protected	void	InstantStop()
	{
		mainCommand		=	null;

		SetProxyBrake(true);
		SetProxyArriving(ArrivalState.Stop);
		
		if (currentCommand != null)
		{
			currentCommand.drop		=	true;
		}
		
		PostArrival(false);
	}

	/// <summary>
	/// Lets the unit coast to a stop without braking. The command is marked to drop and is not
	/// completed here.
	/// </summary>
	protected	void	StopWithInertia()
	{
		mainCommand		=	null;

		SetProxyBrake(false);
		SetProxyArriving(ArrivalState.StopWithInretia);

		if (currentCommand != null)
		{
			currentCommand.drop		=	true;
		}
	}

	/// <summary>
	/// Tow and un-tow commands are always accepted. RequestTow needs a towable prototype, and
	/// RequestRescueTow needs an immersed unit. Anything else needs a crew driver on a mobile,
	/// not-yet-sinking unit.
	/// </summary>
	internal	bool	HasDriverForCommand(UnitCommandType cmd)
	{
		if (cmd == UnitCommandType.Tow || cmd == UnitCommandType.UnTow || cmd == UnitCommandType.RescueTow || cmd == UnitCommandType.RescueUnTow)
		{
			return true;
		}

		if (cmd == UnitCommandType.RequestTow && unit.prototype.towingMode != TowingMode.None)
		{
			return true;
		}

		if (cmd == UnitCommandType.RequestRescueTow && (unit.state.sinkState == UnitState.SinkState.Immerse))
		{
			return true;
		}

		if (prototype.mode == MovementMode.Stationary || unit.state.sinkState > UnitState.SinkState.Standing)
		{
			return false;
		}

		return unit.crewManager.HasDriver();
	}

	/// <summary>
	/// A towable unit that is fortified or fortifying aborts every command except tow and
	/// rescue-tow requests and tows.
	/// </summary>
	internal	bool	AbortCommand(UnitCommandType cmd)
	{
		if (unit.prototype.towingMode != TowingMode.None)
		{
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0.0f || unit.state.fortifiedBunkerState != 0.0f)
			{
				if (cmd != UnitCommandType.RequestTow && cmd != UnitCommandType.Tow && cmd != UnitCommandType.RequestRescueTow && cmd != UnitCommandType.RescueTow)
				{
					return true;
				}
			}
		}

		return false;
	}

	internal	bool	IsBusy()
	{
		return mainCommand != null;
	}

	internal	bool	IsBusyWithOther(object me)
	{
		return IsBusy() && mainCommand.requester != me;
	}

	/// <summary>
	/// FollowSpline and FollowUnitOnSpline count as the same command type and target.
	/// </summary>
	private	bool	FollowSplineCommandSynonims(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		return (cmd1 == UnitCommandType.FollowSpline || cmd1 == UnitCommandType.FollowUnitOnSpline) &&
				(cmd2 == UnitCommandType.FollowSpline || cmd2 == UnitCommandType.FollowUnitOnSpline);
	}

	private	bool	AreCommandsSimilar(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		if (FollowSplineCommandSynonims(cmd1, cmd2))
		{
			return true;
		}

		return cmd1 == cmd2;
	}

	/// <summary>
	/// AttackUnit and AttackUnitAligned are related to each other, and so are AttackGround and
	/// AttackGroundAligned. Nothing else is related.
	/// </summary>
	private	bool	AreCommandsRelated(UnitCommandType cmd1, UnitCommandType cmd2)
	{
		if (cmd1 == UnitCommandType.AttackUnit || cmd1 == UnitCommandType.AttackUnitAligned)
		{
			switch (cmd2)
			{
				case UnitCommandType.AttackUnit:
				case UnitCommandType.AttackUnitAligned:
				return true;

				default:
				break;
			}
		}

		return	(cmd1 == UnitCommandType.AttackGround || cmd1 == UnitCommandType.AttackGroundAligned) && (cmd2 == UnitCommandType.AttackGround || cmd2 == UnitCommandType.AttackGroundAligned);
	}

	private	bool	AreCommandTargetsSimilar(UnitCommand cmd1, UnitCommand cmd2)
	{
		if (FollowSplineCommandSynonims(cmd1.commandType, cmd2.commandType))
		{
			return true;
		}

		return cmd1.targetUnit == cmd2.targetUnit;
	}

	/// <summary>
	/// Bit flags from CompareCommands. Changed means a new target or point, and TypeChanged means a
	/// different command kind.
	/// </summary>
	[Flags]
	protected	enum CommandComparisonResult
	{
		Equal					=	0,
		Changed					=	1,
		TypeChanged				=	(1 << 1),
		TypesRelated			=	(1 << 2),
		CompleteChange			=	Changed | TypeChanged,
	};

	/// <summary>
	/// For example, going from AttackUnit to AttackUnitAligned on the same unit gives
	/// TypeChanged|TypesRelated without Changed. Two point commands with different target points
	/// give Changed. A null current command counts as a complete change.
	/// </summary>
	private	CommandComparisonResult	CompareCommands(DriverCommand dcmd, UnitCommand ucmd)
	{
		if (dcmd == null)
		{
			return CommandComparisonResult.CompleteChange;
		}

		CommandComparisonResult	result			=	CommandComparisonResult.Equal;

		if (!AreCommandsSimilar(dcmd.command.commandType, ucmd.commandType))
		{
			result	|=	CommandComparisonResult.TypeChanged;
			
			if (AreCommandsRelated(dcmd.command.commandType, ucmd.commandType))
			{
				result	|=	CommandComparisonResult.TypesRelated;
			}
		}

		if (!AreCommandTargetsSimilar(dcmd.command, ucmd))
		{
			result	|=	CommandComparisonResult.Changed;
		}
		else if (dcmd.command.targetUnit == null)
		{
			if (dcmd.command.targetPoint != ucmd.targetPoint)
			{
				result	|=	CommandComparisonResult.Changed;
			}
		}

		return result;
	}

	/// <summary>
	/// A towed unit accepts only the matching un-tow. A unit needing rescue accepts only tow-family
	/// commands. A fortified unit accepts only RequestTow, Tow and UnTow.
	/// </summary>
	private	bool	CanAcceptCommandOfType(UnitCommandType cmd)
	{
		if (unit.HasMasterUnit())
		{
			if (unit.IsBeingRescueTowed())
			{
				return cmd == UnitCommandType.RescueUnTow;
			}
			else if (unit.IsBeingTowed())
			{
				return cmd == UnitCommandType.UnTow;
			}
		}

		if (NeedsRescue())
		{
			return cmd == UnitCommandType.RequestRescueTow || cmd == UnitCommandType.RescueTow || cmd == UnitCommandType.RescueUnTow || cmd == UnitCommandType.RequestTow || cmd == UnitCommandType.Tow || cmd == UnitCommandType.UnTow;
		}
		else if (unit.state.isFortified || unit.state.fortifiedState != 0.0f || unit.state.isFortifiedBunker)
		{
			return cmd == UnitCommandType.RequestTow || cmd == UnitCommandType.Tow || cmd == UnitCommandType.UnTow;
		}

		return true;
	}

	private	bool	CanAcceptCommands()
	{
		return !IsTransitioningStance();
	}

	internal	bool	NeedsRescue()
	{
		return unit != null && unit.NeedsRescueTowing();
	}

	/// <summary>
	/// Moving needs no pending rescue, no fortifying for towable units, a non-stationary mode and a
	/// functional driver. Turning needs only the first and third.
	/// </summary>
	internal	bool	CanMove()
	{
		if (NeedsRescue())
		{
			return false;
		}

		if (unit.prototype.towingMode != TowingMode.None)
		{
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0.0f || unit.state.fortifiedBunkerState != 0.0f)
			{
				return false;
			}
		}

		return prototype.mode != MovementMode.Stationary && IsFunctional();
	}

	internal	bool	CanTurn()
	{
		if (NeedsRescue())
		{
			return false;
		}

		return prototype.mode != MovementMode.Stationary;
	}

	/// <summary>
	/// Neutral or sinking units are never functional. For units that cannot be towed, fortifying
	/// disables the driver, and needing rescue allows only a towing command.
	/// </summary>
	internal	bool	IsFunctional()
	{
		if (unit == null || unit.IsNeutral() || unit.IsSinking())
		{
			return false;
		}

		if (unit.prototype.towingMode == TowingMode.None)
		{
			if (unit.state.isFortified || unit.state.isFortifiedBunker || unit.state.fortifiedState != 0.0f || unit.state.fortifiedBunkerState != 0.0f)
			{
				return false;
			}

			if (NeedsRescue())
			{
				return currentCommand != null && currentCommand.command.IsTowingType();
			}
		}

		return true;
	}

	/// <summary>
	/// Non-towable units are pinned by track damage or immersion. Towable ones are pinned when
	/// heavy or when their mode is TurnOnly.
	/// </summary>
	internal	bool	IsIndependentlyStationary()
	{
		if (unit.prototype.towingMode == TowingMode.None)
		{
			return unit.state.trackDamaged || unit.state.sinkState == UnitState.SinkState.Immerse;
		}

		return unit.prototype.towingClass == TowingClass.Heavy || prototype.mode == MovementMode.TurnOnly;
	}

	/// <summary>
	/// Rewrites the command in place before it is used. Pinned units turn moves into turn-in-place,
	/// and a unit with a forced facing target gets that direction forced on its moves and attacks.
	/// </summary>
	private	void	PreprocessCommand(UnitCommand command)
	{
		if (IsIndependentlyStationary())
		{
			switch (command.commandType)
			{
				case UnitCommandType.MoveToPoint:
					// Faces toward the target point. BackMoveToPoint below faces away from it
					// instead, and both get a 5° tolerance.
					command.commandType		=	UnitCommandType.TurnToDirInPlace;
					command.direction		=	Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;
					command.alignmentTolerance	=	5.0f;
				break;

				case UnitCommandType.BackMoveToPoint:
					command.commandType		=	UnitCommandType.TurnToDirInPlace;
					command.direction		=	Angle.FromDir(unit.ServerPosition - command.targetPoint).degrees;
					command.alignmentTolerance	=	5.0f;
				break;

				case UnitCommandType.MoveToPointWithDir:
				case UnitCommandType.TurnToDir:
					command.commandType		=	UnitCommandType.TurnToDirInPlace;
				break;

				case UnitCommandType.AttackMoveToPoint:
					command.direction		=	Angle.FromDir(command.targetPoint - unit.ServerPosition).degrees;
					command.commandType		=	UnitCommandType.AttackTurnToDirInPlace;
					command.alignmentTolerance	=	5.0f;
				break;

				case UnitCommandType.AttackMoveToPointWithDir:
					command.commandType		=	UnitCommandType.AttackTurnToDirInPlace;
				break;
			}
		}
		else if (unit.unitToFaceAgainst != null && !command.IsIgnoringForcedDirection())
		{
			switch (command.commandType)
			{
				case UnitCommandType.MoveToPoint:
				case UnitCommandType.MoveToPointWithDir:
				case UnitCommandType.TurnToDir:
				case UnitCommandType.TurnToDirInPlace:
				case UnitCommandType.AttackMoveToPoint:
				case UnitCommandType.AttackMoveToPointWithDir:
				case UnitCommandType.AttackMoveOnPath:
				case UnitCommandType.AttackTurnToDirInPlace:
				case UnitCommandType.AttackUnit:
				case UnitCommandType.AttackUnitAligned:
				case UnitCommandType.AttackUnitAlignOnly:
				case UnitCommandType.AttackGround:
				case UnitCommandType.AttackGroundAligned:
				case UnitCommandType.AttackGroundAlignOnly:
					// Plain attacks become their aligned versions, so the forced direction takes
					// effect.
					if (command.commandType == UnitCommandType.AttackUnit)
					{
						command.commandType = UnitCommandType.AttackUnitAligned;
					}
					else if (command.commandType == UnitCommandType.AttackGround)
					{
						command.commandType = UnitCommandType.AttackGroundAligned;
					}
					
					command.flags |= CommandFlags.ForcedDirection;
					command.direction = Angle.FromDir(unit.unitToFaceAgainst.ServerPosition - unit.ServerPosition).degrees;
					break;
			}
		}
	}

	protected	void	MarkUnitToBlockmap(ServerUnit unit)
	{
		if (unit.IsStationaryVehicle())
		{
			return;
		}

		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.MarkBlockmap(unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Unit);
	}

	protected	void	UnMarkUnitFromBlockmap(ServerUnit unit)
	{
		if (unit.IsStationaryVehicle())
		{
			return;
		}

		MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.UnmarkBlockmap(unit.ServerPosition, unit.prototype.unitSize, BlockMap.EBlockFlag.Unit);
	}

	/// <summary>
	/// Nearby units that are not ignored and not moving are marked in the blockmap only for the
	/// search, then unmarked, so the shared blockmap is left as it was.
	/// </summary>
	protected	Vector3	GetNearestValidPosition(ServerUnit unit, Vec2 from, BlockMap.EBlockFlag blockOverride)
	{
		List<ServerUnit>	markedUnits	=	new List<ServerUnit>();

		for (int i = 0, count = unit.proximity.proximityUnits.Count; i < count; i++)
		{
			ServerUnit	other	=	unit.proximity.proximityUnits[i];

			if (IgnoreEvasion(other, unit.ServerPosition))
			{
				continue;
			}

			if (other.currentDriver != null && other.currentDriver.IsDynamic())
			{
				continue;
			}

			markedUnits.Add(other);
			MarkUnitToBlockmap(other);
		}

		Vec2	position	=	BlockMap.FindNearestValidPoint((Vector3)from, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride), MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap);

		for (int i = 0, count = markedUnits.Count; i < count; i++)
		{
			UnMarkUnitFromBlockmap(markedUnits[i]);
		}

		return TerrainManager.AlignToGround(position, 0.0f);
	}

	protected	bool	ValidatePosition(ServerUnit unit, Vec2 pos, BlockMap.EBlockFlag blockOverride)
	{
		return MonoBehaviourSingletonEditMode<TerrainManager>.Instance.surfaceMap.blockMap.IsBLockFree(pos, unit.prototype.unitSize, Path.GetMovementFlags(unit, blockOverride));
	}

	private	void	SetUnitToNearestValidPosition(ServerUnit unit)
	{
		unit.ServerPosition	=	GetNearestValidPosition(unit, unit.ServerPosition, BlockMap.EBlockFlag.None);
	}

	/// <summary>
	/// Entry point for commands. Stop variants and un-tow are handled at once. Stance changes
	/// become a detour. Anything else becomes the new main and current command, which restarts the
	/// proxy only if the target changed.
	/// </summary>
	internal		MoveRequestResult	RequestMove(UnitCommand command, object requester, bool suppressVoiceOver = false, DriverCommand.CompletionDelegate directCompletion = null)
	{
		if (!CanAcceptCommandOfType(command.commandType))
		{
			return	MoveRequestResult.Rejected;
		}

		PreprocessCommand(command);

		switch (command.commandType)
		{
			case UnitCommandType.Stop:
			{
				Stop();
			}
			return MoveRequestResult.Acknowledged;

			case UnitCommandType.StopWithInertia:
			{
				StopWithInertia();
			}
			return MoveRequestResult.Acknowledged;

			case UnitCommandType.SetFortified:
			{
				StopWithInertia();
			}
			return MoveRequestResult.Acknowledged;

			case UnitCommandType.SetHiding:
			{
				StopWithInertia();
			}
			return MoveRequestResult.Acknowledged;

			case UnitCommandType.UnTow:
			case UnitCommandType.RescueUnTow:
			{
				if (unit.HasMasterUnit())
				{
					InstantStop();

					// The position is snapped after InstantStop and before the master link is
					// dropped. HasMasterUnit is checked again, since the stop can change the link.
					SetUnitToNearestValidPosition(unit);

					if (unit.HasMasterUnit())
					{
						unit.state.masterUnit.SetTrailer(null);
					}
				}
				else if (unit.HasSlaveUnit())
				{
					if (unit.state.slaveUnit.currentDriver != null)
					{
						unit.state.slaveUnit.currentDriver.InstantStop();

						// The Internal flag marks this Stop as issued by the driver rather than by
						// a player.
						UnitCommand internalCommand = new UnitCommand(UnitCommandType.Stop) { flags = CommandFlags.Internal };

						unit.state.slaveUnit.ExecuteCommand(internalCommand, true);
					}

					SetUnitToNearestValidPosition(unit.state.slaveUnit);

					unit.SetTrailer(null);
				}
			}
			return MoveRequestResult.Completed;
		}

		// A unit ordering itself reports the movement with a voice event once, then flags the
		// command so the voice is not played again.
		if (!suppressVoiceOver && requester.Equals(unit) && !command.IsAttackingOnly() && !command.IsStanceChanging())
		{
			command.flags		|=	CommandFlags.SuppressVoice;

			unit.AddEvent(new OnVoiceOverEvent(VoiceLibrary.ReportType.Movement, VoiceLibrary.ReportCause.DefaultDriver, VoiceLibrary.ReportChannel.Transmission, true));
		}

		if ((!IsFunctional() && !NeedsRescue()) || !HasDriverForCommand(command.commandType) || !CanAcceptCommands())
		{
			return MoveRequestResult.Rejected;
		}

		// The unit stops instantly, then RequestDetour starts the stance change as a transition
		// without replacing the main command.
		if (command.IsStanceChanging())
		{
			if (!unit.CanAcceptStance(command.commandType))
			{
				return	MoveRequestResult.Rejected;
			}

			InstantStop();

			RequestDetour(command, this);
			return MoveRequestResult.Acknowledged;
		}

		// Compared before mainCommand is replaced, so that SetCurrentCommand can decide whether to
		// keep the drop flag.
		CommandComparisonResult	comparison	=	CompareCommands(currentCommand, command);

		mainCommand		=	new DriverCommand();
		mainCommand.driverDelegate = directCompletion;

		if (currentCommand != null)
		{
			// A shared group path is kept when the new command belongs to the same group path.
			if (command.group != null && command.group.groupPath != null && command.group.groupPath == currentCommand.groupPath)
			{
				mainCommand.groupPath = currentCommand.groupPath;
			}
		}

		mainCommand.command	=	command;
		mainCommand.requester	=	requester;

		// A follow-spline command on the same spline keeps the existing path data instead of
		// rebuilding it.
		if (currentCommand != null && currentCommand.command != null && mainCommand.command != null && FollowSplineCommandSynonims(mainCommand.command.commandType, currentCommand.command.commandType) && mainCommand.command.spline == currentCommand.explicitePath)
		{
			mainCommand.explicitePath	=	currentCommand.explicitePath;
		}

		SetCurrentCommand(mainCommand, comparison);

		if (Utils.HasFlag(comparison, CommandComparisonResult.Changed))
		{
			OnCommandChanged(comparison);
			PrepareToMove();
		}

		return	MoveRequestResult.Acknowledged;
	}

	/// <summary>
	/// Swaps in the new current command and syncs the patrolling flag. dropMovement carries over
	/// when the comparison is Equal or, as Utils.HasFlag tests it, TypeChanged|TypesRelated.
	/// </summary>
	private	void SetCurrentCommand(DriverCommand command, CommandComparisonResult changes)
	{
		bool	wasMovementDropped	=	currentCommand != null ? currentCommand.dropMovement : false;
		currentCommand		=	command;

		if (currentCommand != null && currentCommand.command != null)
		{
			unit.state.currentDriverState.isPatrolling	=	currentCommand.command.IsPatrollingCommand();

			if (changes == CommandComparisonResult.Equal || Utils.HasFlag(changes, CommandComparisonResult.TypeChanged | CommandComparisonResult.TypesRelated))
			{
				//Preserve drop flag if the comand changes
				currentCommand.dropMovement		=	wasMovementDropped;
			}
		}
		else
		{
			unit.state.currentDriverState.isPatrolling	=	false;
		}
	}

	/// <summary>
	/// Completes the current command. It resets the proxy, marks the command completed, calls its
	/// delegate with the requester and clears it, then tells the unit unless callCompleteCommand is
	/// false.
	/// </summary>
	public		void	PostArrival(bool callCompleteCommand = true)
	{
		OnArrived();

		if (currentCommand != null)
		{
			currentCommand.completed		=	true;
			
			if (currentCommand.driverDelegate != null)
			{
				currentCommand.driverDelegate(currentCommand.requester);
			}
		}

		SetCurrentCommand(null, CommandComparisonResult.CompleteChange);

		postProcessor.OnArrive();

		if (callCompleteCommand)
		{
			unit.CompleteCommand();
		}

		OnCommandChanged(CommandComparisonResult.CompleteChange);
	}

	protected	virtual	void	UpdateNonMovement()
	{
	}

	protected	virtual	void	PreUpdateMovement()
	{
	}

	protected	virtual	void	UpdateTowing()
	{
	}

	/// <summary>
	/// One movement step. An idle driver may run passive frames. A unit-target or range command
	/// handles range, alignment, reverse and fly-by before moving. Other commands move straight to
	/// their point. Then fuel and stance are updated.
	/// </summary>
	protected	void	UpdateMovement()
	{
		if (currentCommand == null)
		{
			//Idle driver
			bool	resetProxy	=	true;

			//Override non-movement commands

			UpdateNonMovement();

			if (IsFunctional() && !IsTransitioningStance())
			{
				profileProcessPassiveDriverFrame.Begin();

				// A passive frame lets the idle unit still move, for example to give way. Only
				// when no passive movement happens is the proxy reset to the unit.
				if (postProcessor.ProcessPassiveDriverFrame(this))
				{
					locomotor.ExecuteMovement(this, true);
					resetProxy	=	false;
				}

				profileProcessPassiveDriverFrame.End();
			}

			if (resetProxy)
			{
				ResetProxy();
				
				UpdateStanceTransition();
			}
			return;
		}

		PreUpdateMovement();

		//Command is not applicable anymore
		if (!IsFunctional() || !HasDriverForCommand(currentCommand.command.commandType) || AbortCommand(currentCommand.command.commandType))
		{
			// A command that no longer applies makes the unit coast to a stop. The command itself
			// is still processed this update.
			StopWithInertia();
		}

		currentCommand.Update(this);

		// The proxy moves with the fixed 0.05 s step.
		float	deltaPosition	=	UpdateProxySpeed(arriveSpeedThreshold);

		if (unit.IsAirborneNavalAircraft())
		{
			syncState.isMoving	=	true;
		}

		if (currentCommand.command.IncludesUnitTarget() || currentCommand.command.IsRangeInterval())
		{
			ServerUnit	target		=	currentCommand.command.targetUnit;

			// The command is dropped when its target unit is gone, unless it is a range-interval
			// command.
			if (target == null && !currentCommand.command.IsRangeInterval())
			{
				InvalidateCurrentCommand();
				return;
			}

			bool		follow		=	currentCommand.command.IsFollowType();
			bool		loading		=	currentCommand.command.IsLoadType();
			bool		towRequest	=	currentCommand.command.IsTowRequestType();

			bool		keepInRange	=	currentCommand.command.IsKeepingInRange();

			Vector3		position	=	currentCommand.command.targetPoint;

			Angle		overrideDirection	=	default(Angle);

			bool		targetVisible		=	target == null || target.IsVisible(unit.state.player);

			// Closer than this, the unit backs off. The base is the min range, or the approach min
			// range for targets in buildings, plus the 0.5 arrival radius.
			float		approachRange		=	(target == null || !target.IsInBuilding() ? unit.GetMinRange() : unit.GetApproachMinRange()) + arriveDistance;
			// An unseen target is approached to approachRange. A visible one is approached to
			// fighting range.
			float		desiredApproachRange	=	!targetVisible ? approachRange : unit.GetFightingRange();

			float		minRangeLimit				=	target == null || !target.IsInBuilding() ? unit.GetMinFightingRange() : unit.GetApproachFightingRange();
			float		maxRangeLimit				=	!targetVisible ? minRangeLimit : unit.GetMaxRange();

			if (towRequest)
			{
				maxRangeLimit					=	GetTowingApproachRange(this, currentCommand.command.targetUnit);
				desiredApproachRange			=	maxRangeLimit;
				minRangeLimit					=	desiredApproachRange;

				approachRange					=	maxRangeLimit - 1.0f;
				
				AutoRequestReverse();
			}
			else if (follow)
			{
				// For follow, a range of 20 gives a limit of 20 and a goal of 14. With no range
				// the goal is half the summed avoid ranges.
				maxRangeLimit					=	(currentCommand.command.range > 0) ? currentCommand.command.range : unit.prototype.avoidMinRange + target.prototype.avoidMinRange;
				desiredApproachRange			=	(currentCommand.command.range > 0) ? maxRangeLimit * 0.7f : maxRangeLimit * 0.5f;
				minRangeLimit					=	desiredApproachRange;

				approachRange					=	0.0f;
			}
			else if (loading)
			{
				// Loading aims for 2.25 units and completes once within 3.
				maxRangeLimit					=	3.0f;
				desiredApproachRange			=	maxRangeLimit * 0.75f;
				minRangeLimit					=	desiredApproachRange;

				approachRange					=	0.0f;
			}
			else if (keepInRange)
			{
				maxRangeLimit	=	currentCommand.command.range;
				// Keep-in-range with range 50 and tolerance 5 stops when within 45.
				desiredApproachRange	=	maxRangeLimit - currentCommand.command.arrivalTolerance;
				minRangeLimit	=	desiredApproachRange;

				approachRange	=	0.0f;

				AutoRequestReverse();
			}

			Vec2		targetDelta		=	position - unit.ServerPosition;
			float		distance		=	targetDelta.magnitude;

			// Taken before the overrides below, so the alignment check still sees the real
			// back-off test.
			bool		tooClosed		=	distance < approachRange;

			if (!currentCommand.command.IncludesMovement() || IsIndependentlyStationary() || target == unit)
			{
				// These values turn off approach and back-off. A limit of MaxValue keeps tooFar
				// false, and -1 keeps tooClose false.
				desiredApproachRange	=	-1.0f;
				minRangeLimit			=	float.MaxValue;
				approachRange			=	-1.0f;
			}
			else if (!CanProxyDecelerate())
			{
				desiredApproachRange	=	0.0f;
			}

			bool		tooFar			=	distance > minRangeLimit;			//Too far for the current command
			bool		tooClose		=	distance < approachRange;			//Too close to enter the auto_brake mode

			bool		reverse			=	syncState.isMoving && currentState.reverseRequest;

			bool		properAlignment	=	false;
			bool		alignmentChecked	=	false;

			// Getting too close to an airborne naval aircraft starts a fly-by, which keeps the
			// heading held at its start.
			if (tooClose && target != null && target.IsAirborneNavalAircraft())
			{
				if (!currentState.flyBy)
				{
					currentState.flyByHeading	=	unit.ServerYaw;
				}

				currentState.flyBy	=	true;
			}
			
			if (!syncState.isMoving || towRequest)
			{
				if (!tooFar && !tooClose && currentCommand.command.IncludesAlignment() && !Utils.HasFlag(currentCommand.command.flags, CommandFlags.SkipAlignmentCheck))
				{
					alignmentChecked	=	true;

					if (currentCommand.command.IsForcedDirection())
					{
						overrideDirection	=	Angle.FromDegrees(currentCommand.command.direction);
					}
					else
					{
						overrideDirection	=	!towRequest ? Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition) : Angle.FromDegrees(currentCommand.command.direction);
					}

					Angle	alignmentAngle		=	Angle.Abs(overrideDirection - unit.ServerYaw);
					
					float	alignmentDegrees	=	alignmentAngle.degrees;
					// properAlignment becomes true when the yaw is off by more than half the
					// tolerance. At that point, a unit inside approach range reverses if it can,
					// and one at range drops its approach to turn in place.
					if (alignmentDegrees > currentCommand.command.alignmentTolerance * 0.5f)	//!!Important to calculate this here since reverse mode depends on it!!
					{
						properAlignment		=	true;

						if (tooClosed)
						{
							reverse			= CanReverse();
						}
						else
						{
							currentCommand.dropMovement		=	true;
						}
					}
				}
			}

			if (!alignmentChecked && currentState.flyBy)
			{
				// A fly-by ends once the unit is out of range, or when an airborne naval aircraft
				// has passed the target, which is then behind it.
				bool	close	=	tooFar;

				//Make sure that the direction vector is correct in case the target has exceeded us
				if (!close && unit.IsAirborneNavalAircraft())
				{
					Vec2	targetDir		=	currentCommand.command.targetPoint - unit.ServerPosition;
					Angle	currentAngle	=	unit.ServerYaw;

					if (Vec2.Dot(currentAngle.ToDir(), targetDir) < 0.0f && distance > minRangeLimit)
					{
						close	=	true;
					}
				}

				if (close)
				{
					currentState.flyBy	=	false;
				}
				else
				{
					overrideDirection = !unit.IsAirborneNavalAircraft() ? unit.ServerYaw : currentState.flyByHeading;

					// The point is pushed ahead along the held heading by targeting range minus
					// turn radius, so the unit flies past instead of circling.
					position	=	(Vector3)((Vec2)position + overrideDirection.ToDir() * (unit.GetTargetingRange() - TurnRadius));
				}
			}

			if (tooClose || currentState.invertCommand)
			{
				if (CanProxyDecelerate())
				{
					Vector3	toTarget		=	(currentCommand.command.targetPoint - unit.ServerPosition);
					Vec2	dir				=	toTarget.normalized;
					
					// The retreat point is straight away from the target by the shortfall. For
					// example, a limit of 30 at distance 20 gives a point 10 units back.
					position				=	(Vector3)((Vec2)unit.ServerPosition - dir * (minRangeLimit - distance));
					desiredApproachRange	=	0.0f;

					Angle	targetRelAngle	=	Angle.Abs(Angle.FromDir(dir) - unit.ServerYaw);

					// A target roughly ahead of the unit (under 90°) means backing away needs
					// reverse gear.
					if (targetRelAngle.degrees < 90.0f)
					{
						reverse	=	CanReverse();
					}

					// Inversion lasts until the unit is far enough away again.
					currentState.invertCommand	=	!tooFar;
				}
			}

			if (reverse && !currentState.reverseRequest)
			{
				RequestReverse();
			}

			// A stopped unit must restart when it is out of range, too close, or misaligned.
			bool		cameToStop		=	!syncState.isMoving && (tooFar || tooClose || properAlignment);

			bool		instant			=	currentCommand.command.IsInstantCommand();

			if (tooFar || tooClose)		//Reset drop flag if we can't do it anymore (only way to unset it)
			{
				currentCommand.dropMovement		=	false;
			}

			if (currentCommand.dropMovement)
			{
				desiredApproachRange	=	-1.0f;
				minRangeLimit			=	float.MaxValue;
				approachRange			=	-1.0f;
			}

			if (!instant)
			{
				if (syncState.isMoving || cameToStop)
				{
					MoveTowards(position, overrideDirection, deltaPosition, desiredApproachRange, cameToStop);
				}
			}

			if (syncState.isMoving)
			{
				postProcessor.ProcessDriverFrame(this);
				locomotor.ExecuteMovement(this, false);
			}

			ArrivalResult	state	=	ArrivalResult.EnRoute;

			// Arrival happens when the unit arrives while moving and not changing stance, or at
			// once for instant commands. Loading within range and a well-placed tow request also
			// count.
			if (syncState.isMoving && HasArrived(out state) && !IsTransitioningStance() || instant || loading && !tooFar || towRequest && !tooFar && !properAlignment && !tooClose)
			{
				if (CanProxyDecelerate())
				{
					OnArrived();
					
					// Arrival counts as success only if the proxy did not give up and the driver
					// still works.
					bool	arrived	=	state != ArrivalResult.Failed && IsFunctional();

					if (currentCommand.command.IsLoadType())
					{
						if (arrived)
						{
							unit.OnReachTarget();

							unit.CompleteCommand();

							Stop();
						}
						else
						{
							unit.CompleteCommand();
						}
					}
					else if (currentCommand.command.IsTowRequestType() && unit.currentCommand.commandType == currentCommand.command.commandType)
					{
						// The trailer link is made only if the tow or rescue-tow check passes for
						// this pair.
						bool	towing			=	currentCommand.command.commandType == UnitCommandType.RequestTow && ServerUnit.CheckTowing(unit, currentCommand.command.targetUnit);
						bool	rescueTowing	=	currentCommand.command.commandType == UnitCommandType.RequestRescueTow && ServerUnit.CheckRescueTowing(unit, currentCommand.command.targetUnit);

						if (arrived && currentCommand.command.targetUnit.IsAlive() && towing || rescueTowing)
						{
							UnitCommandType towType	=	!rescueTowing ? UnitCommandType.Tow : UnitCommandType.RescueTow;

							currentCommand.command.targetUnit.ExecuteCommand(new UnitCommand(towType, unit), true);

							unit.SetTrailer(currentCommand.command.targetUnit);
						}

						unit.CompleteCommand();
					}

					if (currentCommand != null && currentCommand.drop)
					{
						SetCurrentCommand(null, CommandComparisonResult.CompleteChange);
					}
				}
				else
				{
					// Units that cannot slow down do not stop at the target. They keep flying past
					// with a held heading.
					if (!currentState.flyBy)
					{
						currentState.flyByHeading	=	unit.ServerYaw;
					}

					currentState.flyBy	=	true;
				}
			}
		}
		//All the types except attack/follow unit/etc
		else
		{
			currentState.invertCommand	=	false;	//Simple commands never invert
			AutoRequestReverse();

			Vector3 position = currentCommand.command.targetPoint;
			Angle overrideDirection = default(Angle);

			if (!currentCommand.command.IncludesMovement())
			{
				position	=	unit.ServerPosition;
			}

			if (currentCommand.command.IsEngineeringCommand())
			{
				overrideDirection = Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition);
			}
			else if (currentCommand.command.IncludesAlignment())
			{
				overrideDirection	=	Angle.FromDegrees(currentCommand.command.direction);
			}

			// With UseRangeForArrive the move stops at the command range. Otherwise it goes right
			// to the point.
			MoveTowards(position, overrideDirection, deltaPosition, !Utils.HasFlag(currentCommand.command.flags, CommandFlags.UseRangeForArrive) ? 0.0f : currentCommand.command.range, false);

			if (syncState.isMoving)
			{
				postProcessor.ProcessDriverFrame(this);
				locomotor.ExecuteMovement(this, false);
			}

			ArrivalResult state;

			if (HasArrived(out state) && !IsTransitioningStance())
			{
				// Engineering commands do not report completion to the unit when they arrive.
				PostArrival(!currentCommand.command.IsEngineeringCommand());
			}
		}

		if (currentCommand != null)
		{
			currentCommand.processed	=	true;
		}

		// Fuel is used while moving or turning, taken from carried supply first and from the
		// unit's own tank after that. Each value is clamped at 0.
		if (unit.prototype.fuel > 0 && !unit.IsBeingRescueTowed())
		{
			if (syncState.movementSpeed > 0.0f || syncState.turningSpeed > 0.0f)
			{
				if (unit.state.resources.supply.fuel > 0.0f)
				{
					unit.state.resources.supply.fuel	-=	DamageSystemPrototype.instance.fuelConsumption * unit.prototype.fuel / unit.prototype.supply.fuel;

					if (unit.state.resources.supply.fuel < 0.0f)
					{
						unit.state.resources.supply.fuel	=	0.0f;
					}
				}
				else if (unit.state.resources.fuel> 0.0f)
				{
					unit.state.resources.fuel	-=	DamageSystemPrototype.instance.fuelConsumption;

					if (MonoBehaviourSingleton<MissionHelper>.instance.IsServerEventActive(TutorialServerEventType.FuelLow) && unit.IsOutOfFuel(GameParams.UnitParams.lowFuelIndicator))
					{
						MonoBehaviourSingleton<Mission>.instance.TutorialServerEvent(TutorialServerEventType.FuelLow, unit);
					}

					if (unit.state.resources.fuel < 0.0f)
					{
						unit.state.resources.fuel	=	0.0f;
					}
				}
			}
		}

		UpdateStanceTransition();
		UpdateStance();
	}

	/// <summary>
	/// Reverse is chosen only when the target is more than 90° off the nose (120° in strict mode)
	/// and nearer than a cutoff. The cutoff is 15, or 30 if already aligned within 75°, or 0 if off
	/// by more than 120°.
	/// </summary>
	internal bool ShouldAutoReverse(UnitCommand unitCommand)
	{
		if(CanReverse())
		{
			Vec2	toTarget		=	unitCommand.targetPoint - unit.ServerPosition;
			Vec2	dir				=	toTarget.normalized;

			float mult = (currentCommand.command.reverseMode != ReverseMode.StrictConditionalReverse) ? 90.0f : 120.0f;

			Angle	targetRelAngle	=	Angle.Abs(Angle.FromDir(dir) - unit.ServerYaw);

			if (targetRelAngle.degrees > mult)
			{
				float	dist	=	15.0f;

				//For towing requests we need a wider range for reversing, since it tends to get close to the tractor
				if (unitCommand.IncludesAlignment())
				{
					float	alignmentDegrees = 0.0f;

					if (unitCommand.IsTowRequestType() && unitCommand.targetUnit != null)
					{
						// For tow requests, alignment is measured from the tractor to this unit,
						// not from the command direction.
						Vec2	toTractor		=	unit.ServerPosition - currentCommand.command.targetUnit.ServerPosition;

						Angle	toTractorAngle	=	Angle.Abs(Angle.FromDir(toTractor) - unit.ServerYaw);

						alignmentDegrees	=	toTractorAngle.degrees;
					}
					else
					{
						Angle	alignmentAngle		=	Angle.Abs(Angle.FromDegrees(unitCommand.direction) - unit.ServerYaw);
						alignmentDegrees	=	alignmentAngle.degrees;
					}

					if (alignmentDegrees < 75.0f)
					{
						dist	=	30.0f;
					}
					else if (alignmentDegrees > 120.0f)
					{
						dist	=	0.0f;
					}
				}

				//Cone in front of target maps to a distance
				if (toTarget.magnitude < dist && !currentState.reverseRequest)
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// Only checked before the command's first processed update, so the reverse choice is made once
	/// per command.
	/// </summary>
	internal	void	AutoRequestReverse()
	{
		if (!currentCommand.processed && CanReverse())
		{
			if (currentCommand.command.reverseMode == ReverseMode.ForceReverse ||	// Master force reverse
				currentCommand.command.reverseMode != ReverseMode.ForceNoReverse &&	// Master doesn't force
					ShouldAutoReverse(currentCommand.command))	//Allows a more flexible conditional check
			{
				RequestReverse();
			}
		}
	}

	internal	bool	IsTransitioningStance()
	{
		return (stanceTransitionCommand != null);
	}

	static Profiler.Section profileProcessPassiveDriverFrame	=	new Profiler.Section("DriverBase.ProcessPassiveDriverFrame", Profiler.Frame.Server);
	/// <summary>
	/// A lying infantry unit on the move stands up when it is over 45 units from its target, or at
	/// once during a banzai charge.
	/// </summary>
	private void UpdateStance()
	{
		if (syncState.isMoving && unit.prototype.type == UnitType.Infantry && unit.state.stance != unit.state.baseStance && unit.state.stance == UnitState.Stance.Lying)
		{
			if (UnitCommand.IsMovementType(currentCommand.command.commandType) || currentCommand.command.IncludesUnitTarget() || unit.IsBanzaiCharge())
			{
				Vector3		commandTargetPoint	=	currentCommand.command.targetPoint;

				if (currentCommand.command.targetUnit != null)
				{
					commandTargetPoint	=	currentCommand.command.targetUnit.ServerPosition;
				}

				float		distToTarget	=	(unit.ServerPosition - commandTargetPoint).magnitude;

				if (distToTarget > 45.0f || unit.IsBanzaiCharge())
				{
					unit.ExecuteCommand(new UnitCommand(UnitCommandType.SetStand), true);
				}
			}
		}
	}

	/// <summary>
	/// Waits until the current command arrives, then starts the transition timer and sets the
	/// stance. It counts the timer down in 0.05 s steps, then clears the transition and completes
	/// the command.
	/// </summary>
	protected	void	UpdateStanceTransition()
	{
		if (IsTransitioningStance())
		{
			ArrivalResult	arrival;

			if (currentCommand != null && !HasArrived(out arrival))
			{
				return;
			}

			if (stanceTransitionCounter == 0.0f)
			{
				switch (stanceTransitionCommand.commandType)
				{
					case UnitCommandType.SetLay:
					{
						// 1 second is 20 updates. ChangeWeapon uses 2.5 seconds, which is 50
						// updates.
						stanceTransitionCounter	=	1.0f;

						unit.state.stance	=	UnitState.Stance.Lying;
					}
					break;

					case UnitCommandType.SetStand:
					{
						stanceTransitionCounter	=	1.0f;

						unit.state.stance	=	UnitState.Stance.Standing;
					}
					break;

					case UnitCommandType.ChangeWeapon:
					{
						stanceTransitionCounter	=	2.5f;

						//If there is any special handler, call it
						if (stanceTransitionCommand.ProcessStartDelegate != null)
						{
							stanceTransitionCommand.ProcessStartDelegate(unit, stanceTransitionCommand);
						}
					}
					break;
				}
			}
			else
			{
				stanceTransitionCounter	-=	arriveSpeedThreshold;

				if (stanceTransitionCounter <= 0)
				{
					// Restores the brake and arrival state saved by Brake when the transition
					// began.
					CancelBrake();

					stanceTransitionCommand	=	null;

					stanceTransitionCounter	=	0.0f;

					// Without a main command, the temporary command used for the transition is
					// completed too.
					if (mainCommand == null)
					{
						PostArrival(false);
					}

					unit.CompleteCommand();
				}
			}

			unit.state.isKneeling = unit.IsKneeling();
		}
		else
		{
			unit.state.isKneeling = unit.IsKneeling();
		}
	}

	/// <summary>
	/// Runs a command as a temporary detour. Stance changes start a braked transition. Other
	/// commands replace only currentCommand, so mainCommand can be restored later.
	/// </summary>
	public		void	RequestDetour(UnitCommand command, object requester)
	{
		if (!CanAcceptCommands())
		{
			return;
		}

		if (!CanAcceptCommandOfType(command.commandType))
		{
			return;
		}

		PreprocessCommand(command);

		if (command.IsStanceChanging())
		{
			if (!unit.CanAcceptStance(command.commandType))
			{
				return;
			}

			stanceTransitionCommand		=	command;
			Brake();
		}
		else
		{
			CommandComparisonResult	comparison	=	CompareCommands(currentCommand, command);

			DriverCommand			commandToExecute	=	new DriverCommand();
			commandToExecute.command		=	command;
			commandToExecute.requester	=	requester;

			SetCurrentCommand(commandToExecute, comparison);

			if (Utils.HasFlag(comparison, CommandComparisonResult.Changed))
			{
				OnCommandChanged(comparison);
				PrepareToMove();
			}
		}
	}

	private void PrepareToMove()
	{
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IsMovementType())
		{
			currentState.willMove = true;
		}
	}

	public		void	RevokeMoveDetour(object requester)
	{
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IncludesMovement())
		{
			RevokeDetour(requester);
		}
	}

	/// <summary>
	/// Only the requester that owns the detour can revoke it. An unfinished main command then
	/// resumes with its paths cleared, so it re-plans from the current position.
	/// </summary>
	public	void	RevokeDetour(object requester)
	{
		if (currentCommand != null && currentCommand.requester == requester)
		{
			SetCurrentCommand(mainCommand, CommandComparisonResult.CompleteChange);
			
			if (mainCommand != null && !mainCommand.completed)
			{
				SetProxyArriving(ArrivalState.FreeMoving);

				currentState.giveUp		=	false;
				mainCommand.explicitePath	=	null;
				mainCommand.groupPath		=	null;
				mainCommand.pathLost		=	true;
				mainCommand.pathReconnectIdx	=	0;
			}
		}
	}

	public	void	UpdateDetour(object requester, CommandFlags flags)
	{
		if (currentCommand != null && currentCommand.command != null && currentCommand.requester == requester)
		{
			currentCommand.command.flags	=	flags;
		}
	}

	/// <summary>
	/// Falls back to a still-valid main command that differs from the current one. Otherwise the
	/// driver goes idle.
	/// </summary>
	private	void	InvalidateCurrentCommand()
	{
		if (currentCommand != null && mainCommand != null && mainCommand.command.IsValid() && mainCommand.command != currentCommand.command)
		{
			SetCurrentCommand(mainCommand, CommandComparisonResult.CompleteChange);
		}
		else
		{
			SetCurrentCommand(null, CommandComparisonResult.CompleteChange);
		}
	}

	protected virtual	void	ResetProxy(bool slaveReset = false)
	{
		ReinitProxy(false);

		locomotor.Reset(this);

		syncState.isMoving				=	false;

		currentState.reset	=	true;
	}

	private		bool	CanReverse()
	{
		return unit.GetUnitType() != UnitType.Infantry && unit.GetUnitType() != UnitType.Aircraft;
	}

	private	void	RequestReverse()
	{
		currentState.reverseRequest	=	true;
	}

	/// <summary>
	/// A reverse turns the proxy 180° only on the first request, so repeat calls do not flip it
	/// back.
	/// </summary>
	private	void	ReinitProxy(bool reverse)
	{
		Angle	overrideRotation	=	unit.ServerYaw;

		if (reverse && !syncState.reverseProcessed)
		{
			overrideRotation	+=	Angle.FromDegrees(180f);
		}

		syncState.reverseProcessed	=	reverse;

		currentState.driverProxy.Reset(unit.ServerPosition, overrideRotation);

		postProcessor.Reset(this);
	}

	protected	void	FlushProxy(bool reverse)
	{
		ReinitProxy(reverse);

		locomotor.Flush(this);
	}

	protected	bool	CheckCommandAlignment()
	{
		float	alignmentDegrees;

		if (currentCommand.command.IncludesUnitTarget() || currentCommand.command.IsAttackingPoint())
		{
			Angle	desiredDirection	=	Angle.FromDir(currentCommand.command.targetPoint - unit.ServerPosition);

			Angle	alignmentAngle		=	Angle.Abs(desiredDirection - unit.ServerYaw);

			alignmentDegrees	=	alignmentAngle.degrees;
		}
		else
		{
			Angle	alignmentAngle		=	Angle.Abs(Angle.FromDegrees(currentCommand.command.direction) - unit.ServerYaw);
			alignmentDegrees	=	alignmentAngle.degrees;
		}

		// For example, a tolerance of 10 accepts a yaw within 5° of the wanted direction.
		return alignmentDegrees < currentCommand.command.alignmentTolerance * 0.5f;
	}

	internal	bool	BreaksVehicleStealth()
	{
		return hideTimeout > 0.0f;
	}

	protected	abstract	void	MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart);

	/// <summary>
	/// A value of -1 clears the request. Other values are clamped between bottom and ceiling, and a
	/// non-positive limit means no bound.
	/// </summary>
	internal	void	RequestElevation(float elevation, bool rush = false)
	{
		float	lower	=	prototype.bottom > 0.0f ? prototype.bottom : float.MinValue;
		float	upper	=	prototype.ceiling > 0.0f ? prototype.ceiling : float.MaxValue;

		if (elevation != -1)
		{
			elevation = Mathf.Clamp(elevation, lower, upper);
		}
		elevationRequest	= elevation;
		elevationRush		=	rush;

		syncState.elevationRequest	=	elevation;
	}

	/// <summary>
	/// True once a move has been requested, even before motion begins. Other drivers skip such
	/// units when marking the blockmap.
	/// </summary>
	internal		bool	IsDynamic()
	{
		return currentState.willMove || syncState.isMoving;
	}

	internal		bool	IsInMotion()
	{
		return syncState.velocity.sqrMagnitude > 0.0f;
	}

	internal virtual ProxyInfo GetPredictionInfo(int futureFrame)
	{
		return null;
	}

	internal virtual ServerUnit GetEvasionTarget(int atFrame)
	{
		return null;
	}

	internal virtual int GetEvasionFrame()
	{
		return -1;
	}

	internal virtual void RePredictFromCurrentCursor() { }

	internal		float	MoveSpeed
	{
		get
		{
			// The Sprint skill adds extra speed in km/h before the conversion to m/s.
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.Sprint, unit.prototype.subtype))
			{
				return	(prototype.moveSpeed + SkillSystemPrototype.instance.skillParams.sprintExtraMoveSpeed) * DriverProperties.KPH_TO_MPS;
			}
			else
			{
				return	prototype.moveSpeed * DriverProperties.KPH_TO_MPS;
			}
		}
	}

	internal float Acceleration
	{
		get
		{
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HighQualityFuel, unit.prototype.subtype) || (unit.IsGroundVehicle() && unit.state.elite))
			{
				// Acceleration is top speed over time to full speed. For example, 10 over 5 gives
				// 2. High quality fuel, or an elite ground vehicle, scales that time by the skill
				// multiplier.
				return	MoveSpeed / (prototype.timeToFullSpeed * SkillSystemPrototype.instance.skillParams.highQualityFuelTimeToFullSpeedMultiplier);
			}
			else
			{
				return	MoveSpeed / prototype.timeToFullSpeed;
			}
		}
	}

	internal		float	TurnRadius
	{
		get
		{
			if (MetaGameSingleton<PlayerProfile>.instance.IsSkillAvaliable(unit.state.player, SkillType.HighQualityFuel, unit.prototype.subtype))
			{
				return	prototype.turnRadius * SkillSystemPrototype.instance.skillParams.highQualityFuelTurnRadiusMultiplier;
			}
			else
			{
				return	prototype.turnRadius;
			}
		}
	}

	/// <summary>
	/// Mines, smoke, buildings, trenches and bridges are never avoided. Engineers avoid nothing.
	/// Vehicles and armor ignore infantry. Aircraft and non-aircraft ignore each other.
	/// </summary>
	protected	bool	IgnoreAvoidanceClass(UnitPrototype driverPrototype, UnitType obstacle)
	{
		switch (obstacle)
		{
			case UnitType.Mine:
			case UnitType.Smoke:
			case UnitType.Building:
			case UnitType.Trench:
			case UnitType.Bridge:
				return true;
		}

		if (driverPrototype.subtype == Subtype.Engineer)
		{
			//Engineers don't worry about evasion, they want to reach their destination easily, even if dispersion is impacted
			return true;
		}

		if ((driverPrototype.type == UnitType.Vehicle || driverPrototype.type == UnitType.Armor) && obstacle == UnitType.Infantry)
		{
			return true;
		}

		if ((driverPrototype.type == UnitType.Aircraft) != (obstacle == UnitType.Aircraft))
		{
			return true;
		}

		return false;
	}

	protected	ServerUnit	GetBoardingTarget()
	{
		if (currentCommand != null && currentCommand.command != null && currentCommand.command.IsLoadType())
		{
			return currentCommand.command.targetUnit;
		}

		return null;
	}

	/// <summary>
	/// Evasion skips dead, unowned or zero-size units, stationary units, units of ignored classes,
	/// this unit's own trailer, and the command target. Two units boarding the same target also
	/// ignore each other within 15 units of the entry point.
	/// </summary>
	protected bool IgnoreEvasion(ServerUnit other, Vec2 at)
	{
		if (other == null || other == unit || other.isDestroyed || other.IsFunctionallyDead()
			|| other.state.isSuffering || other.HasOwner() || other.prototype.unitSize == 0.0f
			|| IgnoreAvoidanceClass(unit.prototype, other.GetUnitType())
			|| other.IsStationary())
		{
			return true;
		}

		if (other == unit.state.slaveUnit)
		{
			return true;
		}

		if (currentCommand != null && currentCommand.command != null && currentCommand.command.targetUnit == other)
		{
			return true;
		}

		{
			ServerUnit	boardingTarget	=	GetBoardingTarget();

			if (boardingTarget != null)
			{
				DriverBase	otherDriver		=	other.currentDriver;

				if (otherDriver != null && otherDriver.GetBoardingTarget() == boardingTarget)
				{
					Vec2	boardingTargetPoint	=	currentCommand.command.targetPoint;

					return (boardingTargetPoint - at).sqrMagnitude < boardingEvasionTurnOffThresholdSqr;
				}
			}
		}

		return false;
	}

	internal virtual void ConsistencyLog(TextWriter tw) { }

	internal virtual bool IsActivelyTowed() { return false; }

	internal enum MoveRequestResult
	{
		None,
		Acknowledged,
		Rejected,
		Completed
	}

	internal enum TowingOptions
	{
		TrailerAsReference,
		TractorAsReference
	}
}
