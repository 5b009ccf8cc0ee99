/// <summary>
/// Tells WeatherControl to run its server interpolation step when dispatched.
/// </summary>
class OnWeatherInterpolateEvent : ServerEvent
{
	public OnWeatherInterpolateEvent()
	{
	}

	internal override void Dispatch()
	{
		WeatherControl.Instance.OnServerInterpolate();
	}
}
