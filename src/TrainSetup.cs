/*
 * Serializable group of three unit prototypes: locomotive, coal car and conflat.
 */
using UnityEngine;

[System.Serializable]
public class TrainSetup
{
    public UnitPrototype locomotive;
    public UnitPrototype coalCar;
    public UnitPrototype conflat;
}
