using System.Collections.Generic;
using Kite;
using UnityEngine;

/// <summary>
/// Debug lines that the simulation draws. A server frame's lines are handed over when the frame
/// ends, and the client draws each for its duration (at least one frame).
/// </summary>
internal class ServerDebugDraw
{
	/// <summary>
	/// Which ends of a line are put on the ground first.
	/// </summary>
	internal enum TerrainSnap
	{
		None,
		Point1,
		Point2,
		All
	}

	private struct Line
	{
		internal Vector3 from;
		internal Vector3 to;
		internal Color color;
		internal float duration;
		internal float endTime;
		internal bool depthTest;
	}

	private readonly List<Line> frameLines = new List<Line>();

	private readonly List<Line> handedOver = new List<Line>();

	private readonly List<Line> shown = new List<Line>();

	internal void StartServerFrame()
	{
		frameLines.Clear();
	}

	internal void EndServerFrame()
	{
		handedOver.AddRange(frameLines);
		frameLines.Clear();
	}

	internal void DrawLine(Vector3 from, Vector3 to, Color color, float duration = 0f, bool depthTest = true)
	{
		frameLines.Add(new Line { from = from, to = to, color = color, duration = duration, depthTest = depthTest });
	}

	internal void DrawLine(Vector3 from, Vector3 to, TerrainSnap snap, Color color, float duration = 0f, bool depthTest = true)
	{
		if (snap == TerrainSnap.Point1 || snap == TerrainSnap.All)
		{
			from = TerrainManager.AlignToGround((Vec2)from);
		}
		if (snap == TerrainSnap.Point2 || snap == TerrainSnap.All)
		{
			to = TerrainManager.AlignToGround((Vec2)to);
		}
		DrawLine(from, to, color, duration, depthTest);
	}

	internal void ClientUpdate()
	{
		float now = Time.time;
		foreach (Line line in handedOver)
		{
			Line added = line;
			added.endTime = now + line.duration;
			shown.Add(added);
		}
		handedOver.Clear();
		foreach (Line line in shown)
		{
			Debug.DrawLine(line.from, line.to, line.color, 0f, line.depthTest);
		}
		shown.RemoveAll(line => line.endTime <= now);
	}
}
