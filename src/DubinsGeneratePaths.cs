using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// The Dubins paths from a pose to a pose with one turn radius: the four turn-straight-turn
/// paths, the turn-turn-turn paths when the circles are close, and a drift when both headings lie
/// within 70 degrees of the straight line to the goal. The list is sorted shortest first.
/// </summary>
internal class DubinsGeneratePaths
{
	private const float driftMaxAngle = 70f;

	internal List<OneDubinsPath> GetAllDubinsPaths(Vec2 startPos, Angle startHeading, Vec2 goalPos, Angle goalHeading, float turnRadius)
	{
		var paths = new List<OneDubinsPath>();
		float r = turnRadius;
		float h0 = startHeading.radian;
		float h1 = goalHeading.radian;
		Vec2 startRight = DubinsMath.GetRightCircleCenterPos(startPos, h0, r);
		Vec2 startLeft = DubinsMath.GetLeftCircleCenterPos(startPos, h0, r);
		Vec2 goalRight = DubinsMath.GetRightCircleCenterPos(goalPos, h1, r);
		Vec2 goalLeft = DubinsMath.GetLeftCircleCenterPos(goalPos, h1, r);

		AddTurnStraightTurn(paths, DubinsPathType.LSL, startPos, goalPos, startLeft, goalLeft, r, false, false);
		AddTurnStraightTurn(paths, DubinsPathType.RSR, startPos, goalPos, startRight, goalRight, r, true, true);
		AddTurnStraightTurn(paths, DubinsPathType.LSR, startPos, goalPos, startLeft, goalRight, r, false, true);
		AddTurnStraightTurn(paths, DubinsPathType.RSL, startPos, goalPos, startRight, goalLeft, r, true, false);
		AddTurnTurnTurn(paths, DubinsPathType.RLR, startPos, goalPos, startRight, goalRight, r, true);
		AddTurnTurnTurn(paths, DubinsPathType.LRL, startPos, goalPos, startLeft, goalLeft, r, false);

		Vec2 toGoal = goalPos - startPos;
		if (toGoal.sqrMagnitude > 0f)
		{
			float approach = Angle.FromDir(toGoal).degrees;
			if (Mathf.Abs(Mathf.DeltaAngle(approach, startHeading.degrees)) < driftMaxAngle && Mathf.Abs(Mathf.DeltaAngle(approach, goalHeading.degrees)) < driftMaxAngle)
			{
				var drift = new OneDubinsPath(0f, 0f, 0f, startPos, goalPos, DubinsPathType.Drift);
				drift.CreateDrift(startPos, goalPos, startPos, goalPos);
				paths.Add(drift);
			}
		}

		foreach (OneDubinsPath path in paths)
		{
			path.startPos = startPos;
			path.goalPos = goalPos;
			path.startHeading = h0;
			path.goalHeading = h1;
			path.turningRadius = r;
		}
		paths.Sort();
		return paths;
	}

	// Left of a direction: a quarter turn counter-clockwise seen from above.
	private static Vec2 Left(Vec2 v)
	{
		return new Vec2(-v.z, v.x);
	}

	private static void AddTurnStraightTurn(List<OneDubinsPath> paths, DubinsPathType type, Vec2 startPos, Vec2 goalPos, Vec2 c1, Vec2 c2, float r, bool firstRight, bool lastRight)
	{
		Vec2 v = c2 - c1;
		float d = v.magnitude;
		Vec2 u = d > 0f ? v / d : Vec2.zero;
		Vec2 t1;
		Vec2 t2;
		if (firstRight == lastRight)
		{
			if (d == 0f)
			{
				return;
			}
			// Outer tangent: the centres lie on the same side of the straight.
			Vec2 offset = Left(u) * (firstRight ? r : -r);
			t1 = c1 + offset;
			t2 = c2 + offset;
		}
		else
		{
			// Inner tangent: the straight crosses between the circles.
			if (d < 2f * r)
			{
				return;
			}
			float a = Mathf.Sqrt(d * d - 4f * r * r) / d;
			float b = 2f * r / d;
			Vec2 w = firstRight ? u * a - Left(u) * b : u * a + Left(u) * b;
			Vec2 offset = Left(w) * (firstRight ? r : -r);
			t1 = c1 + offset;
			t2 = c2 - offset;
		}
		float length1 = DubinsMath.ArcLength(c1, startPos, t1, r, firstRight);
		float length2 = (t2 - t1).magnitude;
		float length3 = DubinsMath.ArcLength(c2, t2, goalPos, r, lastRight);
		var path = new OneDubinsPath(length1, length2, length3, t1, t2, type);
		path.SetIfTurningRight(firstRight, false, lastRight);
		path.segment2Turning = false;
		paths.Add(path);
	}

	// Both middle circles (one on each side of the centre line) are valid; both are offered.
	private static void AddTurnTurnTurn(List<OneDubinsPath> paths, DubinsPathType type, Vec2 startPos, Vec2 goalPos, Vec2 c1, Vec2 c2, float r, bool outerRight)
	{
		Vec2 v = c2 - c1;
		float d = v.magnitude;
		if (d >= 4f * r || d == 0f)
		{
			return;
		}
		Vec2 u = v / d;
		float h = Mathf.Sqrt(4f * r * r - d * d * 0.25f);
		for (int side = -1; side <= 1; side += 2)
		{
			Vec2 c3 = c1 + v * 0.5f + Left(u) * (h * side);
			Vec2 t1 = (c1 + c3) * 0.5f;
			Vec2 t2 = (c3 + c2) * 0.5f;
			float length1 = DubinsMath.ArcLength(c1, startPos, t1, r, outerRight);
			float length2 = DubinsMath.ArcLength(c3, t1, t2, r, !outerRight);
			float length3 = DubinsMath.ArcLength(c2, t2, goalPos, r, outerRight);
			var path = new OneDubinsPath(length1, length2, length3, t1, t2, type);
			path.SetIfTurningRight(outerRight, !outerRight, outerRight);
			path.segment2Turning = true;
			paths.Add(path);
		}
	}
}
