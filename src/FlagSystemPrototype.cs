using UnityEngine;

/// <summary>
/// The flag setup that a unit prototype names (flags); no code reads what it holds.
/// </summary>
public class FlagSystemPrototype : ScriptableObject
{
}
