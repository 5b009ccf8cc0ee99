using System;
using UnityEngine;

/// <summary>
/// Settings of what the player sees and handles: the camera, the formations that a drag of the
/// mouse lays out, the map and name labels, and the push of explosions on loose bodies.
/// </summary>
public class FeedbackPrototype : ScriptableObject
{
	[Serializable]
	public class CameraParams
	{
		/// <summary>
		/// The camera's distance range and zoom speeds at one zoom setting.
		/// </summary>
		[Serializable]
		public class ZoomParams
		{
			public float minDistance = 10f;
			public float maxDistance = 100f;
			public float mouseZoomTicks = 10f;
			public float controllerZoomSpeed = 1f;
			public float panSpeedMultiplier = 1f;

			/// <summary>
			/// Each value from a (t = 0) to b (t = 1).
			/// </summary>
			internal static ZoomParams Lerp(ZoomParams a, ZoomParams b, float t)
			{
				return new ZoomParams
				{
					minDistance = Mathf.Lerp(a.minDistance, b.minDistance, t),
					maxDistance = Mathf.Lerp(a.maxDistance, b.maxDistance, t),
					mouseZoomTicks = Mathf.Lerp(a.mouseZoomTicks, b.mouseZoomTicks, t),
					controllerZoomSpeed = Mathf.Lerp(a.controllerZoomSpeed, b.controllerZoomSpeed, t),
					panSpeedMultiplier = Mathf.Lerp(a.panSpeedMultiplier, b.panSpeedMultiplier, t)
				};
			}
		}

		public ZoomParams basicZoomParams = new ZoomParams();
		public ZoomParams extendedZoomParams = new ZoomParams();
		public float defaultPitch = 45f;
		public float keyboardPanSpeed = 1f;
		public float mousePanSpeed = 1f;
		public float controllerPanSpeed = 1f;
		public float controllerPanSpeedMinimapMode = 1f;
		public float keyboardRotateSpeed = 90f;
		public float mouseRotateSpeed = 1f;
		public float controllerRotateSpeed = 90f;
		public float moveDecay = 10f;
		public float rotateDecay = 10f;
		public float zoomDecay = 10f;
	}

	/// <summary>
	/// Rows of a formation: a longer drag gives fewer units per row, formationDragScaleFactor
	/// units fewer per metre beyond minimumDragLengthForFormations, down to
	/// minimumUnitPerFormationRow.
	/// </summary>
	[Serializable]
	public class FormationParams
	{
		public float minimumDragLengthForFormations = 5f;
		public int initialMaxUnitPerFormationRow = 8;
		public int minimumUnitPerFormationRow = 1;
		public float formationDragScaleFactor = 1f;
		public float horizontalGapDistance = 5f;
		public float verticalGapDistance = 5f;
		public float combatVerticalGapDistance = 5f;
		public float supportVerticalGapDistance = 5f;
		public float infantryGapDistance = 2f;
	}

	[Serializable]
	public class UIParams
	{
		public bool pulseOwnZeppelins;
		public bool pulseZeppelinIcon = true;
		public bool pulseZeppelinBracket = true;
		public float zeppelinPulseFrequency = 1f;
		public float zeppelinPulseAmplitude = 0.2f;
		[Tooltip("In 1080-pixel-tall screen units")]
		public Vector2 infantryPlayerNameLabelOffset;
		public Vector2 vehiclePlayerNameLabelOffset;
		public Vector2 buildingPlayerNameLabelOffset;
	}

	public CameraParams cameraParams = new CameraParams();

	public CameraParams navalCameraParams = new CameraParams();

	public FormationParams formationParams = new FormationParams();

	public FormationParams navalFormationParams = new FormationParams();

	public UIParams ui = new UIParams();

	[Tooltip("Strength of the physics push of each explosion force type, in the enum's order")]
	public float[] explosionForceStrengths = new float[0];

	public float projectileHitUpwardsModifier;

	public WeaponPrototype helpCallingWeaponPrototype;

	/// <summary>
	/// The asset of the running game.
	/// </summary>
	public static FeedbackPrototype instance
	{
		get
		{
			return MonoBehaviourSingleton<GameLogic>.instance.feedbackPrototype;
		}
	}

	/// <summary>
	/// No push for NoExplosion, and for a type the table does not reach.
	/// </summary>
	internal float GetExplosionForceStrength(ExplosionForceType type)
	{
		int index = (int)type;
		if (type == ExplosionForceType.NoExplosion || index >= explosionForceStrengths.Length)
		{
			return 0f;
		}
		return explosionForceStrengths[index];
	}
}
