/*
 * Classic-mode AI behaviour, adding nothing to the base behaviour's event list.
 */
using System;
using UnityEngine;

[Serializable]
public class ClassicAIBehaviour : SkirmishBaseAIBehaviour
{
}
