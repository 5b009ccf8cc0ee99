using System;

/// <summary>
/// One entry of a skirmish AI event list: the behaviour's event parameters for one event type.
/// </summary>
[Serializable]
public class SkirmishEventParams : SkirmishBaseAIBehaviour.EventParams
{
}
