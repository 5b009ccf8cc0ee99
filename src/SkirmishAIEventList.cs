/*
 * Asset holding an event-reaction threshold and per-event parameters. GetEventParamsByType returns
 * the first entry with a matching type, or the type's default when none matches.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "EventList.asset", menuName = "Kite/Skirmish AI Event List asset")]
public class SkirmishAIEventList : ScriptableObject
{
    [Tooltip("When a skirmish event's weight is below this value, the AI won't react to it.")]
    public int airSupportTreshold = 50;
    [Tooltip("You can specify custom event parameters for the various AI events.")]
    public List<SkirmishEventParams> eventParams = new List<SkirmishEventParams>();

    public SkirmishEventParams GetEventParamsByType(SkirmishEventType eventType)
    {
        var result = eventParams.Find(ep => ep.eventType == eventType);
        return result;
    }
}
