/// <summary>
/// A trailer was hitched to the unit (null when unhitched).
/// </summary>
class OnSetTrailerEvent : ServerUnitEvent
{
	ServerUnit trailer;

	internal OnSetTrailerEvent(ServerUnit trailer)
	{
		this.trailer = trailer;
	}

	internal override void Dispatch()
	{
		if (unit.clientUnit)
			unit.clientUnit.SetTrailer(trailer == null ? null : trailer.clientUnit);
	}
}
