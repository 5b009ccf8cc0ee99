/// <summary>
/// An enum with no named members; only its default zero value exists.
/// </summary>
public enum ShotEffectOnGroundPositionMode
{

}
