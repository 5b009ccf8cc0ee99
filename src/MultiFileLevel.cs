using UnityEngine;
// We now want to have multiple terrain cells inside the same scene => avoid deadly duplicates!

[ExecuteInEditMode]
public class MultiFileLevel : MonoBehaviour
{

}
