/*
 * Chat panel singleton with no members of its own beyond its base class.
 */
using UnityEngine;

public class InGameChatUI : MonoBehaviourChatUISingleton<InGameChatUI>
{
}
