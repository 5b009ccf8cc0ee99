/*
 * Serializable record that groups a gunner's weapon, prototype and properties in one field.
 */
using System;

[Serializable]
public class ModGunnerInfo
{
    public ModWeaponPrototype weapon;
    public GunnerPrototype prototype;
    public GunnerProperties properties;
}
