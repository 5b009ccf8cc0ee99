/*
 * Shows an issued command on the client by adding a ghost for it in InGameUI.
 */
using UnityEngine;

class OnIssueCommandEvent : ServerEvent
{	
	CommandQueue.Command command;

	public OnIssueCommandEvent(CommandQueue.Command command)
	{
		this.command = command;
	}

	internal override void Dispatch()
	{
		InGameUI.instance.AddGhost(command);
	}
}
