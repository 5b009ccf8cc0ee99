/*
 * Draws the minimap's unit icons and active team-request markers as quads on a single UI Image,
 * whose sprite is an atlas packed at runtime from icons. Update marks the vertices dirty every
 * frame, so Unity's graphic rebuild calls OnPopulateMesh. When playing with a GameLogic instance,
 * that regenerates the whole mesh: units are filtered, coloured by alignment or player, mapped
 * through MiniMap.WorldToMiniMap and emitted through AddIcon and AddQuad. Atlas entries are
 * addressed by their index in icons, because PackTextures returns one rect per input texture in
 * the same order; indices up to 17 are read.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class MinimapUnitsImage : Image
{
	public Texture2D[] icons;

	/// <summary>
	/// One normalized UV rect per texture in icons, in the same order. It is filled in OnEnable
	/// only while playing.
	/// </summary>
	private Rect[] iconAtlasUVs;

	/// <summary>
	/// The icon size before scaling. AddIcon divides it by minimapScale, so for example a
	/// minimapScale of 2 gives icons of 8 by 8 units.
	/// </summary>
	private readonly Vector2 iconSize = new Vector2(16f, 16f);

	protected override void OnEnable()
	{
		base.OnEnable();
		if (Application.isPlaying)
		{
			// PackTextures resizes this 1x1 texture to hold every icon, with 4 pixels of padding
			// and at most 2048 pixels per side, and marks the packed result non-readable.
			Texture2D atlasTexture = new Texture2D(1, 1);
			iconAtlasUVs = atlasTexture.PackTextures(icons, 4, 2048, makeNoLongerReadable: true);
			Sprite atlasSprite = Sprite.Create(atlasTexture, new Rect(0f, 0f, atlasTexture.width, atlasTexture.height), new Vector2(0.5f, 0.5f));
			base.sprite = atlasSprite;
		}
		else
		{
			// Outside play mode no atlas is built, and the clear colour keeps the image invisible.
			base.sprite = null;
			base.color = Color.clear;
		}
	}

	private void Update()
	{
		// Forces a mesh rebuild every frame, so icons follow moving units.
		SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper toFill)
	{
		// Otherwise falls back to the base Image mesh, which in play mode draws the atlas sprite
		// itself.
		if (Application.isPlaying && (bool)MonoBehaviourSingleton<GameLogic>.instance)
		{
			profileGenerateMesh.Begin();
			GenerateMesh(toFill);
			profileGenerateMesh.End();
		}
		else
		{
			base.OnPopulateMesh(toFill);
		}
	}

	private void GenerateMesh(VertexHelper vh)
	{
		profileVertexHelperClear.Begin();
		vh.Clear();
		profileVertexHelperClear.End();
		bool showHiddenUnits = false;
		// Pass 0 draws ordinary units and pass 1 draws zeppelins and outline-highlighted units,
		// so the latter are drawn last and appear on top.
		for (int i = 0; i < 2; i++)
		{
			for (int j = 0; j < MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits.Count; j++)
			{
				// Besides dead and hidden units, the filter below drops bridges, obstacles,
				// destroyable objects, dummies, smoke, and units attached to an owner other than a
				// trench. It also drops naval aircraft other than the squad leader, which is
				// placed at the squad position.
				Unit unit = MonoBehaviourSingleton<GameLogic>.instance.activeClientUnits[j];
				if ((i == 1) != (unit.IsZeppelin() || unit.IsOutlineHighlighted))
				{
					continue;
				}
				// Captureable units are drawn even when not visible to the visibility system; showHiddenUnits
				// stays false, so that bypass is never taken for other units.
				if (unit.isDead || (!unit.feedback.isVisibleByVisibilitySystem && unit.prototype.subtype != Subtype.Captureable && !showHiddenUnits) || unit.IsBridgeOrObstacle() || unit.IsDestroyableObject() || unit.prototype.type == UnitType.Dummy || unit.prototype.type == UnitType.Smoke || ((bool)unit.ownerUnit && unit.ownerUnit.prototype.type != UnitType.Trench) || (unit.IsNavalAircraft() && !unit.IsNavalAircraftSquadLeader()))
				{
					continue;
				}
				Unit.UnitAlignment unitAlignment = unit.GetUnitAlignment(MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
				// Enemies that are suffering, and neutral buildings that are not captureable, are
				// left off the map.
				if ((unitAlignment == Unit.UnitAlignment.Enemy && unit.state.isSuffering) || (unitAlignment == Unit.UnitAlignment.Neutral && unit.IsBuilding() && unit.prototype.subtype != Subtype.Captureable))
				{
					continue;
				}
				// Captureables take their alignment from capture progress: only one with a
				// captureState of exactly 1 shows as Own or Enemy by team, and anything less shows
				// as Neutral. Captureables not operational in this game mode are skipped.
				if (unit.IsCaptureable())
				{
					if (!unit.IsOperationalInCurrentGameMode())
					{
						continue;
					}
					if (unit.state.captureState == 1f)
					{
						unitAlignment = ((MonoBehaviourSingleton<GameLogic>.instance.GetLocalPlayer().team == unit.team) ? Unit.UnitAlignment.Own : Unit.UnitAlignment.Enemy);
					}
					else
					{
						unitAlignment = Unit.UnitAlignment.Neutral;
					}
				}
				// This colour is kept only for highlighted units without the Coop flag; every
				// branch below overwrites it. Classic mode, captureables and ClassicZeppelin use
				// four-colour alignment colours, and the rest use per-player nine-colour colours.
				Color32 color = UIColorPalettes.GetUnitColorFourCMP(unitAlignment);
				if (unit.IsOutlineHighlighted)
				{
					if (Utils.HasFlag(unit.state.outlineHighlightState, UnitState.OutlineHighlightState.Coop))
					{
						color = Color.white;
					}
				}
				else if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.UIColorMode.Classic || unit.prototype.subtype == Subtype.Captureable || unit.prototype.type == UnitType.ClassicZeppelin)
				{
					color = UIColorPalettes.GetUnitColorFourCMP(unitAlignment);
				}
				else
				{
					color = ((unitAlignment != Unit.UnitAlignment.Neutral) ? UIColorPalettes.GetUnitColorNineCMP(unit.state.player) : UIColorPalettes.GetNeutralColorNineCMP());
				}
				// Zeppelins whose group has reinforcement available draw two stacked icons: entry
				// 6 tinted by ZeppelinFeedback.GetColor, and entry 7 as a bracket in the alignment
				// colour. They pulse while captureTimer is positive and the zeppelin is an enemy
				// or own-pulsing is enabled. The scale is 1 plus sin(time times frequency) times
				// amplitude, so an amplitude of 0.2 swings between 0.8 and 1.2.
				if (unit.IsZeppelin() && (bool)unit.state.unitGroup && unit.state.unitGroup.reinforcement != UnitGroupState.Reinforcement.NotAvailable)
				{
					ZeppelinFeedback zeppelinFeedback = unit.feedback as ZeppelinFeedback;
					bool isPulsing = (unitAlignment == Unit.UnitAlignment.Enemy || FeedbackPrototype.instance.ui.pulseOwnZeppelins) && unit.state.unitGroup.captureTimer > 0;
					float pulseScale = 1f;
					if (isPulsing)
					{
						float frequency = FeedbackPrototype.instance.ui.zeppelinPulseFrequency;
						float amplitude = FeedbackPrototype.instance.ui.zeppelinPulseAmplitude;
						pulseScale += Mathf.Sin(Time.unscaledTime * frequency) * amplitude;
					}
					AddIcon(vh, unit, iconAtlasUVs[6], zeppelinFeedback.GetColor(), FeedbackPrototype.instance.ui.pulseZeppelinIcon ? pulseScale : 1f);
					AddIcon(vh, unit, iconAtlasUVs[7], color, FeedbackPrototype.instance.ui.pulseZeppelinBracket ? pulseScale : 1f);
				}
				else
				{
					Rect unitIconUVRect = GetUnitIconUVRect(unit);
					AddIcon(vh, unit, unitIconUVRect, color);
				}
			}
		}
		// Markers for pending or executing team requests come after all units. They use entry 8
		// for minor and entry 9 for major, at 1.2 times the icon size.
		if (MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI != null)
		{
			foreach (SkirmishTeamRequest currentTeamRequest in MonoBehaviourSingleton<GameLogic>.instance.PlayerSkirmishAI.currentTeamRequests)
			{
				if (currentTeamRequest.CurrentState != SkirmishTeamRequest.State.ExecutingCommand && currentTeamRequest.CurrentState != SkirmishTeamRequest.State.PendingNextCommandExecution)
				{
					continue;
				}
				switch (currentTeamRequest.type)
				{
				case TeamRequestType.Minor:
					AddIcon(vh, MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(currentTeamRequest.TargetPosition), iconAtlasUVs[8], Color.white, 1.2f);
					break;
				case TeamRequestType.Major:
					AddIcon(vh, MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(currentTeamRequest.TargetPosition), iconAtlasUVs[9], Color.white, 1.2f);
					break;
				}
			}
		}
	}

	/// <summary>
	/// Naval aircraft are placed at their squad position and other units at ServerPosition; the
	/// rotation comes from GetIconRotationDegrees.
	/// </summary>
	private void AddIcon(VertexHelper vh, Unit unit, Rect uvRect, Color32 iconColor, float scale = 1f)
	{
		Vector2 center = MonoBehaviourSingleton<MiniMap>.instance.WorldToMiniMap(unit.IsNavalAircraft() ? unit.GetNavalAircraftSquadPosition() : unit.ServerPosition);
		Vector2 size = iconSize * (1f / MonoBehaviourSingleton<MiniMap>.instance.minimapScale) * scale;
		float iconRotationDegrees = GetIconRotationDegrees(unit);
		AddQuad(vh, center, size, iconRotationDegrees, iconColor, uvRect.min, uvRect.max);
	}

	/// <summary>
	/// Places an icon at a point already in minimap space, always counter-rotated by the current
	/// map angle.
	/// </summary>
	private void AddIcon(VertexHelper vh, Vector2 iconCenter, Rect uvRect, Color32 iconColor, float scale = 1f)
	{
		Vector2 size = iconSize * (1f / MonoBehaviourSingleton<MiniMap>.instance.minimapScale) * scale;
		AddQuad(vh, iconCenter, size, -MonoBehaviourSingleton<MiniMap>.instance.currentMapAngle.degrees, iconColor, uvRect.min, uvRect.max);
	}

	/// <summary>
	/// Returns the first match. Aircraft use entry 15, 16 or 17 by aircraftType, or 0 otherwise.
	/// Destructibles use 1, infantry 2 (or 10 when highlighted), mines 3 and ClassicZeppelin 7.
	/// Everything else checks watercraftType (12, 13, 14), then a nonzero factoryType (4), then
	/// captureables (1), and finally uses 5 (or 11 when highlighted).
	/// </summary>
	private Rect GetUnitIconUVRect(Unit unit)
	{
		switch (unit.GetUnitType())
		{
		case UnitType.Aircraft:
			if (unit.serverUnit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT)
			{
				return iconAtlasUVs[15];
			}
			if (unit.serverUnit.aircraftType == AircraftType.NavalBomber)
			{
				return iconAtlasUVs[16];
			}
			if (unit.serverUnit.aircraftType == AircraftType.NavalTorpedoBomber)
			{
				return iconAtlasUVs[17];
			}
			return iconAtlasUVs[0];
		case UnitType.Destructible:
			return iconAtlasUVs[1];
		case UnitType.Infantry:
			return unit.IsOutlineHighlighted ? iconAtlasUVs[10] : iconAtlasUVs[2];
		case UnitType.Mine:
			return iconAtlasUVs[3];
		case UnitType.ClassicZeppelin:
			return iconAtlasUVs[7];
		default:
			if (unit.prototype.watercraftType == WatercraftType.Destroyer)
			{
				return iconAtlasUVs[12];
			}
			if (unit.prototype.watercraftType == WatercraftType.Cruiser)
			{
				return iconAtlasUVs[13];
			}
			if (unit.prototype.watercraftType == WatercraftType.AircraftCarrier)
			{
				return iconAtlasUVs[14];
			}
			if (unit.prototype.factoryType != 0)
			{
				return iconAtlasUVs[4];
			}
			if (unit.prototype.subtype == Subtype.Captureable)
			{
				return iconAtlasUVs[1];
			}
			return unit.IsOutlineHighlighted ? iconAtlasUVs[11] : iconAtlasUVs[5];
		}
	}

	/// <summary>
	/// Aircraft and any watercraft use their negated world yaw. Destructibles and captureables
	/// cancel the map rotation. All other icons get 0, which takes the axis-aligned AddQuad path.
	/// </summary>
	private float GetIconRotationDegrees(Unit unit)
	{
		if (unit.prototype.type == UnitType.Aircraft || unit.prototype.watercraftType != 0)
		{
			return 0f - unit.transform.rotation.eulerAngles.y;
		}
		if (unit.prototype.type == UnitType.Destructible || unit.IsCaptureable())
		{
			return 0f - MonoBehaviourSingleton<MiniMap>.instance.currentMapAngle.degrees;
		}
		return 0f;
	}

	/// <summary>
	/// Builds rotated axes right = (cos, sin) and up = (-sin, cos), each scaled by half the size;
	/// for example, 90 degrees on a 16 by 16 quad gives right (0, 8) and up (-8, 0). Vertices go
	/// bottom-left, top-left, top-right, bottom-right with matching UVs. Indices start from the
	/// vertex count before adding, so many quads can share one VertexHelper. Exactly 0 degrees uses
	/// the overload below.
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, float degrees, Color32 color, Vector2 uvMin, Vector2 uvMax)
	{
		if (degrees == 0f)
		{
			AddQuad(vh, center, size, color, uvMin, uvMax);
			return;
		}
		int currentVertCount = vh.currentVertCount;
		float radians = degrees * ((float)Math.PI / 180f);
		float sin = Mathf.Sin(radians);
		float cos = Mathf.Cos(radians);
		Vector2 halfExtent = size * 0.5f;
		Vector2 upAxis = new Vector2(0f - sin, cos);
		Vector2 rightAxis = new Vector2(cos, sin);
		upAxis.Scale(halfExtent);
		rightAxis.Scale(halfExtent);
		vh.AddVert(center - rightAxis - upAxis, color, new Vector2(uvMin.x, uvMin.y));
		vh.AddVert(center - rightAxis + upAxis, color, new Vector2(uvMin.x, uvMax.y));
		vh.AddVert(center + rightAxis + upAxis, color, new Vector2(uvMax.x, uvMax.y));
		vh.AddVert(center + rightAxis - upAxis, color, new Vector2(uvMax.x, uvMin.y));
		vh.AddTriangle(currentVertCount, currentVertCount + 1, currentVertCount + 2);
		vh.AddTriangle(currentVertCount + 2, currentVertCount + 3, currentVertCount);
	}

	/// <summary>
	/// Corners lie at center plus or minus half the size; for example, center (10, 10) with size
	/// (16, 16) spans (2, 2) to (18, 18). Triangles (0, 1, 2) and (2, 3, 0) are taken relative to
	/// the starting vertex count.
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, Color32 color, Vector2 uvMin, Vector2 uvMax)
	{
		int currentVertCount = vh.currentVertCount;
		Vector2 halfExtent = size * 0.5f;
		Vector2 min = center - halfExtent;
		Vector2 max = center + halfExtent;
		vh.AddVert(new Vector3(min.x, min.y), color, new Vector2(uvMin.x, uvMin.y));
		vh.AddVert(new Vector3(min.x, max.y), color, new Vector2(uvMin.x, uvMax.y));
		vh.AddVert(new Vector3(max.x, max.y), color, new Vector2(uvMax.x, uvMax.y));
		vh.AddVert(new Vector3(max.x, min.y), color, new Vector2(uvMax.x, uvMin.y));
		vh.AddTriangle(currentVertCount, currentVertCount + 1, currentVertCount + 2);
		vh.AddTriangle(currentVertCount + 2, currentVertCount + 3, currentVertCount);
	}

	/// <summary>
	/// Profiler sections that time the whole mesh generation and the VertexHelper clear within the
	/// client frame.
	/// </summary>
	private static Profiler.Section profileGenerateMesh = new Profiler.Section("MinimapUnitsImage.GenerateMesh", Profiler.Frame.Client);

	private static Profiler.Section profileVertexHelperClear = new Profiler.Section("MinimapUnitsImage.GenerateMesh/VertexHelperClear", Profiler.Frame.Client);
}
