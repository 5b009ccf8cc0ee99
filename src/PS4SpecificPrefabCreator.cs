/*
 * A Unity component holding one assignable prefab reference; its Start does nothing.
 */
using UnityEngine;

public class PS4SpecificPrefabCreator : MonoBehaviour
{
    public GameObject PS4SpecificPrefab;


    void Start()
    {
    }
}
