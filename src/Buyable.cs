/// <summary>
/// Marks a unit that a factory sells; the unit keeps it in ServerUnit.buyable.
/// </summary>
internal class Buyable
{
}
