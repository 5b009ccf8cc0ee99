/*
 * Marks a child transform as a node that Spline counts and indexes in child order.
 */
using UnityEngine;
using Kite;

[ExecuteInEditMode]
public class SplineNode : MonoBehaviour
{
    // Inspector-less data
    [HideInInspector]
    public Spline owner;
}
