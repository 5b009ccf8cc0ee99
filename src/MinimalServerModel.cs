using UnityEngine;

/// <summary>
/// The server model of units without moving parts (mines, charges, decoys, zeppelins): just the
/// skeleton at the unit's place, from which any weapon fires.
/// </summary>
public class MinimalServerModel : ServerModel
{
	internal override ServerModel Clone()
	{
		MinimalServerModel clone = new MinimalServerModel();
		FillClone(clone);
		return clone;
	}

	protected void FillClone(MinimalServerModel clone)
	{
		clone.prototype = prototype;
		clone.unit = unit;
		clone.serverSkeleton = CloneServerSkeleton();
		clone.hitProxy = hitProxy;
	}

	internal override bool GetWeaponTransform(int weaponId, int idx, out Vector3 weaponPosition, out Quaternion weaponRotation)
	{
		weaponPosition = serverSkeleton.position;
		weaponRotation = serverSkeleton.rotation;
		return true;
	}
}
