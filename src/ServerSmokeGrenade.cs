/// <summary>
/// A soldier's smoke grenade. It is thrown like any grenade (ServerWeapon); where it lands the
/// projectile leaves a smoke cloud (ServerProjectile).
/// </summary>
public class ServerSmokeGrenade : ServerWeapon
{
}
