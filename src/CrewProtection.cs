/*
 * Holds one protection setting per vehicle crew slot: a driver, five gunners in order, and one
 * setting that covers all passengers together, serialized for editing in the inspector.
 */
using System;
using UnityEngine;

[Serializable]
public class CrewProtection
{
    [Tooltip("Driver")]
    public CrewProtectionType crew1;

    [Tooltip("Gunner1")]
    public CrewProtectionType crew2;

    [Tooltip("Gunner2")]
    public CrewProtectionType crew3;

    [Tooltip("Gunner3")]
    public CrewProtectionType crew4;

    [Tooltip("Gunner4")]
    public CrewProtectionType crew5;

    [Tooltip("Gunner5")]
    public CrewProtectionType crew6;

    [Tooltip("Passengers")]
    public CrewProtectionType allPassengers;
}
