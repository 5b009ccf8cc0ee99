/*
 * Gives a driver's properties, taking them from the assigned prototype when there is one and from
 * the inline properties otherwise.
 */
using System;
using UnityEngine;

[Serializable]
public class DriverInfo
{
    public DriverPrototype prototype;

    public DriverProperties properties;

    internal DriverProperties Properties
    {
        get
        {
            return (prototype == null) ? properties : prototype.properties;
        }
    }
}
