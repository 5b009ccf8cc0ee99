/// <summary>
/// Extension check that counts only torpedo ammunition as owner ammo.
/// </summary>
public static class AmmoHelper
{
    public static bool IsOwnerAmmo(this AmmoType ammo)
    {
        return ammo == AmmoType.Torpedo;
    }
}
