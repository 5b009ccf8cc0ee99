using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// How the skirmish AI sorts a commander's shop: each item is of a unit type (infantry, tank or
/// support vehicle) and of a quality, the third of that type's price range it falls in.
/// </summary>
[CreateAssetMenu(fileName = "SkirmishOrderPrototype.asset", menuName = "Kite/Skirmish Order Prototype")]
public class SkirmishOrderPrototype : ScriptableObject
{
	/// <summary>
	/// RandomScout stands for Infantry or Tank, picked anew for each order; COUNT marks no type.
	/// </summary>
	public enum SkirmishUnitType
	{
		Infantry,
		Tank,
		Support,
		RandomScout,
		COUNT
	}

	public enum SkirmishUnitQuality
	{
		Low,
		Medium,
		High
	}

	internal static SkirmishUnitType GetUnitType(UnitPrototype prototype)
	{
		if (prototype.type == UnitType.Infantry)
		{
			return SkirmishUnitType.Infantry;
		}
		if (prototype.subtype == Subtype.Repair || prototype.subtype == Subtype.Supply || prototype.subtype == Subtype.MedicalTruck)
		{
			return SkirmishUnitType.Support;
		}
		return SkirmishUnitType.Tank;
	}

	/// <summary>
	/// The shop's items of the type, cheapest first, split into three equal price ranks; items of
	/// equal price share the lower rank. For example the third of six items is Medium.
	/// </summary>
	internal static SkirmishUnitQuality GetQuality(List<MultiplayerPrototype.FactoryItem> shop, MultiplayerPrototype.FactoryItem item)
	{
		SkirmishUnitType type = GetUnitType(item.prototype);
		List<MultiplayerPrototype.FactoryItem> sameType = shop.Where(i => i.prototype != null && GetUnitType(i.prototype) == type).OrderBy(i => i.price).ToList();
		int rank = sameType.FindIndex(i => i.price >= item.price);
		return (SkirmishUnitQuality)(Mathf.Max(rank, 0) * 3 / Mathf.Max(sameType.Count, 1));
	}

	/// <summary>
	/// The shop items of the type and quality; when none has that quality, those of the type with
	/// the nearest lower quality, then the nearest higher.
	/// </summary>
	internal static List<MultiplayerPrototype.FactoryItem> GetMatchingItems(List<MultiplayerPrototype.FactoryItem> shop, SkirmishUnitType type, SkirmishUnitQuality quality)
	{
		List<MultiplayerPrototype.FactoryItem> ofType = shop.Where(i => i.prototype != null && GetUnitType(i.prototype) == type).ToList();
		for (int distance = 0; distance < 3; distance++)
		{
			foreach (int q in new[] { (int)quality - distance, (int)quality + distance })
			{
				List<MultiplayerPrototype.FactoryItem> matches = ofType.Where(i => (int)GetQuality(shop, i) == q).ToList();
				if (matches.Count > 0)
				{
					return matches;
				}
			}
		}
		return ofType;
	}
}
