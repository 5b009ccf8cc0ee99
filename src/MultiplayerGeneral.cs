/*
 * General asset: its nation and country, AI prototype, starting and scout units, aircraft,
 * paratroopers, domination factory lists, classic-mode zeppelin reinforcements, skills and UI
 * data. Several members build runtime caches from these lists on first use: a flat paratrooper
 * array, a factory item list, and reinforcement UI rows per difficulty and category.
 * GetReinforcementUIList drops its cached rows when the player count changes, because
 * GetLimitedCount scales unit counts by player count. GetCachedUIList then rebuilds missing rows
 * from GetReinforcement and merges duplicates through AddReinforcementToCache.
 */
using UnityEngine;
using System.Collections.Generic;
using Kite;


[CreateAssetMenu(fileName="General.asset", menuName="Kite/Multiplayer General Asset")]
public class MultiplayerGeneral : ScriptableObject {
    [ReadOnlyAttribute][SerializeField]
    public int GID;

    [Header("Reference")]
    public Nation nation;
    public Country country;

    [Header("AI")]
    public SkirmishAIPrototype skirmishAI;

    [Header("Starting Units")]
    public MultiplayerUnitList startingUnits;
    public MultiplayerUnitList startingSpecialUnits;
    public MultiplayerUnitList[] startingScoutGroups;

    [Header("Air Support")]
    public AircraftPrototypes airplanes;

    [Header("Paratroopers")]
    public MultiplayerUnitList paratrooperSquad;
    /// <summary>
    /// Built on the first call and not rebuilt afterwards.
    /// </summary>
    internal UnitPrototype[] paratrooperSquadCache;
    /// <summary>
    /// Expands paratrooperSquad into one prototype per counted unit.
    /// </summary>
    internal UnitPrototype[] GetCachedParatrooperSquad(){
        if (paratrooperSquadCache == null)
            paratrooperSquadCache = paratrooperSquad.GetAsPlainArray();
        return paratrooperSquadCache;
    }

    [Header("Domination")]
    public MultiplayerUnitList factoryBase;
    public MultiplayerUnitList factorySpecial;
    internal List<MultiplayerPrototype.FactoryItem> factoryCache;
    internal List<MultiplayerPrototype.FactoryItem> GetCachedFactory(){
        // An empty cache counts as unbuilt, so empty lists are read again on each call. Base units
        // come before special units.
        if (factoryCache == null || factoryCache.Count == 0){
            factoryCache = new List<MultiplayerPrototype.FactoryItem>();
            foreach (MultiplayerUnitList.UnitListMember unitElement in factoryBase.units)
                factoryCache.Add(unitElement.GetAsFactoryItem());
            foreach (MultiplayerUnitList.UnitListMember unitElement in factorySpecial.units)
                factoryCache.Add(unitElement.GetAsFactoryItem());
        }
        return factoryCache;
    }

    /// <summary>
    /// Each array is indexed by reinforcement type minus one, one entry per difficulty.
    /// </summary>
    [Header("Classic Mode")]
    public MultiplayerUnitList[] zeppelinReinforcementsInfantry;
    public MultiplayerUnitList[] zeppelinReinforcementsSupport;
    public MultiplayerUnitList[] zeppelinReinforcementsTank;

    internal MultiplayerUnitList GetReinforcement(ReinforcementType type, GeneralType category){
        if (type <= ReinforcementType.None)
            return null;
        // A type with integer value 1 reads element 0.
        int zeppelinIndex = ((int) type) - 1;

        MultiplayerUnitList[] reinforcementArray = null;
        switch (category){
            case (GeneralType.Infantry):
                reinforcementArray = zeppelinReinforcementsInfantry;
                break;
            case (GeneralType.Tank):
                reinforcementArray = zeppelinReinforcementsTank;
                break;
            case (GeneralType.Support):
                reinforcementArray = zeppelinReinforcementsSupport;
                break;
        }

        // Unknown categories, missing arrays and indexes outside the array all give null instead
        // of throwing.
        if (reinforcementArray == null || zeppelinIndex < 0 || zeppelinIndex >= reinforcementArray.Length){
            return null;
        }

        return reinforcementArray[zeppelinIndex];
    }

    /// <summary>
    /// A row is either a unit with its count or, when unit is unset, an aircraft type with a strike
    /// count. airSupport stays COUNT on unit rows.
    /// </summary>
    internal class ReinforcementUIElement{
        internal UnitPrototype unit;
        internal int count;
        internal AircraftType airSupport = AircraftType.COUNT;
    }

    internal class ReinforcementUIList{
        internal List<ReinforcementUIElement> infantry;
        internal List<ReinforcementUIElement> tank;
        internal List<ReinforcementUIElement> support;
    }

    /// <summary>
    /// The rows are valid only for cachedPlayerCount. Before the first rebuild this is 0, which
    /// matches the fresh empty lists.
    /// </summary>
    internal class ReinforcementUICache{
        internal int cachedPlayerCount;
        internal ReinforcementUIList classicEasy = new ReinforcementUIList();
        internal ReinforcementUIList classicMedium = new ReinforcementUIList();
        internal ReinforcementUIList classicHard = new ReinforcementUIList();
    }

    internal ReinforcementUICache reinforcementUICache = new ReinforcementUICache();
    internal List<ReinforcementUIElement> GetReinforcementUIList(ReinforcementType type, GeneralType category, int playerCount){
        ReinforcementUIList coordinatedList = null;
        // Counts depend on player count, so a different count discards all three difficulties.
        if (reinforcementUICache.cachedPlayerCount != playerCount){
            reinforcementUICache.classicEasy = new ReinforcementUIList();
            reinforcementUICache.classicMedium = new ReinforcementUIList();
            reinforcementUICache.classicHard = new ReinforcementUIList();
            reinforcementUICache.cachedPlayerCount = playerCount;
        }
        switch(type){
            case ReinforcementType.ClassicEasy:
                coordinatedList = reinforcementUICache.classicEasy;
                break;
            case ReinforcementType.ClassicMedium:
                coordinatedList = reinforcementUICache.classicMedium;
                break;
            case ReinforcementType.ClassicHard:
                coordinatedList = reinforcementUICache.classicHard;
                break;
        }
        // Only the three classic types have cached rows, and any other type gives null.
        if (coordinatedList == null)
            return null;

        switch(category){
            case GeneralType.Infantry:
                // The returned list is stored back so later calls for this difficulty and category
                // reuse it.
                coordinatedList.infantry = GetCachedUIList(coordinatedList.infantry, type, category, playerCount);
                return coordinatedList.infantry;
            case GeneralType.Support:
                coordinatedList.support = GetCachedUIList(coordinatedList.support, type, category, playerCount);
                return coordinatedList.support;
            case GeneralType.Tank:
                coordinatedList.tank= GetCachedUIList(coordinatedList.tank, type, category, playerCount);
                return coordinatedList.tank;
        }

        return null;
    }
    /// <summary>
    /// Builds rows only when the list is null. Without reinforcements it returns an empty list that
    /// stays cached. Rows come in order: combat vehicles, other units that are neither infantry nor
    /// aircraft, infantry, then air strikes by AircraftType.
    /// </summary>
    private List<ReinforcementUIElement> GetCachedUIList(List<ReinforcementUIElement> list, ReinforcementType type, GeneralType category, int playerCount){
        if (list == null){
            list = new List<ReinforcementUIElement>();
            var reinforcements = GetReinforcement(type, category);

            if (reinforcements != null){
                var unitDict = new Dictionary<UnitPrototype, int>();
                int[] airStruckRecord = new int[(int)AircraftType.COUNT];
                foreach (var unit in reinforcements.units){
                    // A member with no prototype and an aircraft type strictly between None and
                    // COUNT counts as an air strike, scaled by player count.
                    if (unit.prototype == null && unit.airSupport < AircraftType.COUNT && unit.airSupport > AircraftType.None){
                        airStruckRecord[(int)unit.airSupport] += unit.GetLimitedCount(playerCount);
                        continue;
                    }
                    if (unit.prototype == null)
                        continue;

                    AddReinforcementToCache(unitDict, unit.prototype, unit.GetLimitedCount(playerCount));
                    if(unit.trailer != null){
                        // A trailer adds 1 whatever the unit's count.
                        AddReinforcementToCache(unitDict, unit.trailer, 1);
                    }
                    foreach (var crew in unit.crew){
                        // Crew counts are passenger counts, so they are not scaled by player count
                        // or multiplied by the unit's count. A crew of 2 on a unit with count 4
                        // adds 2.
                        AddReinforcementToCache(unitDict, crew.prototype, crew.GetLimitedCount(playerCount, true));
                    }
                }
                ReinforcementUIElement element;

                foreach (var key in unitDict.Keys){
                    if ( key.IsCombatVehicle() ){
                        element = new ReinforcementUIElement();
                        element.unit = key;
                        element.count = unitDict[key];
                        list.Add(element);
                    }
                }
                foreach (var key in unitDict.Keys){
                    if ( !key.IsCombatVehicle() && !key.IsInfantry() && key.type != UnitType.Aircraft){
                        element = new ReinforcementUIElement();
                        element.unit = key;
                        element.count = unitDict[key];
                        list.Add(element);
                    }
                }
                foreach (var key in unitDict.Keys){
                    if (key.IsInfantry()){
                        element = new ReinforcementUIElement();
                        element.unit = key;
                        element.count = unitDict[key];
                        list.Add(element);
                    }
                }
                for (int i = 0; i<(int)AircraftType.COUNT; ++i){
                    if (airStruckRecord[i] > 0){
                        element = new ReinforcementUIElement();
                        element.airSupport = (AircraftType) i;
                        element.count = airStruckRecord[i];
                        list.Add(element);
                    }
                }
            }
        }
        return list;
    }
    /// <summary>
    /// Zero counts add no row, and repeated prototypes are summed: a tank listed with 2 and then 1
    /// ends at 3.
    /// </summary>
    private void AddReinforcementToCache(Dictionary<UnitPrototype, int> unitDict, UnitPrototype p, int count){
        if (count == 0)
            return;
        if (unitDict.ContainsKey(p)){
            unitDict[p] += count;
        }else{
            unitDict.Add(p, count);
        }
    }

    [HideInInspector]
    public int[] skills;

    /// <summary>
    /// Display data for a general; MultiplayerGeneralUI embeds the same type.
    /// </summary>
    [System.Serializable]
    public class UIData{
        public string nameBase;
        public string shortName;
        public string nationName;
        public string roleName;
        public string shortRoleName;
        public Sprite portrait;
        public Sprite smallPortrait;
        public Sprite disabledPortrait;
        public CampaignPack availability;
    }
    public UIData uiInfo = new UIData();
}
