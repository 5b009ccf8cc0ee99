using UnityEngine;

/// <summary>
/// River spline node component.
/// </summary>
[ExecuteInEditMode]
public class RiverNode : MonoBehaviour
{
	/// <summary>
	/// Owner spline.
	/// </summary>
		[HideInInspector]
	public River 			owner;
};
