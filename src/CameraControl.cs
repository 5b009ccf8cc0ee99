/*
 * Drives the game camera rig as a singleton. It keeps target position, yaw and zoom values, which
 * are set by callers, unit following or cutscenes. Each ClientUpdate eases the current values
 * toward those targets with exponential decay, then places the rig, camera and audio listener and
 * rebuilds the view frustum's side planes. ClientStart or ExternalStartup must run first: they
 * pick the camera params, compute zoom params and cache the child transforms that UpdateCamera
 * uses. Position writes are clamped to the level bounds and lifted to a smoothed ground or water
 * height.
 */
using System.Collections.Generic;
using UnityEngine;
using Kite;
using System.Linq;

public class CameraControl : MonoBehaviourSingleton<CameraControl>
{

	public Camera mainCamera = null;
	public Camera mainCamera3D = null;
	internal Transform audioListener;

	internal bool isInCutsceneMode = false;

	UnitGroup followUnitGroup = null;
	internal UnitGroup FollowUnitGroup
	{
		// Switching to another group or to null turns off the old group's follow flag and drops
		// its units before the new group's client units are added.
		set
		{
			// When follow group is set to another unit group or to null, unfollow the existing follow group.
			if (followUnitGroup != null && followUnitGroup != value)
			{
				followUnitGroup.cameraFollowEnabled = false;
				targetUnits.Clear();
			}
			followUnitGroup = value;

			if (followUnitGroup != null)
			{
				targetUnits.AddRange(followUnitGroup.units.Select(u => u.clientUnit));
				followUnitGroup.cameraFollowEnabled = true;
			}
		}
		get
		{
			return followUnitGroup;
		}
	}

	/// <summary>
	/// Units the camera centres on; hidden non-structure units are pruned every update.
	/// </summary>
	internal readonly List<Unit> targetUnits = new List<Unit>();
	internal readonly Frustum mainCameraFrustum = new Frustum();
	/// <summary>
	/// Last computed follow point, written even when the target only eases toward it.
	/// </summary>
	internal Vector3 followPosition = Vector3.zero;

	Transform cameraTargetTransform;
	Transform cameraTransform;

	/// <summary>
	/// Each target/current pair is eased in ClientUpdate; callers write targets, and UpdateCamera
	/// reads currents.
	/// </summary>
	Angle targetYaw;
	Angle currentYaw;

	Vector3 targetPosition;
	Vector3 currentPosition;

	float targetZoomFactor = 1.0f;
	float currentZoomFactor = 1.0f;

	internal FeedbackPrototype.CameraParams cameraParams { get; private set; }
	internal FeedbackPrototype.CameraParams.ZoomParams zoomParams { get; private set; }

	public static Camera mainUI
	{
		get
		{
			if (CameraControl.instance)
				return CameraControl.instance.mainCamera;
			
			if (Application.isPlaying)
				Debug.LogWarning("CameraControl.instance == null, returning Camera.main");
			return Camera.main;
		}
	}

	/// <summary>
	/// Outside play mode this skips the singleton and returns Camera.main without a warning.
	/// </summary>
	public static Camera main
	{
		get
		{
			// We can get exception at quit for in-game(main) camera since "CameraControl.instance" is destroyed first.
			if ( Application.isPlaying )
			{
				if ( CameraControl.instance != null )
				{
					return CameraControl.instance.mainCamera;
				}

				Debug.LogWarning("CameraControl.instance == null, returning Camera.main");
			}
			return Camera.main;
		}
	}

	public static Camera main3D
	{
		get
		{
			return CameraControl.instance ? CameraControl.instance.mainCamera3D : null;
		}
	}

	public void ClientStart()
	{
		cameraParams = TerrainManager.Instance.isNavalLevel ? FeedbackPrototype.instance.navalCameraParams : FeedbackPrototype.instance.cameraParams;
		UpdateZoomMode();
		Initialize();
	}

	public void ExternalStartup(FeedbackPrototype.CameraParams cameraParams)
	{
		this.cameraParams = cameraParams;
		UpdateZoomMode();
		Initialize();
	}

	public void Initialize()
	{
		// The camera must sit under a pivot parent: the pivot takes pitch and yaw, and the camera
		// is offset back along its local Z.
		cameraTransform = gameObject.GetComponentInChildren<Camera>().transform;
		cameraTargetTransform = cameraTransform.parent;
		audioListener = gameObject.GetComponentInChildren<AudioListener>().transform;

		transform.rotation = Quaternion.identity;

		targetPosition = currentPosition = transform.position;

		// baseYaw reads LevelLimits.Instance, so yaw is only seeded when it exists.
		if (LevelLimits.Instance)
			targetYaw = currentYaw = Angle.FromDegrees(baseYaw);
		
		UpdateCamera();
	}

	internal float zoomFactor
	{
		get { return targetZoomFactor; }
		// TeleportTo and cutscene updates write targetZoomFactor directly and bypass this clamp.
		set { targetZoomFactor = Mathf.Clamp01(value); }
	}

	/// <summary>
	/// Level orientation times a quarter turn, e.g. orientation value 2 gives 180 degrees.
	/// </summary>
	internal float baseYaw { get { return (int)LevelLimits.Instance.levelOrientation * 90f; } }

	internal float yaw
	{
		get { return targetYaw.degrees; }
		set { targetYaw.degrees = value; }
	}

	internal Vec2 forward { get { return currentYawAngle.ToDir(); } }
	internal Vec2 right { get { return (currentYawAngle + Angle.FromDegrees(90)).ToDir(); } }
	internal Angle currentYawAngle { get { return currentYaw; } }
	internal Vec2 position
	{
		// Returns the target, not the eased position currently shown.
		get { return (Vec2)targetPosition; }
		set
		{
			// clamp
			float minX, maxX, minZ, maxZ;
			LevelLimits l = LevelLimits.Instance;
			if (l)
			{
				var rect = l.limitRect;
				minX = rect.minX;
				maxX = rect.maxX;
				minZ = rect.minZ;
				maxZ = rect.maxZ;
			}
			else
			{
				// Without level limits the bounds are a square centred on the origin, e.g.
				// mapWidth 512 gives -256..256 on both axes.
				float mapSize = TerrainManager.Instance.mapWidth * 0.5f;
				minX = -mapSize;
				maxX = mapSize;
				minZ = -mapSize;
				maxZ = mapSize;
			}

			Vec2 p = new Vec2(Mathf.Clamp(value.x, minX, maxX), Mathf.Clamp(value.z, minZ, maxZ));
			targetPosition = new Vector3(p.x, GetFilteredHeight(p), p.z);
		}
	}

	internal void Reset()
	{
		yaw = baseYaw;
		zoomFactor = 1.0f;
	}

	internal void TeleportTo(Vec2 pos, float? angle = null, float? zoom = null)
	{
		UnfollowUnits();

		position = pos;
		// Copying target to current skips easing, so the camera jumps; the angle is relative to
		// baseYaw.
		currentPosition = targetPosition;

		if (angle.HasValue)
		{
			targetYaw = Angle.FromDegrees(baseYaw + angle.Value);
			currentYaw = targetYaw;
		}

		if (zoom.HasValue)
		{
			targetZoomFactor = zoom.Value;
			currentZoomFactor = targetZoomFactor;
		}
	}

	public void UnfollowUnits()
	{
		targetUnits.Clear();
		if (FollowUnitGroup != null)
		{
			FollowUnitGroup = null;
		}
	}

	/// <summary>
	/// Averages max(terrain, water) height over a 3x3 grid of points one unit apart, so the rig
	/// ignores small bumps and stays above water.
	/// </summary>
	static float GetFilteredHeight(Vec2 pos)
	{
		float height = 0f;

		for (int offx = -1; offx <= 1; offx += 1)
		{
			for (int offz = -1; offz <= 1; offz += 1)
			{
				var p = new Vec2(pos.x + offx, pos.z + offz);
				var terHeight = TerrainManager.Instance.SampleHeight(p);
				var watHeight = TerrainManager.Instance.SampleWaterHeight(p);
				height += Mathf.Max(terHeight, watHeight);
			}
		}

		return height * 1f / 9f;
	}

	internal void EnableCutsceneMode()
	{
		this.isInCutsceneMode = true;
	}
	internal void DisableCutsceneMode()
	{
		this.isInCutsceneMode = false;
	}

	public void UpdateZoomMode()
	{
		if (cameraParams == null)
			return;

		float extraZoom = UpdateZoomParameters();

		// Render distances change only when extra zoom changes and a terrain is active, e.g. 1.5
		// gives far clip 450, shadows 330, details 375.
		if (Mathf.Approximately(extraZoom, lastExtraZoom) == false && Terrain.activeTerrain)
		{
			lastExtraZoom = extraZoom;

			mainCamera3D.farClipPlane = extraZoom * 300.0f;
			QualitySettings.shadowDistance = extraZoom * 220.0f;
			Terrain.activeTerrain.detailObjectDistance = extraZoom * 250.0f;
		}
	}

	float lastExtraZoom = 0f;

	internal float UpdateZoomParameters(float t = 1)
	{
		float extraZoom = 1.0f;

		FeedbackPrototype.CameraParams.ZoomParams basicZoomParams = cameraParams.basicZoomParams;
		// Starts as the basic params, so in basic zoom mode or in a cutscene the lerp yields basic
		// params for any t.
		FeedbackPrototype.CameraParams.ZoomParams extendedZoomParams = cameraParams.basicZoomParams;

		if (ControlSettings.cameraZoomMode == ControlSettings.CameraZoomMode.Extended
		&& this.isInCutsceneMode == false)
		{
			extendedZoomParams = cameraParams.extendedZoomParams;
		}

		zoomParams = FeedbackPrototype.CameraParams.ZoomParams.Lerp(basicZoomParams, extendedZoomParams, t);

		// calculate extra zoom rate
		extraZoom = zoomParams.maxDistance / FeedbackPrototype.instance.cameraParams.basicZoomParams.maxDistance;

		// force zoom when start cutscene
		if (this.isInCutsceneMode && MonoBehaviourSingleton<Mission>.instance
		&& MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.zoom > 1.0f)
		{
			extraZoom *= MonoBehaviourSingleton<Mission>.instance.cutsceneCamera.zoom;
		}

		return extraZoom;
	}

	void UpdateCamera()
	{
		transform.position = currentPosition;

		float distance;
		if (this.isInCutsceneMode)
		{
			// Unclamped so cutscene zoom factors above 1 push the camera past maxDistance.
			distance = Mathf.LerpUnclamped(zoomParams.minDistance, zoomParams.maxDistance, currentZoomFactor);
		}
		else
		{
			distance = Mathf.Lerp(zoomParams.minDistance, zoomParams.maxDistance, currentZoomFactor);
		}

		float ha = mainCamera.fieldOfView * 0.5f;
		float sha = Mathf.Sin((cameraParams.defaultPitch - ha) * Mathf.Deg2Rad);
		float sh = sha * distance;
		// Pitch equals defaultPitch at maxDistance and flattens closer in, e.g. FOV 60 and
		// defaultPitch 60 at half distance give asin(0.25)+30, about 44.5 degrees.
		float pitch = Mathf.Asin(sh / zoomParams.maxDistance) * Mathf.Rad2Deg + ha;

		cameraTransform.localPosition = new Vector3(0.0f, 0.0f, -distance);
		cameraTargetTransform.eulerAngles = new Vector3(pitch, currentYaw.degrees);

		// Audio listener need to match interpolatedCameraPosition as main camera, or there can be terrain z-depth issue.
		var listenerPosition = currentPosition;
		// Listener height is halfway between the rig point and the camera.
		listenerPosition.y = Mathf.Lerp(currentPosition.y, cameraTransform.position.y, 0.5f);
		audioListener.position = listenerPosition;
		audioListener.eulerAngles = new Vector3(0, currentYaw.degrees, 0);
	}

	void UpdateFrustum()
	{
		float hVerticalFov = mainCamera.fieldOfView * 0.5f;
		// Horizontal half-angle from the vertical one and the aspect, e.g. 30 degrees at 16:9
		// gives about 45.7 degrees.
		float hHorizontalFov = Mathf.Atan(Mathf.Tan(hVerticalFov * Mathf.Deg2Rad) * mainCamera.aspect) * Mathf.Rad2Deg;

		// Each side plane passes through the camera, with its normal tilted outward from up or
		// right by the half-angle; near and far planes are not set here.
		Vector3 n = Quaternion.AngleAxis(hVerticalFov, -mainCamera.transform.right) * mainCamera.transform.up;
		mainCameraFrustum.planes[(int)Frustum.PlaneType.Top].SetNormalAndPosition(n, mainCamera.transform.position);

		n = Quaternion.AngleAxis(hHorizontalFov, mainCamera.transform.up) * mainCamera.transform.right;
		mainCameraFrustum.planes[(int)Frustum.PlaneType.Right].SetNormalAndPosition(n, mainCamera.transform.position);

		n = Quaternion.AngleAxis(hVerticalFov, mainCamera.transform.right) * (-mainCamera.transform.up);
		mainCameraFrustum.planes[(int)Frustum.PlaneType.Bottom].SetNormalAndPosition(n, mainCamera.transform.position);

		n = Quaternion.AngleAxis(hHorizontalFov, -mainCamera.transform.up) * (-mainCamera.transform.right);
		mainCameraFrustum.planes[(int)Frustum.PlaneType.Left].SetNormalAndPosition(n, mainCamera.transform.position);
	}

	void UpdateUnitFollowing()
	{
		// Iterating backwards keeps RemoveAt from skipping entries; structures stay even when not
		// visible.
		for (int i = targetUnits.Count - 1; i >= 0; i--)
		{
			if (targetUnits[i].feedback.isVisibleByVisibilitySystem == false
			&& targetUnits[i].IsStructure() == false)
			{
				targetUnits.RemoveAt(i);
			}
		}

		if (targetUnits.Count == 0 || targetUnits.All(t => t == null))
			return;
		
		var center = Vector3.zero;
		for (int i = 0; i < targetUnits.Count; i += 1)
		{
			if (targetUnits[i])
				center += targetUnits[i].feedback.GetWorldSpaceCenter();
		}
		center /= targetUnits.Count;

		SetCameraFollowPosition(center);
	}

	void UpdateGroupFollowing(UnitGroup unitGroup)
	{
		SetCameraFollowPosition(unitGroup.center);
	}

	void SetCameraFollowPosition(Vector3 centerPos)
	{
		// The height above the filtered ground, divided by sin(pitch), is how far to slide along
		// the pitched forward vector to reach ground level, e.g. 3 units at 30 degrees gives 6.
		float height = centerPos.y - GetFilteredHeight(centerPos);

		float pitch = cameraTargetTransform.eulerAngles.x;

		float s = height / Mathf.Sin(pitch * Mathf.Deg2Rad);

		centerPos += (cameraTargetTransform.forward * s);
		this.followPosition = centerPos;
		// In controller mode the target eases here, because ClientUpdate's moveT is 0 then and the
		// current snaps to the target.
		if (MonoBehaviourSingleton<Controller>.instance.isControllerMode)
		{
			var t = Mathf.Exp(-cameraParams.moveDecay * Time.unscaledDeltaTime);
			targetPosition = centerPos + (targetPosition - centerPos) * t;
		}
		else
		{
			targetPosition = centerPos;
		}
	}

	internal void ClientUpdate(bool forceNoDecay = false)
	{
		// Following runs first, so the easing below uses fresh targets.
		UpdateUnitFollowing();

		if (this.isInCutsceneMode)
		{
			var camera = MonoBehaviourSingleton<Mission>.instance.cutsceneCamera;
			var inter = MonoBehaviourSingleton<GameLogic>.instance.clientInterpolation;

			// Goes through the position setter, so cutscene positions are clamped and
			// height-filtered too.
			position = Vector3.Lerp(camera.position, camera.lastPosition, inter);
			targetZoomFactor = Mathf.Lerp(camera.zoom, camera.lastZoom, inter);
			targetYaw = Angle.FromDegrees(baseYaw + Mathf.Lerp(camera.angle, camera.lastAngle, inter));

			if (camera.zoom > 1.0f)
			{
				this.UpdateZoomMode();
			}
		}

		// exp(-decay*dt) is the share of the remaining gap kept this frame, e.g. decay 10 at
		// 0.016s keeps about 85%; it uses unscaled time so it is frame-rate independent and runs
		// while paused.
		var moveT = ((MonoBehaviourSingleton<Controller>.instance.isControllerMode == false) || this.isInCutsceneMode)
			? Mathf.Exp(-cameraParams.moveDecay * Time.unscaledDeltaTime)
			: 0f;

		if (forceNoDecay)
		{
			moveT = 0f;
		}

		var rotateT = forceNoDecay ? 0f : Mathf.Exp(-cameraParams.rotateDecay * Time.unscaledDeltaTime);
		var zoomT = forceNoDecay ? 0f : Mathf.Exp(-cameraParams.zoomDecay * Time.unscaledDeltaTime);

		currentPosition = targetPosition + (currentPosition - targetPosition) * moveT;
		currentZoomFactor = targetZoomFactor + (currentZoomFactor - targetZoomFactor) * zoomT;
		currentYaw = targetYaw + (currentYaw - targetYaw) * rotateT;

		UpdateCamera();

		// The frustum is built after UpdateCamera so it uses this frame's transform.
		UpdateFrustum();
	}
}
