/*
 * An asset that holds one DriverProperties as a ScriptableObject.
 */
using UnityEngine;

public class DriverPrototype : ScriptableObject
{
    [ConditionalHide("properties", true)]
    public DriverProperties properties;
}
