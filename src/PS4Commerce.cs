/*
 * An empty Unity component that declares no fields or methods.
 */
using UnityEngine;
using Sony.NP;

public class PS4Commerce : MonoBehaviour {

}
