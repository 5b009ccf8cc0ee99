using System;
using UnityEngine;

/// <summary>
/// How strongly animal flocks shy away from units and impacts: per unit type and per trample
/// type, how far (radius), how hard (significance) and for how long (lifeTime, seconds).
/// </summary>
public class FlockSystemPrototype : ScriptableObject
{
	[Serializable]
	public class FlockTrampleProperties
	{
		public float significance = 1f;
		public float radius = 10f;
		public float lifeTime = 2f;
	}

	[Serializable]
	public class UnitTrample
	{
		public UnitType unitType;
		public FlockTrampleProperties properties = new FlockTrampleProperties();
	}

	[Serializable]
	public class TypeTrample
	{
		public FlockTrampleType trampleType;
		public FlockTrampleProperties properties = new FlockTrampleProperties();
	}

	public UnitTrample[] unitTrampleProperties = new UnitTrample[0];

	public TypeTrample[] typeTrampleProperties = new TypeTrample[0];

	public FlockTrampleProperties defaultProperties = new FlockTrampleProperties();

	/// <summary>
	/// The asset of the running game.
	/// </summary>
	public static FlockSystemPrototype instance
	{
		get
		{
			return MonoBehaviourSingleton<GameLogic>.instance.flockSystemPrototype;
		}
	}

	/// <summary>
	/// The entry of the unit's type, or the default one.
	/// </summary>
	internal FlockTrampleProperties GetFlockTrampleProperties(Unit unit)
	{
		UnitType type = unit.GetUnitType();
		foreach (UnitTrample entry in unitTrampleProperties)
		{
			if (entry.unitType == type)
			{
				return entry.properties;
			}
		}
		return defaultProperties;
	}

	internal FlockTrampleProperties GetFlockTrampleProperties(FlockTrampleType trampleType)
	{
		foreach (TypeTrample entry in typeTrampleProperties)
		{
			if (entry.trampleType == trampleType)
			{
				return entry.properties;
			}
		}
		return defaultProperties;
	}
}
