using UnityEngine;

/// <summary>
/// The server model of a soldier: no moving parts; the weapon fires from shoulder height,
/// lower while the soldier lies down, in the direction the soldier faces.
/// </summary>
public class InfantryServerModel : MinimalServerModel
{
	private const float standingWeaponHeight = 1.4f;

	private const float lyingWeaponHeight = 0.3f;

	internal override ServerModel Clone()
	{
		InfantryServerModel clone = new InfantryServerModel();
		FillClone(clone);
		return clone;
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		float height = unit.state.stance == UnitState.Stance.Lying ? lyingWeaponHeight : standingWeaponHeight;
		weaponPosition = unit.ServerPosition + Vector3.up * height;
		weaponRotation = unit.ServerRotation;
		return true;
	}
}
