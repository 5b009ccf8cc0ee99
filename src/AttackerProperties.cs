/*
 * Serialized tuning for Attacker, passed straight into AttackNavigation.Initialize; avoidanceRange
 * defaults to 200.
 */
using Kite;
using UnityEngine;

[System.Serializable]
public class AttackerProperties : WeaponHandlerProperties
{
    #region Constants

    #endregion

    #region Fields

    public bool keyTarget;
    public float targetChangeThreshold;
    public float approachRange;
    public float returnRange;
    public float avoidanceRange = 200f;

    #endregion
}
