/*
 * Asset listing unit prototypes with counts and a group offset. Its members may add a trailer,
 * crew, price, cooldown or air support type. It turns its list into a flat prototype array or into
 * factory items, and GetLimitedCount scales counts down for larger player counts.
 */
using UnityEngine;
using System.Collections.Generic;

[CreateAssetMenu(fileName="UnitList.asset", menuName="Kite/Unit List Asset")]
public class MultiplayerUnitList : ScriptableObject {

    [System.Serializable]
    public class UnitData{
        public UnitPrototype prototype;
        public int count;

        /// <summary>
        /// The 66 and 50 thresholds are both 4, and the 33 threshold is 6.
        /// </summary>
        const int playerThreshold66 = 4;
        const int playerThreshold50 = 4;
        const int playerThreshold33 = 6;

        /// <summary>
        /// Counts divisible by 3 give a third above 6 players and two thirds at 5 or 6. Other
        /// counts above 1 are halved above 4 players. So count 6 gives 2 for 7 players, 4 for 5,
        /// and 6 for 4. Count 5 with 5 players gives 2. Passengers keep their full count.
        /// </summary>
        public int GetLimitedCount(int playerCount, bool passenger = false){
            if (passenger)
                return count;
            if (count > 1){
                if (count % 3 == 0){
                    if (playerCount > playerThreshold33)
                        return count / 3;
                    if (playerCount > playerThreshold66)
                        return (count / 3) * 2;
                }else{
                    if (playerCount > playerThreshold50)
                        return count / 2;
                }
            }
            return count;
        }
    }
    [System.Serializable]
    public class UnitListMember : UnitData{
        public UnitPrototype trailer;
        public UnitData[] crew;
        public int price;
        public float cooldown;
        public AircraftType airSupport = AircraftType.COUNT;

        /// <summary>
        /// Crew prototypes are repeated by their own counts, and the member's count plays no part.
        /// </summary>
        internal MultiplayerPrototype.FactoryItem GetAsFactoryItem(){
            var item = new MultiplayerPrototype.FactoryItem();
            item.prototype = prototype;
            item.price = price;
            item.cooldown = cooldown;
            var list = new List<UnitPrototype>();
            foreach (UnitData crew in crew){
                for (int i = 0; i < crew.count; ++i)
                    list.Add(crew.prototype);
            }
            item.crewPrototypes = list.ToArray();
            return item;
        }
    }

    public UnitListMember[] units;

    public Kite.Vec2 groupOffset;

    /// <summary>
    /// Repeats each prototype by its raw count, without player scaling.
    /// </summary>
    public UnitPrototype[] GetAsPlainArray(){
        var list = new List<UnitPrototype>();
        foreach (var unit in units){
            for (int i = 0; i < unit.count; ++i){
                list.Add(unit.prototype);
            }
        }

        return list.ToArray();
    }
}
