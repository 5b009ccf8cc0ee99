using System;

/// <summary>
/// The interaction a prop answers to each interaction class with.
/// </summary>
[Serializable]
public struct PropInteractionData
{
	public PropInteraction impact;
	public PropInteraction infantry;
	public PropInteraction lightVehicle;
	public PropInteraction heavyVehicle;
	public PropInteraction land;
	public PropInteraction deepWater;
}
