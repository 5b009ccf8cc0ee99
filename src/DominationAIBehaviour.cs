/*
 * Domination-mode AI settings: purchase tiers of weighted unit preferences, air support
 * parameters, and multipliers that turn flag, prestige and unit counts into one tier value.
 * GetCurrentTier computes four ratios clamped to 0..1 and combines them in GetTierValue. It then
 * walks the capture-the-flag tier thresholds to choose an entry of purchaseTiers. The nested
 * DominationModeAirSupport keeps a runtime budget. AddPrestige fills it, a threshold set by the
 * number of owned flags caps it, OnAirSupportPurchase spends it, and OnFlagCountChanged trims it.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;

[Serializable]
public class DominationAIBehaviour : SkirmishBaseAIBehaviour
{
    /// <summary>
    /// One purchase tier: weighted unit preferences for each of the four AI groups, as returned by
    /// GetCurrentTier.
    /// </summary>
    [Serializable]
    public class PurchaseTierAIDescriptor
    {
        public List<DominationUnitPreference> mainGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> defenderGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> scoutGroupPreferences = new List<DominationUnitPreference>();
        public List<DominationUnitPreference> supportGroupPreferences = new List<DominationUnitPreference>();
    }

    [Serializable]
    public class DominationModeAirSupportParams
    {
        [Tooltip("How much prestige should the AI collect before starting to increment the air budget threshold.")]
        public int prestigeToCollectBeforeAirBudgetActivation;
        [Tooltip("Determines the air budget treshold by the number of flags controlled.")]
        public int[] flagBudgetTresholds;
        [Tooltip("Whether the AI uses air support.")]
        public bool usesAirSupport = true;
        /// <summary>
        /// AddPrestige turns this into 100 / ratio with integer division: 50 gives 2, 25 gives 4,
        /// 30 gives 3, 100 gives 1. The range of 1 to 100 keeps that divisor at least 1.
        /// </summary>
        [Tooltip("Determines how fast prestige points will be added to the air budget. E.g. 100 means after every prestige point earnedone prestige goes to the budget, while 25 means only after every 4 prestige points will 1 point be added to the budget."), Range(1, 100)]
        public int airBudgetIncrementRatio = 50;
    }

    /// <summary>
    /// Runtime budget for air support, which grows with earned prestige and is capped by the number
    /// of flags the AI owns.
    /// </summary>
    public class DominationModeAirSupport
    {
        private int remainderPrestige;
        private DominationModeAirSupportParams parameters;
        /// <summary>
        /// Null when the given AI is not a NormalSkirmishAI. CurrentBudgetThreshold reads its flag
        /// count.
        /// </summary>
        private NormalSkirmishAI dominationAI;
        bool loggingEnabled = true;

        public DominationModeAirSupport(DominationModeAirSupportParams airSupportParameters, SkirmishAI skirmishAI)
        {
            parameters = airSupportParameters;
            dominationAI = skirmishAI as NormalSkirmishAI;
            if (dominationAI == null)
            {
                return;
            }
        }

        public bool UsesAirSupport
        {
            get
            {
                // Turning air support on also needs at least one flag threshold, because the
                // threshold would otherwise stay 0.
                return parameters.usesAirSupport && parameters.flagBudgetTresholds.Length > 0;
            }
        }

        /// <summary>
        /// Starts at 0. The clamps in AddPrestige and OnFlagCountChanged keep it between 0 and the
        /// current threshold, and a purchase only subtracts when the budget covers the price.
        /// </summary>
        public int CurrentBudget { get; private set; }

        public int CurrentBudgetThreshold
        {
            get
            {
                if (dominationAI.NumOfOwnedRealFlags == 0 || parameters.flagBudgetTresholds.Length == 0)
                    return 0;

                // N owned flags read thresholds[N - 1], and counts past the array use the last
                // entry. With thresholds {10, 20, 30}: 2 flags give 20, 5 flags give 30, 0 flags
                // give 0.
                return (parameters.flagBudgetTresholds.Length < dominationAI.NumOfOwnedRealFlags) ? parameters.flagBudgetTresholds.Last() : parameters.flagBudgetTresholds[dominationAI.NumOfOwnedRealFlags - 1];
            }
        }

        /// <summary>
        /// Overflow prestige goes straight into the budget. Regular prestige is converted at the
        /// increment ratio, and the unconverted rest is carried to the next call. Anything above
        /// the threshold is lost to the clamp.
        /// </summary>
        public void AddPrestige(int prestigeAmount, int overflowAmount)
        {
            if (overflowAmount > 0)
            {
                //increment budget immediately
                CurrentBudget = Mathf.Clamp(CurrentBudget + overflowAmount, 0, CurrentBudgetThreshold);
            }

            int prestigeToAirBudgetConversion = 100 / parameters.airBudgetIncrementRatio;

            int prestigeWithRemainder = remainderPrestige + prestigeAmount;
            int newfundedPrestige = prestigeWithRemainder / prestigeToAirBudgetConversion;
            // The remainder changes only for positive amounts. Example: conversion 4, remainder 1,
            // amount 6 gives 7, so 1 point is funded and 3 is carried.
            if (prestigeAmount > 0)
            {
                remainderPrestige = prestigeWithRemainder % prestigeToAirBudgetConversion;
            }
            if (newfundedPrestige > 0)
            {
                CurrentBudget = Mathf.Clamp(CurrentBudget + newfundedPrestige, 0, CurrentBudgetThreshold);
            }
        }

        void Log(string message)
        {
            if (loggingEnabled == false)
                return;

            Debug.Log("[SkirmishAirSupport] " + message);
        }

        /// <summary>
        /// Without expansion, a price above the budget is only logged and nothing is deducted. With
        /// expansion, the budget is emptied and the shortfall comes from the player's prestige:
        /// budget 30 and price 50 leave budget 0 and take 20 prestige.
        /// </summary>
        public void OnAirSupportPurchase(Player player, int price, bool canExpandBudget = false)
        {
            if (CurrentBudget < price && canExpandBudget == false)
            {
                Log("Couldn't afford air support. Limit " + CurrentBudgetThreshold + ", price: " + price);
                return;
            }

            if (canExpandBudget && CurrentBudget < price)
            {
                int priceToPay = price - CurrentBudget;
                CurrentBudget = 0;
                player.AddPrestige(-priceToPay);
            }
            else
            {
                CurrentBudget -= price;
            }


            Log("Bought new air support. New limit: " + CurrentBudgetThreshold);
        }

        /// <summary>
        /// Call this after losing flags so the budget drops to the lower threshold. A higher
        /// threshold leaves the budget unchanged.
        /// </summary>
        public void OnFlagCountChanged()
        {
            if (CurrentBudget > CurrentBudgetThreshold)
            {
                CurrentBudget = CurrentBudgetThreshold;
            }
        }
    }

    /// <summary>
    /// Each field scales its ratio before clamping and is also part of the divisor in GetTierValue.
    /// </summary>
    [Serializable]
    public struct TierRequirementMultipliers
    {
        public float globalFlagRatio;
        public float flagRatio;
        public float prestigeRatio;
        public float unitRatio;
    }

    public DominationModeAirSupportParams dominationAirSupportParams;
    public TierRequirementMultipliers tierRequirementMultipliers;

    public List<PurchaseTierAIDescriptor> purchaseTiers = new List<PurchaseTierAIDescriptor>();

    public PurchaseTierAIDescriptor GetCurrentTier(int playerFlagCount, int mapFlagCount, int playerPrestige, int playerUnitCount)
    {
        float flagRatioValue = GetFlagRatioValue(playerFlagCount, mapFlagCount);
        float globalFlagValue = GetGlobalFlagValue(playerFlagCount, mapFlagCount);
        float prestigeRatioValue = GetPrestigeRatioValue(playerPrestige);
        float unitRatioValue = GetUnitRatioValue(playerUnitCount);
        float tierValue = GetTierValue(flagRatioValue, globalFlagValue, prestigeRatioValue, unitRatioValue);

        int currentTierIndex = 0;
        // Each pass takes the current index. The first threshold above tierValue steps back one
        // and stops, and if none is above, the last index stays. With thresholds {0, 0.3, 0.6} and
        // tierValue 0.45 this gives index 1. An empty array gives 0.
        for(int tierIndex = 0; tierIndex < MultiplayerPrototype.instance.captureTheFlag.tierThresholds.Length; ++tierIndex)
        {
            float treshold = MultiplayerPrototype.instance.captureTheFlag.tierThresholds[tierIndex];
            currentTierIndex = tierIndex;
            if(treshold > tierValue)
            {
                currentTierIndex = (tierIndex <= 0) ? 0 : tierIndex - 1;
                break;
            }
        }

        // Indexes at or past the last tier use the last tier. purchaseTiers needs at least one
        // entry for Last().
        var currentTier = (purchaseTiers.Count <= currentTierIndex + 1) ? purchaseTiers.Last() : purchaseTiers.ElementAt(currentTierIndex);
        return currentTier;
    }

    /// <summary>
    /// Debug text showing the same five values as GetCurrentTier, formatted to two decimals, on one
    /// line or one per line.
    /// </summary>
    public string GetCurrentTierDescription(int playerFlagCount, int mapFlagCount, int playerPrestige, int playerUnitCount, bool multiLine = false)
    {
        float flagRatioValue = GetFlagRatioValue(playerFlagCount, mapFlagCount);
        float globalFlagValue = GetGlobalFlagValue(playerFlagCount, mapFlagCount);
        float prestigeRatioValue = GetPrestigeRatioValue(playerPrestige);
        float unitRatioValue = GetUnitRatioValue(playerUnitCount);
        float tierValue = GetTierValue(flagRatioValue, globalFlagValue, prestigeRatioValue, unitRatioValue);

        string formatString = multiLine ? "FR {0:N2}\nGFR {1:N2}\nPR {2:N2}\nUR {3:N2}\nTotal {4:N2}." : "FR {0:N2} - GFR {1:N2} - PR {2:N2} - UR {3:N2} - Total {4:N2}.";
        string tierDescription = string.Format(formatString, flagRatioValue, globalFlagValue, prestigeRatioValue, unitRatioValue, tierValue);
        return tierDescription;
    }

    float GetFlagRatioValue(int playerFlagCount, int mapFlagCount)
    {
        // Share of map flags held, scaled and clamped: 3 of 10 flags with multiplier 2 gives 0.6.
        float flagRatioValue = ((float)playerFlagCount / (float)mapFlagCount * tierRequirementMultipliers.flagRatio);
        flagRatioValue = Mathf.Clamp(flagRatioValue, 0f, 1f);
        return flagRatioValue;
    }

    float GetGlobalFlagValue(int playerFlagCount, int mapFlagCount)
    {
        // Both the map count and the player count are capped at globalFlagMax. With a maximum of
        // 5, a map of 10 and a player holding 3, the ratio is 3 / 5 = 0.6 before the multiplier.
        float mapGlobalFlagValue = mapFlagCount < MultiplayerPrototype.instance.captureTheFlag.globalFlagMax ? mapFlagCount : MultiplayerPrototype.instance.captureTheFlag.globalFlagMax;
        float playerGlobalFlagValue = Mathf.Clamp(playerFlagCount, 0, MultiplayerPrototype.instance.captureTheFlag.globalFlagMax);
        float globalFlagRatioValue = playerGlobalFlagValue / mapGlobalFlagValue;
        float globalFlagValue = globalFlagRatioValue * tierRequirementMultipliers.globalFlagRatio;
        globalFlagValue = Mathf.Clamp(globalFlagValue, 0f, 1f);
        return globalFlagValue;
    }

    float GetPrestigeRatioValue(int playerPrestige)
    {
        // Prestige measured against the configured maximum, scaled and clamped to 0..1.
        float prestigeRatioValue = ((float)playerPrestige / (float)MultiplayerPrototype.instance.captureTheFlag.maxPrestige) * tierRequirementMultipliers.prestigeRatio;
        prestigeRatioValue = Mathf.Clamp(prestigeRatioValue, 0f, 1f);
        return prestigeRatioValue;
    }

    float GetUnitRatioValue(int playerUnitCount)
    {
        // Unit count measured against the global unit maximum, scaled and clamped to 0..1.
        float unitRatioValue = ((float)playerUnitCount / (float)MultiplayerPrototype.instance.captureTheFlag.globalUnitMax) * tierRequirementMultipliers.unitRatio;
        unitRatioValue = Mathf.Clamp(unitRatioValue, 0f, 1f);
        return unitRatioValue;
    }

    float GetTierValue(float flagRatioValue, float globalFlagValue, float prestigeRatioValue, float unitRatioValue)
    {
        // Each value already carries its multiplier, so dividing by the multiplier sum gives a
        // weighted average unless a clamp cut a value off at 1. With all multipliers at 1 and
        // values 0.6, 0.6, 0.2 and 0.4, the result is 1.8 / 4 = 0.45.
        float multiplierSum = tierRequirementMultipliers.flagRatio + tierRequirementMultipliers.globalFlagRatio + tierRequirementMultipliers.prestigeRatio + tierRequirementMultipliers.unitRatio;

        float tierValue = (flagRatioValue + globalFlagValue + prestigeRatioValue + unitRatioValue) / multiplierSum;
        return tierValue;
    }
   
}
