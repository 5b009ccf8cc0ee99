/// <summary>
/// Per-unit feedback events that share the unit field from ServerUnitEvent; the constructors leave
/// that field unset, so it must be assigned before Dispatch. Unit creation goes to GameLogic. The
/// other events reach the client unit's feedback or weapon and are skipped when the unit has no
/// client unit, which is checked with Unity's object truth test.
/// </summary>
abstract class ServerUnitEvent : ServerEvent
{
	internal ServerUnit unit;
}

class OnCreateUnitEvent : ServerUnitEvent
{
	public OnCreateUnitEvent()
	{
	}

	internal override void Dispatch()
	{
		GameLogic.instance.OnUnitCreate(unit, true);
	}
}

class OnPositionChangedEvent : ServerUnitEvent
{

	UnityEngine.Vector3 position;
	UnityEngine.Quaternion orientation;

	internal OnPositionChangedEvent(UnityEngine.Vector3 position, UnityEngine.Quaternion orientation)
	{
		this.position = position;
		this.orientation = orientation;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnPositionChanged(position, orientation);
	}

}

class OnWeaponPrepareShootEvent : ServerUnitEvent
{

	public OnWeaponPrepareShootEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnWeaponPrepareShoot();
	}
}


class OnPrimaryGunnerResetEvent : ServerUnitEvent
{
	public OnPrimaryGunnerResetEvent()
	{
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.feedback.OnPrimaryGunnerReset();
	}
}

class OnWeaponPreShootSoundEvent : ServerUnitEvent
{

	int weaponIdx;
	ClientWeapon.WeaponSoundMode soundMode;
	internal OnWeaponPreShootSoundEvent(int weaponIdx, ClientWeapon.WeaponSoundMode soundMode)
	{
		this.weaponIdx = weaponIdx;
		this.soundMode = soundMode;
	}

	internal override void Dispatch()
	{
		if (!unit.clientUnit)
			return;

		// The pre-shoot sound plays only when the unit is visible to the visibility system or can
		// be heard by the local player. weaponIdx both selects the weapon and is passed back to
		// it.
		if (unit.clientUnit.feedback.isVisibleByVisibilitySystem || unit.CanBeHeardForFeedback(GameLogic.instance.localPlayer))
			unit.clientUnit.GetWeapon(weaponIdx).OnWeaponPreShootSoundEvent(weaponIdx, soundMode);
	}
}
