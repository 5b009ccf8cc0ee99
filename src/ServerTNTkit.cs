/// <summary>
/// A sapper's TNT kit: on a LayTNT order it places a TNT charge of his player at the point, as the
/// mine kit lays a mine. The charge waits there until its player gives it the DetonateTNT order
/// (ServerUnit, DamageSystem.DetonateBombCharge); the callers give it no timed fuse.
/// </summary>
public class ServerTNTkit : ServerMinekit
{
	protected override UnitPrototype GetChargePrototype()
	{
		return DamageSystemPrototype.instance.tntPrototype;
	}
}
