using Kite;
using UnityEngine;

/// <summary>
/// Turns the driver's proxy (where the unit should be after this step) into the order for the
/// locomotor: the velocity that reaches the proxy in one server step and the proxy's rotation.
/// Idle units are left standing.
/// </summary>
internal class DriverPostProcessor
{
	internal virtual void ProcessDriverFrame(DriverBase driver)
	{
		Vec2 delta = driver.currentState.driverProxy.position - (Vec2)driver.unit.ServerPosition;
		driver.currentState.locomotionProxy.targetVelocity = delta / GameLogic.serverFrameTime;
		driver.currentState.locomotionProxy.targetRotation = driver.currentState.driverProxy.rotation;
		driver.currentState.locomotionProxy.maxDistance = delta.magnitude;
		driver.currentState.locomotionProxy.separateSteering = driver.currentState.driverProxy.separateSteering;
	}

	/// <summary>
	/// Whether an idle unit moves this step.
	/// </summary>
	internal virtual bool ProcessPassiveDriverFrame(DriverBase driver)
	{
		return false;
	}

	internal virtual void OnArrive()
	{
	}

	internal virtual void Reset(DriverBase driver)
	{
		driver.currentState.locomotionProxy.Reset(driver.unit.ServerYaw);
	}
}
