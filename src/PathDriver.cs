/*
 * Converts a route from pathGenerator into a list of Maneuver pieces and moves a driver proxy
 * along them each tick. The pieces are straight legs, arcs, in-place rotations, drifts, drive-by
 * loops and spline following. MoveTowards calls UpdatePath, which asks for a new route when the
 * target, approach range or alignment changes. When the generator raises pathReady, OnPathComplete
 * rebuilds the list with the Dubins, straight-only or corner-rounding generator. Step then spends
 * travel distance across the list through the shared pair currentManeuver and
 * currentManeuverParameter, and copies that pair into unit.state. ServerStart must run before
 * anything else, because it creates the list and subscribes to pathReady.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;
using System;

public partial class PathDriver : DriverBase
{
	/// <summary>
	/// Every Maneuver starts as Straight and the Turn constructor switches it to Curved.
	/// </summary>
	protected enum ManeuverType { None, Straight, Curved }

	#region Variables declaration

	/// <summary>
	/// Inputs of the last path request; UpdatePath compares new inputs with them to decide whether
	/// to restart.
	/// </summary>
	public Vector3 lastTargetPoint;
	/// <summary>
	/// Also passed as the stop range to the maneuver generators in OnPathComplete.
	/// </summary>
	public float lastTargetApproachRange;
	public Angle lastAlignment;

	/// <summary>
	/// Set when UpdatePath restarts a path and cleared by ResetManeuvers once a new list is built.
	/// MoveTowards checks the braking point only while it is false, and UpdatePath returns it while
	/// a search is pending.
	/// </summary>
	public bool useManeuvers;

	/// <summary>
	/// Index into maneuvers; a value at or past Count means the route is finished.
	/// </summary>
	public int currentManeuver;
	/// <summary>
	/// Fraction from 0 to 1 of the current maneuver already travelled; looping pieces wrap it back
	/// below 1.
	/// </summary>
	public float currentManeuverParameter;
	/// <summary>
	/// Created in ServerStart and rebuilt by each generator.
	/// </summary>
	protected List<Maneuver> maneuvers;

	/// <summary>
	/// HasArrived compares this with a squared distance; at 1.0 that is the same as a distance of
	/// 1.
	/// </summary>
	protected const float targetMissDistanceNonDecelerating = 1.0f;

	/// <summary>
	/// Turns smaller than this many degrees are not given a maneuver at all.
	/// </summary>
	const float turnThreshold = 0.2f;
	/// <summary>
	/// Largest turn, in degrees, built as smooth arcs for a proxy that can decelerate; any excess
	/// is first turned in place.
	/// </summary>
	const float turnMax = 80f;

	const float validationStep = 25;

	/// <summary>
	/// Offset added to the proxy while SecondaryFree is active. It is recomputed only when a gunner
	/// target exists, so otherwise the last offset is reused; it is zeroed once the flag drops.
	/// </summary>
	private Vec2 pathCorrection;
	#endregion

	private Maneuver GetCurrentManeuver()
	{
		if(currentManeuver >= maneuvers.Count) return null;

		return maneuvers[currentManeuver];
	}

	/// <summary>
	/// Reports the spline and the phase (a fraction of its 2D length) when a SplinePath is running,
	/// so that followers in UpdatePath can trail it.
	/// </summary>
	internal override SplineData GetCurrentSplineInfo(out float phase)
	{
		SplinePath m = GetCurrentManeuver() as SplinePath;
		if(m != null)
			{
				phase = m.GetCurrentPhase(currentManeuverParameter);
				return m.spline;
			}
	
		return base.GetCurrentSplineInfo(out phase);
	}

	#region Concrete implementation

	internal override void ServerStart(ServerUnit unit, DriverInfo proto)
	{
		base.ServerStart(unit, proto);
		// Route completion arrives through this event; without the subscription no maneuvers are
		// ever built.
		pathGenerator.pathReady += OnPathComplete;
		maneuvers = new List<Maneuver>();
	}

	void OnPathComplete()
	{
		// A new route always starts from the first maneuver at its beginning.
		currentManeuver = 0;
		currentManeuverParameter = 0.0f;

		// A non-continuous command counts as processed as soon as it has a route. A continuous one
		// stays active and is re-attached to the nearest point below.
		if(!(Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.Continuous)))
			OnCommandProcessed();

		// Clearing useManeuvers enables the braking-point check in MoveTowards for the new list.
		ResetManeuvers();
		// Dubins paths are used for a naval driver with no explicit path, or when the command asks
		// for them. Attacking naval aircraft without alignment get plain straight legs. Every
		// other case gets corner rounding with lastTargetApproachRange as the stop range.
		if((prototype.type == DriverType.NavalDriver && currentCommand.explicitePath == null)
			|| Utils.HasFlag(unit.currentCommand.flags, CommandFlags.UseDubinsPath))
			GenerateDubinsManeuvers();
		else if (prototype.type == DriverType.NavalAircraftDriver
			 && currentCommand.command.IsAttacking() && !currentCommand.command.IncludesAlignment())
		{
			GenerateStraightManeuvers( lastTargetApproachRange);
		}else
			GenerateManeuvers( lastTargetApproachRange );

		// The search starts from maneuvers[0].entryPoint, which matches the reset index 0 and
		// parameter 0. Another maneuver wins only when its closest point is strictly nearer to the
		// proxy.
		if(Utils.HasFlag(currentCommand.command.flags2, CommandFlags2.Continuous) && maneuvers.Count > 0)
		{
			//	get the closest point
			float dist = (maneuvers[0].entryPoint - currentState.driverProxy.position).sqrMagnitude;
			for(int i = 0, c = maneuvers.Count; i < c; ++i)
			{
				float param = 0.0f;
				Vec2 pt = maneuvers[i].GetClosestPoint(currentState.driverProxy.position, out param);
				float d = (pt - currentState.driverProxy.position).sqrMagnitude;
				if(d < dist)
				{
					currentManeuver = i;
					currentManeuverParameter = param;
					dist = d;
				}
			}
		}
	}

	/// <summary>
	/// Returns whether MoveTowards may drive this tick. The path is kept when no restart is forced
	/// (or the target is identical), the range is equal, the alignment differs by at most 5 degrees
	/// and the target has moved at most 5 units. Example: a target that moves 3 units with nothing
	/// forced keeps the path. The same move with forceRestart set restarts it.
	/// </summary>
	protected bool UpdatePath( Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart )
	{
        if (pathGenerator.PathSearchInProgress)
			return useManeuvers;

		if( (!forceRestart || lastTargetPoint == targetPoint)
			&& Mathf.Abs( approachRange - lastTargetApproachRange ) <= Mathf.Epsilon
			&& Angle.Abs( alignment - lastAlignment ).degrees <= 5.0f && (lastTargetPoint - targetPoint).magnitude <= 5.0f )
		{
			//	no need to restart the path
		}
		else
		{
			// Invalidates the route and drops explicitePath. Setting useManeuvers keeps the
			// braking-point check off until OnPathComplete builds the new list.
			ResetPath();
			useManeuvers = true;
			SetProxyArriving(ArrivalState.FreeMoving);
		}

		if(!pathGenerator.PathValid)
		{
			// The inputs are stored only when a request is actually issued, so the next comparison
			// runs against them.
			lastTargetPoint = targetPoint;
			lastTargetApproachRange = approachRange;
			lastAlignment = alignment;

			SplineData spline = currentCommand.command.IncludesPath() ? currentCommand.command.spline : null;
			float phase = -1.0f;

			// A follower takes the leader's spline with the phase moved back by approachRange.
			// Example: leader at 0.5 on a 200-unit spline with range 40 gives 0.3. A result below
			// 0 wraps by +1 on a looped spline and clamps to 0 otherwise.
			if(currentCommand.command.IsFollowType())
			{
				DriverBase driver = currentCommand.command.targetUnit == null ? null : currentCommand.command.targetUnit.currentDriver;
				if(driver != null && driver.currentCommand != null && driver.currentCommand.explicitePath != null)
				{
					spline = driver.GetCurrentSplineInfo(out phase);
					float length = spline != null ? spline.GetLength2D() : 0.0f;
					// A driver that reports a null spline skips the phase adjustment below and
					// falls back.
					if(spline != null && length > 0.0f)
					{
						phase -= approachRange / length;
						if(phase < 0.0f)
							phase = spline.genericPropeties.loop ? phase + 1.0f : 0.0f;
					}
				}					
			}

			if(spline != null)
			{
				// Already riding the same spline: only the phases are updated, and the generator
				// is bypassed instead of being asked for a route.
				if(	GetCurrentManeuver() is SplinePath && ((SplinePath)GetCurrentManeuver()).spline == spline)
				{
					currentCommand.explicitePath = spline;
					currentCommand.phase = ((SplinePath)GetCurrentManeuver()).GetCurrentPhase(currentManeuverParameter);
					currentCommand.targetPhase = phase;
					pathGenerator.Bypass();					
				}
				else
				{
					Vector3 target, dir;
					float phaseDistance, targetPhase;
					// Otherwise the route leads to the closest spline node. The command heading
					// becomes that node's tangent, and the spline is followed from the node's
					// phase.
					spline.GetClosestNode(unit.ServerPosition, out target, out dir, out phaseDistance, out targetPhase);

					currentCommand.command.direction = Angle.FromDir((Vec2) dir).degrees;

					currentCommand.explicitePath = spline;
					currentCommand.phase = targetPhase;
					currentCommand.targetPhase = phase;					

					// Heights are zeroed so the route is searched on the ground plane.
					pathGenerator.RequestPath( new Vector3( unit.ServerPosition.x, 0, unit.ServerPosition.z),
										   new Vector3( target.x, 0, target.z), currentCommand.command.blockOverride);
				}					
			}
			else
				pathGenerator.RequestPath( new Vector3( unit.ServerPosition.x, 0, unit.ServerPosition.z),
										   new Vector3( targetPoint.x, 0, targetPoint.z), currentCommand.command.blockOverride);

			// The request may finish at once. If it has not, the caller gets useManeuvers, as it
			// does while a search is in progress.
			if( !pathGenerator.PathValid )
				return useManeuvers;
		}
		return true;
	}

	/// <summary>
	/// Rounds the corner at currPoint with an arc of TurnRadius tangent to both legs. length is the
	/// corner-to-centre distance R/cos(θ/2) and c is the tangent length. Example: θ=90° and R=10
	/// give length≈14.14 and c=10, so the arc starts 10 units before the corner and ends 10 units
	/// after it. If either tangent point would fall outside its leg, the corner becomes an
	/// InPlaceTurn instead.
	/// </summary>
	private Maneuver BuildTurnManeuver(Vec2 prevPoint, Vec2 currPoint, Vec2 nextPoint)
	{
		Vec2 p0 = (currPoint - prevPoint).normalized;
		Vec2 p1 = (nextPoint - currPoint).normalized;
		Angle angle = Angle.AngleBetween(p0, p1);
		float length = TurnRadius / Mathf.Cos(angle.radian * 0.5f);
		float c = Mathf.Sqrt(length*length - TurnRadius * TurnRadius);

		// The centre lies on the bisector of the corner, on the inside of the turn.
		Vec2 center = currPoint + (p1 - p0).normalized * length;

		Vec2 entryPoint = currPoint - p0*c;
		Vec2 exitPoint = currPoint + p1*c;

		float entryDot = Vec2.Dot(p0, entryPoint - prevPoint);
		float exitDot = Vec2.Dot(p1, nextPoint - exitPoint);

		if(entryDot < 0.0f || exitDot < 0.0f)
		{
			return new InPlaceTurn(currPoint, p0, p1, TurnRadius);
		}

		return new Turn(entryPoint, exitPoint, center, angle.radian, TurnRadius);
	}

	/// <summary>
	/// Appends a turn from currentDir to targetDir starting at point and returns where straight
	/// travel along targetDir begins. fullSuccess is true only when the two-arc turn fits in space.
	/// With inverse set, the arcs are built backwards for planning from an end point.
	/// </summary>
	Vec2 InsertTurnToManeuver(Vec2 point, Vec2 nextPoint, Vec2 currentDir, Vec2 targetDir, float space, bool inverse, out bool fullSuccess)
	{
		Angle turnAngle = Angle.AngleBetween(currentDir, targetDir);
		float turnSign = Mathf.Sign(turnAngle.degrees);
		fullSuccess = false;
		if(Angle.Abs(turnAngle).degrees < turnThreshold)
			return point;

		InPlaceTurn inPlaceTurn = null;

		Vec2 originalCurrentDir = currentDir;
		Vec2 originalTargetDir = targetDir;
		Vec2 originalPoint = point;

		// Only a decelerating proxy splits large turns; for any other proxy the limit of 360 never
		// triggers.
		float maxTurn = CanProxyDecelerate() ? turnMax : 360;
		if(Mathf.Abs(turnAngle.degrees) > maxTurn)
		{
			// The proxy first rotates in place to a heading turnMax short of the target. The
			// remaining angle is then recomputed toward nextPoint from the in-place turn's exit,
			// which is the same point.
			Vec2 intermediateDir = Vec2.Rotate(targetDir, turnSign * maxTurn);
			inPlaceTurn = new InPlaceTurn(point, currentDir, intermediateDir, TurnRadius);
			currentDir = intermediateDir;
			point = inPlaceTurn.exitPoint;
			targetDir = (nextPoint - point).normalized;
			turnAngle = Angle.AngleBetween(currentDir, targetDir);
		}
		// C is the centre of the first arc, one radius to the turning side of the current heading.
		var dir = ((Vec2.Perpendicular(currentDir, turnSign) * TurnRadius));
		var C = point + dir;

		var sinA = Angle.Sin( Angle.Abs( turnAngle ) );
		var cosA = Angle.Cos( Angle.Abs( turnAngle ) );


		// x is how far along targetDir the two arcs rejoin the line through point. Example: a 90°
		// turn gives sinA=1 and cosA=0, so x=R(1+√3)≈2.73R, about 27.3 for R=10.
		float x = TurnRadius * (sinA + Mathf.Sqrt(sinA*sinA - 2f*(cosA-1.0f)));

		// Too little room: a non-decelerating proxy planning backwards gets nothing added. Any
		// other case gets one in-place turn over the original whole angle, and any split
		// pre-rotation is discarded.
		if (Mathf.Abs(x) > space)
		{
			if(!CanProxyDecelerate() && inverse)
				return point;

			inPlaceTurn = new InPlaceTurn(originalPoint, originalCurrentDir, originalTargetDir, TurnRadius);
			maneuvers.Add(inPlaceTurn);
			return inPlaceTurn.exitPoint;
		}

		if(inPlaceTurn != null)
			maneuvers.Add(inPlaceTurn);

		fullSuccess = true;

		// D is the centre of the second arc, on the opposite side of the target line. The arcs
		// touch at E, midway between C and D, and a1 is where the second arc ends on the line.
		Vec2 D = point + targetDir * x + (Vec2.Perpendicular(targetDir , -turnSign) * TurnRadius);
		Vec2 E = (C+D)*0.5f;

		Vec2 a1 = point + targetDir*x;

		// rotation is the sweep of the first arc from point to E. If its sign opposes the turn, it
		// is shifted by 360° into the turn direction. For turns over 90°, a further full circle in
		// the turn direction is added to the first arc's sweep.
		Angle rotation = Angle.AngleBetween(point - C, E - C);

		float radians;
		if(rotation.degrees * turnSign < 0.0f)
		{
			rotation = Angle.FromDegrees(rotation.degrees > 0.0f ?
				rotation.degrees - 360.0f : rotation.degrees + 360.0f);

			radians = Mathf.Abs(turnAngle.degrees) > 90.0f ?
				rotation.radian + turnSign * (Mathf.PI * 2.0f) : rotation.radian;
		}
		else radians = rotation.radian;

		if(inverse)
		{
			// In reverse order the second arc comes first and each sweep is negated, so the pieces
			// run from a1 back to point.
			maneuvers.Add(new Turn(a1, E, D, -(turnAngle - rotation).radian, TurnRadius));
			maneuvers.Add(new Turn(E, point, C, -(radians), TurnRadius));
		}
		else
		{
			maneuvers.Add(new Turn(point, E, C, radians, TurnRadius));
			maneuvers.Add(new Turn(E, a1, D, (turnAngle - rotation).radian, TurnRadius));
		}
		return a1;
	}

	/// <summary>
	/// Plans the turn backwards from throughPoint, so the unit passes throughPoint heading along
	/// targetDir. space is the length of the straight before it, and the return value becomes that
	/// straight's new end. If the arcs do not fit, an in-place turn at throughPoint is appended and
	/// that point is returned.
	/// </summary>
	Vec2 InsertAlignThroughPointManeuver(Vec2 prevPoint, Vec2 throughPoint, Vec2 currentDir, Vec2 targetDir, float space)
	{
		bool result;
		Vec2 nextPoint = InsertTurnToManeuver(throughPoint, prevPoint, -targetDir, -currentDir, space, true, out result);
		if(result)
			return nextPoint;

		InPlaceTurn turn = new InPlaceTurn(throughPoint, currentDir, targetDir, TurnRadius);
		maneuvers.Add(turn);
		return turn.exitPoint;
	}

	/// <summary>
	/// Moves arrivalPoint back by stopRange and returns the last route index to keep. Example:
	/// route (0,0),(50,0),(100,0) with stopRange 20. Index 1 lies 50 away, so the circle of radius
	/// 20 around (100,0) crosses that leg once at (80,0), which becomes the arrival, and 1 is
	/// returned.
	/// </summary>
	protected int CullRoute(float stopRange, Vec2 startPoint, bool moveOnly, ref Vec2 arrivalPoint)
	{
		int pathEnd = pathGenerator.currentPath.Count - 2;

		// A zero range keeps the whole route up to the point before the last.
		if(stopRange == 0.0f)
			return pathEnd;

		Vec2 lastPathPoint = arrivalPoint;
		for(int i = pathEnd; i >= 0; --i)
		{
			var p = pathGenerator.currentPath[i];
			// lastPathPoint is never reassigned, so every tested segment ends at the original
			// arrival point. A segment crossed zero or two times makes the loop go on to earlier
			// points.
			if( (arrivalPoint - p).magnitude >= stopRange)
			{
				pathEnd = i;
                var circle = new PathDriver.Circle(arrivalPoint, stopRange);
                var segment = new PathDriver.Segment(p, lastPathPoint);
				int intersections = circle.IntersectWith(segment, out var i1, out var i2);
				if( intersections != 1)
					continue;
				arrivalPoint = i1;
				return pathEnd;
			}
		}

		// No point lies far enough away: a move without alignment brakes, and the route collapses
		// to the start point.
		if(moveOnly)
			Brake();

		arrivalPoint = startPoint;
		return 0;
	}

	/// <summary>
	/// Builds the smoothed route. It turns toward the first waypoint, rounds each waypoint with an
	/// arc, and ends with a straight leg to the culled arrival. Then it adds any infinite ending,
	/// final alignment or spline.
	/// </summary>
	protected void GenerateManeuvers(float stopRange)
	{
		maneuvers.Clear();

		Vec2 currentPoint = (Vec2)unit.ServerPosition;

        // AttackLane legs carry SecondaryFree, which enables the lane correction in MoveTowards.
        bool infiniteKeepSpeed = unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AttackLane;

        if (pathGenerator.currentPath.Count >= 2)
		{
			Vec2 arrivalPoint = pathGenerator.currentPath[pathGenerator.currentPath.Count - 1];
			int pathEnd = CullRoute(stopRange, currentPoint, !currentCommand.command.IncludesAlignment(), ref arrivalPoint);

			Vec2 entryPoint = pathGenerator.currentPath[1];
			Vec2 currentDir = unit.ServerYaw.ToDir();
			// When reversing, the heading is flipped so the turns are planned for the direction of
			// travel.
			if(syncState.reverseProcessed)
				currentDir*=-1.0f;

			bool manouverAdded = false;
			bool firstTurnFlag = false;

			// The first turn may use up to the distance to the first waypoint. The loop then
			// rounds waypoint i-1 toward waypoint i for i up to pathEnd, plus one more pass toward
			// arrivalPoint. Example: pathEnd 3 runs i=2, 3 and 4.
			if((pathGenerator.currentPath.Count >= 3) && pathEnd > 0)
			{
				currentPoint = InsertTurnToManeuver(currentPoint, entryPoint, currentDir, (entryPoint - currentPoint).normalized, (entryPoint-currentPoint).magnitude, false, out firstTurnFlag);
				if(maneuvers.Count > 0)
					maneuvers[maneuvers.Count-1].GetExitDir(ref currentDir);

				for(int i=2; ; ++i)
				{
					Vec2 nextPoint = (i <= pathEnd ? pathGenerator.currentPath[i] :arrivalPoint);

					Maneuver turn = BuildTurnManeuver(currentPoint, entryPoint, nextPoint);

					if(turn == null)
					{
						Maneuver straight = new Maneuver(currentPoint, entryPoint);
                        if (infiniteKeepSpeed) straight.flags |= MovementFlags.SecondaryFree;
                        maneuvers.Add(straight);
						currentPoint = entryPoint;
						entryPoint = nextPoint;
						straight.GetExitDir(ref currentDir);
					}
					else
					{
						// Each corner adds the straight up to the arc's entry and then the arc;
						// travel continues from the arc's exit.
						Maneuver straightPart = new Maneuver(currentPoint, turn.entryPoint);
                        if (infiniteKeepSpeed) straightPart.flags |= MovementFlags.SecondaryFree;
                        maneuvers.Add(straightPart);
                        maneuvers.Add(turn);
						currentPoint = turn.exitPoint;
						entryPoint = nextPoint;
						turn.GetExitDir(ref currentDir);
					}

					if(i <= pathEnd)
						continue;

					break;
				}
				manouverAdded = (maneuvers.Count > 0);
			}
			else if( (arrivalPoint - currentPoint).sqrMagnitude > 0.1f)
			{
				entryPoint = arrivalPoint;

				currentPoint = InsertTurnToManeuver(currentPoint, entryPoint, currentDir, (entryPoint - currentPoint).normalized, (entryPoint-currentPoint).magnitude, false, out firstTurnFlag);
				if(maneuvers.Count > 0)
					maneuvers[maneuvers.Count-1].GetExitDir(ref currentDir);
				manouverAdded = true;
			}

			Maneuver last = null;
			if(manouverAdded)
			{
                // The closing straight ends at arrivalPoint, which by now is also entryPoint.
                last = new Maneuver(currentPoint, entryPoint);
                if (infiniteKeepSpeed) last.flags |= MovementFlags.SecondaryFree;
                maneuvers.Add(last);
				currentPoint = last.exitPoint;
				entryPoint = arrivalPoint;
				last.GetExitDir(ref currentDir);
			}

			// Infinite endings overwrite the flags of every maneuver with SecondaryFree alone.
			if(currentCommand.command.IncludesInfiniteEnd())
			{
				for(int i = 0, l = maneuvers.Count ; i < l ; i++)
					maneuvers[i].flags = MovementFlags.SecondaryFree;
				if(currentCommand.command.IncludesAlignment())
				{
					Vec2 alignmentDir = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
					// intParam 0 gives one endless drive-by loop. Otherwise intParam separate
					// loops are added, each tagged with its index so RegisterProgress reports the
					// overall share.
					if(currentCommand.command.intParam == 0)
					{
						InfiniteDriveBy infiniteDriveby = new InfiniteDriveBy(currentPoint, alignmentDir, currentCommand.command.range, TurnRadius);
						maneuvers.Add(infiniteDriveby);
					}
					else
					{
						for(int i = currentCommand.command.intParam, j = 0 ; j < i ; j++)
						{
							DriveBy driveby = new DriveBy(currentPoint, alignmentDir, currentCommand.command.range, TurnRadius);
							driveby.repeatCount = i;
							driveby.repeatIndex = j;
							maneuvers.Add(driveby);
						}
					}
				}
				else
				{
					// Without alignment, the route is replaced by one Turn around targetPoint at
					// radius range, sweeping intParam full circles from the unit's position.
					maneuvers.Clear();
					Turn targetTurn = new Turn((Vec2)unit.ServerPosition, (Vec2)unit.ServerPosition, (Vec2)currentCommand.command.targetPoint
						, Mathf.PI * 2.0f * currentCommand.command.intParam, currentCommand.command.range);
					targetTurn.repeatCount = 1;
					targetTurn.repeatIndex = 0;
					maneuvers.Add(targetTurn);
				}
			}
			else if( currentCommand.command.IncludesAlignment() || currentCommand.command.IncludesPath() )
			{
				Vec2 alignmentDir = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
				// A decelerating proxy turns in place at the end to face the target unit, the
				// attacked point or the command heading. Other proxies bend the last leg so they
				// pass through its end already aligned.
				if(CanProxyDecelerate())
				{
					if(currentCommand.command.targetUnit != null)
					{
						alignmentDir = (Vec2)currentCommand.command.targetUnit.ServerPosition - currentPoint;
						alignmentDir.Normalize();
					}
					else if(currentCommand.command.IsAttackingPoint())
					{
						alignmentDir = (Vec2)currentCommand.command.targetPoint - currentPoint;
						alignmentDir.Normalize();
					}
					if(syncState.reverseProcessed)
						alignmentDir*=-1;
					InPlaceTurn align = new InPlaceTurn(currentPoint, currentDir, alignmentDir, TurnRadius);
					currentPoint = align.exitPoint;
					maneuvers.Add(align);
				}
				else if( maneuvers.Count > 0)
				{
					Maneuver m = maneuvers[maneuvers.Count - 1];
					currentPoint = InsertAlignThroughPointManeuver(m.entryPoint, currentPoint, currentDir, alignmentDir, m.length);
					// The last leg is shortened to end where the alignment arcs begin.
					m.exitPoint = currentPoint;
					m.length = (m.exitPoint - m.entryPoint).magnitude;
				}
			}
		}

		if(currentCommand.explicitePath != null)
		{
			// The spline is appended after the approach, so it is followed from phase to
			// targetPhase once the unit reaches it.
			SplinePath splinePath = new SplinePath(currentPoint, currentCommand.explicitePath, currentCommand.phase, currentCommand.targetPhase);
			maneuvers.Add(splinePath);
		}
	}

	/// <summary>
	/// Uses the same culling as GenerateManeuvers but joins the waypoints with straight legs only:
	/// no turns, alignment, infinite ending or spline.
	/// </summary>
	void GenerateStraightManeuvers(float stopRange)
	{
		maneuvers.Clear();

		Vec2 currentPoint = (Vec2)unit.ServerPosition;

		bool infiniteKeepSpeed = unit.currentCommand != null && unit.currentCommand.commandType == UnitCommandType.AttackLane;

		if (pathGenerator.currentPath.Count >= 2)
		{
			Vec2 arrivalPoint = pathGenerator.currentPath[pathGenerator.currentPath.Count - 1];
			int pathEnd = CullRoute(stopRange, currentPoint, !currentCommand.command.IncludesAlignment(), ref arrivalPoint);

			Vec2 entryPoint = pathGenerator.currentPath[1];

			bool manouverAdded = false;


			if ((pathGenerator.currentPath.Count >= 3) && pathEnd > 0)
			{
				for(int i=2; ; ++i)
				{
					var nextPoint = (i <= pathEnd ? pathGenerator.currentPath[i] :arrivalPoint);

					var straight = new Maneuver(currentPoint, entryPoint);
                    if (infiniteKeepSpeed) straight.flags |= MovementFlags.SecondaryFree;
                    maneuvers.Add(straight);
                    currentPoint = entryPoint;
                    entryPoint = nextPoint;

					if(i <= pathEnd)
						continue;

					break;
				}

				manouverAdded = (maneuvers.Count > 0);

			}
			else if ((arrivalPoint - currentPoint).sqrMagnitude > 0.1f)
			{
				entryPoint = arrivalPoint;
				manouverAdded = true;
			}

			Maneuver last = null;
			if (manouverAdded)
			{
				last = new Maneuver(currentPoint, entryPoint);
                if (infiniteKeepSpeed) last.flags |= MovementFlags.SecondaryFree;
                maneuvers.Add(last);
				currentPoint = last.exitPoint;
				entryPoint = arrivalPoint;
			}

		}
	}


	/// <summary>
	/// Expects a two-point route and logs an error otherwise, still aiming at the last point. The
	/// start heading is flipped when reversing. With alignment, the end heading points toward
	/// targetPoint when there is a target unit and follows the command heading otherwise; without
	/// alignment it is the direct bearing.
	/// </summary>
	protected void GenerateDubinsManeuvers()
	{
		maneuvers.Clear();
		if( pathGenerator.currentPath.Count != 2 )
		{
			UnityEngine.Debug.LogError( "GenerateDubinsManeuvers: pathGenerator.currentPath.Count != 2" );
		}

		Vec2 currentPoint = (Vec2)unit.ServerPosition;
		Angle currentDir = unit.ServerYaw;
		if (syncState.reverseProcessed){
			currentDir += Angle.FromDegrees( 180.0f );
		}

		Vec2 arrivalPoint = pathGenerator.currentPath[pathGenerator.currentPath.Count - 1];
		Angle targetDir;
		if( currentCommand.command.IncludesAlignment() ){
			if( currentCommand.command.targetUnit != null ){
				targetDir = Angle.FromDir( (Vec2)currentCommand.command.targetPoint - arrivalPoint );
			}else{
				targetDir = Angle.FromDegrees( currentCommand.command.direction );
			}
		}
		else{
			targetDir = Angle.FromDir( arrivalPoint - currentPoint );
		}

		float turnRadius = prototype.turnRadius;
		List<OneDubinsPath> possiblePaths = new DubinsGeneratePaths().GetAllDubinsPaths( currentPoint, currentDir, arrivalPoint, targetDir, turnRadius );

		var levelLimits = MonoBehaviourSingletonEditMode<LevelLimits>.Instance;

		// The first candidate whose tangent points both lie inside the level limits is built, and
		// the rest are ignored.
		for( int i = 0, l = possiblePaths.Count; i < l; ++i ){
			var possiblePath = possiblePaths[i];

			if (!levelLimits.IsInside(possiblePath.tangent1) || !levelLimits.IsInside(possiblePath.tangent2))
				continue;

			unit.state.currentDriverState.currentPath = possiblePath;	//need to save the last path for the bots

			// Example: with dist 100 and R 20, driftDist is 7 and straightDist is 86. The first
			// leg is stretched along the bisector so its projection on the approach equals
			// driftDist. The second drift ends at arrival, rotating from ds to the target heading.
			if( possiblePath.pathType == DubinsPathType.Drift )
			{
				Vec2 toDestination = (arrivalPoint - currentPoint);
				Vec2 approachDir = toDestination.normalized;

				Vec2 headingDir = unit.ServerYaw.ToDir();
				Vec2 driftDir = (( approachDir + headingDir ) * 0.5f).normalized;

				float dist = toDestination.magnitude;
				float driftDist = Mathf.Min( dist * 0.5f, turnRadius * 0.35f ); // 0.35 requires angle 'phi' to be less than 70 degrees
				float straightDist = Mathf.Max( dist - driftDist * 2, 0 );

				float lengthTillDriftReadyDist = driftDist / Vec2.Dot( approachDir, driftDir );

				Vec2 driftEnd = currentPoint + driftDir * lengthTillDriftReadyDist;

				Vec2 ds = ( arrivalPoint - driftEnd ).normalized;

				maneuvers.Add( new Drift( currentPoint, driftEnd, headingDir, ds, turnRadius ) );
				if( straightDist > 0 )
					maneuvers.Add( new Maneuver( driftEnd, driftEnd + ds * straightDist ) );
				maneuvers.Add( new Drift( driftEnd + ds * straightDist, arrivalPoint, ds, targetDir.ToDir(), turnRadius) );
			}
			else
			{
				// The first arc lies on the circle beside the start; its sweep is arc length
				// divided by radius and is negative for right turns. Example: length1 31.4 with R
				// 20 gives ±1.57 rad.
				Vec2 center = possiblePath.segment1TurningRight ? DubinsMath.GetRightCircleCenterPos( currentPoint, currentDir.radian, turnRadius ) :
					DubinsMath.GetLeftCircleCenterPos( currentPoint, currentDir.radian, turnRadius );
				float phiAngle = possiblePath.length1/turnRadius;
				if (possiblePath.segment1TurningRight) phiAngle *= -1;
				maneuvers.Add( new Turn( currentPoint, possiblePath.tangent1, center, phiAngle, turnRadius ) );

				if( possiblePath.segment2Turning )
				{
					// The heading at tangent1 comes from the first circle's radius vector; the
					// middle circle is placed beside it.
					Vec2 dir = (Vec2)Vector3.Cross(center - possiblePath.tangent1, Vector3.up);
					if (possiblePath.segment2TurningRight) dir *= -1;
					Angle angle = Angle.FromDir(dir);
					Angle d2 = angle;
					Vec2 center2 = possiblePath.segment2TurningRight ? DubinsMath.GetRightCircleCenterPos(possiblePath.tangent1, d2.radian, turnRadius) :
						DubinsMath.GetLeftCircleCenterPos(possiblePath.tangent1, d2.radian, turnRadius);
					float duration2 = possiblePath.length2/turnRadius;
					if (possiblePath.segment2TurningRight) duration2 *= -1;
					maneuvers.Add( new Turn( possiblePath.tangent1, possiblePath.tangent2, center2, duration2, turnRadius ) );
				}
				else
					maneuvers.Add( new Maneuver( possiblePath.tangent1, possiblePath.tangent2 ) );

				// The last circle is placed from the arrival point and target heading, so the
				// final arc ends there facing targetDir.
				Vec2 center3 = possiblePath.segment3TurningRight ? DubinsMath.GetRightCircleCenterPos( arrivalPoint, targetDir.radian, turnRadius ) :
					DubinsMath.GetLeftCircleCenterPos( arrivalPoint, targetDir.radian, turnRadius );
				float duration3 = possiblePath.length3 / turnRadius;
				if (possiblePath.segment3TurningRight) duration3 *= -1;
				maneuvers.Add( new Turn( possiblePath.tangent2, arrivalPoint, center3, duration3, turnRadius ) );
			}
			return;
		}
		//Without this returns assertion about current path
		maneuvers.Add( new Maneuver( currentPoint, arrivalPoint ) );
	}

	protected void ResetPath()
	{
		pathGenerator.Reset();
		if(currentCommand != null)
			currentCommand.explicitePath = null;
	}

	protected void ResetManeuvers()
	{
		useManeuvers = false;
	}

	#region IDriverComponent implementation

	protected override void OnCommandChanged(CommandComparisonResult comparison)
	{
		base.OnCommandChanged(comparison);
		// Warships keep their route unless the command type changed or is related; every other
		// unit resets on any change.
		if(!unit.IsWarship() || Utils.HasAnyFlag(comparison, CommandComparisonResult.TypeChanged | CommandComparisonResult.TypesRelated))
			ResetPath();
	}

	#endregion

	#region Driving

	/// <summary>
	/// Distance from one marker to another across maneuvers. Example: lengths 10, 20 and 30 from
	/// (0, 0.5) to (2, 1.0) give 5+20+30=55. Any infinite maneuver in range makes the sum infinite.
	/// </summary>
	float GetManeuversLength(int startManeuver, float startParameter, int endManeuver, float endParameter)
	{
		if(startManeuver == endManeuver)
			return maneuvers[startManeuver].length * (endParameter - startParameter);

		float length = maneuvers[startManeuver].length * (1.0f - startParameter);
		for(int i = startManeuver + 1; i < endManeuver; ++i)
			length += maneuvers[i].length;


		length += maneuvers[endManeuver].length * endParameter;

		return length;
	}

	/// <summary>
	/// Orders markers by maneuver index first and by parameter second.
	/// </summary>
	bool IsMarkerEarlier(int idx1, float param1, int idx2, float param2)
	{
		if(idx1 < idx2)
			return true;
		else if(idx1 == idx2)
			return param1 < param2; 

		return false;
	}

	/// <summary>
	/// Time needed to cover step, from 0.5·a·t² + v·t − step = 0 with the proxy's acceleration and
	/// speed. result is treated as the number of roots, and the smallest non-negative one is kept.
	/// Example: a=2, v=10, step=11 gives roots 1 and -11, so the result is 1.
	/// </summary>
	float GetRemainingTime(float step)
	{
		if(step <= 0.0f) return 0.0f;

		float solution1;
		float solution2;
		var result = Utils.SolveQuadratic(0.5f * currentState.proxyAcceleration, currentState.proxySpeed, -step,
				out solution1, out solution2);

		if(result == 0) return 0.0f;
		if(result == 1) return Mathf.Max(solution1, 0.0f);

		if(solution1 < 0.0f)
			return Mathf.Max(solution2, 0.0f);
		if(solution2 < 0.0f)
			return Mathf.Max(solution1, 0.0f);

		return Mathf.Min(solution1, solution2);
	}
	protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart )
	{
		if( pathGenerator != null )
		{
			if(!UpdatePath( targetPoint, approachRange, alignment, forceRestart ))
				return;

			// Past the last maneuver the proxy is marked complete and not moved.
			if(currentManeuver >= maneuvers.Count)
			{
				SetProxyArriving(ArrivalState.Complete);
				return;
			}

			var currentPoint = currentState.driverProxy.position;
			var currentDir = currentState.driverProxy.rotation.ToDir();

			float step = stepRange;
			if(currentState.proxyArriving == ArrivalState.FreeMoving && !useManeuvers)
			{				
				// The braking point is the remaining length minus the stopping distance, or minus
				// the arrive distance for a non-decelerating proxy. Example: step 12, remaining 50
				// and stopping distance 45 give 5. The proxy moves 5, the other 7 is turned into
				// time, and UpdateProxySpeed gives the rest of this tick's step.
				var remainingManeuversLength = GetManeuversLength(currentManeuver, currentManeuverParameter, maneuvers.Count - 1, 1.0f);
				float break1p = CanProxyDecelerate() ? remainingManeuversLength - GetAccelerationRange(currentState.proxySpeed, 0, Acceleration) : 
					remainingManeuversLength - GetArriveDistance();

				if(break1p <= step)
				{
					step = Mathf.Max(break1p, 0.0f);
					if(step > 0.0f)
						Step(step, ref currentPoint, ref currentDir);

					var remainingTime = GetRemainingTime(stepRange - step);

					SetProxyArriving(ArrivalState.Arrive);
					step = UpdateProxySpeed(remainingTime);
				}
			}

			Step(step, ref currentPoint, ref currentDir);

			// On lane flags the proxy is pulled onto the line through the gunner's elevation
			// target along the current heading. Without a target, the previous correction is
			// reused.
			if(CheckMovementFlags(MovementFlags.SecondaryFree))
			{
                if (unit.primaryGunner != null && unit.primaryGunner.elevationControlTarget != null) {
					var segment = new Kite.Segment((Vec2)unit.primaryGunner.elevationControlTarget.ServerPosition, (Vec2)unit.primaryGunner.elevationControlTarget.ServerPosition + currentDir);
					var p = segment.Project(segment.WhereIsPointOnSegment(currentPoint));
					pathCorrection = p - currentPoint;
				}
				currentPoint += pathCorrection; 
			}
			else
				pathCorrection = Vec2.zero;

			var heading = Angle.FromDir(currentDir);

			currentState.driverProxy.rotation = heading;
			currentState.driverProxy.position = currentPoint;

			// Steering is separated while the current piece is an in-place turn or drift, which
			// set IndependentSteering.
			if(currentManeuver < maneuvers.Count)
				currentState.driverProxy.separateSteering = maneuvers[currentManeuver].CheckMovementFlags(currentManeuverParameter, MovementFlags.IndependentSteering);

			syncState.isMoving = true;
		}
	}

	/// <summary>
	/// Spends step across maneuvers. Example: lengths 10 and 20, at (0, 0.5) with step 12. The 5
	/// left on the first is used up, then 7 is taken on the second, ending at parameter 0.35.
	/// Pieces that are passed over are not evaluated, and the last one is stepped to its end before
	/// the index moves past it.
	/// </summary>
	protected void Step(float step, ref Vec2 currentPoint, ref Vec2 currentDir)
	{
		if(currentManeuver >= maneuvers.Count) return;

		while(step > 0.0f)
		{
			var remainingManeuverLength = maneuvers[currentManeuver].length * (1.0f - currentManeuverParameter);
			Maneuver currentManeuverReference = maneuvers[currentManeuver];

			if(step <= remainingManeuverLength)
			{
				currentManeuverReference.Step(step, ref currentManeuverParameter, out currentPoint, out currentDir);
				currentManeuverReference.RegisterProgress(unit.state, currentManeuverParameter);
			}
			else
			{
				if(currentManeuver == maneuvers.Count - 1)
				{
					currentManeuverReference.Step(remainingManeuverLength, ref currentManeuverParameter, out currentPoint, out currentDir);
					currentManeuverReference.RegisterProgress(unit.state, 1.0f);
				}
				
				currentManeuver++;
				currentManeuverParameter = 0.0f;

				if(currentManeuver >= maneuvers.Count) break;
			}
			step -= remainingManeuverLength;
			// The progress is copied into unit state on each pass.
			unit.state.currentDriverState.currentManeuver = currentManeuver;
			unit.state.currentDriverState.currentManeuverParameter = currentManeuverParameter;
		}
	}

	internal override bool CheckMovementFlags(MovementFlags flags)
	{
		// The base flags take priority; past the end of the list only those count.
		if(base.CheckMovementFlags(flags))
			return true;

		if(currentManeuver >= maneuvers.Count)
			return false;
		
		return maneuvers[currentManeuver].CheckMovementFlags(currentManeuverParameter, flags);
	}

	protected override bool HasArrived( out ArrivalResult state )
	{
		if( base.HasArrived( out state ) )
			return true;

		// A non-decelerating proxy is done once the proxy lies behind the unit along its heading
		// by more than the miss distance. With alignment, the alignment check must pass as well.
		if(currentState.proxyArriving != ArrivalState.FreeMoving && !CanProxyDecelerate())
		{
			Vec2 toProxy = currentState.driverProxy.position - (Vec2)unit.ServerPosition;
			Vec2 proxyHeading = currentState.driverProxy.heading;
			float dr = Vec2.Dot(toProxy, proxyHeading);
			float dr2 = toProxy.sqrMagnitude;

			if(dr < 0.0f && dr2 > targetMissDistanceNonDecelerating)
			{
				if(currentCommand.command.IncludesAlignment())
				{
					if(CheckCommandAlignment())
					{
						state = ArrivalResult.Arrived;
						return true;
					}
				}
				else
				{
					state = ArrivalResult.Arrived;
					return true;
				}
			}
		}

		return false;
	}

	#endregion

	#endregion

	private const float targetMissDistanceSqrNonDecelerating = targetMissDistanceNonDecelerating * targetMissDistanceNonDecelerating;

	#region Basic path elements

	/// <summary>
	/// A straight leg, and the base for every piece. The parameter runs from 0 to 1 over length;
	/// subclasses redefine how Step, exit heading and closest point read it.
	/// </summary>
	protected class Maneuver
	{
		internal Vec2 entryPoint;
		internal Vec2 exitPoint;
		internal Vec2 dir;
		internal float length;
		internal MovementFlags flags;

		internal int repeatCount;
		internal int repeatIndex = -1;

		internal ManeuverType maneuverType = ManeuverType.Straight;

		internal Maneuver(Vec2 entry, Vec2 exit)
		{
			entryPoint = entry;
			exitPoint = exit;
			dir = exitPoint - entryPoint;
			dir.Normalize();
			length = (exitPoint - entryPoint).magnitude;
		}

		protected Maneuver()
		{
		}

		internal virtual void Draw()
		{
			GameLogic.instance.debugDraw.DrawLine(entryPoint, exitPoint, Color.yellow);
		}
		
		/// <summary>
		/// Example: length 20, param 0.25, step 5 places the point 10 units from entry and sets
		/// param to 0.5.
		/// </summary>
		internal virtual void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			point = entryPoint + this.dir * (length * param + step);
			dir = this.dir;
			param += step / length;
		}

		/// <summary>
		/// A leg shorter than 0.001 keeps the incoming heading, because its own dir is meaningless.
		/// </summary>
		internal virtual void GetExitDir(ref Vec2 dir)
		{
			if(length > 0.001f)
				dir = this.dir;
		}

		internal virtual bool CheckMovementFlags(float param, MovementFlags flags)
		{
			return (this.flags & flags) != 0;
		}

		/// <summary>
		/// Example: repeatIndex 1, param 0.5 and repeatCount 4 report 0.375. Pieces with no repeat
		/// count report nothing.
		/// </summary>
		internal virtual void RegisterProgress(UnitState state, float param)
		{
			if(repeatCount > 0)
				state.currentCommandRepeatProgress = (repeatIndex + param)/(float) repeatCount;
		}

		/// <summary>
		/// The returned parameter comes straight from Kite.Segment, and OnPathComplete uses it as
		/// the resume parameter.
		/// </summary>
		internal virtual Vec2 GetClosestPoint(Vec2 from, out float param)
		{
			var line = new Kite.Segment(entryPoint, exitPoint);
			param = line.WhereIsPointOnSegment(from);
			return line.P1 + line.Direction * param;
		}
	}

	/// <summary>
	/// A circular arc. Here dir holds the unit radius from centre to entry, not a heading, and
	/// phiRad is the signed sweep, rotating by negative degrees.
	/// </summary>
	protected class Turn : Maneuver
	{
		internal Vec2 center;
		internal float radius;
		internal float phiRad;

		const float SEGMENT_LENGTH = 0.1f;

		protected Turn() : base() { }

		internal Turn(Vec2  entry, Vec2 exit, Vec2 center, float phiRad, float radius) : base(entry, exit)
		{
			maneuverType = ManeuverType.Curved;
			this.center = center;
			this.dir = entryPoint - center;
			this.dir.Normalize();
			this.phiRad = phiRad;
			this.radius = radius;
			this.length = Mathf.Abs(radius * phiRad);
		}

		internal override void Draw()
		{
			var prevDot = entryPoint;

			var param = 0.0f;
			while(param < 1.0f)
			{
				Vec2 dot; Vec2 dir;
				Step(SEGMENT_LENGTH, ref param, out dot, out dir);
				
				GameLogic.instance.debugDraw.DrawLine(prevDot, dot, Color.yellow);
				prevDot = dot;
			}

			GameLogic.instance.debugDraw.DrawLine(entryPoint, center, Color.red);
			GameLogic.instance.debugDraw.DrawLine(center, exitPoint, Color.blue);
		}
		
		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// Example: R 10, phiRad π/2, param 0.5 and step 3.14 give an arc of 0.785+0.314=1.099
			// rad, so param becomes 0.7. The heading is perpendicular to the radius, on the
			// sweep's side.
			float arcParam = param*this.phiRad + Mathf.Sign(phiRad) * step/this.radius;
			dir = Vec2.Rotate(this.dir, -arcParam * Mathf.Rad2Deg);
			point = center + dir*this.radius;
			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));

			param = arcParam/phiRad;
		}
		
		internal override void GetExitDir(ref Vec2 dir)
		{
			// Exit heading is the radius rotated by the whole sweep, turned perpendicular.
			dir = Vec2.Rotate(this.dir, -phiRad * Mathf.Rad2Deg);
			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
		}

		internal override Vec2 GetClosestPoint(Vec2 from, out float param)
		{
			var p = from - center;
			var entryDir = (p).normalized*radius;

			var phi = Angle.AngleBetween(dir, entryDir.normalized);
			
			float t = phi.radian;
			//	pseudo protection for cases phi is larger than allowed by phiRad
			if(t < 0.0f)
			{
				param = 0.0f;
				return entryPoint;
			}
			else if(t > phiRad)
			{
				param = 1.0f;
				return exitPoint;
			}

			param = t/phiRad;
			return center + entryDir;
		}
	}

	/// <summary>
	/// Figure-eight of two full circles on either side of the entry, with infinite length.
	/// Parameters below 0.5 lie on the right circle and the rest on the left; when a circle's
	/// parameter passes 1, the other circle is selected and stepped again.
	/// </summary>
	protected class Infinity : Maneuver
	{
		Turn right;
		Turn left;

		protected Infinity() : base() { }
		internal Infinity(Vec2 entry, Vec2 inDir, float radius) : base()
		{
			this.dir = inDir;
			this.length = float.PositiveInfinity;

			var r = Vec2.Perpendicular(inDir, 1.0f)*radius;

			this.right = new Turn(entry, entry, entry + r, Mathf.PI*2, radius);
			this.left = new Turn(entry, entry, entry - r, -Mathf.PI*2, radius);
		}

		internal override void Draw()
		{
			right.Draw();
			left.Draw();
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			var turnRight = param < 0.5f;

			var p = turnRight ? param*2.0f : param*2.0f-1;

			var pt = Vec2.zero;
			var d = Vec2.zero;

			bool getOut = true;
			while(getOut)
			{
				getOut = false;

				if(turnRight)
					right.Step(step, ref p, out pt, out d);
				else
					left.Step(step, ref p, out pt, out d);

				while(p > 1.0f)
				{
					turnRight = !turnRight;
					p--;
					getOut = true;
				}
			}

			point = pt;
			dir = d;
			param = p * 0.5f;
			if(!turnRight) param += 0.5f;
		}
		
		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = this.dir;
		}
	}

	/// <summary>
	/// Closed drive-by loop of six pieces: a straight pass along inDir of straight+2R, two turns
	/// that reverse direction, a straight back, and two turns returning to the entry. The two
	/// straights are stored as parameter intervals where SecondaryFree holds.
	/// </summary>
	protected class DriveBy : Maneuver
	{
		float fullLength = 0.0f;
		Maneuver[] segments = new Maneuver[6];

		protected DriveBy() : base() { }

		protected struct Interval
		{
			internal float min, max;
			internal bool CheckValue(float val){ return val >= min && val < max; }
		}

		Interval[] driveByIntervals = new Interval[2];

		internal DriveBy(Vec2 entry, Vec2 inDir, float straight, float radius) : base()
		{
			this.entryPoint = entry;
			this.exitPoint = entry + inDir * straight;
			this.dir = inDir;

			var right = Vec2.Perpendicular(inDir, 1.0f)*radius;

			segments[0] = new Maneuver(this.entryPoint, exitPoint + inDir*radius*2.0f);
			var start = segments[0].exitPoint + right;

			segments[1] = new Turn(segments[0].exitPoint, start + inDir*radius, start, Mathf.PI*0.5f, radius);
			segments[2] = new Turn(segments[1].exitPoint, segments[0].exitPoint + inDir*radius*2.0f,
				start + inDir*radius*2.0f, -Mathf.PI*1.5f, radius);

			segments[3] = new Maneuver(segments[2].exitPoint, entryPoint + inDir*radius*2.0f);

			var start2 = segments[3].exitPoint - right;
			segments[4] = new Turn(segments[3].exitPoint, start2 - inDir*radius, start2, Mathf.PI*0.5f, radius);
			segments[5] = new Turn(segments[4].exitPoint, entryPoint,
				start2 - inDir*radius*2.0f, -Mathf.PI*1.5f, radius);

			// Because fullLength sums the six pieces, segment lengths divided by it give the
			// parameter intervals below.
			for(int i = 0; i < segments.Length; ++i)
				fullLength += segments[i].length;

			driveByIntervals[0].min = 0.0f;
			driveByIntervals[0].max = segments[0].length / fullLength;
			driveByIntervals[1].min = (segments[0].length + segments[1].length + segments[2].length) / fullLength;
			driveByIntervals[1].max = driveByIntervals[1].min + segments[3].length / fullLength;

			length = fullLength;
		}

		internal override void Draw()
		{
			for(int i = 0; i < segments.Length; ++i)
				segments[i].Draw();
		}
		
		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// The absolute distance into the loop; only an infinite drive-by wraps it back by
			// whole laps.
			var l = param*fullLength + step;
			// Only the infinite drive-by (infinite length) wraps into the next lap; a finite one
			// ends at its full length.
			while(l > fullLength && float.IsPositiveInfinity(length))
				l -= fullLength;

			var segmentIdx = -1;
			float checkLength = 0.0f;

			GetProgress(l, ref segmentIdx, ref checkLength);
			var segmentParam = 0.0f;

			// clampedStep is the distance into the found segment. The piece is evaluated at that
			// distance, either from its start or from the parameter just behind it.
			var clampedStep = l - checkLength;
			if(step > clampedStep)
			{
				step = clampedStep;
			}
			else
				segmentParam = (clampedStep - step) / segments[segmentIdx].length;
			
			Vec2 p = Vec2.zero;
			Vec2 d = Vec2.zero;
			
			segments[segmentIdx].Step(step, ref segmentParam, out p, out d);

			point = p;
			dir = d;
			param = l/fullLength;
		}

		/// <summary>
		/// Progress is coarse: 0 on the first pass, 0.55 through the middle pieces and 1.05 on the
		/// last. Example: index 0 of 2 on segment 2 reports 0.275.
		/// </summary>
		internal override void RegisterProgress(UnitState state, float param)
		{
			if(repeatCount <= 0) return;
			var step = param*fullLength;

			var segmentIdx = -1;
			float checkLength = 0.0f;

			GetProgress(step, ref segmentIdx, ref checkLength);
			
			float p = (segmentIdx  > 3 ? 1.05f : (segmentIdx > 0 ? 0.55f : 0.0f));

			state.currentCommandRepeatProgress = (repeatIndex + p)/(float)repeatCount;
		}

		/// <summary>
		/// Finds the segment holding distance l and the distance before it. Example: lengths 10, 5,
		/// 15 and l=12 give index 1 and processed length 10.
		/// </summary>
		void GetProgress(float l, ref int segmentIdx, ref float processedLength)
		{
			float nextLength = 0.0f;

			while(l > fullLength)
				l -= fullLength;

			while(nextLength < l)
			{
				processedLength = nextLength;
				segmentIdx = (segmentIdx + 1) % segments.Length;
				nextLength += segments[segmentIdx].length;
			}
		}
		
		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = this.dir;
		}

		internal override bool CheckMovementFlags(float param, MovementFlags flags)
		{
			if(base.CheckMovementFlags(param, flags))
				return true;

			// Outside the straight passes, only a SecondaryFree query can still be true.
			if((flags & MovementFlags.SecondaryFree) == 0)
				return false;

			for(int i = 0; i < driveByIntervals.Length; ++i)
			{
				if(driveByIntervals[i].CheckValue(param))
					return true;
			}

			return false;
		}
	}

	/// <summary>
	/// The infinite length makes Step wrap laps and makes remaining-length sums infinite.
	/// </summary>
	protected class InfiniteDriveBy : DriveBy
	{
		internal InfiniteDriveBy(Vec2 entry, Vec2 inDir, float straight, float radius) : base(entry, inDir, straight, radius)
		{
			length = float.PositiveInfinity;
		}
	}

	/// <summary>
	/// Rotates the heading without moving. Its length R·|phi| makes the rotation take as long as
	/// driving the same arc, and it sets IndependentSteering.
	/// </summary>
	protected class InPlaceTurn : Maneuver
	{
		internal Angle phi;
		internal float radius;
		
		protected InPlaceTurn() : base() { }

		internal InPlaceTurn(Vec2 entry, Vec2 inDir , Vec2 outDir, float radius) : base()
		{
			phi = Angle.AngleBetween(inDir, outDir);
			this.radius = radius;
			length = Mathf.Abs(radius * phi.radian);
			entryPoint = entry;
			dir = inDir;
			exitPoint = entryPoint;

			flags |= MovementFlags.IndependentSteering;
		}

		internal override void Draw()
		{
            GameLogic.instance.debugDraw.DrawLine(exitPoint, exitPoint + dir * 5.0f, Color.magenta);
            GameLogic.instance.debugDraw.DrawLine(exitPoint, exitPoint + Vec2.Rotate(dir, phi.degrees) * 5.0f, Color.cyan);
            GameLogic.instance.debugDraw.DrawLine(entryPoint, exitPoint, Color.white);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			var arcParam = Angle.FromRadian(param*phi.radian + Mathf.Sign(phi.radian) * step/this.radius);
			dir = Vec2.Rotate(this.dir, -arcParam.degrees);
			// The point stays at entry; param is the share of phi already rotated.
			param = arcParam.degrees / phi.degrees;
			point = entryPoint;
		}
		
		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = Vec2.Rotate(this.dir, -phi.degrees);
		}
	}

	/// <summary>
	/// Follows the spline's vertebra polyline from startPhase to targetPhase, phases being
	/// fractions of its 2D length. A spline with fewer than two vertebrae leaves the piece empty
	/// with length 0.
	/// </summary>
	protected class SplinePath : Maneuver
	{
		internal SplineData spline;
		float pathLength = 0.0f;
		float maneuverLength = 0.0f;
		float startPhase;
		float targetPhase;

		bool executeLoop;

		protected SplinePath() : base() { }

		internal SplinePath(Vec2 entry, SplineData spline, float startPhase, float targetPhase) : base()
		{
			if(spline.GetVertebraCount() <= 1) return;
			this.spline = spline;
			var vertebra = spline.GetVertebra(spline.GetVertebraCount() - 1);

			this.entryPoint = entry;
			this.exitPoint = (Vec2)vertebra.point;
			this.dir = exitPoint - entryPoint;
			this.dir.Normalize();

			pathLength = spline.GetLength2D();
			this.startPhase = startPhase;

			// A negative target means ride to the end. On a looped spline that length is infinite
			// and laps repeat; otherwise it is the remaining share of the path.
			if(targetPhase < 0.0f)
			{
				this.targetPhase = 1.0f;
				executeLoop = spline.genericPropeties.loop;
				length = executeLoop == false ? ((1.0f - this.startPhase)*pathLength) : float.PositiveInfinity;
			}
			else
			{
				//	if the path is looped and the target is behind the current phase then 
				if(targetPhase > this.startPhase)
					this.targetPhase = targetPhase;
				else
					this.targetPhase = !spline.genericPropeties.loop ? startPhase + 1.0f / pathLength : 1.0f + targetPhase;
				
				length = (this.targetPhase - this.startPhase) * pathLength;
			}

			// Looping pieces step through the whole path per parameter unit.
			maneuverLength = executeLoop == false ? length : pathLength;
		}

		internal override void Draw()
		{
			var v1 = spline.GetVertebra(0);

			for(int i = 1, c = spline.GetVertebraCount(); i < c; ++i)
			{
				var v2 = spline.GetVertebra(i);
				GameLogic.instance.debugDraw.DrawLine(v1.point, v2.point, Color.yellow);
				v1 = v2;
			}
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// Absolute distance from the spline start, folded into one lap on looped splines. The
			// vertebra scan then interpolates inside the first segment whose cumulative distance2D
			// exceeds it.
			var l = startPhase * pathLength + param*maneuverLength + step;

			if(spline.genericPropeties.loop)
			{
				while(l > pathLength)
					l -= pathLength;
			}

			float v1Length = 0f;
			Vec2 v1Dot = (Vec2)spline.GetVertebra(0).point;
			Vec2 v2Dot = (Vec2)spline.GetVertebra(1).point;

			for(int i = 1, c = spline.GetVertebraCount(); i < c; ++i)
			{
				var v = spline.GetVertebra(i);

				v2Dot = (Vec2)v.point;

				if(v.distance2D > l)
					break;

				v1Dot = v2Dot;

				v1Length = v.distance2D;
			}

			dir = (v2Dot - v1Dot).normalized;
			point = v1Dot + dir * (l - v1Length);
			param += step/maneuverLength;

			if(executeLoop)
			{
				while(param > 1.0f)
					param -= 1.0f;
			}
		}

		/// <summary>
		/// Example: start 0.8, pathLength 200, param 0.5 and maneuverLength 80 give l=200, which is
		/// not folded, so the phase is 1.0.
		/// </summary>
		internal float GetCurrentPhase(float param)
		{
			var l = startPhase * pathLength + param*maneuverLength;
			if(spline.genericPropeties.loop)
			{
				while(l > pathLength)
					l -= pathLength;
			}

			return l/pathLength;			
		}
	}

	/// <summary>
	/// Slides in a straight line from entry to exit while the heading rotates from inDir to outDir.
	/// Both advance by the same fraction, and length is the longer of the arc and the line.
	/// Example: R 20 and 90° make 31.4 against a 10-unit line, so the slide lasts as long as 31.4
	/// units of travel.
	/// </summary>
	protected class Drift : Maneuver
	{
		internal Angle phi;
		internal float radius;
		Vec2 moveDir;
		Vec2 exitDir;
		float linearLength;

		protected Drift() : base() { }

		internal Drift( Vec2 entry, Vec2 exit, Vec2 inDir , Vec2 outDir, float radius) : base()
		{
			phi = Angle.AngleBetween( inDir, outDir );
			this.radius = radius;
			entryPoint = entry;
			dir = inDir;
			exitPoint = exit;
			moveDir = (exitPoint - entryPoint).normalized;
			linearLength = (exitPoint - entryPoint).magnitude;
			length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
			exitDir = outDir;

			flags |= MovementFlags.IndependentSteering;
		}

		internal override void Draw()
		{
            GameLogic.instance.debugDraw.DrawLine(entryPoint, exitPoint, ServerDebugDraw.TerrainSnap.All, Color.magenta);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			param += step/length;
			Angle arcParam = Angle.FromRadian( phi.radian * param );
			dir = Vec2.Rotate( this.dir, -arcParam.degrees);
			point = entryPoint + moveDir * (linearLength * param);
		}

		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = exitDir;
		}
	}


	#endregion

	#region LINE SEGMENT

	/// <summary>
	/// Endpoint pair used by Circle.IntersectWith in CullRoute.
	/// </summary>
	internal struct Segment
	{
		internal Vec2 p1;
		internal Vec2 p2;

		internal Segment(Vec2 p1, Vec2 p2)
		{
			this.p1 = p1;
			this.p2 = p2;
		}
	}
	#endregion
	#region CIRCLE

	internal partial struct Circle
	{
		internal Vec2 c;		//!< Center of circle
		internal float r;		//!< Radius of circle
		
		internal Circle(Vec2 c, float r)
		{
			this.c = c;
			this.r = r;
		}

		/// <summary>
		/// Crossings of the circle's edge with the segment: returns how many (0 to 2), i1 the one
		/// nearer p1 and i2 the other (zero when missing).
		/// </summary>
		internal int IntersectWith(Segment segment, out Vec2 i1, out Vec2 i2)
		{
			return new Kite.Circle(c, r).IntersectWith(new Kite.Segment(segment.p1, segment.p2), out i1, out i2);
		}
	}
	#endregion
}
