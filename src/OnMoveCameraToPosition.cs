/*
 * Sets the camera position directly to the given point, converted to Kite.Vec2.
 */
using UnityEngine;

class OnMoveCameraToPosition : ServerEvent
{
	Vector3 position;
	
	public OnMoveCameraToPosition(Vector3 position)
	{
		this.position = position;
	}

	internal override void Dispatch()
	{
		CameraControl.instance.position = (Kite.Vec2)position;
	}
}
