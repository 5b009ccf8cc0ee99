/*
 * Shared AI behaviour data: an event list and the per-event parameter shape.
 * DominationUnitPreference asks for a weighted unit type and quality. Its RandomScout type turns
 * into infantry or tank on first use and keeps that result until rolled again.
 */
using System;
using UnityEngine;

[Serializable]
public class DominationUnitPreference
{
    public SkirmishOrderPrototype.SkirmishUnitType type;
    public SkirmishOrderPrototype.SkirmishUnitQuality quality;
    [Range(0, 10)]
    public int weight = 1;

    //for scouts
    //the AI creates a random scout type for every order, so we need to "cache" the random value for the scout controller
    SkirmishOrderPrototype.SkirmishUnitType randomScoutType = SkirmishOrderPrototype.SkirmishUnitType.COUNT;
    /// <summary>
    /// COUNT means no roll yet, so the first request rolls. Later calls return the same type until
    /// RandomizeScoutType runs again.
    /// </summary>
    public SkirmishOrderPrototype.SkirmishUnitType GetUnitType()
    {
        if (type == SkirmishOrderPrototype.SkirmishUnitType.RandomScout)
        {
            if (randomScoutType == SkirmishOrderPrototype.SkirmishUnitType.COUNT)
            {
                RandomizeScoutType();
            }

            return randomScoutType;
        }

        return type;
    }

    public void RandomizeScoutType()
    {
        // Preferences that are not RandomScout keep their fixed type, so this does nothing for
        // them.
        if (type != SkirmishOrderPrototype.SkirmishUnitType.RandomScout)
        {
            return;
        }

        // Results up to 50 give Infantry, and higher results give Tank.
        randomScoutType = (Kite.ServerRandom.Range(0, 100) <= 50) ? SkirmishOrderPrototype.SkirmishUnitType.Infantry : SkirmishOrderPrototype.SkirmishUnitType.Tank;
    }
}

[Serializable]
public class SkirmishBaseAIBehaviour
{
    [Serializable]
    public class EventParams
    {
        [Tooltip("What kind of event is this? (Should be unique).")]
        public SkirmishEventType eventType;
        [Tooltip("How long this event should hang around compared to the default event lifetime?")]
        public float lifetimeMultiplier;
        /// <summary>
        /// Minimum and maximum both default to 100, giving a fixed weight.
        /// </summary>
        [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
        public int randomWeightMin = 100;
        [Tooltip("The weight of the event compared to other events. (Default is 100.)")]
        public int randomWeightMax = 100;
    }

    public SkirmishAIEventList eventList;
}
