using UnityEngine;

/// <summary>
/// Asset wrapper so one GunnerProperties set can be shared by every gunner that references it.
/// </summary>
public class GunnerPrototype : ScriptableObject
{
    [ConditionalHide("properties", true)]
    public GunnerProperties properties;
}
