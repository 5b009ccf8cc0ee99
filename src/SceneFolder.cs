/*
 * Component with no members; it adds no behaviour to its GameObject.
 */
using UnityEngine;


public class SceneFolder : MonoBehaviour
{
	
}
