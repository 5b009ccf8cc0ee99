/*
 * Plays mission sounds in one of two ways. By index into missionSounds, ignoring any index outside
 * 0 to Length-1. Or by the name of a child object under the mission, logging an error rather than
 * throwing when the child or its AudioSource is missing.
 */
using System;
using UnityEngine;

class OnPlayMissionSoundEvent : ServerEvent
{
	int id;
	public OnPlayMissionSoundEvent (int id)
	{
		this.id = id;
	}

	internal override void Dispatch ()
	{
		if(id >= 0 && id < Mission.instance.missionSounds.Length)
			Mission.instance.missionSounds[id].Play();
	}
}

class OnPlay3DMissionSoundEvent : ServerEvent
{
	string name;
	public OnPlay3DMissionSoundEvent (string name)
	{
		this.name = name;
	}
	
	internal override void Dispatch ()
	{
		try 
		{
			Mission.instance.gameObject.transform.Find(name).GetComponent<AudioSource>().Play();
		}
		catch (Exception ex)
		{
			Debug.LogError("OnPlay3DMissionSoundEvent " + name + "() " + ex);
		}
	}
}
