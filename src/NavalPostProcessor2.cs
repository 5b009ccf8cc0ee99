/// <summary>
/// Ships keep drifting after their orders end: on idle steps they are told to stand still on
/// their heading, so their physics brakes them and holds the course.
/// </summary>
internal class NavalPostProcessor2 : DriverPostProcessor
{
	internal override bool ProcessPassiveDriverFrame(DriverBase driver)
	{
		driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);
		return true;
	}
}
