/*
 * Resolves the client unit at construction. If the server unit has none, memberUnit stays null and
 * null is passed to InGameUI.
 */
using UnityEngine;

class OnRemoveQueuedGroupCommandEvent : ServerEvent
{
	Unit memberUnit;

	internal OnRemoveQueuedGroupCommandEvent(ServerUnit memberUnit)
	{
		if (memberUnit.clientUnit != null)
			this.memberUnit = memberUnit.clientUnit;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.RemoveQueuedGroupCommand(memberUnit);
	}
}
