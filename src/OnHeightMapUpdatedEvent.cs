/// <summary>
/// Only sets TerrainManager's heightMapUpdated flag to true; nothing here clears it.
/// </summary>
class OnHeightMapUpdatedEvent : ServerEvent
{
	public OnHeightMapUpdatedEvent()
	{
	}
	
	internal override void Dispatch()
	{
		TerrainManager.Instance.heightMapUpdated = true;
	}
}
