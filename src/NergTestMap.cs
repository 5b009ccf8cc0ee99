/*
 * Test mission: on start it gives mgUnit a heavy gun. Two editor context-menu commands either send
 * mgTestGroup on an attack move to targetPoint or order mgUnit to deploy that gun there.
 */
using UnityEngine;

public class NergTestMap : Mission
{
	public UnitGroup mgTestGroup;
	public Transform targetPoint;
	public Unit mgUnit;

    internal override void OnStart()
    {
		base.OnStart();
		mgUnit.state.resources.heavyGun = HeavyGunType.JpHmg;
    }

	[ContextMenu("Group Move")]
	protected void MoveGroup()
	{
		mgTestGroup.ExecuteCommand(new UnitGroup.GroupAICommand(UnitGroup.GroupAICommandType.AttackMove)
		{
			targetPoint = targetPoint.position
		});
	}

	[ContextMenu("Send MG unit")]
	protected void SendMGUnit()
	{
		mgUnit.serverUnit.ExecuteCommand(new UnitCommand(UnitCommandType.DeployHeavyGun)
		{
			targetPoint = targetPoint.position,
			direction = 120
		});
	}
}
