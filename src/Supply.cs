/*
 * Serializable bundle of four float supply amounts: ammo, fuel, parts and medicine.
 */
using Kite;
using System;
using UnityEngine;

[Serializable]
public class Supply
{
    public float ammo;

    public float fuel;

    public float parts;

    public float medicine;
}
