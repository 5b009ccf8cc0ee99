/*
 * Applies an area hit on the client. When a TerrainManager exists and the position lies on the
 * map, it tramples terrain and grass within the radius and disturbs flocks at that spot as an
 * impact; otherwise it does nothing.
 */
using UnityEngine;

class OnAreaDamageEvent : ServerEvent
{
	Vector3 position;
	float radius;
	bool heavy;
	
	public OnAreaDamageEvent(Vector3 position, float radius, bool heavy)
	{
		this.position = position;
		this.radius = radius;
		this.heavy = heavy;
	}

	internal override void Dispatch()
	{		
		if (TerrainManager.Instance && TerrainManager.Instance.IsPositionOnMap(position))
		{	
			TerrainManager.Instance.Trample(position, radius, true, 50f, heavy);
			TerrainManager.Instance.TrampleGrasses(position, Vector3.zero, radius, 0.9f, true);
			FlockManager.instance.TrampleFlock(position, FlockTrampleType.Impact);
		}
	}
}
