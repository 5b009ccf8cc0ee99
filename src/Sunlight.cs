using UnityEngine;

/// <summary>
/// The level's sun: the directional light that the weather sets and whose shadows the graphics
/// settings choose.
/// </summary>
[ExecuteInEditMode]
public class Sunlight : MonoBehaviourSingletonEditMode<Sunlight>
{
	internal new Light light
	{
		get { return GetComponent<Light>(); }
	}
}
