using UnityEngine;
using System.Collections.Generic;
using System.IO;
using Kite;

public class PathDriver2 : DriverBase
{
	/// <summary>
	/// Profiler sections counted in the server frame, opened and closed around the bodies of the
	/// methods they are named after.
	/// </summary>
	static Profiler.Section profileRequestLocalPath = new Profiler.Section("PathDriver2.RequestLocalPath", Profiler.Frame.Server);
	static Profiler.Section profileRefreshPrediction = new Profiler.Section("PathDriver2.RefreshPrediction", Profiler.Frame.Server);
	static Profiler.Section profileDetectCollisions = new Profiler.Section("PathDriver2.DetectCollisions", Profiler.Frame.Server);
	static Profiler.Section profileProcessStep = new Profiler.Section("PathDriver2.ProcessStep", Profiler.Frame.Server);
	/// <summary>
	/// The base maneuver is a straight segment from entryPoint to exitPoint, walked by a param that
	/// runs from 0 to 1 as the travelled fraction of length. Subclasses replace Step and GetExitDir
	/// with their own geometry but keep that param convention, so the driver's Step loop and
	/// GetManeuversLength can treat every kind alike.
	/// </summary>
	protected class Maneuver
	{
		internal Vec2 entryPoint;
		internal Vec2 exitPoint;
		internal Vec2 dir;
		internal bool reverse;
		internal float length;
		internal MovementFlags flags;
		/// <summary>
		/// Default bypassNode when none is given; -2 differs from the -1 that GenerateManeuvers
		/// takes as entryIndex for a route started from its first node.
		/// </summary>
		internal const int UNDEFINED_NODE = -2;

		/// <summary>
		/// maneuverID is set by RegisterManeuver from a counter that only grows, and localRouteID
		/// records which local path request produced the maneuver; RequestEvasionPath reuses the
		/// current local route only when that ID still matches.
		/// </summary>
		internal int maneuverID = 0;
		internal int localRouteID = 0;
        /// <summary>
        /// Turn sets priority 1 and every other kind keeps 0. A maneuver with priority above 0 ends
        /// GenerateManeuvers, keeps prediction going past the frame horizon, and is rolled back as
        /// a whole on collision, after which regeneration is capped at priority-1.
        /// </summary>
        protected int _priority = 0;
        internal int priority { get { return _priority; } }
		/// <summary>
		/// Index into localRoute of the node this maneuver leads toward; UpdateLocalPath resumes
		/// generation from it and RequestEvasionPath culls the route to the node before it.
		/// </summary>
		internal int bypassNode = UNDEFINED_NODE;
        /// <summary>
        /// Maneuvers that must not be split from this one on rollback; InsertTurnToManeuver links
        /// the second arc of a two-arc turn to the first, and CheckManeuverCleared refuses a
        /// rollback point sitting on a linked maneuver.
        /// </summary>
        List<Maneuver> linkedManeuvers = new List<Maneuver>();

		/// <summary>
		/// dir is the normalised heading and length the straight distance; equal entry and exit
		/// give length 0, which AddManeuver rejects.
		/// </summary>
		internal Maneuver(Vec2 entry, Vec2 exit, int bypassNode)
		{
			this.entryPoint = entry;
			this.exitPoint = exit;
			this.dir = exitPoint - entryPoint;
			this.dir.Normalize();
			this.length = (exitPoint - entryPoint).magnitude;
			this.bypassNode = bypassNode;
		}
		protected Maneuver()
		{
		}

		internal virtual void Draw(Color clr, float duration = 0f)
		{
			GameLogic.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, clr, duration, true);
			GameLogic.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)entryPoint+Vector3.up*1f, ServerDebugDraw.TerrainSnap.Point1, clr, duration, true);
			GameLogic.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)exitPoint+Vector3.up*1f, ServerDebugDraw.TerrainSnap.Point1, clr, duration, true);
		}

		/// <summary>
		/// The point is computed from param before it advances. Example: length 10, param 0.2, step
		/// 3 puts the point 5 along the segment and leaves param at 0.5.
		/// </summary>
		internal virtual void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			point = entryPoint + this.dir*(length*param + step);
			dir = this.dir;
			param += step / length;
		}
		/// <summary>
		/// Segments no longer than 0.001 leave the caller's heading unchanged, so a near-empty
		/// segment does not overwrite it with a degenerate direction.
		/// </summary>
		internal virtual void GetExitDir(ref Vec2 dir)
		{
			if (length > 0.001f)
			{
				dir = this.dir;
			}
		}
		/// <summary>
		/// param is ignored; the result is true when any of the requested flags is set on this
		/// maneuver.
		/// </summary>
		internal virtual bool CheckMovementFlags(float param, MovementFlags flags)
		{
			return (this.flags & flags) != 0;
		}
        internal void LinkManeuver(Maneuver man)
        {
            if (man == null)
                return;
            linkedManeuvers.Add(man);
        }
        /// <summary>
        /// Matches by reference; returns true when man is absent from the linked list, including
        /// when man is null and nothing null was linked.
        /// </summary>
        internal bool CheckNonLinkedManeuver(Maneuver man)
        {
            return linkedManeuvers.FindIndex(lm => lm == man) < 0;
        }
	}
	/// <summary>
	/// A circular arc about center with the given radius. Here dir holds the unit vector from
	/// center to entryPoint, not a heading, and phiRad is the signed swept angle, so length is the
	/// arc length |radius·phiRad|. Step rotates that radius vector and turns it perpendicular to
	/// get the travel heading.
	/// </summary>
	protected class Turn: Maneuver
	{
		internal Vec2 center;
		internal float radius;
		internal float phiRad;

		/// <summary>
		/// Arc length between the points used by Draw.
		/// </summary>
		const float	SEGMENT_LENGTH = 0.1f;

        protected Turn() { }

        internal Turn(Vec2 entry, Vec2 exit, Vec2 center, float phiRad, float radius, int bypassNode)
		{
			this.entryPoint = entry;
			this.exitPoint = exit;
			this.center = center;
			this.dir = entryPoint - center;
			this.dir.Normalize();
			this.phiRad = phiRad;
			this.radius = radius;
			this.bypassNode = bypassNode;
			this.length = Mathf.Abs(radius * phiRad);
			_priority = 1;
		}

		internal override void Draw(Color clr, float duration = 0f)
		{
			Vec2 point = this.entryPoint;
			// Draw relies on Step pushing param upward by SEGMENT_LENGTH of arc each pass until it
			// reaches 1.
			for(float param = 0f; param < 1f; )
			{
				Vec2 p, d;
				Step(SEGMENT_LENGTH, ref param, out p, out d);
				GameLogic.instance.debugDraw.DrawLine((Vector3)point, (Vector3)p, ServerDebugDraw.TerrainSnap.All, clr, duration, true);
				point = p;
			}
			GameLogic.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)center, ServerDebugDraw.TerrainSnap.All, Color.red, duration, true);
			GameLogic.instance.debugDraw.DrawLine((Vector3)center, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.blue, duration, true);
		}

		/// <summary>
		/// par is the swept angle in radians after this step, and Mathf.Rad2Deg converts it to degrees
		/// for Rotate. param is stored as a fraction of phiRad. Example: phiRad 1.0, radius 5,
		/// param 0.5, step 1 gives par 0.7 and param 0.7.
		/// </summary>
		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			float par = param * phiRad + Mathf.Sign(phiRad)*step/this.radius;
			dir = Vec2.Rotate(this.dir, -par * Mathf.Rad2Deg);
			point = center + dir*radius;
			// Turns the rotated radius vector into the tangent heading, on the side given by the
			// sign of phiRad, so left and right arcs both point along the direction of travel.
			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
			param = par / phiRad;
		}

		/// <summary>
		/// Applies the same rotation Step uses at the full angle phiRad, so the exit heading
		/// matches the heading Step reports at param 1.
		/// </summary>
		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = Vec2.Rotate(this.dir, -phiRad * Mathf.Rad2Deg);
			dir = Vec2.Perpendicular(dir, Mathf.Sign(phiRad));
		}
	}
	/// <summary>
	/// Rotates the heading about a fixed point: exitPoint equals entryPoint and the point never
	/// moves. length is the arc length radius·|phi|, so the turn still uses up travel distance and
	/// takes time like a turn of that radius.
	/// </summary>
	protected class InPlaceTurn: Maneuver
	{
		internal Angle phi;
		internal float radius;

        protected InPlaceTurn() { }

        internal InPlaceTurn(Vec2 entry, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
		{
			this.phi = Angle.AngleBetween(inDir, outDir);

			this.radius = radius;
			this.length = Mathf.Abs(radius * phi.radian);

			this.entryPoint = entry;
			this.dir = inDir;
			this.exitPoint = entryPoint;
			this.bypassNode = bypassNode;
		}

		internal override void Draw(Color clr, float duration = 0f)
		{
			GameLogic.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)(exitPoint + dir*5f), ServerDebugDraw.TerrainSnap.All, Color.magenta, duration, true);
			GameLogic.instance.debugDraw.DrawLine((Vector3)exitPoint, (Vector3)(exitPoint + Vec2.Rotate(dir, -phi.degrees)*5f), ServerDebugDraw.TerrainSnap.All, Color.cyan, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// param is kept as a fraction of phi in degrees. Example: phi 90°, radius 2 (length
			// π), param 0 and step π/2 give par π/4 rad, which is 45°, so param becomes 0.5.
			Angle par = Angle.FromRadian(param * phi.radian + Mathf.Sign(phi.radian)*step/this.radius);
			dir = Vec2.Rotate(this.dir, -par.degrees);
			param = par.degrees / phi.degrees;
			point = entryPoint;
		}

		internal override void GetExitDir(ref Vec2 dir)
		{
			dir = Vec2.Rotate(this.dir, -phi.degrees);
		}
	}

	/// <summary>
	/// Slides in a straight line from entryPoint to exitPoint while the heading rotates from inDir
	/// by phi in proportion to param. length is the larger of the arc length and the straight
	/// distance, so whichever takes longer sets the duration. Example: radius 5 and phi 90° give an
	/// arc of 7.85; with a 4-unit segment length is 7.85 and the point covers the 4 units over the
	/// same param range.
	/// </summary>
	protected class Drift: Maneuver
	{
		internal Angle phi;
		internal float radius;
		
        Vec2 moveDir;
        Vec2 exitDir;
        float linearLength;

        protected Drift() { }

        internal Drift(Vec2 entry, Vec2 exit, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
		{
			this.phi = Angle.AngleBetween(inDir, outDir);
			this.radius = radius;

            this.entryPoint = entry;
            this.dir = inDir;
			this.exitPoint = exit;
            this.moveDir = (exitPoint - entryPoint).normalized;
            this.linearLength = (exitPoint - entryPoint).magnitude;
            this.length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
			this.bypassNode = bypassNode;
            this.exitDir = outDir;
		}

		internal override void Draw(Color clr, float duration = 0f)
		{
			GameLogic.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.magenta, duration, true);
		}

		internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
		{
			// Unlike the base segment, param is advanced before the point is computed, so the
			// returned point and heading belong to the new param.
			param += step / length;
			Angle par = Angle.FromRadian(phi.radian * param);
			dir = Vec2.Rotate(this.dir, -par.degrees);
            point = entryPoint + moveDir * (linearLength * param);
        }

		internal override void GetExitDir(ref Vec2 dir)
		{
            dir = exitDir;
		}
	}
    /// <summary>
    /// Same geometry and stepping as Drift; InsertCompositeTurnToManeuver builds it for short,
    /// sharp turns, and it is drawn in red instead of magenta.
    /// </summary>
    protected class InverseDrift : Maneuver
    {
        internal Angle phi;
        internal float radius;

        Vec2 moveDir;
        Vec2 exitDir;
        float linearLength;

        protected InverseDrift() { }

        internal InverseDrift(Vec2 entry, Vec2 exit, Vec2 inDir, Vec2 outDir, float radius, int bypassNode)
        {
            this.phi = Angle.AngleBetween(inDir, outDir);
            this.radius = radius;

            this.entryPoint = entry;
            this.dir = inDir;
            this.exitPoint = exit;
            this.moveDir = (exitPoint - entryPoint).normalized;
            this.linearLength = (exitPoint - entryPoint).magnitude;
            this.length = Mathf.Max(Mathf.Abs(radius * phi.radian), linearLength);
            this.bypassNode = bypassNode;
            this.exitDir = outDir;
        }

        internal override void Draw(Color clr, float duration = 0f)
        {
            GameLogic.instance.debugDraw.DrawLine((Vector3)entryPoint, (Vector3)exitPoint, ServerDebugDraw.TerrainSnap.All, Color.red, duration, true);
        }

        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            param += step / length;
            Angle par = Angle.FromRadian(phi.radian * param);
            dir = Vec2.Rotate(this.dir, -par.degrees);
            point = entryPoint + moveDir * (linearLength * param);
        }

        internal override void GetExitDir(ref Vec2 dir)
        {
            dir = exitDir;
        }
    }

    /// <summary>
    /// Walks a SplineData by 2D distance along its vertebrae. startPhase and targetPhase are
    /// fractions of pathLength, and param is the travelled fraction of maneuverLength.
    /// </summary>
    protected class SplinePath : Maneuver
    {
        internal SplineData spline;
        float pathLength;
        float maneuverLength;
        float startPhase;
        float targetPhase;
        bool executeLoop;

        protected SplinePath() { }

        internal SplinePath(Vec2 entry, SplineData spline, float startPhase, float targetPhase)
        {
            // With fewer than two vertebrae every field stays at its default, including spline
            // null and length 0.
            if (spline.GetVertebraCount() <= 1)
                return;
            this.spline = spline;
            SplineData.Vertebra lastVertebra = spline.GetVertebra(spline.GetVertebraCount() - 1);
            this.entryPoint = entry;
            this.exitPoint = (Vec2)lastVertebra.point;
            this.dir = exitPoint - entryPoint;
            this.dir.Normalize();
            this.pathLength = spline.GetLength2D();
            this.startPhase = startPhase;
            // A negative targetPhase means run to the end of the spline; on a looped spline length
            // becomes infinite and param wraps each lap instead of finishing.
            if (targetPhase < 0)
            {
                this.targetPhase = 1f;
                executeLoop = spline.genericPropeties.loop;
                length = executeLoop ? float.PositiveInfinity : (1f - this.startPhase) * pathLength;
            }
            else
            {
                // A target not ahead of the start wraps on a looped spline: start 0.8 and target
                // 0.3 give 1.3 and length 0.5·pathLength. On an open spline the target becomes
                // start plus 1/pathLength, which makes length 1.
                if (targetPhase > this.startPhase)
                    this.targetPhase = targetPhase;
                else
                    this.targetPhase = spline.genericPropeties.loop ? 1f + targetPhase : startPhase + 1 / pathLength;
                length = (this.targetPhase - this.startPhase) * pathLength;
            }
            // maneuverLength is the distance that param 1 stands for: one lap when looping
            // forever, otherwise the maneuver length.
            maneuverLength = executeLoop ? pathLength : length;
        }

        internal override void Draw(Color clr, float duration = 0f)
        {
            SplineData.Vertebra prev = spline.GetVertebra(0);
            for (int i = 1, count = spline.GetVertebraCount(); i < count; i++)
            {
                SplineData.Vertebra v = spline.GetVertebra(i);
                GameLogic.instance.debugDraw.DrawLine(prev.point, v.point, clr, duration, true);
                prev = v;
            }
        }

        internal override void Step(float step, ref float param, out Vec2 point, out Vec2 dir)
        {
            // stepDistance is the absolute distance along the spline after this step; on a looped
            // spline it is wrapped back into one lap.
            float stepDistance = startPhase * pathLength + param * maneuverLength + step;
            if (spline.genericPropeties.loop)
                while (stepDistance > pathLength)
                    stepDistance -= pathLength;
            float prevDist = 0;
            // The loop below stops at the first vertebra whose distance2D exceeds stepDistance;
            // vertPoint then holds the start of that segment and prevDist its distance. Example:
            // vertebrae at distances 0, 4 and 10 with stepDistance 6 stop at the third, so the
            // point lies 2 units past the second vertebra toward the third.
            Vec2 prevPoint = (Vec2)spline.GetVertebra(0).point, vertPoint = (Vec2)spline.GetVertebra(0).point, nextVertPoint = (Vec2)spline.GetVertebra(1).point;
            for (int i = 1, count = spline.GetVertebraCount(); i < count; i++)
            {
                SplineData.Vertebra nextVert = spline.GetVertebra(i);
                nextVertPoint = (Vec2)nextVert.point;
                if (nextVert.distance2D > stepDistance)
                    break;
                prevPoint = vertPoint;
                vertPoint = nextVertPoint;
                prevDist = nextVert.distance2D;
            }
            // If stepDistance passes the last vertebra the loop ends with vertPoint equal to
            // nextVertPoint, so the heading falls back to the last segment's direction and the
            // point is extended along it.
            dir = nextVertPoint - vertPoint;
            if (dir.magnitude > 0f)
                dir = dir.normalized;
            else
                dir = (nextVertPoint - prevPoint).normalized;
            point = vertPoint + dir * (stepDistance - prevDist);
            param += step / maneuverLength;
            // Wrapping param keeps it in 0 to 1 for the endless loop maneuver; other spline
            // maneuvers let it reach 1 so the driver's Step loop moves on.
            if (executeLoop)
                while (param > 1f)
                    param -= 1f;
        }
        /// <summary>
        /// Uses the same distance formula as Step without the step, and returns the position as a
        /// fraction of the spline length.
        /// </summary>
        internal float GetCurrentPhase(float param)
        {
            float stepDistance = startPhase * pathLength + param * maneuverLength;
            if (spline.genericPropeties.loop)
                while (stepDistance > pathLength)
                    stepDistance -= pathLength;
            return stepDistance / pathLength;
        }
    }

	/// <summary>
	/// One node of a unit's route along a group path: sourceNode is the shared group node and
	/// targetNode the unit's own offset point. Nodes interpolated by BuildGlobalRouteFromGroupRoute
	/// start unvalidated and are projected on first read in GetGlobalRoutePoint.
	/// </summary>
	struct GroupPathData
	{
		internal Vec2 sourceNode;
		internal Vec2 targetNode;
		internal bool validated;

		internal GroupPathData(Vec2 source, Vec2 target, bool valid)
		{
			sourceNode = source;
			targetNode = target;
			validated = valid;
		}
	}

	//Requested path data
	Vector3 lastTargetPoint;
	/// <summary>
	/// Start position, heading and reverse state of the last local path request; OnPathComplete
	/// rebuilds maneuvers from them once the result arrives.
	/// </summary>
	Vec2 lastLocalTarget, lastLocalHeading;
	bool lastReverse;
	float lastTargetApproachRange;
	Angle lastAlignment;

	/// <summary>
	/// Set while maneuvers from an older path remain to be driven while a new path is pending;
	/// UpdateGlobalPath returns it so movement continues, and ProcessStep and ValidateArrive skip
	/// arrival checks while it is set.
	/// </summary>
	bool useManeuvers;
	bool globalRouteValid;
	bool globalTargetReached;
	/// <summary>
	/// Nodes of the global route for pathfinder-based commands; group and spline commands read
	/// their nodes from groupPathData and the spline, and this array is left empty.
	/// </summary>
	Vec2[] globalRoute;
	Vec2 localTarget;

	List<Vec2> localRoute = new List<Vec2>(); // współrzędne mijanych węzłów (wierzchołków)
	/// <summary>
	/// Incremented on each RequestLocalPath that reaches the path request; AddManeuver stamps it on
	/// new maneuvers.
	/// </summary>
	int localRouteID = 0;
	/// <summary>
	/// Each holds the pair of route indices: x the current global node, y the node last used for a
	/// local request. The mainCommand and any other current command have separate pairs, chosen by
	/// the two properties below.
	/// </summary>
	Utils.Coordinates mainCommandGlobalRouteData;
	Utils.Coordinates currentCommandGlobalRouteData;
	/// <summary>
	/// Compared by reference with the command's group path to skip rebuilding the same route.
	/// </summary>
	List<Vec2> groupPathCache; //reference to use cache
	List<GroupPathData> groupPathSource = new List<GroupPathData>();
	List<GroupPathData> groupPathData = new List<GroupPathData>();
	List<ServerUnit> markedUnits = new List<ServerUnit>();
	/// <summary>
	/// Set when CullRoute found the target inside the stop range on the local route; it makes
	/// IsLocalRouteAtEnd true even when global nodes remain.
	/// </summary>
	bool localRouteCulled;
	MovementGroup.RoutePointRequester globalRoutePointRequester;
	MovementGroup.RoutePointRequester explicitePathPointRequester;
	/// <summary>
	/// localPathRange is how far ahead a local target is placed; targets farther than
	/// localPathCullRange (36) are pulled back to 30. localPathMaxRange limits the local path
	/// search and the distance within which other units are marked on the blockmap.
	/// </summary>
	const float localPathRange = 30f;
	const float minLocalPathRange = 9.900001f;
	const float localPathMaxRange = 45f;
	const float localPathCullRange = 36f;
	const float localPathCullRangeSqr = localPathCullRange * localPathCullRange;
	const float localPathAcceptableThreshold = 1f;
	/// <summary>
	/// Largest gap allowed between group route nodes before BuildGlobalRouteFromGroupRoute inserts
	/// interpolated nodes.
	/// </summary>
	internal const float globalRouteResolution = 22.5f;
	const float localPathValidThresholdSqr = 0.00001f;
	/// <summary>
	/// turnThreshold is the smallest turn in degrees that creates a maneuver; turnMax caps arc
	/// turns when the proxy can decelerate. Turns wider than reverseAngleThreshold degrees toward a
	/// node closer than 5 units (the square root of 25) become an InverseDrift.
	/// </summary>
	const float turnThreshold = 0.2f;
	const float turnMax = 80f;
	const float reverseAngleThreshold = 90f;
	const float reverseRangeThresholdSqr = 25f;

	/// <summary>
	/// Maneuvers stay ordered by rising maneuverID: CleanupManuevers removes them from the front
	/// and CommitRollBack from the back.
	/// </summary>
	protected List<Maneuver> maneuvers = new List<Maneuver>(); // lista manewrów wygenerowanych dla local-route
	int nextManeuverID = 1;
	/// <summary>
	/// Countdown before the next local path request; RequestLocalPath subtracts
	/// arriveSpeedThreshold from it on each call until it reaches 0.
	/// </summary>
	float nextRetryTime = 0f;
	const float retryInterval = 1f;
	const float fallbackRetryInterval = 3f;
	/// <summary>
	/// Thresholds on retryCounter used by GenerateManeuvers when a local route yields no maneuvers;
	/// see its retry policy.
	/// </summary>
	const int initialRetryCount = 2;
	const int normalRetryCount = 5;
	const int emergencyRetryCount = 10;
	int retryCounter = 0;
	bool localRouteCompleted = false;
	bool maneuversDropped = false;

	/// <summary>
	/// A negative correction equal to half a surface-map block's diagonal, (0.5 /
	/// surfaceMapScale)·√2; with scale 1 it is about -0.707. SizeToCollisionRadius adds it to
	/// shrink radii.
	/// </summary>
	float collisionRadiusModifier = -(0.5f / TerrainManager.Instance.surfaceMapScale) * Mathf.Sqrt(2.0f);

    // Predykcja
    const int predictionStorage = 70;
	/// <summary>
	/// Number of frames of prediction kept ahead of followCursor.
	/// </summary>
	const int predictionFrames = 45;
	/// <summary>
	/// On a collision outside a priority maneuver, prediction is rolled back to this many frames
	/// before the collision.
	/// </summary>
	const int collisionRollbackFrames = 15;
	/// <summary>
	/// Frames before the collision at which a decelerating proxy must be stopped.
	/// </summary>
	const int minimumPauseFrames = 3;
	/// <summary>
	/// The pause constants are frame delays added to a collision frame before it is evaluated or an
	/// evasion path is requested.
	/// </summary>
	const int predictionPauseFrames = 3;
	const int predictionPauseFramesWait = 2;
	const int predictionPauseFramesWaitEvasion = 7;
	const int predictionPauseFramesDesync = 12;
	const int predictionPauseMaxWait = 60;
	/// <summary>
	/// Frames after evasionFrame during which GetEvasionTarget still reports evasionTarget.
	/// </summary>
	const int evasionDuration = 80;
	const int collisionExpirationTimeout = 100;
	/// <summary>
	/// Consecutive collisions with the same unit allowed before this driver evades it even though
	/// that unit is evading this one.
	/// </summary>
	const int cascadeEvasionMaxIgnore = 3;
	/// <summary>
	/// followCursor is the prediction for the unit's current frame and buildCursor the last one
	/// built; they are the same node when no prediction lies ahead.
	/// </summary>
	ProxyInfo followCursor = null;
	ProxyInfo buildCursor = null;

	/// <summary>
	/// A free list of ProxyInfo nodes linked through next. Nodes handed out are linked into a
	/// driver's chain through previous and next; GameLogic.instance.predictionPool is the instance
	/// this driver uses.
	/// </summary>
	public class PredictionPool
	{
		ProxyInfo predictionPool = null;
		int poolSize = 0;
		int freeCount = 0;

		public int PoolSize { get { return poolSize; } }
		public int FreeCount { get { return freeCount; } }

		void ReturnPredictionToPool(ProxyInfo pi)
		{
			if (predictionPool == null) pi.next = null; else pi.next = predictionPool;
			predictionPool = pi;
			freeCount++;
		}

		/// <summary>
		/// When the list is empty a new node is made and counted in both totals, so the freeCount
		/// decrement below leaves freeCount unchanged.
		/// </summary>
		ProxyInfo GetNextBlankPrediction()
		{
			ProxyInfo pi = predictionPool;
			if (pi == null)
			{
				pi = new ProxyInfo();
				poolSize++;
				freeCount++;
			}
			predictionPool = pi.next;
			pi.previous = null;
			pi.next = null;
			freeCount--;
			return pi;
		}

		/// <summary>
		/// Walks backward through previous from the node before `before` and frees each one.
		/// Pushing a node overwrites only its next, so the backward walk is unaffected; `before` is
		/// then cut from the freed chain.
		/// </summary>
		internal void ReturnPredictionsToPool(ProxyInfo before)
		{
			for (ProxyInfo pi = before.previous; pi != null; pi = pi.previous)
			{
				ReturnPredictionToPool(pi);
			}
			before.previous = null;
		}

		/// <summary>
		/// Frees the whole chain up to and including `before`; OnDestroy passes the last node.
		/// </summary>
		internal void ReturnAllPredictionsToPool(ProxyInfo before)
		{
			ReturnPredictionsToPool(before);
			ReturnPredictionToPool(before);
		}

		/// <summary>
		/// After a node, an existing next node is handed back as it is, for the caller to overwrite
		/// with CopyFrom; a new node is linked in only at the tail. With after null, a detached
		/// node comes from the pool.
		/// </summary>
		internal ProxyInfo GetNextBlankPrediction(ProxyInfo after)
		{
			if (after == null)
			{
				return GetNextBlankPrediction();
			}
			if (after.next == null)
			{
				ProxyInfo pi = GetNextBlankPrediction();
				after.next = pi;
				pi.previous = after;
			}
			return after.next;
		}
	}

	/// <summary>
	/// The collision being handled, or none when IsAvailable is false. Frame fields use -1 for
	/// unset: collisionFrame is when contact was predicted, evaluationFrame when to re-check it,
	/// evasionFrame when to request an evasion path and stopFrame when the proxy must be stopped.
	/// maneuverIdx is set only for a collision inside a priority maneuver, which is then rolled
	/// back whole.
	/// </summary>
	struct CollisionInfo
	{
		internal ServerUnit unit, _lastUnit;
		internal bool staticObject, evade, processed;
		internal Vec2 point;
		internal Vec2 evasionPoint;
		internal ServerUnit connectedUnit;
		internal Vec2 connectedEvasionPoint;
		internal int collisionFrame, collisionPreventionFrame;
		internal int maneuverIdx;
		internal Maneuver maneuverInfo;
		internal int maxManeuverPriority;
		internal int evasionFrame;
		internal Vec2 entryPosition;
		internal Vec2 entryVelocity;
		internal int evaluationFrame;
		internal float collisionSpeed;
		internal int stopFrame;
		internal int decelerationFrames;
		internal int ignoreCounter;

		/// <summary>
		/// Leaves _lastUnit and ignoreCounter alone so the count of repeat collisions with one unit
		/// survives resets.
		/// </summary>
		internal void Reset()
		{
			unit = null;
			staticObject = false;
			evade = false;
			collisionFrame = -1;
			evaluationFrame = -1;
			maneuverIdx = -1;
			maneuverInfo = null;
			maxManeuverPriority = int.MaxValue;
			processed = false;
			collisionSpeed = 0f;
			stopFrame = -1;
			decelerationFrames = 0;
			connectedUnit = null;
		}

		internal bool IsAvailable()
		{
			return unit != null || staticObject;
		}

		internal bool NeedsProcessing()
		{
			return IsAvailable() && !processed;
		}

		/// <summary>
		/// Copies the new collision over the stored one while keeping a count of consecutive
		/// updates naming the same unit. A different unit, or null, resets the count to 0. Example:
		/// the same unit five times in a row gives counts 0 to 4, and from 4 on
		/// PreventCascadeEvasion's limit of 3 is exceeded.
		/// </summary>
		internal static void Update(CollisionInfo newInfo, ref CollisionInfo persistentInfo)
		{
			ServerUnit newUnit = newInfo.unit;
			int newIgnoreCounter = persistentInfo.ignoreCounter;
			if (newUnit == persistentInfo._lastUnit)
				newIgnoreCounter++;
			else
				newIgnoreCounter = 0;

			persistentInfo = newInfo;
			persistentInfo._lastUnit = newUnit;
			persistentInfo.ignoreCounter = newIgnoreCounter;
		}
	}

	CollisionInfo lastCollision;
	
	/// <summary>
	/// Flags passed through the rollback helpers to CommitRollBack; RePredictFromCursor passes
	/// KeepManeuvers.
	/// </summary>
	[System.FlagsAttribute]
	enum RollbackFlags
	{
		None,
		KeepManeuvers = 0x1,
	}
	
    /// <summary>
    /// MaximumUnitSize bounds the radius of the neighbour search in DetectCollisions and
    /// PreUpdateMovement, and MaximumGroundUnitDistance widens it when predicting.
    /// </summary>
    const float MaximumUnitSize = 7f; // Meters
    const float MaximumGroundUnitSpeedKph = 28f; // kilometers per hour
    const float MaximumGroundUnitDistance = 17.5f;
    /// <summary>
    /// Degrees per step a towed unit's orientation may move toward its hitch, and the degrees used
    /// for the single adjustment step when the towing unit has no new predictions.
    /// </summary>
    const float towAngleLimit = 50f;
    const float towAngleAdjust = 60f;

	/// <summary>
	/// Unit this driver last chose to evade, with the frame of that choice; other drivers read it
	/// through GetEvasionTarget.
	/// </summary>
	ServerUnit evasionTarget = null;
	int evasionFrame = 0;

	/// <summary>
	/// Subscribes OnPathComplete to path results and stores the point requester once so repeated
	/// projections don't allocate a new delegate. Towing hook and rod positions are stored in
	/// skeleton-local space by undoing the skeleton rotation, so UpdateTowing can rotate them by
	/// the unit's orientation.
	/// </summary>
	internal override void ServerStart(ServerUnit unit, DriverInfo proto)
	{
		base.ServerStart(unit, proto);
		pathGenerator.pathReady += OnPathComplete;
		globalRoutePointRequester = GetGlobalRoutePoint; // reduce object allocation on lots of path requests
		VehicleServerModel vsm = unit.serverModel as VehicleServerModel;
		if (vsm != null)
		{
			if (vsm.slaveTowingHook != null)
			{
				slavetowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.slaveTowingHook.position - vsm.serverSkeleton.position);
			}
			if (vsm.masterTowingHook != null)
			{
				_towingValid = true;
				mastertowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.masterTowingHook.position - vsm.serverSkeleton.position);
			}
			if (vsm.towingRod != null)
			{
				if (vsm.slaveTowingHook == null)
				{
					Debug.LogError(">>>>> No slave hook found for rod in " + unit.prototype.name);
				}
				else
				{
					towingRodValid = true;
					// With a rod, the slave hook offset is measured from the rod instead of the
					// skeleton, so UpdateTowing chains hook, rod pivot and body.
					towingRodOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.towingRod.position - vsm.serverSkeleton.position);
					slavetowingOffset = Quaternion.Inverse(vsm.serverSkeleton.rotation) * (vsm.slaveTowingHook.position - vsm.towingRod.position);
				}
			}
		}
	}

    /// <summary>
    /// Sizes up to 1 give 0.5; larger sizes give half the size plus the negative block correction.
    /// Example: size 4 with a correction of -0.707 gives 1.293.
    /// </summary>
    float SizeToCollisionRadius(float sizeInMeters)
    {
        if (sizeInMeters <= 1f)
            return 0.5f;
        return sizeInMeters * 0.5f + collisionRadiusModifier;
    }

	/// <summary>
	/// Snaps a position to the blockmap cell grid for the given unit size, so collision tests
	/// compare cell positions.
	/// </summary>
	Vec2 SnapToBlock(Vec2 pos, float unitSize)
	{
		return TerrainManager.Instance.surfaceMap.blockMap.SnapToBlock(pos, unitSize);
	}

    /// <summary>
    /// The first result after a reset builds the global route; later results are local path
    /// segments. A local result counts as reconnected when its last point lies within the arrival
    /// tolerance (at least 1) of localTarget, which moves the current global index up to the
    /// processed one; otherwise pathLost makes GetNextRouteTarget project the unit back onto the
    /// route.
    /// </summary>
    void OnPathComplete()
	{
		OnCommandProcessed();
		if (globalRoute == null)
		{
			GenerateGlobalRoute(pathGenerator.currentPath, lastTargetApproachRange);
		}
		else
		{
			int pathCount = pathGenerator.currentPath.Count;
			float thresholdSqr = Utils.Sqr(Mathf.Max(1f, currentCommand.command.arrivalTolerance));
			bool reconnected = false;
			if (pathCount > 1)
			{
				Vec2 delta = localTarget - pathGenerator.currentPath[pathCount-1];
				if (delta.sqrMagnitude < thresholdSqr)
				{
					currentGlobalRouteIndex = processedGlobalRouteIndex;
					currentCommand.pathLost = false;
					reconnected = true;
				}
			}
			if (!reconnected && currentCommand != null)
			{
				currentCommand.pathLost = true;
			}
			bool anyPath = false;
			if (pathCount > 1)
			{
				// A result is used when the search completed or when it is a partial path whose
				// end differs from its start; otherwise the local route is emptied.
				anyPath = (pathGenerator.currentPath[pathCount-1] - pathGenerator.currentPath[0]).sqrMagnitude > localPathValidThresholdSqr;
			}
			if (pathGenerator.PathResult == PathGenerator.Result.Complete || anyPath)
				GenerateLocalRoute(pathGenerator.currentPath, lastTargetApproachRange);
			else
				localRoute.Clear();
			// Local routes that don't end the journey are shortened, so the next request starts
			// before this one's end.
			if (!IsLocalRouteAtEnd())
            {
                ShortenPath();
            }
			localRouteCompleted = false;
			maneuversDropped = false;
            // Maneuvers start from the state saved at request time with entryIndex -1. A pending
            // collision caps priority, so a turn that was rolled back is rebuilt as drifts or
            // in-place turns.
            GenerateManeuvers(lastLocalTarget, lastLocalHeading, lastReverse, -1, lastCollision.IsAvailable() ? lastCollision.maxManeuverPriority : int.MaxValue);
			ResetUseManeuvers();
		}
	}

    /// <summary>
    /// Keeps max(total − 10, 20) units of the local route and trims the rest from the end, cutting
    /// the last kept segment partway. Example: segments 15, 10 and 8 (33 total) keep 23: the 8 is
    /// removed and the 10 shrinks to 8. Routes of 20 or less are left as they are.
    /// </summary>
    void ShortenPath()
    {
        float dist = 0;
        int count = localRoute.Count;
        for (int i = 0; i < count - 1; i++)
            dist += (localRoute[i + 1] - localRoute[i]).magnitude;
        float migDist = Mathf.Max(dist - 10f, 20f);
        float deletDist = dist - migDist;
        if (deletDist <= 0)
            return;
        for (int i = count-1; i > 0; i--)
        {
            float d = (localRoute[i] - localRoute[i - 1]).magnitude;
            if (d <= deletDist)
            {
                deletDist -= d;
                localRoute.RemoveAt(i);
            }
            else
            {
                float r = d - deletDist;
                localRoute[i] = localRoute[i - 1] + (localRoute[i] - localRoute[i - 1]) * (r / d);
                break;
            }
        }
    }

	/// <summary>
	/// Checks run in order: a changed reverse request always restarts; a group path restarts on a
	/// forced target change or a different group path; free movement restarts on a forced target
	/// change, a different approach range, an alignment change over 5° or the target-change
	/// threshold; spline commands restart when the spline differs.
	/// </summary>
	bool CheckNewPathRequirement(Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart)
	{
		if (currentState.reverseRequest != syncState.reverseProcessed) {
			return true;
		}
		if (currentCommand.command.group != null && currentCommand.command.group.groupPath != null && !currentCommand.ignoreGroupPathProcessed)
		{
			if (forceRestart && lastTargetPoint != targetPoint)
				return true;
			return currentCommand.command.group.groupPath != currentCommand.groupPath;
		}
		if (currentCommand.command.spline == null || (currentCommand.command.IsFollowType() && currentCommand.command.commandType != UnitCommandType.FollowUnitOnSpline))
		{
			return ((forceRestart && lastTargetPoint != targetPoint) || Mathf.Abs(approachRange - lastTargetApproachRange) > Mathf.Epsilon || (Angle.Abs(alignment - lastAlignment).degrees > 5f) || CheckTargetChangeThreshold(unit.ServerPosition, lastTargetPoint, targetPoint));
		}
		else
		{
			if (currentCommand.explicitePath == null || currentCommand.explicitePath != currentCommand.command.spline)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Returns whether movement should run this frame. StopWithInretia always moves; while a search
	/// is running, or a new one has just been issued, it returns useManeuvers so old maneuvers keep
	/// being driven.
	/// </summary>
	protected bool UpdateGlobalPath(Vector3 targetPoint, float approachRange, Angle alignment, bool forceRestart)
	{
		if (currentState.proxyArriving == ArrivalState.StopWithInretia)
		{
			return true;
		}
		if (pathGenerator.PathSearchInProgress)
		{
			return useManeuvers;
		}
		// A restart clears the route but keeps any existing maneuvers running through
		// useManeuvers; SetProxyArriving then re-predicts from followCursor.
		if (CheckNewPathRequirement(targetPoint, approachRange, alignment, forceRestart))
		{
			ResetGlobalPath();
			useManeuvers = maneuvers.Count > 0;
			SetProxyArriving(ArrivalState.FreeMoving);
		}
		if (!globalRouteValid)
		{
			// need to update only on new path request, not each path re-use
			lastTargetPoint = targetPoint;
			lastTargetApproachRange = approachRange;
			lastAlignment = alignment;
			// The route source is picked in order: explicit spline, group path, a bypass for
			// negative approach range or animated movement, else a pathfinder request from the
			// unit's position, or from the intro offset when the command has an intro.
			SplineData explicitePath = currentCommand.command.IncludesPath() ? currentCommand.command.spline : null;
			if (explicitePath != null)
			{
				currentCommand.explicitePath = explicitePath;
				explicitePathPointRequester = GetGlobalSplinePoint; 
				pathGenerator.Bypass();
			}
			else if (currentCommand.command.group != null && currentCommand.command.group.groupPath != null && !currentCommand.ignoreGroupPath)
			{
				// A negative approach range drops the group path even on group commands.
				currentCommand.groupPath = approachRange < 0f ? null : currentCommand.command.group.groupPath;
				pathGenerator.Bypass();
			}
			else if (approachRange < 0f || currentCommand.IsAnimatedMovement())
			{
				pathGenerator.Bypass();
			}
			else
			{
                Kite.Vec2 startPoint = (Kite.Vec2)unit.ServerPosition;
                if (currentCommand.command.HasIntro())
                    startPoint = currentCommand.command.offset;
                pathGenerator.RequestPath((Vector3)startPoint, new Vector3(targetPoint.x, 0f, targetPoint.z), currentCommand.command.blockOverride, -1f);
			}
			// ignoreGroupPath lasts for one request: it moves into ignoreGroupPathProcessed, which
			// CheckNewPathRequirement reads, and is cleared.
			currentCommand.ignoreGroupPathProcessed = currentCommand.ignoreGroupPath;
			currentCommand.ignoreGroupPath = false;
			// globalRouteValid stays false until the generator reports a valid path, so this block
			// runs again on a later call.
			if (pathGenerator.PathValid)
			{
				globalRouteValid = true;
			}
			else
			{
				return useManeuvers;
			}
		}
		return true;
	}

	//Calculates how route nodes should be trimmed to provide desired arrival precission and eliminate probably unnecessary turns
	//If 'fullCull' is false, it only checks if we didn't come to the target, in that case 'culled' will be true and function returns 0
	protected int CullRoute(List<Vec2> path, float stopRange, Vec2 startPoint, Vec2 targetPoint, bool moveOnly, bool fullCull, ref Vec2 arrivalPoint, ref bool culled)
	{
		// Returns the index of the last path node to keep; the caller appends arrivalPoint after
		// it. A stopRange of 0 keeps every node but the last and leaves arrivalPoint unchanged,
		// which GenerateGlobalRoute relies on.
		int pathEnd = path.Count - 2; // path.Count - 1 to last node. But we need to ensure last manuever to stop unit on exact point
		if (stopRange == 0f)
		{
			return pathEnd;
		}
		// Already inside the stop range: arrival is the start point and only node 0 is kept; a
		// move-only partial check also brakes.
		if ((targetPoint - startPoint).magnitude <= stopRange)
		{
			if(fullCull == false)
			{
				if (moveOnly)
				{
					Brake();
				}
			}
			arrivalPoint = startPoint;
			culled = true;
			return 0;
		}
		else
		{
			if (fullCull == false)
				return pathEnd;
			Vec2 lastPoint = startPoint;
			// Setting pathEnd to i also ends the loop, since the next i exceeds it. Example: stop
			// range 5 around (0,0), nodes (20,0), (10,0), (3,0), (−5,0): (3,0) is the first
			// inside, pathEnd becomes 1, and when IntersectWith reports 1 with cP1 at (5,0) the
			// arrival point is (5,0).
			for (int i = 0; i <= pathEnd; i++)
			{
				Vec2 currentPoint = path[i + 1];
				if ((targetPoint - currentPoint).magnitude <= stopRange)
				{
					pathEnd = i;
					Circle stopCircle = new Circle(targetPoint, stopRange);
					Segment travelSegment = new Segment(lastPoint, currentPoint);
					Vec2 cP1;
					Vec2 cP2;
					int r = stopCircle.IntersectWith(travelSegment, out cP1, out cP2);

					// Without a single reported crossing the loop still ends on the shortened
					// pathEnd but culled stays false and arrivalPoint keeps its value.
					if (r != 1)
						continue;
					arrivalPoint = cP1;
					culled = true;
					break;
				}
				lastPoint = currentPoint;
			}
			return pathEnd;
		}
	}

	/// <summary>
	/// Index of the global node the unit is travelling toward, -1 when none remain.
	/// </summary>
	int currentGlobalRouteIndex
	{
		get
		{
			if(currentCommand != null && currentCommand == mainCommand)
				return mainCommandGlobalRouteData.x;
			return currentCommandGlobalRouteData.x;
		}
		set
		{
			if(currentCommand != null && currentCommand == mainCommand)
				mainCommandGlobalRouteData.x = value;
			else
				currentCommandGlobalRouteData.x = value;
		}
	}

	/// <summary>
	/// Index of the global node the last local path request targeted.
	/// </summary>
	int processedGlobalRouteIndex
	{
		get
		{
			if(currentCommand != null && currentCommand == mainCommand)
				return mainCommandGlobalRouteData.y;
			return currentCommandGlobalRouteData.y;
		}
		set
		{
			if(currentCommand != null && currentCommand == mainCommand)
				mainCommandGlobalRouteData.y = value;
			else
				currentCommandGlobalRouteData.y = value;
		}
	}

	bool IsLocalRouteAtEnd()
	{
		return currentGlobalRouteIndex < 0 || localRouteCulled;
	}

	/// <summary>
	/// Used after a rollback: if the end had been reached, points back at the last global node and
	/// clears the culled flag, so IsLocalRouteAtEnd is false and local requests resume.
	/// </summary>
	void RewindRouteEnd()
	{
		if (currentGlobalRouteIndex < 0)
			currentGlobalRouteIndex = GetGlobalRouteLength() - 1;
		localRouteCulled = false;
	}

	/// <summary>
	/// Expects no predictions ahead of followCursor; otherwise it logs, resets followCursor to the
	/// unit and re-predicts. Clears maneuvers and any pending collision.
	/// </summary>
	void PrepareForNewGlobalRoute()
	{
		if (followCursor != buildCursor)
		{
			Debug.LogError("Preparing for new global route without follow cursor reset!");
			ResetFollowProxy(false);
			RePredictFromCurrentCursor();
		}
		ResetManeuver();
		maneuvers.Clear();
		lastCollision.Reset();
	}
    //Generate a global route, its a package of nodes that we pass through while traveling
	protected void GenerateGlobalRoute(List<Vec2> path, float stopRange)
	{
		// For a pathfinder result, CullRoute with range 0 keeps the whole path, so globalRoute is
		// the path with its last point set to arrivalPoint; index 1 skips the start node. Group
		// and spline routes leave the array empty and read nodes elsewhere. A negative stop range
		// gives a two-point route at the unit's position. If no branch matches, globalRoute is not
		// assigned.
		PrepareForNewGlobalRoute();
		Vec2 localPos = (Vec2)this.unit.ServerPosition;
		
		if (path.Count >= 2)
		{
			Vec2 arrivalPoint = path[path.Count - 1];
			bool culled = false;
			int lastNode = CullRoute(path, 0f, localPos, (Vec2)lastTargetPoint, !currentCommand.command.IncludesAlignment(), false, ref arrivalPoint, ref culled);
			if (lastNode >= 0)
			{
				globalRoute = new Vec2[lastNode + 2];
				for (int i = 0; i <= lastNode; i++)
				{
					globalRoute[i] = path[i];
				}
				globalRoute[globalRoute.Length - 1] = arrivalPoint;
				currentGlobalRouteIndex = 1;
				processedGlobalRouteIndex = 0;
			}
			else
				globalRoute = new Vec2[0];
		}
		else if (currentCommand.groupPath != null)
		{
			globalRoute = new Vec2[0];
			BuildGlobalRouteFromGroupRoute(localPos);
			currentGlobalRouteIndex = 1;
			processedGlobalRouteIndex = 0;
		}
        else if (currentCommand.explicitePath != null || currentCommand.IsAnimatedMovement())
        {
            currentGlobalRouteIndex = 1;
            processedGlobalRouteIndex = 0;
            globalRoute = new Vec2[0];
        } 
		else if (stopRange < 0f)
		{
            currentGlobalRouteIndex = 1;
            processedGlobalRouteIndex = 0;
            globalRoute = new Vec2[] { localPos, localPos };
		}
	}

	/// <summary>
	/// Builds the unit's own route from the group path by rotating the command offset into each
	/// node's heading, scaling it by path width and projecting it onto the blockmap. The entry
	/// point is kept across rebuilds through entryProcessed, and the rebuild is skipped while the
	/// same group path is cached.
	/// </summary>
	void BuildGlobalRouteFromGroupRoute(Vec2 entry)
	{
		if (groupPathCache == currentCommand.groupPath)
		{
			return; // same group path, use already generated route
		}
		groupPathCache = currentCommand.groupPath;
		Vec2 preEntry = currentCommand.entryProcessed ? currentCommand.entryPoint : entry;
		currentCommand.entryPoint = preEntry;
		currentCommand.entryProcessed = true;
		Vec2 extraOffset = currentCommand.command.offset;
		List<Vec2> pathEntries = currentCommand.groupPath;
		int pathCount = pathEntries.Count;
		GroupPathData firstNode = new GroupPathData(pathCount > 0 ? pathEntries[0] : preEntry, preEntry, true);
		groupPathSource.Clear();
		groupPathData.Clear();
		groupPathSource.Add(firstNode);
		groupPathData.Add(firstNode);
		for (int i = 1; i < pathCount; i++)
		{
			Angle dirAngle = currentCommand.command.group.GetPathDir(i);
			Vec2 dir = currentCommand.command.group.GetPathHeading(i);
			Vec2 pathEntry = pathEntries[i];
			Vec2 extraDirOffset = extraOffset * currentCommand.command.group.GetPathWidthScale(i);
			Vec2 targetEntry = pathEntry + Vec2.Rotate(extraDirOffset, dirAngle.degrees);

			Vec2 target = pathGenerator.RequestProjectedPosition(pathEntry, targetEntry, currentCommand.command.blockOverride);

			// Inner nodes whose projected target lies behind the previous target along the path
			// heading are skipped; the last node is always kept.
			if (i < pathCount - 1)
			{
				const float alignThresholdDot = 0f;
				float forwardDot = Vec2.Dot(target - preEntry, dir);
				if (forwardDot < alignThresholdDot)
					continue; // skip "backward" geometry during start-end processing
			}

			groupPathSource.Add(new GroupPathData(pathEntry, target, true));
			preEntry = target;
		}
		// add generic path data using balanced mixin
		if (groupPathSource.Count > 1)
		{
			GroupPathData prev = groupPathSource[0];
			groupPathData.Add(prev);
			for (int i = 1, c = groupPathSource.Count; i < c ; i++)
			{
				GroupPathData next = groupPathSource[i];
				float sourceDistance = (next.sourceNode - prev.sourceNode).magnitude;
				float targetDistance = (next.targetNode - prev.targetNode).magnitude;
				// Where a gap exceeds the resolution, interpolated unvalidated nodes are inserted,
				// counted from the shorter of the two gaps. Example: source gap 50 and target gap
				// 47 give floor(47 / 22.5) = 2 nodes at thirds. If the shorter gap is under 22.5
				// none are added.
				if (sourceDistance > globalRouteResolution || targetDistance > globalRouteResolution)
				{
					int steps = sourceDistance > targetDistance ? Mathf.FloorToInt(targetDistance / globalRouteResolution) : Mathf.FloorToInt(sourceDistance / globalRouteResolution);
					float fraction = 1f / ((float)(steps + 1));
					Vec2 sourceDelta = next.sourceNode - prev.sourceNode;
					Vec2 targetDelta = next.targetNode - prev.targetNode;
					for (int m = 0; m < steps; m++)
					{
						Vec2 sourceNode = prev.sourceNode + (m+1) * fraction * sourceDelta;
						Vec2 targetNode = prev.targetNode + (m+1) * fraction * targetDelta;
						groupPathData.Add(new GroupPathData(sourceNode, targetNode, false));
					}
				}
				prev = next;
				groupPathData.Add(prev);
			}
		}
	}

    /// <summary>
    /// Appends to localRoute without clearing it; RequestLocalPath clears the list before the
    /// request whose result ends up here. The route is cut at the stop range around
    /// lastTargetPoint, and localRouteCulled records whether the target was reached.
    /// </summary>
    protected void GenerateLocalRoute(List<Vec2> path, float stopRange)
    {
        localRouteCulled = false;
        if (path.Count >= 2)
        {
            Vec2 lastPoint = path[0];
            Vec2 disarrivalPoint = path[path.Count - 1];
            bool culled = false;
            int lastNode = CullRoute(path, stopRange, lastPoint, (Vec2)lastTargetPoint, !currentCommand.command.IncludesAlignment(), true, ref disarrivalPoint, ref culled);
            localRouteCulled = culled;

            if (lastNode >= 0)
            {
                // Sizes the list for the kept nodes plus the arrival point.
                localRoute.Capacity = lastNode + 2;
                for (int i = 0; i <= lastNode; i++)
                {
                    localRoute.Add(path[i]);
                }
                localRoute.Add(disarrivalPoint);
            }
            else
            {
                localRoute.AddRange(new Vec2[] { lastPoint, lastPoint });
            }
        }
    }

	/// <summary>
	/// Index -1 marks the route as finished, and the command's explicit spline and group path are
	/// cleared so the next UpdateGlobalPath picks a source again.
	/// </summary>
	protected void ResetGlobalPath()
	{
		globalRoute = null;
		globalRouteValid = false;
		globalTargetReached = false;
		localRouteCulled = false;
		currentGlobalRouteIndex = -1;
		processedGlobalRouteIndex = -1;
		pathGenerator.Reset();
		if (currentCommand != null)
		{
			currentCommand.explicitePath = null;
			currentCommand.groupPath = null;
			currentCommand.ignoreGroupPathProcessed = false;
		}
	}

	/// <summary>
	/// Length of whichever source GetGlobalRoutePoint reads, checked in the same order: group
	/// route, then explicit spline, then the array.
	/// </summary>
	int GetGlobalRouteLength()
	{
		if (currentCommand != null)
		{
			if (currentCommand.groupPath != null)
			{
				return groupPathData.Count;
			}
			else if (currentCommand.explicitePath != null)
			{
				return currentCommand.explicitePath.GetVertebraCount();
			}
		}
		return globalRoute != null ? globalRoute.Length : 0;
	}

	/// <summary>
	/// Group nodes not yet validated are projected on first read and written back into the list,
	/// since the struct is a copy. Spline nodes add the command offset rotated into the frame
	/// perpendicular to the vertebra's rib and are projected on every read. An out-of-range index
	/// is logged and returns Vec2.zero.
	/// </summary>
	Vec2 GetGlobalRoutePoint(int idx)
	{
        try
        {
            if (currentCommand != null)
            {
                if (currentCommand.groupPath != null)
                {
                    GroupPathData pd = groupPathData[idx];
                    if (!pd.validated)
                    {
                        pd = groupPathData[idx];
                        pd.targetNode = pathGenerator.RequestProjectedPosition(pd.sourceNode, pd.targetNode, currentCommand.command.blockOverride);
                        pd.validated = true;
                        groupPathData[idx] = pd;
                    }
                    pd = groupPathData[idx];
                    return pd.targetNode;
                }
                else if (currentCommand.explicitePath != null)
                {
                    Vec2 basePoint = (Vec2)currentCommand.explicitePath.GetVertebra(idx).point;
                    Vec2 offset = currentCommand.command.offset;
                    if (offset != Vec2.zero)
                    {
                        Vec2 perpendicular = Vec2.Perpendicular((Vec2)currentCommand.explicitePath.GetVertebra(idx).rib, 1.0f);
                        Angle perpendicularAngle = Angle.FromDir(perpendicular);
                        Vec2 prePoint = basePoint;
                        Vec2 targetPoint = prePoint + Vec2.Rotate(offset, perpendicularAngle.degrees);
                        return pathGenerator.RequestProjectedPosition(prePoint, targetPoint, currentCommand.command.blockOverride);
                    }
                    return basePoint;
                }
            }
            return (globalRoute != null) ? globalRoute[idx] : Vec2.zero;
        }
        catch (System.Exception)
        {
            if (currentCommand != null) {
                if (currentCommand.groupPath != null)
                {
                    Debug.LogError(">>>> Index Out of Range: index: " + idx + " on group path of length " + currentCommand.groupPath.Count, null);
                }
                else if (currentCommand.explicitePath != null)
                {
                    Debug.LogError(">>>> Index Out of Range: index: " + idx + " on explicitePath path of length " + currentCommand.explicitePath.GetVertebraCount(), null);
                }
            }
            if (globalRoute == null) {
                Debug.LogError(">>>> Index Out of Range: no global route");
            }
            else
            {
                Debug.LogError(">>>> Index Out of Range: index: " + idx + " on global route of length " + globalRoute.Length, null);
            }
        }
        return Vec2.zero;
	}

	/// <summary>
	/// For group paths the final point is the requested target; otherwise the last array node, or
	/// the fallback when the array is empty.
	/// </summary>
	Vec2 GetFinalGlobalRoutePoint(Vec2 fallback)
	{
		if (currentCommand.groupPath != null)
		{
			return (Vec2)lastTargetPoint;
		}
		else
		{
			if (globalRoute == null || globalRoute.Length == 0)
				return fallback;
			return globalRoute[globalRoute.Length - 1];
		}
	}

	// currentIndex tells the iterator's global route offset to start counting across
	// alternatively, the index can be passed as negative to force full global route traverse on each call
	// startPoint is the unit or path start, function checks against a circle with a <range> radius
	// out target Vector3 to drive generator with, returns desired route offset, global to local if non global route
	// this is a unified case for open path and closed loop
	protected int GetNextRouteTarget(Vec2 startPoint, float minRange, float range, int currentIndex, out Vec2 target)
	{
		// Walks nodes from currentIndex, adding segment lengths from a pivot that starts at
		// startPoint, until the sum reaches range, then interpolates inside that segment. Example:
		// nodes 10, 25 and 40 units ahead on a line with range 30 sum to 25 after two nodes; the
		// third adds 15, so a is 5, fraq is 1/3, the target is 30 ahead and index 2 is returned.
		bool lostOnPath = currentCommand != null ? currentCommand.pathLost : false;
		int len = GetGlobalRouteLength();
		Vec2 pivotPoint = startPoint;
		float accumulatedLength = 0;
		
		// Once the end has been reached, the target is the final point clamped to range from
		// startPoint.
		if (globalTargetReached)
		{
			Vec2 finalPoint = GetFinalGlobalRoutePoint(startPoint);
			float frac = Mathf.Min((finalPoint - startPoint).magnitude, range);
			target = startPoint + (finalPoint - startPoint).normalized * frac;
			return -1;
		}
		if (lostOnPath)
		{
			currentCommand.pathLost = false;
			// When lost, steps back one node, not below the reconnect index and not past the end,
			// then projects the start onto the route. Example: index 5, reconnect index 2 and
			// length 10 give 4; an index of 0 or below is used as it is.
			currentIndex = Mathf.Min(Mathf.Max(currentIndex <= 0 ? currentIndex : currentIndex-1, currentCommand.pathReconnectIdx), len-1);
			pivotPoint = FindRouteFollowNode(pivotPoint, ref currentIndex);
			currentCommand.pathReconnectIdx = 0;
		}
		else
		{
			currentCommand.pathReconnectIdx = 0;
		}

		for (int i = currentIndex; i < len; i++)
		{
			Vec2 nextPoint = GetGlobalRoutePoint(i);
			Vec2 travel = nextPoint - pivotPoint;
			float nextLenth = travel.magnitude;
			if (accumulatedLength + nextLenth >= range)
			{
				float a = range - accumulatedLength;
				float fraq = a/nextLenth;
				target = (pivotPoint + travel * fraq);
				return i;
			}
			accumulatedLength += nextLenth;
			pivotPoint = nextPoint;
		}
		// use dynamic end to keep moving toward target
		globalTargetReached = currentCommand != null ? currentCommand.command.IncludesUnitTarget() || (currentCommand.command.IsAttackingPoint()) : false;
		target = GetFinalGlobalRoutePoint(startPoint);
		return -1;
	}

    /// <summary>
    /// Projects startPoint onto the global route through the cached requester and moves
    /// currentIndex to the node after the projection; the phase is discarded.
    /// </summary>
    Vec2 FindRouteFollowNode(Vec2 startPoint, ref int currentIndex)
    {
        float phase = 0f;
        Vec2 follow = MovementGroup.ProjectPointToRoute(startPoint, GetFinalGlobalRoutePoint(startPoint),
                                                        GetGlobalRouteLength(), globalRoutePointRequester,
                                                        ref currentIndex, ref phase);
        return follow;
    }

    /// <summary>
    /// Distance of a node ahead of baseDist; looped callers add the full spline length for nodes
    /// that wrapped past the end.
    /// </summary>
    bool StepSplineNode(SplineData.Vertebra v, Vec2 offset, float baseDist, float splineLength, float range, ref float prevDist, ref Vec2 prevPos)
    {
        float dist = v.distance2D - baseDist;
        dist += splineLength;
        Vec2 pos = CalculateSplinePoint(v, offset);
        return ProcessSplineNode(pos, range, dist, ref prevDist, ref prevPos);
    }

    /// <summary>
    /// Distance of a node behind baseDist, used when walking back from a projected target.
    /// </summary>
    bool RewindSplineNode(SplineData.Vertebra v, Vec2 offset, float baseDist, float range, ref float prevDist, ref Vec2 prevPos)
    {
        float dist = baseDist - v.distance2D;
        Vec2 pos = CalculateSplinePoint(v, offset);
        return ProcessSplineNode(pos, range, dist, ref prevDist, ref prevPos);
    }

    /// <summary>
    /// Once a node's distance reaches range, the result is interpolated between the previous node
    /// and this one. Example: previous node at 10, this one at 20, range 15 gives f 0.5, the
    /// midpoint.
    /// </summary>
    bool ProcessSplineNode(Vec2 pos, float range, float delta, ref float prevDist, ref Vec2 prevPos)
    {
        if (delta >= range)
        {
            float f = (range - prevDist) / (delta - prevDist);
            prevPos = prevPos * (1f - f) + pos * f;
            return true;
        }
        prevDist = delta;
        prevPos = pos;
        return false;
    }

    /// <summary>
    /// Adds the command offset rotated into the frame perpendicular to the vertebra's rib.
    /// </summary>
    Vec2 CalculateSplinePoint(SplineData.Vertebra v, Vec2 offset)
    {
        Vec2 basePoint = (Vec2)v.point;
        if (offset != Vec2.zero)
        {
            Vec2 perpendicular = Vec2.Perpendicular((Vec2)v.rib, 1.0f);
            Angle perpendicularAngle = Angle.FromDir(perpendicular);
            return basePoint + Vec2.Rotate(offset, perpendicularAngle.degrees);
        }
        return basePoint;
    }

    /// <summary>
    /// Ignores the currentIndex passed in and starts at the vertebra closest to the unit. baseDist
    /// shifts that node's distance by how far the unit sits from its offset point along the rib's
    /// perpendicular, and nodes are then walked forward, wrapping on a looped spline, until range
    /// is covered. Returns the node index, or -1 with the last offset point when the end comes
    /// first.
    /// </summary>
    protected int GetNextSplineTarget(Vec2 startPoint, float range, int currentIndex, out Vec2 target)
    {
        SplineData data = currentCommand.explicitePath;
        int count = data.GetVertebraCount();
        currentIndex = data.GetClosestNode((Vector3)startPoint);
        if (currentIndex < 0)
        {
            target = Vec2.zero;
            return currentIndex;
        }
        float splineLength = data.GetLength2D(); //track total length
        Vec2 offset = currentCommand.command.offset;
        SplineData.Vertebra v = data.GetVertebra(currentIndex);
        Vec2 prevPos = CalculateSplinePoint(v, offset);
        Vec2 perpendicular = Vec2.Perpendicular((Vec2)v.rib, 1.0f);
        float delta = Vec2.Dot(perpendicular, prevPos - startPoint);
        float baseDist = v.distance2D - delta;
        float prevDist = 0f;
        if (data.genericPropeties.loop)
            for (int i = 0; i < count; i++)
            {
                int k = (currentIndex + i) % count;
                v = data.GetVertebra(k);
                if ( StepSplineNode(v, offset, baseDist, (k < currentIndex ? splineLength : 0f), range, ref prevDist, ref prevPos))
                {
                    target = prevPos;
                    return k;
                }
            }
        else
            for (int i = currentIndex; i < count; i++)
            {
                v = data.GetVertebra(i);
                if (StepSplineNode(v, offset, baseDist, 0, range, ref prevDist, ref prevPos))
                {
                    target = prevPos;
                    return i;
                }
            }

        target = CalculateSplinePoint(data.GetVertebra(count - 1), offset);
        return -1; // reached end
    }

    protected int GetNextSplineTargetToPoint(Vec2 startPoint, Vec2 targetPoint, float range, int currentIndex, out Vec2 target)
    {
        SplineData data = currentCommand.explicitePath;
        float phase = 0f;
        int count = data.GetVertebraCount();
        Vec2 offset = currentCommand.command.offset;
        SplineData.Vertebra lastv = data.GetVertebra(count - 1);

        currentIndex = data.GetClosestNode((Vector3)startPoint);

        // if distance from start to target is greater than local chunk, ignore projection bypass
        int targetIndex = data.GetClosestNode((Vector3)targetPoint);
        // When the target's closest node is more than localPathRange ahead along the spline, the
        // target is ignored and a half-range step along the spline is used.
        if (data.GetVertebra(targetIndex).distance2D - data.GetVertebra(currentIndex).distance2D > localPathRange)
            return GetNextSplineTarget(startPoint, localPathRange / 2f, currentIndex, out target);

        // Projects the target onto the raw spline and, when enough nodes lie before it, walks back
        // by range so the local target stops short of the target point.
        target = MovementGroup.ProjectPointToRoute(targetPoint, (Vec2)lastv.point, count, explicitePathPointRequester,
                                                    ref currentIndex, ref phase);
        if (currentIndex >= count)
        {
            target = (Vec2)data.GetVertebra(count - 1).point;
            return -1;
        }
        if (currentIndex > 1)
        {
            SplineData.Vertebra v = data.GetVertebra(currentIndex);
            SplineData.Vertebra rev = data.GetVertebra(currentIndex - 1);
            float baseDist = v.distance2D * phase + rev.distance * (1f - phase);
            float prevDist = 0f;
            Vec2 prepoint = target;
            for (int i = currentIndex - 1; i >= 0; i--)
            {
                rev = data.GetVertebra(i);
                if (RewindSplineNode(rev, offset, baseDist, range, ref prevDist, ref prepoint))
                {
                    target = prepoint;
                    return i;
                }
            }
        }
        return currentIndex; // reached startVert on rewind
    }

    /// <summary>
    /// Raw vertebra position without the command offset, handed to
    /// MovementGroup.ProjectPointToRoute.
    /// </summary>
    Vec2 GetGlobalSplinePoint(int idx)
    {
        return (Vec2)currentCommand.explicitePath.GetVertebra(idx).point;
    }

    /// <summary>
    /// Does nothing while a collision is pending. CleanupManuevers drops maneuvers already passed
    /// and returns the count left, which is where new maneuvers will start; SetupManeuverConnection
    /// points the proxy there. An unfinished route resumes from the last maneuver's bypassNode,
    /// with forced alignment after a rollback dropped maneuvers; otherwise a new local path is
    /// requested.
    /// </summary>
    bool UpdateLocalPath(Vec2 from, Vec2 fromHeading, bool fromReverse, ProxyInfo attachProxy)
    {
        if (lastCollision.IsAvailable())
            return true;

        int manCount = CleanupManuevers();
        if (maneuvers.Count > 0 && !localRouteCompleted && maneuvers[maneuvers.Count - 1].localRouteID == localRouteID)
        {
            if (GenerateManeuvers(from, fromHeading, fromReverse, maneuvers[maneuvers.Count - 1].bypassNode, int.MaxValue, maneuversDropped))
            {
                SetupManeuverConnection(attachProxy, manCount);
                maneuversDropped = false;
                return true;
            }
        }
        bool res = RequestLocalPath(from, fromHeading, fromReverse, attachProxy);
        SetupManeuverConnection(attachProxy, manCount);
        return res;
    }

    /// <summary>
    /// Returns false once the route end is reached and useManeuvers while waiting out a retry.
    /// Spline follow, animated movement and intros build maneuvers at once; other modes pick a
    /// local target and issue an async request, whose result is handled by OnPathComplete.
    /// </summary>
    bool RequestLocalPath(Vec2 from, Vec2 fromHeading, bool fromReverse, ProxyInfo attachProxy, bool evasion = false)
    {
        if (IsLocalRouteAtEnd())
        {
            return false;
        }
        if (nextRetryTime > 0 )
        {
            nextRetryTime -= arriveSpeedThreshold;//hold on and return to prediction
            return useManeuvers;
        }
        profileRequestLocalPath.Begin();
        processedGlobalRouteIndex = currentGlobalRouteIndex;
        
        if (currentCommand.explicitePath != null)
        {
            if (currentCommand.command.IsSplineFollow())
            {
                GenerateSplineManeuvers();
                return true;
            }
            if (currentCommand.command.IsFollowType())
            {
                processedGlobalRouteIndex = GetNextSplineTargetToPoint(from, (Vec2)lastTargetPoint, lastTargetApproachRange, processedGlobalRouteIndex, out localTarget);
            }
            else
            {
                processedGlobalRouteIndex = GetNextSplineTarget(from, localPathRange / 2f, processedGlobalRouteIndex, out localTarget);
            }
        }
        else
        {
            if (currentCommand.IsAnimatedMovement())
            {
                GenerateStraightManeuvers((Vec2)currentCommand.command.targetPoint, fromReverse);
                processedGlobalRouteIndex = -1;
                currentGlobalRouteIndex = -1;
                return true;
            }
            if (currentCommand.command.HasIntro())
            {
				GenerateStraightManeuvers(currentCommand.command.offset, fromReverse);
                // The intro's last maneuver takes CompletionOwner when the command asks for it,
                // and the command flag is cleared so this happens once.
                if ((currentCommand.command.flags & CommandFlags.IntroCompletionDelegate) != 0 && maneuvers.Count > 0)
                    maneuvers[maneuvers.Count - 1].flags |= MovementFlags.CompletionOwner;
				currentCommand.command.flags &= (~CommandFlags.IntroCompletionDelegate);
                return true;
            }
            processedGlobalRouteIndex = GetNextRouteTarget(from, minLocalPathRange, localPathRange, processedGlobalRouteIndex, out localTarget);
        }

        //Initial culling, prevents requesting paths to far away nodes
        Vec2 toNext = localTarget - from;
        // Example: a target 50 units away exceeds 36 and is placed 30 units away in the same
        // direction.
        if (toNext.sqrMagnitude > localPathCullRangeSqr)
        {
            localTarget = from + toNext.normalized * localPathRange;
        }

        Vec2 gridPos = from;

        //Units to be avoided are added to blockmap too, path currently always reaches penalty limit with current penalties.
        markedUnits.Clear();
        // Units are marked on the blockmap only around the request and unmarked after it. The
        // colliding unit and its partner are left out here, overlapping units are always marked,
        // and others are skipped when ignored for evasion, dynamic or out of reach.
        for (int i = 0, k = unit.proximity.proximityUnits.Count; i < k; i++)
        {
            ServerUnit u = unit.proximity.proximityUnits[i];
            if (u == lastCollision.unit || u == lastCollision.connectedUnit)
                continue;
            if (!overlappingUnits.Contains(u))
            {
                if (IgnoreEvasion(u, (Vec2)unit.ServerPosition))
                    continue;
                if (u.currentDriver != null && u.currentDriver.IsDynamic())
                {
                    // evade these units manually
                    continue;
                }
                Vec2 otherPos = (Vec2)u.ServerPosition;
                Vec2 delta = otherPos - gridPos;
                float d = delta.sqrMagnitude;

                if (d > Utils.Sqr(localPathMaxRange + unit.prototype.unitSize + u.prototype.unitSize + 1f))
                    continue;
            }
            markedUnits.Add(u);
            MarkUnitToBlockmap(u);
        }
		ServerUnit oldEvasionTarget = lastCollision.unit != null && lastCollision.unit.currentDriver != null ? lastCollision.unit.currentDriver.GetEvasionTarget(attachProxy.frameId) : null;
		// Called from RequestEvasionPath, the collision is still set here. Its evasion point is
		// blocked when the other unit is not evading this one, this unit is static, or the
		// repeat-collision count has passed its limit.
		bool markCollider = lastCollision.evade && lastCollision.unit != null && PreventCascadeEvasion(oldEvasionTarget, lastCollision.ignoreCounter);
        //Evading units
		Vec2 colliderPos = Vec2.zero, connectedColliderPos = Vec2.zero;
		float colliderSize = 0f, connectedColliderSize = 0f;

		if (markCollider)
		{
			colliderPos = lastCollision.evasionPoint;
			colliderSize = lastCollision.unit.prototype.unitSize;
			TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(colliderPos, colliderSize, BlockMap.EBlockFlag.UserCacheEnd);
			if (lastCollision.connectedUnit != null)
			{
				connectedColliderPos = lastCollision.connectedEvasionPoint;
				connectedColliderSize = lastCollision.connectedUnit.prototype.unitSize;
				TerrainManager.Instance.surfaceMap.blockMap.MarkBlockmap(connectedColliderPos, connectedColliderSize, BlockMap.EBlockFlag.UserCacheEnd);
			}
		}

        // Keeps existing maneuvers running while the new local path is pending.
        useManeuvers = useManeuvers || (maneuvers.Count > 0);
        pathGenerator.Reset();
        localRoute.Clear();
        localRouteID = localRouteID + 1;

		lastLocalTarget = from;
		lastLocalHeading = fromHeading;
		lastReverse = fromReverse;
		
		BlockMap.EBlockFlag blockFlag = currentCommand.command.blockOverride;
		// request path from end of last maneuver to next node
		if(evasion && !pathGenerator.RequestPositionWithFlags((Vector3)from, BlockMap.EBlockFlag.MapEdge))
		{
			blockFlag |= BlockMap.EBlockFlag.IllegalFlag;
		}
		pathGenerator.RequestPath(new Vector3(from.x, 0f, from.z), new Vector3(localTarget.x, 0f, localTarget.z), blockFlag, localPathMaxRange);

        //Remove Other Units from Blockmap
        for (int i = 0, k = markedUnits.Count; i < k; i++)
        {
            ServerUnit u = markedUnits[i];
            UnMarkUnitFromBlockmap(u);
        }
		//Remove marked evasion (self ignore)
		if (markCollider)
		{
			TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap(colliderPos, colliderSize, BlockMap.EBlockFlag.UserCacheEnd);
			if(connectedColliderSize > 0)
				TerrainManager.Instance.surfaceMap.blockMap.UnmarkBlockmap(connectedColliderPos, connectedColliderSize, BlockMap.EBlockFlag.UserCacheEnd);
		}

		profileRequestLocalPath.End();
        return true;
    }

    /// <summary>
    /// Arrive and GiveUp are the states that resumed movement may reset to FreeMoving.
    /// </summary>
    bool IsReplacableArrivalState(ArrivalState AS)
    {
        return AS == ArrivalState.Arrive || AS == ArrivalState.GiveUp;
    }

    /// <summary>
    /// Resets replaceable arrival states from buildCursor forward up to `at`, logging if `at`
    /// itself is not FreeMoving, and then sets `at` to FreeMoving.
    /// </summary>
    void ClearProxyArrival(ProxyInfo at)
    {
        if (IsReplacableArrivalState(currentState.proxyArriving))
            currentState.proxyArriving = ArrivalState.FreeMoving;
        for (ProxyInfo pi = buildCursor; pi != null; pi = pi.next)
        {
            if (pi == at)
            {
                if (pi.arriving != ArrivalState.FreeMoving)
                    Debug.LogError("ClearProxyArrival found Arrive @ AT");
                break;
            }
            if (IsReplacableArrivalState(pi.arriving))
                pi.arriving = ArrivalState.FreeMoving;
        }
        at.arriving = ArrivalState.FreeMoving;
    }

    /// <summary>
    /// A single SplinePath from the unit's position at the command's phase to the spline end. It
    /// goes through RegisterManeuver, so no length check applies and its localRouteID stays 0. The
    /// route is then marked complete with both indices at -1.
    /// </summary>
    void GenerateSplineManeuvers()
    {
        SplinePath splineMan = new SplinePath((Vec2)unit.ServerPosition, currentCommand.explicitePath, currentCommand.phase, -1f);
        splineMan.reverse = syncState.reverseProcessed;
        RegisterManeuver(splineMan);
        localRouteCompleted = true;
        currentGlobalRouteIndex = -1;
        processedGlobalRouteIndex = -1;
        ResetUseManeuvers();
    }

    /// <summary>
    /// An in-place turn toward `to` followed by a straight run to it, both excluded from collision
    /// checks. The heading is flipped when reverse is requested and the proxy is not reversed, or
    /// when the proxy is reversed without a request.
    /// </summary>
    void GenerateStraightManeuvers(Vec2 to, bool fromReverse)
    {
        Vec2 fwd;
        Angle unitYaw = unit.ServerYaw;
        fwd = Kite.Vec2.Rotate(Kite.Vec2.forward, unitYaw.degrees);
        bool reverse = false;
		if (syncState.reverseProcessed)
		{
			if (!fromReverse)
				fwd *= -1f;
			reverse = true;
		}
		else if (fromReverse)
		{
			fwd *= -1f;
		}

        Maneuver rep1 = new InPlaceTurn((Vec2)unit.ServerPosition, fwd, (to - (Vec2)unit.ServerPosition).normalized, TurnRadius, 0);
        rep1.flags |= MovementFlags.NoCollision;
        AddManeuver(rep1, reverse);
        Maneuver rep2 = new Maneuver((Vec2)unit.ServerPosition, to, 0);
        rep2.flags |= MovementFlags.NoCollision;
        AddManeuver(rep2, reverse);
        localRouteCompleted = true;
        ResetUseManeuvers();
    }

    /// <summary>
    /// extend is the corner-to-centre distance R/cos(θ/2) and extendSqrt the tangent length.
    /// Example: R 4 and a 90° turn give extend 5.657 and tangent 4, so the arc starts 4 before the
    /// corner. If the incoming leg is shorter than the tangent, the result is a Drift from
    /// prevPoint; if the outgoing leg is too short or maxPriority is 0, a Drift from preTurn;
    /// otherwise a Turn.
    /// </summary>
    Maneuver BuildTurnManeuver(int bypassNode, int maxPriority, Vec2 prevPoint, Vec2 currPoint, Vec2 nextPoint)
    {
        Vec2 inDir = (currPoint - prevPoint).normalized;
        Vec2 outDir = (nextPoint - currPoint).normalized;
        Angle turnAngle = Angle.AngleBetween(inDir, outDir);
        float extend = TurnRadius / Mathf.Cos(turnAngle.radian * 0.5f);
        float extendSqrt = Mathf.Sqrt(extend * extend - TurnRadius * TurnRadius);
        Vec2 compensationDir = outDir - inDir;
        Vec2 turnCenter = currPoint + compensationDir.normalized * extend;
        Vec2 preTurn = currPoint - inDir * extendSqrt;
        Vec2 postTurn = currPoint + outDir * extendSqrt;
        float preTurnDistance = Vec2.Dot(inDir, preTurn - prevPoint);
        float postTurnDistance = Vec2.Dot(outDir, nextPoint - postTurn);
        if (preTurnDistance < 0f)
        {
            return new Drift(prevPoint, currPoint, inDir, outDir, TurnRadius, bypassNode);
        }
        else if (postTurnDistance < 0f || maxPriority == 0)
        {
            return new Drift(preTurn, currPoint, inDir, outDir, TurnRadius, bypassNode);
        }
        return new Turn(preTurn, postTurn, turnCenter, turnAngle.radian, TurnRadius, bypassNode);
    }

    /// <summary>
    /// Returns true only when it added an InverseDrift to nextPoint for a turn over 90° with a node
    /// closer than 5 units, which tells GenerateManeuvers to advance one node. Turns under the
    /// threshold add nothing and return false.
    /// </summary>
    bool InsertCompositeTurnToManeuver(int bypassNode, int maxPriority, Vec2 point, Vec2 nextPoint, Vec2 followPoint,
                                       Vec2 currentDir, Vec2 targetDir, bool storeReverse, float space, ref Vec2 exit, ref bool validManeuvers, ref bool turned, bool inverse = false)
    {
        Angle turnAngle = Angle.AngleBetween(currentDir, targetDir);
        if (Mathf.Abs(turnAngle.degrees) < turnThreshold)
            return false;

        if (prototype.locomotion != LocomotionType.Static && Mathf.Abs(turnAngle.degrees) > reverseAngleThreshold)
        {
            Vec2 delta = nextPoint - point;
            if (delta.sqrMagnitude < reverseRangeThresholdSqr)
            {
                Vec2 postManTarget = (followPoint - nextPoint);
                InverseDrift man = new InverseDrift(point, nextPoint, currentDir, postManTarget.normalized, TurnRadius, bypassNode+1);
                exit = man.exitPoint;
                validManeuvers = AddManeuver(man, storeReverse);
                return true;
            }
        }
        InsertTurnToManeuver(bypassNode, maxPriority, point, nextPoint, currentDir, targetDir, storeReverse, space, ref exit, ref validManeuvers, ref turned, inverse);
        return false;
    }

    /// <summary>
    /// Plans a heading change as two tangent arcs that end on the line toward nextPoint. With
    /// maxPriority 0, or when the arcs need more than space, it adds a single in-place turn
    /// instead. exit gets the end point, and turned is set when arcs were added.
    /// </summary>
    void InsertTurnToManeuver(int bypassNode, int maxPriority, Vec2 point, Vec2 nextPoint, Vec2 currentDir, Vec2 targetDir, bool storeReverse, float space,
							  ref Vec2 exit, ref bool validManeuvers, ref bool turned, bool inverse = false)
	{
		exit = point;
		Angle turnAngle = Angle.AngleBetween(currentDir, targetDir);
		float turnSign = Mathf.Sign(turnAngle.degrees);
		Angle tAngle = Angle.Abs(turnAngle);
		if (tAngle.degrees < turnThreshold)
		{
            return;
		}
        InPlaceTurn backup = null;

        if (maxPriority == 0)
        {
            backup = new InPlaceTurn(point, currentDir, targetDir, TurnRadius, bypassNode);
            exit = backup.exitPoint;
            validManeuvers = AddManeuver(backup, storeReverse);
            return;
        }

		Vec2 originalDir = currentDir;
		Vec2 originalTargetDir = targetDir;
		Vec2 originalPoint = point;
		float phiLimit = CanProxyDecelerate() ? turnMax : 360f;

		// Turns wider than phiLimit (80° when the proxy can decelerate, else 360°) first rotate in
		// place to a heading phiLimit degrees from the target direction, and the arcs are planned
		// from there.
		if (Mathf.Abs(turnAngle.degrees) > phiLimit)
		{
			Vec2 inPlaceTarget = Vec2.Rotate(targetDir, turnSign * phiLimit);
			backup = new InPlaceTurn(point, currentDir, inPlaceTarget, TurnRadius, bypassNode);
			currentDir = inPlaceTarget;
			point = backup.exitPoint;
			targetDir = (nextPoint - point).normalized;
			turnAngle = Angle.AngleBetween(currentDir, targetDir);
		}
		Vec2 centerPoint = point + Vec2.Perpendicular(currentDir, turnSign) * TurnRadius;
		float catath = Angle.Sin(Angle.Abs(turnAngle));
		float hyp = Angle.Cos(Angle.Abs(turnAngle));
		// outX is how far along targetDir the arcs end. Example: a 90° turn gives sin 1 and cos 0,
		// so outX = R·(1 + √3) ≈ 2.732·R, or 10.93 with R 4.
		float outX = TurnRadius * (catath + Mathf.Sqrt(catath * catath - 2f * (hyp - 1f)));
		float outDist = Mathf.Abs(outX);

		if (outDist > space)
		{
			backup = new InPlaceTurn(originalPoint, originalDir, originalTargetDir, TurnRadius, bypassNode);
			exit = backup.exitPoint;
			validManeuvers = AddManeuver(backup, storeReverse);
			return; // Out of space case
		}
        

        if (backup != null)
        {
            validManeuvers = AddManeuver(backup, storeReverse);
        }

		Vec2 outPoint = point + targetDir * outX + Vec2.Perpendicular(targetDir, -turnSign) * TurnRadius;
		Vec2 interCenter = (centerPoint + outPoint) * 0.5f;
		Vec2 intermediatePoint = point + targetDir * outX;

		Angle stepAngle = Angle.AngleBetween(point - centerPoint, interCenter - centerPoint);
		float stepRad;

		// When the first arc's angle has the wrong sign it is wrapped by 360°, and for turns of
		// 90° or less stepRad also gains a full turn in the turn's direction.
		if (stepAngle.degrees * turnSign < 0.0f)
		{
			stepAngle = Angle.FromDegrees(stepAngle.degrees > 0f ? stepAngle.degrees - 360f : stepAngle.degrees + 360f);
			stepRad = Mathf.Abs(turnAngle.degrees) > reverseAngleThreshold ? stepAngle.radian : stepAngle.radian + turnSign * 2f * Mathf.PI;
		}
		else
		{
			stepRad = stepAngle.radian;
		}

        // The second arc is linked to the first so a rollback can't stop between them; inverse
        // mode builds the same arcs walked the other way, from intermediatePoint back to point.
        if (inverse)
        {
            Maneuver one = new Turn(intermediatePoint, interCenter, outPoint, -(turnAngle - stepAngle).radian, TurnRadius, bypassNode);
            Maneuver man = new Turn(interCenter, point, centerPoint, -stepRad, TurnRadius, bypassNode);
            if (AddManeuver(one, storeReverse))
            {
                validManeuvers = true;
                man.LinkManeuver(one);
            }
            if (AddManeuver(man, storeReverse))
                validManeuvers = true;
            turned = validManeuvers;
        }
        else
        {
            Maneuver one = new Turn(point, interCenter, centerPoint, stepRad, TurnRadius, bypassNode);
            Maneuver man = new Turn(interCenter, intermediatePoint, outPoint, (turnAngle - stepAngle).radian, TurnRadius, bypassNode);
            if (AddManeuver(one, storeReverse))
            {
                validManeuvers = true;
                man.LinkManeuver(one);
            }
            if (AddManeuver(man, storeReverse))
                validManeuvers = true;
            turned = validManeuvers;
        }
		exit = intermediatePoint;
	}

	// ***************************************************************************
	// Calculate maneuver for current route range
	// ***************************************************************************
	protected bool GenerateManeuvers(Vec2 from, Vec2 fromHeading, bool fromReverse, int entryIndex,
	                                 int maxPriority = int.MaxValue, bool forceAlign = false)
	{
		// entryIndex -1 starts at localRoute[1]; otherwise generation resumes at entryIndex + 1
		// and needs entryIndex + 3 nodes for a turn. Example: entryIndex 2 gives preEntry 3 and
		// needs 5 nodes. Each loop pass adds a straight approach and the turn at the next node,
		// and the call returns at the first real Turn, so later turns are built by later
		// UpdateLocalPath calls.
		Vec2 localPoint = from;
		Vec2 localDir = fromHeading;
		bool validManeuvers = false;
		int pivotManeuverPriority = prototype.locomotion != LocomotionType.Static ? maxPriority : 0;
		
		// Create first approach
		if (localRoute.Count >= 2)
		{
			nextRetryTime = 0;
			
			Vec2 lastPointInLocalRute = localRoute[localRoute.Count - 1];
			int localRouteEnd = localRoute.Count - 1;

			int preEntry = entryIndex >= 0 ? entryIndex + 1 : 1;
			int requiredNodes = entryIndex >= 0 ? entryIndex + 3 : 3;
			bool storeReverse = false;
			bool doExit = false;
			
			Vec2 endLocalPoint = localRoute[localRoute.Count - 1];
			

			// Flips the heading for a reverse request the proxy has not yet applied, or back again
			// when the proxy is reversed without one; storeReverse marks the new maneuvers as
			// reversed.
			if (syncState.reverseProcessed)
			{
				if (!fromReverse)
					localDir *= -1f;
				storeReverse = true;
			}
			else if (fromReverse)
			{
				localDir *= -1f;
			}

			if (preEntry < localRoute.Count)
			{
				endLocalPoint = localRoute[preEntry];
				if (localRoute.Count >= requiredNodes && localRouteEnd>0)
				{
					//Generate Turning Path
					int incEntry = preEntry + 1;
					Vec2 nextLocalTurningPoint;
					if (incEntry < localRouteEnd)
					{
						nextLocalTurningPoint = localRoute[incEntry];
					}
					else
					{
						nextLocalTurningPoint = lastPointInLocalRute;
					}
					bool incFlag = true;
					
					
					//Initial inplace turn
					if (entryIndex == -1 || forceAlign)
					{
						bool turned = false;
						bool composite = InsertCompositeTurnToManeuver(0, pivotManeuverPriority, localPoint, endLocalPoint, nextLocalTurningPoint, localDir, (endLocalPoint - localPoint).normalized, storeReverse, (endLocalPoint - localPoint).magnitude, ref localPoint, ref validManeuvers, ref turned);
						if (turned)
						{
                            if (validManeuvers)
                                retryCounter = 0;
							return validManeuvers; // only maneuver to placeholder turning point
						}
						if (composite)
						{
							preEntry = incEntry;
							endLocalPoint = nextLocalTurningPoint;
							incEntry++;
							if (incEntry < localRouteEnd)
							{
								nextLocalTurningPoint = localRoute[incEntry];
							}
							else if (incEntry == localRouteEnd)
							{
								nextLocalTurningPoint = lastPointInLocalRute;
							}
							else
							{
								incFlag = false;
							}
						}
					}

					// Continues from the heading the last added maneuver ends with.
					if (validManeuvers && maneuvers.Count > 0)
                    {
                        maneuvers[maneuvers.Count - 1].GetExitDir(ref localDir);
                    }
                    
					while (incFlag)
					{
						Maneuver tManeuver = BuildTurnManeuver(preEntry, maxPriority, localPoint, endLocalPoint, nextLocalTurningPoint);
						Maneuver pManeuver = new Maneuver(localPoint, tManeuver.entryPoint, preEntry - 1);
						if (AddManeuver(pManeuver, storeReverse))
							validManeuvers = true; // add approach only if maneuvers added, to track validity
						if (AddManeuver(tManeuver, storeReverse))
						{
							validManeuvers = true;
							if (tManeuver.priority > 0)
							{
                                retryCounter = 0;
                                return true; // requested maneuvers valid for transform, no diff point, stop
                            }
						}

						// new start point, forward to new active route in localRoute[newLocalIdx] and localRoute[newLocalIdx+1]
						localPoint = tManeuver.exitPoint;
						tManeuver.GetExitDir(ref localDir);
						preEntry = incEntry;
						endLocalPoint = nextLocalTurningPoint;
						incEntry++;
						if (incEntry < localRouteEnd)
						{
							nextLocalTurningPoint = localRoute[incEntry];
						}
						else if (incEntry == localRouteEnd)
						{
							nextLocalTurningPoint = lastPointInLocalRute;
						}
						else
						{
							break;
						}
					}
					doExit = maneuvers.Count>0;
				}
				else
				{
					Vec2 delta = lastPointInLocalRute - localPoint;
					if (delta.sqrMagnitude > localPathValidThresholdSqr)
					{
						endLocalPoint = lastPointInLocalRute;
						if (entryIndex == -1 || forceAlign)
						{
							bool turned = false;
							InsertTurnToManeuver(0, pivotManeuverPriority, localPoint, endLocalPoint, localDir, (endLocalPoint - localPoint).normalized, storeReverse, (endLocalPoint - localPoint).magnitude, ref localPoint, ref validManeuvers, ref turned);
							if (turned)
							{
                                if (validManeuvers)
                                    retryCounter = 0;
                                return validManeuvers; // only maneuver to placeholder turning point
							}
						}

						if (validManeuvers && maneuvers.Count > 0)
                        {
                            maneuvers[maneuvers.Count - 1].GetExitDir(ref localDir);
                        }

						endLocalPoint = lastPointInLocalRute;

						doExit = true;
					}
				}
			}
			
			// Reached only when no Turn stopped generation early, so the rest of this local route
			// has been converted.
			localRouteCompleted = true;
			Maneuver man = null;
			if (doExit)
			{
				//Generate Straight Path
				man = new Maneuver(localPoint, endLocalPoint, preEntry);
				if (AddManeuver(man, storeReverse))
					validManeuvers = true;
				localPoint = man.exitPoint;
				endLocalPoint = lastPointInLocalRute;
				man.GetExitDir(ref localDir);
			}
			
			//Straight line continuation after maneuvers end
			if(currentCommand.command.IncludesAlignment() && IsLocalRouteAtEnd())
			{
				Vec2 forcedDir = Vec2.Rotate(Vec2.forward, currentCommand.command.direction);
				if(currentCommand.command.IsForcedDirection())
					forcedDir = Angle.FromDegrees(currentCommand.command.direction).ToDir();
				else if(currentCommand.command.targetUnit != null)
				{
					if(currentCommand.command.IsTowRequestType())
						forcedDir = localPoint - (Vec2)currentCommand.command.targetUnit.ServerPosition;
					else
						forcedDir = (Vec2)currentCommand.command.targetUnit.ServerPosition - localPoint;
					forcedDir.Normalize();
				}
				else if(currentCommand.command.IsAttackingPoint())
				{
					forcedDir = (Vec2)currentCommand.command.targetPoint - localPoint;
					forcedDir.Normalize();
				}
				if(syncState.reverseProcessed)
					forcedDir *= -1f;
				InPlaceTurn alignment = new InPlaceTurn(localPoint, localDir, forcedDir, TurnRadius, preEntry);
				localPoint = alignment.exitPoint;
				if (AddManeuver(alignment, storeReverse))
					validManeuvers = true;
			}
		}
        // Retry policy when nothing was produced: each failure waits retryInterval. Humans drop a
        // group path from the second failure on, every unit drops it or waits
        // fallbackRetryInterval from the fifth, and humans give up at the tenth. The checks run in
        // that reverse order.
        if(validManeuvers || localRouteCompleted)
        {
            retryCounter = 0;
        } 
        else
        {
			bool isHuman = MonoBehaviourSingleton<GameLogic>.instance.IsHuman(this.unit.state.player);
			bool hasGroupPath = currentCommand != null && currentCommand.groupPath != null;
			bool lostOnPath = currentCommand != null ? currentCommand.pathLost : false;

            // humans will give up after emergencyRetryCount attempts with no results
            if (retryCounter >= emergencyRetryCount && isHuman == true)
            {
                nextRetryTime = 0;
                retryCounter = 0;
                GiveUp();
                return false;
            }

            // if there are errors after normalRetryCount attempts
            if (retryCounter >= normalRetryCount)
            {
                // first try to drop group path and induce basic generator depth
                if (hasGroupPath)
                {
                    RevertGroupPath();
                    nextRetryTime = 0;
                    retryCounter++;
                    return false;
                }
                else
                {
                    // if lost, try one more basic path request (revert from new cell)
                    if (lostOnPath)
                    {
                        RevertGroupPath();
                        nextRetryTime = fallbackRetryInterval;
                        retryCounter++;
                        return false;
                    }
                    // if no group path on retry, just hold here until valid path emerge
                    nextRetryTime = fallbackRetryInterval;
                    retryCounter++;
                    return false;
                }
            }

			// if there are errors after initialRetryCount attempts
			if (retryCounter >= initialRetryCount && isHuman == true)
			{
                // logic: drop this one fail request, check group path & induce additional depth into generator
                if (hasGroupPath)
                {
                    RevertGroupPath();
                    retryCounter++;
					nextRetryTime = 0f;
                    return false;
                }
			}

			retryCounter++;
            nextRetryTime = retryInterval;
        }
		return validManeuvers;
	}

    /// <summary>
    /// Clears the route and makes the next request ignore the group path, so the pathfinder plans a
    /// route of its own.
    /// </summary>
    void RevertGroupPath()
    {
        ResetGlobalPath();
        currentCommand.ignoreGroupPath = true;
        currentCommand.pathLost = false;
        currentCommand.pathReconnectIdx = 0;
    }

    /// <summary>
    /// Zero-length maneuvers are not stored; the return value is what callers use to decide
    /// validity.
    /// </summary>
    protected bool AddManeuver(Maneuver man, bool reverse)
	{
		if (man.length > 0f)
		{
			man.localRouteID = localRouteID;
			man.reverse = reverse;
			RegisterManeuver(man);
			return true;
		}
		return false;
	}

    void RegisterManeuver(Maneuver man)
    {
        man.maneuverID = nextManeuverID;
        nextManeuverID++;
        maneuvers.Add(man);
    }

    /// <summary>
    /// No collision checks during NoCollision maneuvers, without a command, or while following a
    /// spline.
    /// </summary>
    bool NonColliding(ProxyInfo pi)
    {
        if (pi.maneuverIndex < maneuvers.Count && maneuvers[pi.maneuverIndex].CheckMovementFlags(0f, MovementFlags.NoCollision))
            return true;
        if (currentCommand == null || currentCommand.command == null)
            return true;
        return currentCommand.command.IsSplineFollow();
    }

	/// <summary>
	/// Fills predictions up to predictionFrames ahead of followCursor, each copied from the one
	/// before and stepped once. A pending collision first waits for its evaluation and evasion
	/// frames, then triggers an evasion path. A new collision stops the loop and is rolled back
	/// after it. Returns true after a maneuver rollback so MoveTowards rebuilds once more.
	/// </summary>
	bool RefreshPrediction()
    {
        profileRefreshPrediction.Begin();
		bool rollbacked = false;
		int predictionCount = 0;
		ProxyInfo last = buildCursor;
		int frame = GameLogic.instance.frameCount;
		int currentPredictionCount = GetPredictionCount();

		predictionCount = Mathf.Max(predictionFrames - currentPredictionCount, 0);
		// Keeps the empty chain's frame current, so new predictions count from this frame.
		if (buildCursor == followCursor && buildCursor.frameId < frame)
			buildCursor.frameId = frame;
		CollisionInfo newCollision = default(CollisionInfo);
		int i = predictionCount;
		while (i > 0)
		{
			ProxyInfo proxyInfo = GetNextBlankPrediction(last);
			proxyInfo.CopyFrom(last);
            //Rollback to an expected hypothetical or even real collision from previous path build
			if (lastCollision.IsAvailable())
            {
				// Collision handling starts once the proxy reaches stopFrame (always when it is
				// -1) or runs out of maneuvers.
				if (proxyInfo.frameId >= lastCollision.stopFrame || proxyInfo.maneuverIndex >= maneuvers.Count)
					{
						if (proxyInfo.frameId < lastCollision.evaluationFrame)
						{
							last = proxyInfo;
							i--;
							continue;
						}

						if (lastCollision.evaluationFrame >= 0)
						{
							// Evaluation needs the other unit's prediction for that frame, so it
							// runs only at or after the current frame; earlier, building stops.
							if (proxyInfo.frameId >= frame)
							{
								EvaluateCollision(ref lastCollision);
								lastCollision.evaluationFrame = -1;
							}
							else
							{
								break;
							}
						}
					if (proxyInfo.frameId < lastCollision.evasionFrame)
					{
						last = proxyInfo;
						i--;
						continue;
					}
					// The evasion path is requested from this proxy once it reaches the evasion
					// frame, using the other unit's latest predicted position and any towed
					// partner.
					if(proxyInfo.frameId >= frame || lastCollision.unit == null)
					{
						if (lastCollision.unit != null && lastCollision.unit.currentDriver != null)
						{
							ProxyInfo pi = lastCollision.unit.currentDriver.GetPredictionInfo(lastCollision.evasionFrame);
							if (pi != null)
							{
								FillEvasionPoints(pi.position, lastCollision.unit, pi.frameId, ref lastCollision);
							}
						}
						RequestEvasionPath(proxyInfo, lastCollision.evasionFrame, lastCollision.maneuverInfo);
					}else 
					{
						break;
					}
				}
			}
            //Attach new maneuvers
			if (proxyInfo.maneuverIndex >= maneuvers.Count && !UpdateLocalPath(proxyInfo.position, proxyInfo.orientation.ToDir(), proxyInfo.reverse, proxyInfo))
			{
				// If maneuvers failed to generate on new route, stay in place (mark arrive so it can always return to normal flow)
				ValidateArrive(UpdateProxySpeed(arriveSpeedThreshold, last, proxyInfo), proxyInfo);
				buildCursor = last;
				profileRefreshPrediction.End();
				return false;
			}

            //It should take a step
			if (proxyInfo.maneuverIndex < maneuvers.Count)
			{
				proxyInfo.reverse = maneuvers[proxyInfo.maneuverIndex].reverse;
			}
			float step = UpdateProxySpeed(arriveSpeedThreshold, last, proxyInfo);
			if (ProcessStep(step, last, proxyInfo))
            { 
				break;
			}

            //Preparation for a new iteration
			last = proxyInfo;
			i--;
			// While in a priority maneuver, prediction keeps going past the horizon so the whole
			// turn is always predicted.
			if(i == 0 && last.IsMoving() && last.maneuverIndex < maneuvers.Count && maneuvers[last.maneuverIndex].priority > 0)
            { // continue predictions while unit is in main exit maneuver
				i = 1;
			}
			
            //Check for new collisions
			newCollision.Reset();
			if(DetectCollisions(proxyInfo, proxyInfo.frameId, proxyInfo.maneuverIndex, true, ref newCollision))
			{
				// The earliest collision is kept; a stored collisionFrame of 0 or less counts as
				// none.
				if(lastCollision.collisionFrame <= 0 || newCollision.collisionFrame < lastCollision.collisionFrame)
				{
					CollisionInfo.Update(newCollision, ref lastCollision);
					lastCollision.collisionSpeed = proxyInfo.proxySpeed;
				}

                //Halt predictions because a collision is detected and an evasion/rollback maneuver is requested
				break;
			}
		}
		if (lastCollision.NeedsProcessing())
		{
			if (lastCollision.maneuverIdx >= 0)
			{
				lastCollision.maneuverInfo = maneuvers[lastCollision.maneuverIdx];
				if (RollBackManeuver(lastCollision.maneuverInfo, last))
				{
					lastCollision.evasionFrame = buildCursor.frameId;
					rollbacked = true;
				}
				else
				{
					Debug.LogWarning(unit.name + " is unable to roll back >0 maneuver! Reverting to new local route!");
					lastCollision.maneuverIdx = -1;
					// If the turn can't be rolled back, regeneration is capped one priority lower,
					// so a Turn of priority 1 is rebuilt as drifts or in-place turns.
					lastCollision.maxManeuverPriority = lastCollision.maneuverInfo.priority-1;
					lastCollision.maneuverInfo = null;
				}
			}
			else
			{
				RollBackPredictionToFrame(lastCollision.collisionPreventionFrame, last);
			}
            
			RewindRouteEnd();
			lastCollision.processed = true;

			if (!rollbacked)
			{
				int frameId = buildCursor.frameId;
				// Plans a stop minimumPauseFrames before impact. Example: collision at frame 120
				// with buildCursor at 110 gives stopFrame 117 and 7 deceleration frames, which
				// UpdateProxySpeed spreads the collision speed over. With no room the stop is
				// dropped.
				lastCollision.stopFrame = lastCollision.collisionFrame - minimumPauseFrames; // time
				int roomForDecleration = lastCollision.stopFrame - frameId; // frames to roll back
				if (roomForDecleration > 0)
				{
					lastCollision.decelerationFrames = roomForDecleration;
				}
				else
				{
					lastCollision.stopFrame = -1;
				}
			}
			else
			{
				lastCollision.decelerationFrames = 0;
				lastCollision.stopFrame = -1;
			}
		}
		else
		{
			buildCursor = last;
		}
        profileRefreshPrediction.End();
        return rollbacked;
	}
	
    /// <summary>
    /// After a collision in a maneuver of the current local route, generation resumes before that
    /// maneuver's node with lower priority; otherwise a new local path is requested with evasion
    /// set. The collision is then cleared and the proxy moved to the evasion frame and the first
    /// new maneuver.
    /// </summary>
    void RequestEvasionPath(ProxyInfo at, int evasionFrame, Maneuver man)
	{
        int cullTo = -1;
		int maxPriority = int.MaxValue;
        bool useManeuver = false;
        if (man != null && man.localRouteID == localRouteID
            && man.bypassNode < localRoute.Count && localRoute.Count > 0)
        {
            cullTo = man.bypassNode - 1;
			maxPriority = man.priority-1;
            useManeuver = true;
        }
        int connectionIdx = CleanupManuevers();
        if (useManeuver)
        {   
			GenerateManeuvers(at.position, at.orientation.ToDir(), at.reverse, cullTo, maxPriority);
        }   
        else
        {   
            RequestLocalPath(at.position, at.orientation.ToDir(), at.reverse, at, true);
        }   
        lastCollision.Reset();
        at.frameId = evasionFrame;
        SetupManeuverConnection(at, connectionIdx);
	}

    /// <summary>
    /// Points the proxy at the first maneuver added after connectionIdx, or ID -1 when none was
    /// added, with param reset to 0.
    /// </summary>
    void SetupManeuverConnection(ProxyInfo at, int connectionIdx)
    {
        at.maneuverIndex = connectionIdx;
        at.maneuverID = connectionIdx < 0 || connectionIdx >= maneuvers.Count ? -1 : maneuvers[connectionIdx].maneuverID;
        at.maneuverParam = 0f;
    }

    /// <summary>
    /// Drops every maneuver before the one followCursor is on, judged by ID, and moves the indices
    /// of followCursor and later predictions down to match. Example: IDs 5 to 10 with the cursor on
    /// 7 remove two entries.
    /// </summary>
    int CleanupManuevers()
    {
        int followManeuver = followCursor.maneuverID;
        int cleaned = 0;
        for (int i = maneuvers.Count - 1; i >= 0; i--)
        {
            if (maneuvers[i].maneuverID < followManeuver)
            {
                maneuvers.RemoveRange(0, i + 1);
                cleaned = i + 1;
                break;
            }
        }
        if (cleaned > 0)
        {
            for (ProxyInfo pi = followCursor; pi != null; pi = pi.next)
            {
                pi.maneuverIndex -= cleaned;
            }
        }
        return maneuvers.Count;
    }

	// Checks with current predictions
	bool DetectCollisions(ProxyInfo pi, int frameId, int maneuverIdx, bool predict, ref CollisionInfo nfo)
    {
        // Checks run in order: non-colliding maneuvers, a stationary proxy, a blocked position
        // inside a priority maneuver when pathGenerator.RequestPosition rejects it, then nearby
        // moving units. The first unit that qualifies fills nfo and stops the search.
        if (NonColliding(pi))
            return false;

        profileDetectCollisions.Begin();

        nfo.staticObject = false;
        nfo.evade = false;

        //Stationary units don't need complex evasion
        if (pi.proxyVelocity.sqrMagnitude == 0f)
        {
            profileDetectCollisions.End();
            return false;
        }
        
        //Check static forward blockade
        if (predict
            && maneuverIdx >= 0 && maneuverIdx < maneuvers.Count && maneuvers[maneuverIdx].priority > 0
             && !pathGenerator.RequestPosition((Vector3)pi.position, currentCommand.command.blockOverride))
        {
            nfo.unit = null;
            nfo.staticObject = true;
            nfo.collisionFrame = frameId;
            nfo.collisionPreventionFrame = frameId;
            nfo.maneuverIdx = maneuverIdx;
            nfo.evade = true;
            nfo.point = pi.position;
            FillEvasionPoints(nfo.point, null, 0, ref nfo);
            nfo.evaluationFrame = -1;
            nfo.evasionFrame = nfo.collisionPreventionFrame;
            profileDetectCollisions.End();
            return true;
        }

        //Check dynamic forward collision
        Vec2 gridPos = SnapToBlock(pi.position, unit.prototype.unitSize);
        float gridSize = SizeToCollisionRadius(unit.prototype.unitSize);
        float otherMaxGridSize = gridSize + SizeToCollisionRadius(MaximumUnitSize);
        if(predict)
            otherMaxGridSize += MaximumGroundUnitDistance;
        UnitGrid.Enumerator nearbyUnits = GameLogic.instance.unitGrid.GetUnitsInAround(gridPos, otherMaxGridSize);
        while (nearbyUnits.MoveNext())
        {
            ServerUnit other = nearbyUnits.unit;
            if(other == null || other == unit || overlappingUnits.Contains(other))
                continue;

            //Skip static
            if (other.currentDriver != null && other.currentDriver.prototype.locomotion == LocomotionType.Static)
                continue;

            //Evaluate collision from unit data
            Vec2 otherCurrPos, otherVelocity;
            int otherFrame;
            ServerUnit otherAttachTarget = EvaluateCollider(other, frameId, predict, out otherCurrPos, out otherVelocity, out otherFrame);

            //Skip unused
            if(PreFilterCollision(gridPos, gridSize, otherCurrPos, other))
                continue;

            //Skip units we don't going to collide soon
            Vec2 heading = otherCurrPos - pi.position;
            heading.Normalize();
            // Only units the proxy is moving toward count.
            float proxySpeedX = Vec2.Dot(pi.proxyVelocity, heading);
            if (proxySpeedX < 0f)
                continue;

            //Populate data
            nfo.entryPosition = pi.position;
            nfo.entryVelocity = pi.proxyVelocity;
            nfo.collisionFrame = frameId;
            nfo.evaluationFrame = frameId + predictionPauseFrames;
            nfo.evasionFrame = frameId + predictionPauseFrames;
            nfo.evade = true;
            nfo.unit = other;

            bool notifyEvasionTarget = true;
            // When the other unit is evading this one, evaluation is skipped, the pause is longer
            // and this unit is not recorded as its target.
            if (otherAttachTarget == unit)
            {
                nfo.evaluationFrame = -1;
                nfo.evasionFrame = frameId + predictionPauseFramesDesync;
                notifyEvasionTarget = false;
            }

            nfo.collisionPreventionFrame = frameId - collisionRollbackFrames;
            nfo.point = otherCurrPos;
            FillEvasionPoints(nfo.point, other, otherFrame, ref nfo);

            //Static obstacle
            if (predict && maneuverIdx >= 0 && maneuverIdx < maneuvers.Count && maneuvers[maneuverIdx].priority > 0)
            {
                nfo.maneuverIdx = maneuverIdx;
                nfo.collisionPreventionFrame = frameId;
                nfo.evaluationFrame = -1;
            }
            if (notifyEvasionTarget)
            {
                evasionTarget = nfo.unit;
                evasionFrame = frameId;
            }
            break;
        }
        profileDetectCollisions.End();
        return nfo.IsAvailable();
	}

    /// <summary>
    /// For a towed pair, the partner's predicted or current position is recorded as well, so both
    /// can be blocked during evasion.
    /// </summary>
    void FillEvasionPoints(Vec2 point, ServerUnit collider, int frameId, ref CollisionInfo nfo)
    {
        nfo.evasionPoint = point;
        nfo.connectedUnit = null;
        if (collider == null)
            return;
        if (collider.state.slaveUnit == null && collider.state.masterUnit == null)
            return;
        ServerUnit connectedAttachTarget = collider.state.slaveUnit != null ? collider.state.slaveUnit : collider.state.masterUnit;
        DriverBase connectedDriver = connectedAttachTarget.currentDriver;
        if (connectedDriver == null)
            return;
        nfo.connectedUnit = connectedAttachTarget;
        nfo.connectedEvasionPoint = (Vec2)connectedAttachTarget.ServerPosition;
        ProxyInfo pi = connectedDriver.GetPredictionInfo(frameId);
        if (pi != null)
            nfo.connectedEvasionPoint = pi.position;
    }

	// extract values during prediction, store latest if actual stepping
    ServerUnit EvaluateCollider(ServerUnit other, int frameId, bool predict, out Vec2 otherCurrPos, out Vec2 otherVelocity, out int otherFrame)
	{
		// Moving drivers report their predicted position and velocity at frameId; other units give
		// their current position and zero velocity. Returns the other driver's evasion target.
		otherCurrPos = (Vec2)other.ServerPosition;
		otherVelocity = Vec2.zero;
		otherFrame = GameLogic.instance.frameCount;
		ProxyInfo otherAtLastPredictionFrame = null;
        if (other.currentDriver != null)
        {
            if (predict && other.currentDriver.IsDynamic())
            {
                otherVelocity = other.currentDriver.currentState.driverProxy.heading * other.currentDriver.currentState.driverProxy.speed;
                otherAtLastPredictionFrame = other.currentDriver.GetPredictionInfo(frameId);
                if (otherAtLastPredictionFrame != null)
                {
                    otherCurrPos = otherAtLastPredictionFrame.position;
                    otherVelocity = otherAtLastPredictionFrame.proxyVelocity;
                    otherFrame = otherAtLastPredictionFrame.frameId;
                }
            }
            return other.currentDriver.GetEvasionTarget(frameId);
        }
		return null;
	}
	
	/// <summary>
	/// Drops the collision when the relative velocity no longer closes the gap. A mobile unit whose
	/// collider moves away along the same line keeps the collider but drops evasion. Otherwise the
	/// evasion waits 2 frames, or 7 if the other unit is evading this one.
	/// </summary>
	void EvaluateCollision(ref CollisionInfo nfo)
	{
        if (nfo.unit == null)
            return;
        Vec2 otherCurrentPosition, otherVelocity;
        int otherFrame;
        ServerUnit newEvasionTarget = EvaluateCollider(nfo.unit, nfo.evaluationFrame, true, out otherCurrentPosition, out otherVelocity, out otherFrame);
        if (otherVelocity.sqrMagnitude > 0f)
        {
            Vec2 heading = otherCurrentPosition - nfo.entryPosition;
            heading.Normalize();
            float costHeading = Vec2.Dot(nfo.entryVelocity, heading);
            Vec2 colliderVelocity = nfo.entryVelocity - otherVelocity;
            costHeading = Vec2.Dot(colliderVelocity, heading);
            if (costHeading <= 0f)
            {
                nfo.evasionFrame = nfo.evaluationFrame;
                nfo.unit = null;
                nfo.evade = false;
                return;
            }
            if (prototype.locomotion != LocomotionType.Static)
            {
                float otherCostHeading = Vec2.Dot(otherVelocity, heading);
                if (otherCostHeading >= 0f)
                {
                    nfo.evasionFrame = nfo.evaluationFrame;
                    nfo.evade = false;
                    return;
                }
            }
        }
		nfo.evasionFrame = PreventCascadeEvasion(newEvasionTarget) ? nfo.evaluationFrame + predictionPauseFramesWait : nfo.evaluationFrame + predictionPauseFramesWaitEvasion;
	}

    /// <summary>
    /// True when the other unit is not evading this one, this unit is static, or more than
    /// cascadeEvasionMaxIgnore repeat collisions were counted.
    /// </summary>
    bool PreventCascadeEvasion(ServerUnit ce, int ignoreCounter = 0)
    {
        if (ce != unit)
            return true;
		if (prototype.locomotion == LocomotionType.Static)
			return true;
		return ignoreCounter > cascadeEvasionMaxIgnore;
    }

    /// <summary>
    /// Drops every prediction ahead of followCursor and the maneuvers after its maneuver, so the
    /// next RefreshPrediction rebuilds from the unit's current state.
    /// </summary>
    internal override void RePredictFromCurrentCursor()
	{
        RePredictFromCursor(followCursor);
	}
	
	//Hidden CommitRollback
	void RePredictFromCursor(ProxyInfo cursor)
	{
		RollBackPredictionToCursor(cursor, RollbackFlags.KeepManeuvers);
	}
	
	void RollBackPredictionToCursor(ProxyInfo cursor, RollbackFlags flags = RollbackFlags.None)
	{
		CommitRollBack(cursor, flags);
	}
	
	/// <summary>
	/// Searches back from maxCursor, stopping before followCursor, for the prediction at exactly
	/// that frame; without one, rolls back to followCursor.
	/// </summary>
	void RollBackPredictionToFrame(int frame, ProxyInfo maxCursor, RollbackFlags flags = RollbackFlags.None)
	{
		for (ProxyInfo rb = maxCursor; rb != followCursor && rb != null; rb = rb.previous)
		{
			if (rb.frameId == frame)
			{
				CommitRollBack(rb, flags);
				return;
			}
		}
		RollBackPredictionToCursor(followCursor, flags);
	}
	
	/// <summary>
	/// A prediction is a safe rollback point when its maneuver ID is earlier than the maneuver to
	/// remove and the maneuver it sits on, if it still matches, is not linked to it.
	/// </summary>
	bool CheckManeuverCleared(ProxyInfo pi, Maneuver rollbackManeuver)
	{
		int maneuverIdx = pi.maneuverIndex;
		Maneuver rawManeuver = maneuverIdx < 0 || maneuverIdx >= maneuvers.Count || maneuvers[maneuverIdx].maneuverID != pi.maneuverID ? null : maneuvers[maneuverIdx];
		return pi.maneuverID < rollbackManeuver.maneuverID && rollbackManeuver.CheckNonLinkedManeuver(rawManeuver);
	}
	
	/// <summary>
	/// Returns false only when even followCursor is in or after the maneuver; it still rolls back
	/// to followCursor in that case.
	/// </summary>
	bool RollBackManeuver(Maneuver maneuver, ProxyInfo from)
	{
		for (ProxyInfo rb = from; rb != followCursor && rb != null; rb = rb.previous)
		{
			if (CheckManeuverCleared(rb, maneuver))
			{
				CommitRollBack(rb, RollbackFlags.None);
				return true;
			}
		}
		bool cerifyCanRollback = CheckManeuverCleared(followCursor, maneuver);
		RollBackPredictionToCursor(followCursor);
		return cerifyCanRollback;
	}
	
	/// <summary>
	/// Later predictions stay linked and are overwritten as the chain regrows. Maneuvers after the
	/// cursor's maneuver are dropped and flagged for regeneration; a cursor with ID -1 drops every
	/// maneuver, since IDs start at 1.
	/// </summary>
	void CommitRollBack(ProxyInfo cursor, RollbackFlags flags)
	{
		buildCursor = cursor;
		if (cursor != null)
		{
			for (int i = maneuvers.Count - 1; i >= 0; i--)
			{
				if (maneuvers[i].maneuverID > cursor.maneuverID)
				{
					maneuvers.RemoveAt(i);
					localRouteCompleted = false;
					maneuversDropped = true;
				}
			}
		}
	}

	protected void ResetUseManeuvers()
    {
        useManeuvers = false;
    }

    /// <summary>
    /// A command type change clears the route; any change clears the one-shot group path skip and
    /// the retry state.
    /// </summary>
    protected override void OnCommandChanged(CommandComparisonResult comparison)
    {
        base.OnCommandChanged(comparison);
        if ((comparison & CommandComparisonResult.TypeChanged) != 0)
        {
            ResetGlobalPath();
		}
        if (currentCommand != null)
			currentCommand.ignoreGroupPath = false;
		nextRetryTime = 0f;
		retryCounter = 0;
    }

    /// <summary>
    /// Sums the rest of the start maneuver, whole middle ones and the used part of the end one.
    /// Example: lengths 10, 5, 8 from param 0.5 on the first to 0.25 on the third give 5 + 5 + 2 =
    /// 12.
    /// </summary>
    float GetManeuversLength(int startManeuver, float startParameter, int endManeuver, float endParameter)
    {
        if (maneuvers.Count == 0 || startManeuver >= maneuvers.Count)
            return 0f;
        if (startManeuver == endManeuver)
        {
            return maneuvers[startManeuver].length * (endParameter - startParameter);
        }
        float len = maneuvers[startManeuver].length * (1f - startParameter);
        for (int i = startManeuver + 1; i < endManeuver; i++)
            len += maneuvers[i].length;
        len += maneuvers[endManeuver].length * endParameter;
        
        return len;
    }

    /// <summary>
    /// Solves s = v·t + ½·a·t² for t and returns the smallest root that is not negative. Example: a
    /// 2, v 2, s 8 gives roots 2 and −4, so 2.
    /// </summary>
    float GetRemainingTime(ProxyInfo proxyInfo, float step)
    {
        if (step <= 0f)
            return 0f;
        float t1, t2;
        int ret = Utils.SolveQuadratic(0.5f * proxyInfo.proxyAcceleration, proxyInfo.proxySpeed, -step, out t1, out t2);
        if (ret == 0)
            return 0f;
        if (ret == 1)
            return Mathf.Max(t1, 0f);
        if (t1 < 0f)
            return Mathf.Max(t2, 0f);
        if (t2 < 0f)
            return Mathf.Max(t1, 0f);
        return Mathf.Min(t1, t2);
    }

    /// <summary>
    /// Moves the unit to the next prediction, when there is one.
    /// </summary>
    void ExecuteMovement()
    {
        Vec2 newPoint = currentState.driverProxy.position;
        Angle newRot = currentState.driverProxy.rotation;
        if (FollowPrediction(ref newPoint, ref newRot))
        {
            currentState.driverProxy.rotation = newRot;
            currentState.driverProxy.position = newPoint;
        }
		syncState.isMoving = true;
    }

    protected override void MoveTowards(Vector3 targetPoint, Angle alignment, float stepRange, float approachRange, bool forceRestart)
    {
        if (pathGenerator != null)
        {
            if (!UpdateGlobalPath(targetPoint, approachRange, alignment, forceRestart))
                return;

			// A rollback leaves the chain short, so prediction is rebuilt once more in the same
			// frame.
			if (RefreshPrediction())
				RefreshPrediction();
			
            ExecuteMovement();
        }
    }

    protected override void UpdateNonMovement()
    {
        if (overlappingUnits.Count > 0)
            overlappingUnits.Clear();
		// Marks the unit as stopped, so the next PreUpdateMovement collects the units it overlaps.
		stay = true;
    }

	List<ServerUnit> overlappingUnits = new List<ServerUnit>();
	private bool stay = true;

    /// <summary>
    /// Starting from rest, nearby units already overlapping are collected; collision checks skip
    /// them and local requests always mark them. While moving, units that no longer overlap are
    /// dropped from the list.
    /// </summary>
    protected override void PreUpdateMovement()
    {
        Vec2 gridPos = SnapToBlock((Vec2)unit.ServerPosition, unit.prototype.unitSize);
        float gridSize = SizeToCollisionRadius(unit.prototype.unitSize);

		// additional pipeline to remove idle overlapping units that are not moving and are to close
		if (stay)
		{
			UnitGrid.Enumerator nearbyUnits = GameLogic.instance.unitGrid.GetUnitsInAround(gridPos, gridSize + SizeToCollisionRadius(MaximumUnitSize));
			while (nearbyUnits.MoveNext())
			{
				ServerUnit other = nearbyUnits.unit;
				Vec2 otherCurrPos = (Vec2)other.ServerPosition;
				if(PreFilterCollision(gridPos, gridSize, otherCurrPos, other))
					continue;
				overlappingUnits.Add(other);
			}
		}
		else
		{
			for (int i = overlappingUnits.Count - 1; i >= 0; i--)
			{
				ServerUnit other = overlappingUnits[i];
				Vec2 otherCurrPos = (Vec2)other.ServerPosition;
				if (PreFilterCollision(gridPos, gridSize, otherCurrPos, other))
				{
					overlappingUnits.Remove(other);
				}
			}
		}
		stay = false;
    }

    /// <summary>
    /// True means skip: ignored for evasion, or the snapped cell positions are at least the sum of
    /// both radii apart.
    /// </summary>
    bool PreFilterCollision(Vec2 gridPos, float gridSize, Vec2 otherCurrPos, ServerUnit other)
    {
        if (IgnoreEvasion(other, gridPos))
            return true;

        //Snap and compare positions on block/cellmap
        Vec2 otherGridPos = SnapToBlock(otherCurrPos, other.prototype.unitSize);
        Vec2 diffGrid = otherGridPos - gridPos;
        float distGridSqr = diffGrid.sqrMagnitude;
        float otherGridSize = SizeToCollisionRadius(other.prototype.unitSize);
        return distGridSqr >= Utils.Sqr(gridSize + otherGridSize);
    }

    /// <summary>
    /// Builds this unit's predictions from the towing unit's chain. Each step places the towing
    /// hook in world space, turns toward it by at most towAngleLimit and hangs the body behind it,
    /// with a rod pivot in between when present. Without new predictions, one step turns in place
    /// toward the hook.
    /// </summary>
    protected override void UpdateTowing()
    {
        ServerUnit target = currentCommand.command.targetUnit;
        PathDriver2 towTarget = target != null ? target.currentDriver as PathDriver2 : null;
        if (towTarget != null && towingOrRescueTowingValid && towTarget.towingOrRescueTowingValid && towTarget.followCursor != null)
        {
            ProxyInfo prev = followCursor;
            // PassiveReverse towing points the body away from the hook, flipping the direction and
            // adding 180° to the orientation.
            float multiplier = unit.prototype.towingMode != TowingMode.PassiveReverse ? 1 : -1;
            Angle backwardsOffset = Angle.FromDegrees(unit.prototype.towingMode != TowingMode.PassiveReverse ? 0 : 180);
            ProxyInfo rb = towTarget.followCursor;
            ProxyInfo toTarget = towTarget.buildCursor;
            bool slave = false;
            
            if (rb != toTarget)
            {
                //Towing Predictions
                for (ProxyInfo it = rb; it != toTarget.next; it = it.next)
                {
                    ProxyInfo pi = GetNextBlankPrediction(prev);
                    pi.CopyFrom(prev);
                    pi.frameId = it.frameId;
                    pi.slave = true;
                    Angle backswardsCalibration = Angle.FromDegrees(it.reverse ? 180 : 0);
                    Vec2 mastertowingOffsetPrecalculatedPosition = it.position + Vec2.Rotate((Vec2)towTarget.mastertowingOffset, (it.orientation + backswardsCalibration).degrees);
                    Angle slaveOrientation = ( it.orientation + backwardsOffset + backswardsCalibration );
                    if (towingRodValid)
                    {
                        Vec2 pivotToMaster = (mastertowingOffsetPrecalculatedPosition - prev.auxPosition).normalized * multiplier;
                        Angle pivotAngle = Angle.MoveTowards(slaveOrientation, Angle.FromDir(pivotToMaster), towAngleLimit);
                        Vec2 pivotPrecalculatedPosition = mastertowingOffsetPrecalculatedPosition - Vec2.Rotate( (Vec2)slavetowingOffset, pivotAngle.degrees );                    
                        pi.auxPosition = pivotPrecalculatedPosition;
                        Vec2 finalSlaveOrientationNormal = ( pi.auxPosition - prev.position ).normalized * multiplier;
                        Angle finalSlaveOrientation = Angle.MoveTowards( pivotAngle, Angle.FromDir( finalSlaveOrientationNormal ), towAngleLimit );
                        pi.position = pivotPrecalculatedPosition - Vec2.Rotate( (Vec2)towingRodOffset, finalSlaveOrientation.degrees );
                        pi.orientation = finalSlaveOrientation;
                    }
                    else
                    {
                        Vec2 finalSlaveOrientationNormal = ( mastertowingOffsetPrecalculatedPosition - prev.position ).normalized * multiplier;
                        Angle finalSlaveOrientation = Angle.MoveTowards( slaveOrientation, Angle.FromDir( finalSlaveOrientationNormal ), towAngleLimit );
                        pi.position = mastertowingOffsetPrecalculatedPosition - Vec2.Rotate( (Vec2)slavetowingOffset, finalSlaveOrientation.degrees );
                        pi.orientation = finalSlaveOrientation;
                    }
                    prev = pi;
                }
            }
            else if (rb != null && !prev.slave) //Fake an extra step:
            {
                ProxyInfo pi = GetNextBlankPrediction(prev);
                pi.CopyFrom(prev);
                Angle backswardsCalibration = Angle.FromDegrees(rb.reverse ? 180 : 0);                        
                Vec2 mastertowingOffsetPrecalculatedPosition = rb.position + Vec2.Rotate((Vec2)towTarget.mastertowingOffset, (rb.orientation + backswardsCalibration).degrees);
                Vec2 finalSlaveOrientationNormal = (mastertowingOffsetPrecalculatedPosition - prev.position).normalized * multiplier;
                Angle finalSlaveOrientation = Angle.FromDir( finalSlaveOrientationNormal );
                Angle interpolatedSlaveOrientation = Angle.MoveTowards(prev.orientation, finalSlaveOrientation, towAngleAdjust);                    
                pi.position = prev.position;
                pi.orientation = interpolatedSlaveOrientation;
                if(towingRodValid)
				{
                    Vec2 sharedtowingRodOffset = Vec2.Rotate( (Vec2)towingRodOffset, interpolatedSlaveOrientation.degrees );
                    pi.auxPosition = sharedtowingRodOffset;
				}
                prev = pi;
                // The extra step is marked slave once its orientation matches the unit's yaw,
                // which stops further extra steps.
                if(Mathf.Abs(finalSlaveOrientation.degrees - unit.ServerYaw.degrees) < Mathf.Epsilon)
                {
                    prev.slave = true;
                }
                slave = true;
            }
            buildCursor = prev;
            ExecuteMovement();
            syncState.isMoving = towTarget.syncState.isMoving ? true : slave;
            if(currentCommand != null && syncState.isMoving)
                postProcessor.ProcessDriverFrame(this);
            locomotor.ExecuteMovement(this, false);
        }
    }

    internal override bool CheckMovementFlags(MovementFlags flags)
    {
        if (base.CheckMovementFlags(flags))
            return true;
        return false;
    }

    /// <summary>
    /// Returns the distance for one step of deltaTime, s = v·dt + ½·a·dt². Example: v 5, a 2, dt
    /// 0.1 speeding up gives 0.51 with speed 5.2. Braking uses the largest of normal, v/0.5 and
    /// v²/3, so v 6 brakes at 12. Reversing direction zeroes speed, a planned collision stop
    /// spreads the collision speed over its frames, and cruise jumps straight to target speed.
    /// </summary>
    internal float UpdateProxySpeed(float deltaTime, ProxyInfo prevProxy, ProxyInfo proxyInfo)
    {
        if (deltaTime <= 0f)
            return 0f;
        bool blockStop = false;
        bool prevRestrictedMovement = proxyInfo.restrictedMovement;
        float maxSpeed = GetMaxSpeed(proxyInfo.position, out blockStop);
        // The target speed is 0 while arriving if the proxy can decelerate; otherwise it is the
        // speed limit at this position.
        float targetSpeed = (proxyInfo.arriving == ArrivalState.FreeMoving || !CanProxyDecelerate()) ? maxSpeed : 0f;
        float absAcc = GetAcceleration(false);


        // if speed is opposite, stop first
        if (prevProxy.reverse != proxyInfo.reverse)
        {
            proxyInfo.proxySpeed = 0f;
            prevRestrictedMovement = true;
        }

        proxyInfo.restrictedMovement = maxSpeed == 0f;
        float step = proxyInfo.proxySpeed * deltaTime;
        proxyInfo.proxyAcceleration = 0f;
        if (proxyInfo.brake || blockStop)
        {
            float brakeDeceleration = proxyInfo.proxySpeed / 0.5f;// decelerate in 0.5s for brake command
            float nonlinearDeceleration = 0.5f * proxyInfo.proxySpeed * proxyInfo.proxySpeed / 1.5f;
            absAcc = Mathf.Max(absAcc, brakeDeceleration);
            absAcc = Mathf.Max(absAcc, nonlinearDeceleration);
        }

        //Collision deceleration less steep
        if(lastCollision.unit != null && lastCollision.decelerationFrames > 0)
        {

            targetSpeed = 0f;
            proxyInfo.restrictedMovement = true;
            absAcc = lastCollision.collisionSpeed / (lastCollision.decelerationFrames * arriveSpeedThreshold);
        }
        if(IsReplacableArrivalState(proxyInfo.arriving))
        {
            // Leaving a restricted zone returns Arrive or GiveUp to FreeMoving.
            if (prevRestrictedMovement && !proxyInfo.restrictedMovement)
            {
                proxyInfo.arriving = ArrivalState.FreeMoving;
            }
        }

        //Acceleration process, true
        if (proxyInfo.proxySpeed > targetSpeed && CanProxyDecelerate())
        {
            // decelerate
            step = proxyInfo.proxySpeed * deltaTime + 0.5f * absAcc * deltaTime * deltaTime;
            proxyInfo.proxySpeed -= absAcc * deltaTime;
            proxyInfo.proxyAcceleration = -absAcc;
            if (proxyInfo.proxySpeed <= targetSpeed)
            {
                proxyInfo.proxySpeed = targetSpeed;
            }
        }
        else if (proxyInfo.proxySpeed < targetSpeed)
        {
            //Check cruise mode target speed override
            if(currentCommand != null && currentCommand.command.flags.HasFlag(CommandFlags.Cruise))
            {
                proxyInfo.proxySpeed = targetSpeed;
                proxyInfo.proxyAcceleration = 0f;
                step = proxyInfo.proxySpeed * deltaTime;
            }
            else
            {
                // accelerate
                step = proxyInfo.proxySpeed * deltaTime + 0.5f * absAcc * deltaTime * deltaTime;
                proxyInfo.proxySpeed += absAcc * deltaTime;
                proxyInfo.proxyAcceleration = absAcc;
                if (proxyInfo.proxySpeed >= targetSpeed)
                {
                    proxyInfo.proxySpeed = targetSpeed;
                }
            }
        }
        return step;
    }

    internal bool ProcessStep(float step, ProxyInfo prevProxy, ProxyInfo proxyInfo)
    {
        profileProcessStep.Begin();

        float stepDum = step;
        Vec2 currentPoint = proxyInfo.position;
        Vec2 currentDir = proxyInfo.orientation.ToDir();
        // Near the end of a finished route, the proxy only moves up to the point where braking
        // must start, is marked Arrive, and the rest of the frame's time is spent under the new
        // zero target speed.
        if (proxyInfo.arriving == ArrivalState.FreeMoving && !useManeuvers && IsLocalRouteAtEnd() && localRouteCompleted)
        {
            float restManeuversLength = GetManeuversLength(proxyInfo.maneuverIndex, proxyInfo.maneuverParam, maneuvers.Count - 1, 1f);
            float safeArriveDistance;
            if(CanProxyDecelerate())
            {
                safeArriveDistance = DriverBase.GetAccelerationRange(proxyInfo.proxySpeed, 0f, Acceleration);
            } 
            else
            {
                safeArriveDistance = GetArriveDistance();
            }


            if (restManeuversLength - safeArriveDistance <= step)
            {
                step = Mathf.Max(restManeuversLength - safeArriveDistance, 0f);
                if(step>0f)
                    Step(proxyInfo, ref step, ref currentPoint, ref currentDir);
                float remainingTime = GetRemainingTime(proxyInfo, stepDum - Mathf.Max(restManeuversLength - safeArriveDistance, 0f));
                proxyInfo.arriving = ArrivalState.Arrive;
                step = UpdateProxySpeed(remainingTime, prevProxy, proxyInfo);
            }
        }

        //Local target reached && no maneuvers left
        if (Step(proxyInfo, ref step, ref currentPoint, ref currentDir))
        {
            if (prevProxy != null) // prevProx == null before 1st iteration and for first frame
            {
                int prevManeuverIdx = prevProxy.maneuverIndex;
                MovementFlags flags = prevManeuverIdx < 0 || prevManeuverIdx >= maneuvers.Count ? MovementFlags.None : maneuvers[prevManeuverIdx].flags;
                if((flags & MovementFlags.CompletionOwner) != 0)
                {
                    if (prevProxy == followCursor)
                    {
                        if (currentCommand.command.CompletionDelegate != null)
                            currentCommand.command.CompletionDelegate(unit, currentCommand.command);
                    }
                    else
                    {
                        profileProcessStep.End();
                        return true;
                    }
                }
            }

            if(UpdateLocalPath(currentPoint, currentDir, proxyInfo.reverse, proxyInfo))
            {
                Step(proxyInfo, ref step, ref currentPoint, ref currentDir);
            }
        }

        proxyInfo.orientation = Angle.FromDir(currentDir);
        proxyInfo.position = currentPoint;
        profileProcessStep.End();
        return false;
	}

	/// <summary>
	/// The same end-of-route test as ProcessStep, marking Arrive on the proxy and driver state
	/// without moving.
	/// </summary>
	internal void ValidateArrive(float step, ProxyInfo proxyInfo)
	{
		if (proxyInfo.arriving == ArrivalState.FreeMoving && !useManeuvers && IsLocalRouteAtEnd() && localRouteCompleted)
		{
			float restManeuversLength = GetManeuversLength(proxyInfo.maneuverIndex, proxyInfo.maneuverParam, maneuvers.Count - 1, 1f);
			float safeArriveDistance;
			if (CanProxyDecelerate())
			{
				safeArriveDistance = DriverBase.GetAccelerationRange(proxyInfo.proxySpeed, 0f, Acceleration);
			}
			else
			{
				safeArriveDistance = GetArriveDistance();
			}
			if (restManeuversLength - safeArriveDistance <= step)
			{
				proxyInfo.arriving = ArrivalState.Arrive;
				currentState.proxyArriving = proxyInfo.arriving;
			}
		}
	}
	
	/// <summary>
	/// Spends step across maneuvers, moving on when one is used up. Returns true when none remain;
	/// the point and heading then stay at the last maneuver's end.
	/// </summary>
	internal bool Step(ProxyInfo proxyInfo, ref float step, ref Vec2 currentPoint, ref Vec2 currentDir)
	{
		if (proxyInfo.maneuverIndex >= maneuvers.Count)
			return true;
		while (step > 0f)
		{
			float maneuverLen = maneuvers[proxyInfo.maneuverIndex].length * (1f - proxyInfo.maneuverParam);
			if(step <= maneuverLen)
			{
				maneuvers[proxyInfo.maneuverIndex].Step(step, ref proxyInfo.maneuverParam, out currentPoint, out currentDir);
				step = step - maneuverLen;
				proxyInfo.maneuverID = maneuvers[proxyInfo.maneuverIndex].maneuverID;
				proxyInfo.reverse = maneuvers[proxyInfo.maneuverIndex].reverse;
			}
			else
			{
                //Last one (unfinished), complete it
				if(proxyInfo.maneuverIndex == maneuvers.Count - 1)
				{
					maneuvers[proxyInfo.maneuverIndex].Step(maneuverLen, ref proxyInfo.maneuverParam, out currentPoint, out currentDir);
				}
				proxyInfo.maneuverIndex += 1;
				proxyInfo.maneuverID = -1;
				proxyInfo.maneuverParam = 0f;
				step = step - maneuverLen;
				if (proxyInfo.maneuverIndex >= maneuvers.Count)
				{
					// end of path
					return true;
				}
				proxyInfo.maneuverID = maneuvers[proxyInfo.maneuverIndex].maneuverID;
				proxyInfo.reverse = maneuvers[proxyInfo.maneuverIndex].reverse;
			}
		}
		return false;
	}

	// group processing
	bool NeedsToWait(ProxyInfo follow)
	{
        // Waiting applies only to group commands while the unit is flagged as waiting.
        MovementGroup group = currentCommand != null ? currentCommand.command.group : null;
		return group != null && unit.isWaitingForGroup;
	}

	void CleanupWaitFlags()
	{
		for (ProxyInfo pi = followCursor; pi != null; pi = pi.next)
		{
			pi.wait = false;
		}
	}

	bool HasNormalMovement()
	{
		// do not use predicitons for towed object, they are overriden by towing action, start after towing
		if (unit.HasMasterUnit() && currentCommand.command.IsTowingType())
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// Moves followCursor one prediction ahead and returns false when none exists. The move is
	/// checked against real positions first; a collision rolls prediction back instead of moving. A
	/// group wait re-predicts from the next prediction once and marks it. Predictions behind the
	/// new cursor go back to the pool.
	/// </summary>
	bool FollowPrediction(ref Vec2 currentPoint, ref Angle currentRot)
	{
		if (followCursor == buildCursor)
		{
			return false;
		}

		//Update follow checkpoint
		ProxyInfo pi = followCursor.next;
		CollisionInfo refreshCollision = default(CollisionInfo);
		bool normalMovement = HasNormalMovement();
		if (normalMovement && DetectCollisions(pi, GameLogic.instance.frameCount, -1, false, ref refreshCollision))
		{
			CollisionInfo.Update(refreshCollision, ref lastCollision);
			lastCollision.maneuverIdx = -1;
			lastCollision.maneuverInfo = null;
			RollBackPredictionToCursor(followCursor);
			RewindRouteEnd();
		}
        else
        {
            currentPoint = pi.position;
            currentRot = pi.orientation;

            // Reversed proxies face backward, so the rotation turns 180° for display.
            if (pi.reverse)
                currentRot = currentRot + Angle.FromDegrees(180);

            if (normalMovement && NeedsToWait(pi))
            { // hold on just before some movement/direction change
                if (!followCursor.wait)
                {
                    RePredictFromCursor(pi);
                    if (!currentCommand.command.IsSplineFollow())
                        RewindRouteEnd();
                    pi.wait = true;
                }
            }
            else
            {
                if (followCursor.wait)
                {
                    CleanupWaitFlags();
                }
            }

            followCursor = pi;
            ReturnPredictionsToPool(followCursor);

            if (followCursor.arriving != ArrivalState.FreeMoving)
                currentState.proxyArriving = followCursor.arriving;
        }
        return true;
	}

    /// <summary>
    /// Arrival and brake changes are stored on followCursor and invalidate all predictions after
    /// it.
    /// </summary>
    protected override void SetProxyArriving(ArrivalState arrive)
    {
        base.SetProxyArriving(arrive);
        followCursor.arriving = arrive;
        RePredictFromCursor(followCursor);
    }

    protected override void SetProxyBrake(bool brake)
    {
        base.SetProxyBrake(brake);
        followCursor.brake = brake;
        RePredictFromCursor(followCursor);
    }

    protected override void ResetProxy(bool slaveReset = false)
    {
        base.ResetProxy(slaveReset);
        ResetFollowProxy(slaveReset);
        RePredictFromCurrentCursor();
        ResetManeuver();
        maneuvers.Clear();
        lastCollision.Reset();
        lastReverse = false;
    }

    /// <summary>
    /// Creates followCursor on first use and resets it to the unit's position and yaw.
    /// </summary>
    void ResetFollowProxy(bool keepSlave)
    {
        if (followCursor == null)
            followCursor = GetNextBlankPrediction(null);
        VehicleServerModel vsm = unit.serverModel as VehicleServerModel;
        Vec2 towOffset = vsm != null && vsm.towingHook != null ? (Vec2)vsm.towingHook.position : Vec2.zero;
        followCursor.Reset(GameLogic.instance.frameCount, (Vec2)unit.ServerPosition, towOffset, unit.ServerYaw, keepSlave);
    }

    void ResetManeuver()
    {
        if (buildCursor != null)
            buildCursor.ResetManeuver();
    }

    int GetCurrentFollowManeuver()
    {
        if (followCursor != null)
            return followCursor.maneuverIndex;
        return 0;
    }

    void ReturnPredictionsToPool(ProxyInfo before)
    {
        GameLogic.instance.predictionPool.ReturnPredictionsToPool(before);
    }

    ProxyInfo GetNextBlankPrediction(ProxyInfo after)
    {
        return GameLogic.instance.predictionPool.GetNextBlankPrediction(after);
    }

    /// <summary>
    /// Counts predictions from followCursor toward buildCursor.
    /// </summary>
    int GetPredictionCount()
    {
        int count = 0;
        for (ProxyInfo pi = followCursor; pi != buildCursor && pi.next != null; pi = pi.next)
        {
            count++;
        }
        return count;
    }

    /// <summary>
    /// Walks to the tail and frees the whole chain, including nodes kept after buildCursor.
    /// </summary>
    internal override void OnDestroy()
    {
        ProxyInfo pi = buildCursor;
        if (pi != null)
        {
            while (pi.next != null)
            {
                pi = pi.next;
            }
            GameLogic.instance.predictionPool.ReturnAllPredictionsToPool(pi);
        }
    }

    /// <summary>
    /// Returns the prediction for exactly that frame between followCursor and buildCursor, else
    /// buildCursor as the latest known state.
    /// </summary>
    internal override ProxyInfo GetPredictionInfo(int futureFrame)
    {
        if (followCursor != null && followCursor != null)
        {
            for (ProxyInfo pi = followCursor; pi != buildCursor && pi != null; pi = pi.next)
            {
                if (pi.frameId == futureFrame)
                    return pi;
            }
            if (buildCursor.frameId >= 0)
            {
                return buildCursor;
            }
        }
        return null;
    }

	internal override ServerUnit GetEvasionTarget(int atFrame)
	{
		// Example: evasionFrame 100 reports the target through frame 179 and null from 180.
		return atFrame - evasionDuration >= evasionFrame ? null : evasionTarget;
	}

	internal override int GetEvasionFrame()
	{
		return !lastCollision.IsAvailable() ? -1 : lastCollision.evasionFrame;
	}
	
	internal override void ConsistencyLog(TextWriter tw)
    {
        base.ConsistencyLog(tw);
        tw.WriteLine(" Driver localTarget " + localTarget.ToString("G9") + " currentCommand.pathLost " + (currentCommand == null ? "null" : currentCommand.pathLost.ToString()) + " currentCommand.groupPath " + (currentCommand == null || currentCommand.groupPath == null ? "null" : currentCommand.groupPath.ToString()) + " currentCommand.isHuman " + GameLogic.instance.IsHuman(unit.state.player) + " currentCommand.ignoreGroupPath " + (currentCommand == null ? "null" : currentCommand.ignoreGroupPath.ToString()) + " currentCommand.pathReconnectIdx " + (currentCommand == null ? "null" : currentCommand.pathReconnectIdx.ToString())); // always to extract group path changes per path done on client and server
    }
	
	/// <summary>
	/// Checks run in order: give up fails; a brake arrives once maneuvers are gone or speed falls
	/// below the threshold; then by arrival state: Arrive at the route end, StopWithInretia when
	/// slow, Stop on either; free movement arrives at a finished route with no maneuvers.
	/// </summary>
	protected override bool HasArrived(out ArrivalResult state)
	{
        state = ArrivalResult.EnRoute;
		if (currentState.giveUp)
		{
			state = ArrivalResult.Failed;
			VerifyArrival(state, 1);
			return true;
		}
		if (followCursor != null && followCursor.brake)
		{
            // both 'unit' and followCursor stop, betveen 1 and 2 frames with hook stop
            if (maneuvers.Count == 0 || followCursor.proxySpeed < arriveSpeedThreshold)
            {
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 2);
				return true;
			}
		}
        if (currentState.proxyArriving == ArrivalState.Arrive)
        {
            if (CheckRouteEnd())
            {
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 3);
				return true;
			}
        }
        else if (currentState.proxyArriving == ArrivalState.StopWithInretia)
        {
            if (CheckBreakStop())
            {
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 4);
				return true;
			}
        }
        else if (currentState.proxyArriving == ArrivalState.Stop)
        {
            if (CheckRouteEnd() || CheckBreakStop())
            {
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 5);
				return true;
			}
        }
        else
        {
            if (IsLocalRouteAtEnd() && maneuvers.Count == 0 && localRouteCompleted)
            {
				state = ArrivalResult.Arrived;
				VerifyArrival(state, 6);
				return true;
			}
        }
        return false;
    }
    bool CheckRouteEnd()
    {
        return IsLocalRouteAtEnd() && followCursor.maneuverIndex >= maneuvers.Count;
    }
    bool CheckBreakStop()
    {
        return currentState.proxySpeed < arriveSpeedThreshold;
    }
    void VerifyArrival(ArrivalResult state, int step)
    {
    }
	
	internal override void OnBecomeActive()
    {
        base.OnBecomeActive();
        Reset();
    }
	
	/// <summary>
	/// Resets followCursor to the unit, drops predictions and maneuvers and clears the reverse
	/// state.
	/// </summary>
	internal override void Reset()
    {
        base.Reset();
		ResetFollowProxy(false);
        RePredictFromCurrentCursor();
        maneuvers.Clear();
        lastReverse = false;
    }
	
	/// <summary>
	/// True while the current prediction was produced by UpdateTowing.
	/// </summary>
	internal override bool IsActivelyTowed()
    {
        return followCursor != null && followCursor.slave;
    }
}
