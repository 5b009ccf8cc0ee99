/*
 * ScriptableObject asset type with no fields, created from the Kite asset menu.
 */
using UnityEngine;


[CreateAssetMenu(fileName = "PrefabInstanceConvertTable.asset", menuName = "Kite/Prefab Instance Convert Table", order = 0)]
public class PrefabInstanceConvertTable : ScriptableObject
{

}
