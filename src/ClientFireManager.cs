using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Client side of area fires: each burning area shows a fire effect that grows with the area and
/// sets the trees within its radius on fire. A level can turn fire off with fireEnabled, which
/// also stops the server from running fire areas.
/// </summary>
public class ClientFireManager : MonoBehaviourSingleton<ClientFireManager>
{
	private class ClientFireArea
	{
		internal ServerFireArea area;
		internal Effect effect;
		internal float burntRadius;
	}

	public bool fireEnabled = true;
	public GameObject fireAreaEffectPrefab;

	private readonly List<ClientFireArea> areas = new List<ClientFireArea>();

	internal void ClientStart()
	{
		areas.Clear();
	}

	internal void OnFireAreaCreated(ServerFireArea fireArea)
	{
		var clientArea = new ClientFireArea { area = fireArea };
		if (fireAreaEffectPrefab)
		{
			clientArea.effect = MonoBehaviourSingleton<EffectSystem>.instance.CreateEffect(fireAreaEffectPrefab, fireArea.position, Quaternion.identity);
		}
		areas.Add(clientArea);
	}

	internal void OnFireAreaExpired(ServerFireArea fireArea)
	{
		int index = areas.FindIndex(a => a.area == fireArea);
		if (index < 0) return;
		Effect.DetachAndStop(areas[index].effect);
		areas.RemoveAt(index);
	}

	/// <summary>
	/// The effects follow the areas' radius, and trees are set on fire each time an area grows.
	/// </summary>
	internal void ClientUpdate()
	{
		for (int i = 0; i < areas.Count; ++i)
		{
			var a = areas[i];
			float radius = a.area.currentRadius;
			if (a.effect)
			{
				a.effect.transform.localScale = Vector3.one * radius;
			}
			if (radius > a.burntRadius)
			{
				a.burntRadius = radius;
				MonoBehaviourSingletonEditMode<TerrainManager>.Instance.TrampleTrees(a.area.position, radius, 0f, false, true);
			}
		}
	}
}
