/*
 * Maps each command button type to its bound key.
 */
using UnityEngine;
using System.Collections.Generic;

internal class KeyboardLayout {
	internal Dictionary<InGameUI.CommandButtonType, KeyCode> layout = new Dictionary<InGameUI.CommandButtonType, KeyCode>();
}
