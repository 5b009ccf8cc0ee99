/*
 * An empty singleton derived from MetaGameSingleton, with no members declared.
 */
using UnityEngine;

public class PS4NpMain : MetaGameSingleton<PS4NpMain>
{
}
