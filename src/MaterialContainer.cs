/*
 * Holds one Material reference, settable in the Inspector.
 */
using UnityEngine;

public class MaterialContainer : MonoBehaviour
{
	public Material material;
}
