/*
 * Runs the steps of a cutscene camera teleport. Start and FullFadeEnd start the InGameUI fade with
 * false and true respectively. FullFadeStart moves the camera to the cutscene camera's target, and
 * End does nothing.
 */
using System;

class OnCutsceneTeleportEvent : ServerEvent
{
	internal enum Type
	{
		Start,
		FullFadeStart,
		FullFadeEnd,
		End,

		COUNT
	}

	private Type type;

	internal OnCutsceneTeleportEvent(Type type)
	{
		this.type = type;
	}

	internal override void Dispatch()
	{
		switch(type)
		{
		case Type.Start:
			InGameUI.instance.StartCutsceneTeleportFade(false);
			break;
		
		case Type.FullFadeStart:
			if (Mission.instance != null && Mission.instance.cutsceneCamera != null)
			{
				ServerCamera cam = Mission.instance.cutsceneCamera;
				// Angle and zoom stay null unless the cutscene camera marks them as specified, so
				// TeleportTo receives null for any value that was not set.
				float? teleportTargetAngle = null;
				if(cam.teleportTargetAngleSpecified)
					teleportTargetAngle = cam.angle;
				float? teleportTargetZoom = null;
				if(cam.teleportTargetZoomSpecified)
					teleportTargetZoom = cam.zoom;
				CameraControl.instance.TeleportTo((Kite.Vec2)cam.teleportTargetPos, teleportTargetAngle, teleportTargetZoom);
			}
				break;
		
		case Type.FullFadeEnd:
			InGameUI.instance.StartCutsceneTeleportFade(true);
			break;
		
		case Type.End:
			break;
		}
	}
}
