/*
 * Portal lets a scene object carry a block movement restriction, and ServerPortal holds that
 * restriction with names.
 */
using KiteSerializer;
using UnityEngine;

public class Portal : MonoBehaviour
{
	public BlockMap.EBlockFlag movementRestriction;
}
internal class ServerPortal
{
	internal BlockMap.EBlockFlag movementRestriction;
	internal string name;
	internal string parentName;
	[Transient]
	internal GameObject source;
}
