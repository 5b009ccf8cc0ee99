/// <summary>
/// A soldier's satchel charge. It is thrown like a grenade (ServerWeapon); the projectile sticks
/// to a vehicle that takes it or lies where it lands, as a charge that goes off later
/// (ServerProjectile).
/// </summary>
public class ServerSatchelCharge : ServerWeapon
{
}
