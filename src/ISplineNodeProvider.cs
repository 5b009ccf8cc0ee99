using UnityEngine;

/// <summary>
/// The control points a SplineData builds its spine from (a Spline's nodes).
/// </summary>
public interface ISplineNodeProvider
{
	Vector3 GetCenter();

	Vector3 GetNodePoint(int nodeIndex);

	int GetNodeCount();
}
