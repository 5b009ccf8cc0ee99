/// <summary>
/// The feedback of boats and ships: a vehicle's feedback on water.
/// </summary>
public class WatercraftFeedback : VehicleFeedback
{
}
