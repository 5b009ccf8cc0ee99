/*
 * An empty singleton derived from MetaGameSingleton, with no members declared.
 */
using UnityEngine;

public class PS4DLC : MetaGameSingleton<PS4DLC>
{
}
