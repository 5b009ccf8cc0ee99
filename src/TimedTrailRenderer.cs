using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The older trail of effects: while emitting it records the object's path, one point each time
/// it has moved minVertexDistance, and every point fades away lifeTime seconds after it was laid.
/// </summary>
public class TimedTrailRenderer : MonoBehaviour
{
	private struct TrailPoint
	{
		internal Vector3 position;
		internal float time;
	}

	public bool emit = true;
	public float lifeTime = 1f;
	public float minVertexDistance = 0.5f;

	private readonly List<TrailPoint> points = new List<TrailPoint>();

	internal int pointCount
	{
		get { return points.Count; }
	}

	public void Update()
	{
		float now = Time.time;
		while (points.Count > 0 && now - points[0].time > lifeTime)
		{
			points.RemoveAt(0);
		}
		if (!emit) return;
		Vector3 position = transform.position;
		if (points.Count == 0 || (points[points.Count - 1].position - position).magnitude >= minVertexDistance)
		{
			points.Add(new TrailPoint { position = position, time = now });
		}
	}

	internal void Clear()
	{
		points.Clear();
	}

	/// <summary>
	/// Drops the old trail and starts a new one from the current position.
	/// </summary>
	internal void Restart()
	{
		points.Clear();
		emit = true;
	}

	internal bool IsAlive()
	{
		return emit || points.Count > 0;
	}
}
