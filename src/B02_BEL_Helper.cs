using UnityEngine;

/// <summary>
/// Scene helper of the Belgian mission: holds the warehouse buildings, in the order the mission
/// reads them (main, left, right).
/// </summary>
public class B02_BEL_Helper : MonoBehaviourSingleton<B02_BEL_Helper>
{
	public Unit[] wareHouseBuildings;
}
