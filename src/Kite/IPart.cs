namespace Kite
{
	/// <summary>
	/// A part of a model that can be copied for another model and ordered among its siblings
	/// (VehicleServerModel.PartContainer sorts and clones its parts through these).
	/// </summary>
	public interface IPart<T>
	{
		T Clone();

		// Negative, zero or positive as this part comes before, with or after the other.
		int Comparison(T other);
	}
}
