using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Geometry of Dubins paths (turns of one radius joined by straights). Headings are in radians
/// from +z toward +x, so a right turn raises the heading.
/// </summary>
internal static class DubinsMath
{
	/// <summary>
	/// Centre of the circle a right turn from pos at this heading runs on.
	/// </summary>
	internal static Vec2 GetRightCircleCenterPos(Vec2 pos, float heading, float radius)
	{
		return pos + new Vec2(Mathf.Cos(heading), -Mathf.Sin(heading)) * radius;
	}

	internal static Vec2 GetLeftCircleCenterPos(Vec2 pos, float heading, float radius)
	{
		return pos + new Vec2(-Mathf.Cos(heading), Mathf.Sin(heading)) * radius;
	}

	/// <summary>
	/// Moves one heading step along a turn (exact on the circle) or a straight.
	/// </summary>
	internal static void Step(ref Vec2 position, ref float heading, float length, float radius, bool turning, bool turningRight)
	{
		if (!turning)
		{
			position += new Vec2(Mathf.Sin(heading), Mathf.Cos(heading)) * length;
			return;
		}
		float turn = (turningRight ? 1f : -1f) * length / radius;
		float middle = heading + turn * 0.5f;
		float chord = 2f * radius * Mathf.Sin(Mathf.Abs(turn) * 0.5f);
		position += new Vec2(Mathf.Sin(middle), Mathf.Cos(middle)) * chord;
		heading += turn;
	}

	/// <summary>
	/// Walks segment segmentIndex of a path in segmentCount steps of segmentStep and adds a vertex
	/// per step, with the running arc length as the v coordinate. The part the unit has already
	/// driven (segments before currentManeuver, and the currentManeuverParameter share of the
	/// current one) is walked without vertices.
	/// </summary>
	internal static void AddCoordinatesToPath(ref Vec2 sourceBegin, ref float arclen, ref float sourceAngle, float radius, List<Vector3> vertices, List<Vector2> uvs, float segmentStep, float segmentCount, int segmentIndex, int currentManeuver, float currentManeuverParameter, bool sourceTurning, bool turningRight)
	{
		int steps = Mathf.RoundToInt(segmentCount);
		int skipped = segmentIndex < currentManeuver ? steps : (segmentIndex == currentManeuver ? Mathf.FloorToInt(currentManeuverParameter * steps) : 0);
		for (int i = 0; i < steps; i++)
		{
			if (i >= skipped)
			{
				vertices.Add(new Vector3(sourceBegin.x, 0f, sourceBegin.z));
				uvs.Add(new Vector2(0.5f, arclen));
				arclen += segmentStep;
			}
			Step(ref sourceBegin, ref sourceAngle, segmentStep, radius, sourceTurning, turningRight);
		}
	}

	/// <summary>
	/// The arc length from from to to around center, turning right (clockwise seen from above)
	/// or left.
	/// </summary>
	internal static float ArcLength(Vec2 center, Vec2 from, Vec2 to, float radius, bool turningRight)
	{
		float a = Mathf.Atan2(from.z - center.z, from.x - center.x);
		float b = Mathf.Atan2(to.z - center.z, to.x - center.x);
		float angle = turningRight ? a - b : b - a;
		angle %= 2f * Mathf.PI;
		if (angle < 0f)
		{
			angle += 2f * Mathf.PI;
		}
		return angle * radius;
	}
}
