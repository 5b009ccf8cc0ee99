/*
 * Checks the skirmish AI's purchase decisions without a running match. The tests cover how a
 * random unit type is fixed, which event parameters win, how a price places an item in a quality
 * third of its type, how a missing quality falls back, and how weighted candidates are drawn.
 * Seeding ServerRandom keeps the draws repeatable.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class SkirmishAITests
{
	/// <summary>
	/// Builds a bare factory item around a new UnitPrototype with the given type, subtype and
	/// price, and an empty crew list.
	/// </summary>
	static MultiplayerPrototype.FactoryItem Item(UnitType type, Subtype subtype, int price)
	{
		var prototype = ScriptableObject.CreateInstance<UnitPrototype>();
		prototype.type = type;
		prototype.subtype = subtype;
		return new MultiplayerPrototype.FactoryItem { prototype = prototype, price = price, crewPrototypes = new UnitPrototype[0] };
	}

	[Fact]
	public void RandomScoutTypeIsDrawnOnceAndKeptForTheOrder()
	{
		Kite.ServerRandom.SetSeed(7);
		var preference = new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.RandomScout };
		var first = preference.GetUnitType();
		Assert.Contains(first, new[] { SkirmishOrderPrototype.SkirmishUnitType.Infantry, SkirmishOrderPrototype.SkirmishUnitType.Tank });
		// Every later call must return the first draw rather than drawing again.
		for (int i = 0; i < 20; i++)
			Assert.Equal(first, preference.GetUnitType());
	}

	[Fact]
	public void EventListGivesTheFirstParamsOfAType()
	{
		var list = ScriptableObject.CreateInstance<SkirmishAIEventList>();
		list.eventParams.Add(new SkirmishEventParams { eventType = SkirmishEventType.AirSupportRequested, lifetimeMultiplier = 2f });
		list.eventParams.Add(new SkirmishEventParams { eventType = SkirmishEventType.AirSupportRequested, lifetimeMultiplier = 5f });
		// Two entries share a type, and the one added first supplies the value.
		Assert.Equal(2f, list.GetEventParamsByType(SkirmishEventType.AirSupportRequested).lifetimeMultiplier);
	}

	[Fact]
	public void ShopQualityIsTheThirdOfTheTypesPriceRange()
	{
		var shop = new List<MultiplayerPrototype.FactoryItem>();
		for (int i = 1; i <= 6; i++)
			shop.Add(Item(UnitType.Vehicle | UnitType.Armor, Subtype.MediumTank, i * 100));
		var rifles = Item(UnitType.Infantry, Subtype.Rifle, 50);
		shop.Add(rifles);
		// The tanks cost 100 to 600, a range of 500. A price of 200 lies at 0.2 of that range, the
		// low third; 300 lies at 0.4, the middle third; 600 lies at 1.0, the top third.
		Assert.Equal(SkirmishOrderPrototype.SkirmishUnitQuality.Low, SkirmishOrderPrototype.GetQuality(shop, shop[1]));
		Assert.Equal(SkirmishOrderPrototype.SkirmishUnitQuality.Medium, SkirmishOrderPrototype.GetQuality(shop, shop[2]));
		Assert.Equal(SkirmishOrderPrototype.SkirmishUnitQuality.High, SkirmishOrderPrototype.GetQuality(shop, shop[5]));
		// The only infantry item is the cheapest of its own type, whatever the tanks cost.
		Assert.Equal(SkirmishOrderPrototype.SkirmishUnitQuality.Low, SkirmishOrderPrototype.GetQuality(shop, rifles));
	}

	[Fact]
	public void MissingQualityFallsBackToTheNearestOneOfTheType()
	{
		var cheapTank = Item(UnitType.Vehicle | UnitType.Armor, Subtype.LightTank, 100);
		var truck = Item(UnitType.Vehicle, Subtype.Supply, 300);
		var shop = new List<MultiplayerPrototype.FactoryItem> { cheapTank, truck };
		var matches = SkirmishOrderPrototype.GetMatchingItems(shop, SkirmishOrderPrototype.SkirmishUnitType.Tank, SkirmishOrderPrototype.SkirmishUnitQuality.High);
		// Asked for a high-quality tank, the shop returns the 100 tank as the only match, and the
		// pricier truck is not offered in its place.
		Assert.Same(cheapTank, Assert.Single(matches));
	}

	[Fact]
	public void BuyingCandidateIsDrawnByWeightAndNeverWithWeightZero()
	{
		Kite.ServerRandom.SetSeed(11);
		var never = new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.Infantry, weight = 0 };
		var always = new DominationUnitPreference { type = SkirmishOrderPrototype.SkirmishUnitType.Tank, weight = 3 };
		var tier = new DominationAIBehaviour.PurchaseTierAIDescriptor();
		tier.mainGroupPreferences.Add(never);
		tier.defenderGroupPreferences.Add(always);
		var info = new NormalSkirmishAI.BuyingPreferenceInfo();
		info.SetTier(tier);
		for (int i = 0; i < 30; i++)
		{
			// The check comes before each draw, so the candidate set by SetTier is tested too.
			// Weight 0 keeps the infantry preference and the main group from ever being picked.
			Assert.Same(always, info.CurrentCandidate.unitPreference);
			Assert.Equal(UnitGroup.UnitGroupType.Defender, info.CurrentCandidate.targetGroupType);
			info.DrawCandidate();
		}
	}
}
