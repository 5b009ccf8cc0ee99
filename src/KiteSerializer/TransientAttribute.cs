using System;

namespace KiteSerializer
{
	/// <summary>
	/// The field is left out of saves; after a load it keeps what the object's constructor gave it.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class TransientAttribute : Attribute
	{
	}
}
