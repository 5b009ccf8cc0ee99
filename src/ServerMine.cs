/// <summary>
/// The charge of a laid mine. It targets enemies that come near like any weapon (ServerWeapon);
/// its shot always hits and blasts from under the mine (DamageSystem.Shoot, ServerWeapon.Shoot).
/// A mine whose charges are all spent is gone: its hp drops to zero, as when an enemy runs into it.
/// </summary>
public class ServerMine : ServerWeapon
{
	internal override void Shoot(int projectileIdx)
	{
		base.Shoot(projectileIdx);
		if (GetAmmoCount() <= 0)
		{
			unit.state.hp = 0;
		}
	}
}
