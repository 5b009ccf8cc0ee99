/// <summary>
/// One load of cargo that a vehicle carries, such as a heavy gun.
/// </summary>
public class ResourceAmount
{
	internal HeavyGunType heavyGun;
}
