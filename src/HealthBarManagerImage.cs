using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class HealthBarManagerImage : Image 
{
	public Vector2 infantryHealthBarOffset;
	public Vector2 infantryHealthBarScale;
	public Vector2 infantryGroupNumberOffset;
	public Vector2 vehicleHealthBarOffset;
	public Vector2 vehicleHealthBarScale;
	public Color32 barBackgroundColor = Color.grey;
	/// <summary>
	/// Indexed by the HealthBarComponent.Type enum, so entry i is drawn as type (Type)i and the
	/// array order must match the enum order. The icons of every entry are also packed into one
	/// atlas in this order, which GetUVRect depends on.
	/// </summary>
	public HealthBarComponent[] components;

	/// <summary>
	/// Atlas rectangles returned by PackTextures, one per icon, in the order the icons were
	/// concatenated in OnEnable.
	/// </summary>
	private Rect[] iconAtlasUVs;
	/// <summary>
	/// Extra atlas slots taken by GroupNumber beyond its first icon, so later components' icons can
	/// be found by adding this to their enum index.
	/// </summary>
	private int offsetToCountDownIcon;
	/// <summary>
	/// Extra atlas slots taken by both GroupNumber and CountDown beyond their first icons, used to
	/// shift the icons of the components after CountDown.
	/// </summary>
	private int offsetToBusy;

	[System.Serializable]
	public class HealthBarComponent
	{
		public enum Type
		{
			Malfunction,
			Suffer,
			Cover,
			NoAmmo,
			NoFuel,
			NoCargo,

			Sink,

			BarBackground,
			Bar,

			ShieldBar,

			ProtectionBarBackground,
			ProtectionBar,
			
			GroupNumberBackground,
			GroupNumber,

			CountdownBackground,
			CountDown,

			BusyBackground,
			BusyBar,

			NavalFighter,
			NavalBomber,
			NavalTorpedoBomber,
		}

		public Texture2D[] icons;
		public Vector2 offset;
		public Vector2 size;
	}
	
	/// <summary>
	/// In play mode this builds the texture atlas and sprite that all quads sample from. In the
	/// editor it clears the sprite and makes the image transparent, so nothing is drawn outside
	/// play.
	/// </summary>
	protected override void OnEnable()
	{
		base.OnEnable();
		if (Application.isPlaying)
		{
			// For example, with 10 GroupNumber icons this is 9, because the GroupNumber entry's
			// index already accounts for its first icon.
			offsetToCountDownIcon = components[(int) HealthBarComponent.Type.GroupNumber].icons.Length - 1;
			// For example, with 9 from the group icons and 5 CountDown icons this becomes 13.
			offsetToBusy = offsetToCountDownIcon + components[(int) HealthBarComponent.Type.CountDown].icons.Length - 1;

			Texture2D atlas = new Texture2D(1, 1);
			List<Texture2D> textures = new List<Texture2D>();
			for (int i = 0; i < components.Length; i++)
				textures.AddRange(components[i].icons);
			// No padding, a 2048 maximum atlas size, and true so the packed texture is no longer
			// readable. Each returned rect is in normalised UV space and matches the input texture
			// at the same position.
			iconAtlasUVs = atlas.PackTextures(textures.ToArray(), 0, 2048, true);

			Sprite sprite = Sprite.Create(atlas, new Rect(0, 0, atlas.width, atlas.height), new Vector2(0.5f, 0.5f));
			this.sprite = sprite;
		}
		else
		{
			this.sprite = null;
			this.color = Color.clear;
		}
	}

	/// <summary>
	/// Marks the mesh dirty every frame, so OnPopulateMesh rebuilds all bars each frame to follow
	/// camera and unit changes.
	/// </summary>
	private void Update()
	{
		SetVerticesDirty();
	}

	protected override void OnPopulateMesh(VertexHelper toFill)
	{
		// Builds custom geometry only while playing and while a GameLogic instance exists.
		// Otherwise the plain Image mesh is used.
		if (Application.isPlaying && (bool)GameLogic.instance)
		{
			profileGenerateMesh.Begin();
			GenerateMesh(toFill);
			profileGenerateMesh.End();
		}
		else
			base.OnPopulateMesh(toFill);
	}

	private static Profiler.Section profileGenerateMesh = new Profiler.Section("HealthBarManagerImage.GenerateMesh", Profiler.Frame.Client);
	private static Profiler.Section profileVertexHelperClear = new Profiler.Section("HealthBarManagerImage.GenerateMesh/VertexHelperClear", Profiler.Frame.Client);

	/// <summary>
	/// Clears the mesh and then appends quads unit by unit. Units appear in the order of
	/// activeClientUnits, so later units overlap earlier ones.
	/// </summary>
	private void GenerateMesh(VertexHelper vh)
	{
		profileVertexHelperClear.Begin();
		vh.Clear();
		profileVertexHelperClear.End();

		bool isAnyUnitHighlighted = false;
		for (int i = 0, n = GameLogic.instance.activeClientUnits.Count; i < n; ++i)
		{
			Unit unit = GameLogic.instance.activeClientUnits[i];
			// Skips units that are off camera, hidden by the visibility system, dead or dummies.
			// Of the rest, it keeps only bridges under repair, targetable units, satchel charges
			// and warship modules.
			if (!unit.feedback.isVisibleByCamera || (!unit.feedback.isVisibleByVisibilitySystem && !isAnyUnitHighlighted) || unit.isDead || unit.prototype.type == UnitType.Dummy || !(unit.IsBridge() && unit.IsUnderRepairs() || unit.IsTargetable() || unit.prototype.type == UnitType.SatchelCharge || unit.IsWarshipModule()))
				continue;
			AddHealthBar(vh, unit);
		}
	}

	/// <summary>
	/// Decides which components are active for one unit, then emits one quad per active component.
	/// Each quad is positioned relative to the unit's screen point and is sized, coloured and faded
	/// per type.
	/// </summary>
	private void AddHealthBar(VertexHelper vh, Unit unit) 
	{
		float realTime = Time.unscaledTime;
		Unit.UnitAlignment alignment = unit.GetUnitAlignment(GameLogic.instance.localPlayer);
		// The bar stays visible for 2.5 real seconds after the last hit, using unscaled time so
		// game pauses or time scaling do not change this.
		bool isShowedByCooldown = realTime < unit.lastDamagedTime + 2.5f;
		
		bool isShowed = isShowedByCooldown && !unit.state.isSuffering && unit.feedback.isVisibleByVisibilitySystem;
		
		// Newly received units blink their bar for 3 seconds.
		bool isShowedByReinforcementBlink = realTime < unit.recievedTime + 3.0f;
		// Status icons are shown only for units without an owner, and warship modules count as
		// operational here.
		bool isOperational = unit.HasOwner() || unit.IsWarshipModule();
		bool isShowedBySelection = (unit.isHighlighted && alignment != Unit.UnitAlignment.Own) || unit.isSelected || (unit.HasNonTargetableOwner() && (unit.ownerUnit.isHighlighted || unit.ownerUnit.isSelected)) || (unit.IsBridge() && unit.IsUnderRepairs());

		// The background and bar are shown when selected or highlighted, for unowned allied units,
		// for naval aircraft, while Alt is held (except warship modules), briefly after damage, or
		// for destroyable objects. All of this applies only if health bars are enabled in
		// settings.
		bool showBarBackground = 
			(isShowedBySelection
			|| alignment == Unit.UnitAlignment.Allied && isOperational == false
			|| unit.IsNavalAircraft()
			|| (MonoBehaviourSingleton<GameInput>.instance.altKeyPressed && !unit.IsWarshipModule())
			|| isShowed
			|| unit.IsDestroyableObject()
			)
			&& GameplaySettings.healthBarsEnabled;

		// A narrower set of conditions than showBarBackground. It is only used to decide whether
		// the post-damage fade applies.
		bool showHealth
			= (isShowedBySelection
			|| alignment == Unit.UnitAlignment.Allied && isOperational == false
			|| (MonoBehaviourSingleton<GameInput>.instance.altKeyPressed
			|| unit.IsDestroyableObject()))
			&& GameplaySettings.healthBarsEnabled;

		bool showIcons = isOperational == false && GameplaySettings.unitStatusIconsEnabled;

		Vector2 healthBarPosition = GetHealthBarPosition(unit);
		for(int i = 0, n = components.Length; i < n; i++)
		{
			HealthBarComponent component = components[i];
			bool isComponentActive = false;

			// The loop index doubles as the component type, which relies on components matching
			// the enum order.
			HealthBarComponent.Type componentType = (HealthBarComponent.Type)i;

			switch (componentType)
			{
				case HealthBarComponent.Type.Malfunction:
					isComponentActive = showIcons && (unit.state.engineDamaged || unit.state.trackDamaged || unit.state.gunDamaged);
					break;
				case HealthBarComponent.Type.Suffer:
					isComponentActive = showIcons && (unit.state.isSuffering && alignment != Unit.UnitAlignment.Enemy);
					break;
				case HealthBarComponent.Type.Cover:
					isComponentActive = showIcons && (unit.IsInStealth() && unit.prototype.type != UnitType.Mine);
					break;
				case HealthBarComponent.Type.NoAmmo:
					// Shown only when the unit carries no ammo supply and at least one ammo type
					// it can hold is at or below the lowAmmoIndicator fraction of its capacity.
					isComponentActive = showIcons && unit.state.resources.supply.ammo == 0 
						&& (
							   (unit.prototype.ammoAP > 0 && unit.state.resources.GetAmmoCount(AmmoType.AP) <= unit.prototype.ammoAP * GameParams.UnitParams.lowAmmoIndicator) 
							|| (unit.prototype.ammoHE > 0 && unit.state.resources.GetAmmoCount(AmmoType.HE) <= unit.prototype.ammoHE * GameParams.UnitParams.lowAmmoIndicator)
							|| (unit.prototype.ammoFlame > 0 && unit.state.resources.GetAmmoCount(AmmoType.Flame) <= unit.prototype.ammoFlame * GameParams.UnitParams.lowAmmoIndicator)
							|| (unit.AmmoBullet > 0 && unit.state.resources.GetAmmoCount(AmmoType.Bullet) <= unit.AmmoBullet * GameParams.UnitParams.lowAmmoIndicator)
						);
					break;
				case HealthBarComponent.Type.NoFuel:
					isComponentActive = showIcons && unit.prototype.fuel > 0 && unit.state.resources.fuel <= GameParams.UnitParams.lowFuelIndicator && unit.state.resources.supply.fuel <= GameParams.UnitParams.lowFuelIndicator && SinkStateHelper.IsNormal(unit.state.sinkState);
					break;
				case HealthBarComponent.Type.NoCargo:
					isComponentActive = showIcons &&
							( 
									(unit.prototype.supply.ammo > 0 && unit.state.resources.supply.ammo <= GameParams.UnitParams.lowCargoIndicator)
								|| (unit.prototype.supply.fuel > 0 && unit.state.resources.supply.fuel <= GameParams.UnitParams.lowCargoIndicator)
								|| (unit.prototype.supply.parts > 0 && unit.state.resources.supply.parts <= GameParams.UnitParams.lowCargoIndicator)
								|| (unit.prototype.supply.medicine > 0 && unit.state.resources.supply.medicine <= GameParams.UnitParams.lowCargoIndicator)
							)
							&& (unit.prototype.subtype == Subtype.Repair || unit.prototype.subtype == Subtype.Supply || unit.prototype.subtype == Subtype.MedicalTruck);
					break;
				case HealthBarComponent.Type.Sink:
					isComponentActive = showIcons && !SinkStateHelper.IsNormal(unit.state.sinkState);
					break;
				case HealthBarComponent.Type.BarBackground:
				case HealthBarComponent.Type.Bar:
					isComponentActive = showBarBackground || isShowedByReinforcementBlink;
					break;
				case HealthBarComponent.Type.ShieldBar:
					isComponentActive = (showBarBackground || isShowedByReinforcementBlink) && unit.state.hp > 1;
					break;
				case HealthBarComponent.Type.ProtectionBarBackground:
				case HealthBarComponent.Type.ProtectionBar:
					isComponentActive = (showBarBackground || isShowedByReinforcementBlink) && unit.IsFortified();
					break;
				case HealthBarComponent.Type.GroupNumberBackground:
				case HealthBarComponent.Type.GroupNumber:
					// Needs a real control group and a non-abandoned unit. The unit must also be
					// highlighted, selected, or Alt must be held, or the current target unit must
					// share its group.
					isComponentActive = showIcons
						&& unit.state.controlGroupID != ControlGroupID.None
						&& unit.state.controlGroupID != ControlGroupID.Invalid
						&& unit.IsAbandoned() == false
						&& (unit.isHighlighted
						|| unit.isSelected
						|| MonoBehaviourSingleton<GameInput>.instance.altKeyPressed
						|| (MonoBehaviourSingleton<GameInput>.instance.targetUnit != null && MonoBehaviourSingleton<GameInput>.instance.targetUnit.state.controlGroupID == unit.state.controlGroupID));
					break;

				case HealthBarComponent.Type.CountdownBackground:
				case HealthBarComponent.Type.CountDown:
					isComponentActive = unit.GetUnitType() == UnitType.SatchelCharge && !unit.state.isDead;
					break;
				case HealthBarComponent.Type.BusyBackground:
				case HealthBarComponent.Type.BusyBar:
					isComponentActive = unit.state.isBusy && (showBarBackground || !unit.IsAirborneAircraft()) && (!unit.IsNavalAircraft() || MonoBehaviourSingleton<GameInput>.instance.altKeyPressed);
					break;
				case HealthBarComponent.Type.NavalFighter:
					isComponentActive = unit.prototype.type == UnitType.Aircraft 
						&& unit.serverUnit.aircraftType == AircraftType.EXTERNAL_AIR_SUPPORT_COUNT
						&& MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;
				case HealthBarComponent.Type.NavalBomber:
					isComponentActive = unit.prototype.type == UnitType.Aircraft 
						&& unit.serverUnit.aircraftType == AircraftType.NavalBomber
						&& MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;
				case HealthBarComponent.Type.NavalTorpedoBomber:
					isComponentActive = unit.prototype.type == UnitType.Aircraft 
						&& unit.serverUnit.aircraftType == AircraftType.NavalTorpedoBomber
						&& MonoBehaviourSingleton<GameInput>.instance.altKeyPressed;
					break;
			}

			// Inactive components emit nothing, so unused icons cost no vertices.
			if (!isComponentActive)
				continue;

			Vector2 center = healthBarPosition + component.offset;
			Vector2 size = component.size;
			Color componentColor = Color.white;
			// Looked up before any per-type adjustments. For GroupNumber this requires a valid
			// group ID, which the active check above guarantees.
			Rect uv = GetUVRect(unit, i);
			float sinAlpha = 1f;
			// Blink alpha is 1 - ((cos(2πt)+1)/2)², with a one-second period. At t=0 alpha is 0,
			// and at t=0.5 it is 1.
			if (isShowedByReinforcementBlink && !showBarBackground)
			{
				float time = realTime - unit.recievedTime;
				sinAlpha = 1f - Utils.Sqr((Mathf.Cos(time * 2 * Mathf.PI / 1f) + 1f) * 0.5f);
			}
			else if (isShowedByCooldown && !showHealth)
			{
				float time = realTime - unit.lastDamagedTime - 0.5f;
				sinAlpha = 1f - Mathf.Clamp01(time / 2f);
			}
			switch (componentType)
			{
				case HealthBarComponent.Type.Malfunction:
					{
						float alpha = 1f;
						if (unit.state.isCriticalDamaged)
							componentColor = Color.red;
						else
							componentColor = Color.white;
						// While a repair kit is in use, alpha follows |cos(2π·elapsed)| and
						// flashes every half second.
						if (unit.state.repairKitUsingCountdown > 0)
						{
							float time = SkillSystemPrototype.instance.skillParams.repairKitUseDuration - unit.state.repairKitUsingCountdown;
							alpha = Mathf.Abs(Mathf.Cos(time * 2 * Mathf.PI));
						}
						componentColor.a = alpha;
					
						break;
					}
				case HealthBarComponent.Type.Suffer:break;
				case HealthBarComponent.Type.Cover:break;
				case HealthBarComponent.Type.NoAmmo:
					// Pulses (alpha cycles 0..1 with a one-second period) while every ammo type
					// the unit holds is low but not zero. If any type is fully empty, the icon
					// stays solid.
					if ((unit.prototype.ammoAP <= 0 || unit.state.resources.GetAmmoCount(AmmoType.AP) != 0)
						&& (unit.prototype.ammoHE <= 0 || unit.state.resources.GetAmmoCount(AmmoType.HE) != 0)
						&& (unit.prototype.ammoFlame <= 0 || unit.state.resources.GetAmmoCount(AmmoType.Flame) != 0)
						&& (unit.AmmoBullet <= 0 || unit.state.resources.GetAmmoCount(AmmoType.Bullet) != 0)
						)
						componentColor.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.NoFuel:
					// Pulses unless both the fuel and the fuel supply are at or below Epsilon, in
					// which case the icon stays solid.
					if (!(unit.prototype.fuel > 0 && unit.state.resources.fuel <= Mathf.Epsilon && unit.state.resources.supply.fuel <= Mathf.Epsilon))
						componentColor.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.NoCargo:
					// Cargo fractions are converted to whole units. For example, 0.004 × 100
					// capacity rounds to 0, which counts as empty and keeps the icon solid instead
					// of pulsing.
					if (!((unit.prototype.supply.ammo > 0 && Mathf.RoundToInt(unit.state.resources.supply.ammo * unit.prototype.supply.ammo) == 0)
							|| (unit.prototype.supply.fuel > 0 && Mathf.RoundToInt(unit.state.resources.supply.fuel * unit.prototype.supply.fuel) == 0)
							|| (unit.prototype.supply.parts > 0 && Mathf.RoundToInt(unit.state.resources.supply.parts * unit.prototype.supply.parts) == 0)
							|| (unit.prototype.supply.medicine > 0 && Mathf.RoundToInt(unit.state.resources.supply.medicine * unit.prototype.supply.medicine) == 0)))
						componentColor.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.Sink:
					if (unit.state.sinkState == UnitState.SinkState.Warning)
						componentColor.a = (Mathf.Sin(Time.unscaledTime * Mathf.PI / 0.5f) + 1) * 0.5f;
					break;
				case HealthBarComponent.Type.BarBackground:
					// Infantry and naval aircraft use the infantry scale. All others use the
					// vehicle scale, so background and bar always match in size.
					if(unit.GetUnitType() == UnitType.Infantry || unit.IsNavalAircraft())
						size.Scale(infantryHealthBarScale);
					else
						size.Scale(vehicleHealthBarScale);
					componentColor = barBackgroundColor;
					componentColor.a = sinAlpha;
					break;
				case HealthBarComponent.Type.Bar:
					{
						if (unit.GetUnitType() == UnitType.Infantry || unit.IsNavalAircraft())
							size.Scale(infantryHealthBarScale);
						else
							size.Scale(vehicleHealthBarScale);
						float hp = 0;
						// Buildings use the last HP seen from the server, and bridges use the
						// ratio of HP to restoredHp. All other units use state.hp directly as a
						// fraction.
						if (unit.IsBuilding())
							hp = unit.serverUnit.serverModel.lastSeenHP;
						else if (unit.IsBridge())
							hp = (float)unit.state.hp / unit.prototype.restoredHp;
						else
							hp = unit.state.hp;
						hp = Mathf.Clamp01(hp);
						// Shrinks the bar while keeping its left edge fixed. With hp 0.6 and width
						// 100, the centre moves left by 20 and the width becomes 60, so the left
						// edge stays at centre-50.
						center.x -= (1.0f - hp) * 0.5f * size.x;
						size.x = size.x * hp;
						componentColor = GetBarColor(unit, alignment, sinAlpha);
						break;
					}
				case HealthBarComponent.Type.ShieldBar:
					{
						if (unit.GetUnitType() == UnitType.Infantry)
							size.Scale(infantryHealthBarScale);
						else
							size.Scale(vehicleHealthBarScale);
						float shp = 0;
						if (unit.IsBuilding())
							shp = unit.serverUnit.serverModel.lastSeenHP;
						else if (unit.IsBridge())
							shp = (float)unit.state.hp / unit.prototype.restoredHp;
						else
							shp = unit.state.hp;
						// Only HP above 1 (the part beyond a full bar) is drawn in blue. The bar
						// is active only when hp > 1.
						shp -= 1;
						center.x += (1.0f - shp) * 0.5f * size.x;
						size.x = size.x * shp;
						componentColor = Color.blue;
						break;
					}
				case HealthBarComponent.Type.ProtectionBarBackground:
					componentColor = barBackgroundColor;
					componentColor.a = sinAlpha;
					break;
				case HealthBarComponent.Type.ProtectionBar:
					// Same left-anchored shrink as the health bar, driven by protectionHp.
					center.x -= (1.0f - unit.state.protectionHp) * 0.5f * size.x;
					size.x = size.x * unit.state.protectionHp;
					componentColor = GetBarColor(unit, alignment, sinAlpha, true);
					break;
				case HealthBarComponent.Type.GroupNumberBackground:
					if (unit.GetUnitType() == UnitType.Infantry)
						center += new Vector2(infantryGroupNumberOffset.x, infantryGroupNumberOffset.y);
					break;

				case HealthBarComponent.Type.GroupNumber:
					if (unit.GetUnitType() == UnitType.Infantry)
						center += new Vector2(infantryGroupNumberOffset.x, infantryGroupNumberOffset.y);
					// In the four-colour mode, selection switches between own and neutral colours.
					// In the nine-colour mode, selected units take their player's colour.
					if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
						componentColor = unit.isSelected ? UIColorPalettes.OwnUnitColorFourCMP : UIColorPalettes.NeutralUnitColorFourCMP;
					else
						componentColor = unit.isSelected ? UIColorPalettes.GetUnitColorNineCMP(unit.state.player) : UIColorPalettes.GetNeutralColorNineCMP();
					break;

				case HealthBarComponent.Type.CountDown:
					componentColor = UIColorPalettes.EnemyUnitColorFourCMP;
					break;

				case HealthBarComponent.Type.BusyBackground:
					componentColor = barBackgroundColor;
					componentColor.a = sinAlpha;
					break;
				case HealthBarComponent.Type.BusyBar:
					{
						float value = unit.state.busyProgress;
						// Warships show remaining rather than elapsed progress. For example,
						// progress 0.3 fills 0.7 of the bar.
						if (unit.IsWarship())
							value = 1.0f - value;
						center.x -= (1.0f - value) * 0.5f * size.x;
						size.x = size.x * value;
						break;
					}
			}
			AddQuad(vh, center, size, componentColor, uv.min, uv.max);
		}
	}

	/// <summary>
	/// Converts the unit's world position to screen space, then rescales it to a 1080-pixel-high
	/// reference. The configured offsets are therefore in that reference space. For example, on a
	/// 2160-pixel camera the position is halved.
	/// </summary>
	private Vector2 GetHealthBarPosition(Unit unit)
	{
		Vector2 position = RectTransformUtility.WorldToScreenPoint(CameraControl.main, unit.transform.position);

		position *= 1080.0f / CameraControl.main.pixelHeight;

		if (unit.GetUnitType() == UnitType.Infantry)
			position += new Vector2(infantryHealthBarOffset.x, infantryHealthBarOffset.y);
		else
			position += new Vector2(vehicleHealthBarOffset.x, vehicleHealthBarOffset.y);

		return position;
	}

	/// <summary>
	/// Maps a component to its atlas slot. This assumes each component before GroupNumber has
	/// exactly one icon, so its enum index equals its slot.
	/// </summary>
	private Rect GetUVRect(Unit unit, int componentIndex)
	{
		int index = 0;
		if (componentIndex < (int) HealthBarComponent.Type.GroupNumber)
			index = componentIndex;
		// Check that valid control group ID is selected before calculating offset
		else if (componentIndex == (int) HealthBarComponent.Type.GroupNumber)
		{
			if (unit.state.controlGroupID != ControlGroupID.None && unit.state.controlGroupID != ControlGroupID.Invalid)
			{
				// Group icons follow one another from the GroupNumber slot, selected by the
				// numeric group ID.
				index = componentIndex + (int)unit.state.controlGroupID;
			}
			else
			{
				Debug.LogError("HealthBarManagerImage: Trying to get UV rect for control group feedbeck when unit control group ID is " + unit.state.controlGroupID);
				// Returns an empty rect so the quad still gets valid, if blank, UVs.
				return new Rect();
			}
		}
		else if (componentIndex == (int)HealthBarComponent.Type.CountdownBackground)
			index = componentIndex + offsetToCountDownIcon; // Count down is stored after groups in atlas
		else if (componentIndex == (int)HealthBarComponent.Type.CountDown)
			index = componentIndex + offsetToCountDownIcon + (int)(unit.state.busyProgress * unit.state.totalBusyTime);
		else if (componentIndex == (int)HealthBarComponent.Type.BusyBackground)
			index = componentIndex + offsetToBusy;
		else if (componentIndex == (int)HealthBarComponent.Type.BusyBar)
			index = componentIndex + offsetToBusy; 
		else if (componentIndex >= (int)HealthBarComponent.Type.NavalFighter && componentIndex <= (int)HealthBarComponent.Type.NavalTorpedoBomber)
			index = componentIndex + offsetToBusy; 

		return iconAtlasUVs[index];
	}

	/// <summary>
	/// Chooses a colour by alignment and the palette mode. Neutral units and hidden reserve caves
	/// are forced to neutral. The protection variant keeps 15% of the saturation, and alpha is
	/// converted from 0..1 to a byte (1 becomes 255).
	/// </summary>
	private Color32 GetBarColor(Unit unit, Unit.UnitAlignment alignment, float alpha, bool protection = false)
	{
		Color32 color = Color.clear;

		if(unit.IsNeutral())
			alignment = Unit.UnitAlignment.Neutral;

		if (unit.prototype.auxType == AuxiliaryType.HiddenReserveCave)
			alignment = Unit.UnitAlignment.Neutral;

		if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Four)
			color = UIColorPalettes.GetUnitColorFourCMP(alignment);
		else if (MonoBehaviourSingleton<UIColorPalettes>.instance.colorMode == UIColorPalettes.ColorMode.Nine)
			color = alignment == Unit.UnitAlignment.Neutral ? UIColorPalettes.GetNeutralColorNineCMP() : UIColorPalettes.GetUnitColorNineCMP(unit.state.player);

		if(protection)
		{
			float hue, saturation, value;
			Color.RGBToHSV(color, out hue, out saturation, out value);
			color = Color.HSVToRGB(hue, saturation * 0.15f, value);
		}
		color.a = (byte)Mathf.Round(alpha * 255);
		return color;
	}

	/// <summary>
	/// Emits one textured, coloured quad into the vertex helper using the shared MinimapUnitsImage
	/// routine.
	/// </summary>
	internal static void AddQuad(VertexHelper vh, Vector2 center, Vector2 size, Color32 color, Vector2 uvMin, Vector2 uvMax)
	{
		MinimapUnitsImage.AddQuad(vh, center, size, color, uvMin, uvMax);
	}
}
