/*
 * Serializable link between a weapon prototype, a gunner prototype and inline gunner properties.
 */
using System;
using UnityEngine;

[Serializable]
public class GunnerInfo
{
    public WeaponPrototype weapon;

    public GunnerPrototype prototype;

    public GunnerProperties properties;
}
