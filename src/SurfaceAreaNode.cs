using UnityEngine;

#if UNITY_EDITOR
using UnityEditor;
#endif

[ExecuteInEditMode]
public class SurfaceAreaNode : MonoBehaviour {

	[HideInInspector]
	public SurfaceArea owner;

}
