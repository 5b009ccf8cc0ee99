using System;

namespace KiteSerializer
{
	/// <summary>
	/// The field is no longer written, but older saves still load into it: the saved field named
	/// OriginalName (the field's own name when none is given) goes here when its value fits this
	/// field's type, so the object can move it into its new place after loading.
	/// </summary>
	[AttributeUsage(AttributeTargets.Field)]
	public class ObsoleteAttribute : Attribute
	{
		public string OriginalName { get; set; }
	}
}
