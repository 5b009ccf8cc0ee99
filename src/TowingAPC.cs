/// <summary>
/// An AI group's transporter that fetches a towable gun: it drives to the towable and hitches
/// it, and once it tows it, it follows the group's orders again. A towable it lets go of becomes
/// free for the group's other transporters.
/// </summary>
public class TowingAPC
{
	private bool hooked;

	public TowingAPC(UnitGroup unitGroup, ServerUnit apc, ServerUnit towable)
	{
		UnitGroup = unitGroup;
		APC = apc;
		if (towable != null)
		{
			AssignTowable(towable);
		}
	}

	public UnitGroup UnitGroup { get; private set; }

	public ServerUnit APC { get; private set; }

	public ServerUnit Towable { get; private set; }

	/// <summary>
	/// The transporter has a towable, on its way to it or towing it.
	/// </summary>
	public bool IsTowingActive
	{
		get { return Towable != null; }
	}

	public bool ApcOnWayToTowable
	{
		get { return Towable != null && !IsHitched; }
	}

	/// <summary>
	/// A live transporter (its prototype may have changed since it was listed).
	/// </summary>
	public bool IsAPCValid
	{
		get { return APC != null && !APC.IsDeadOrDestroyed && APC.prototype.subtype == Subtype.Transporter; }
	}

	/// <summary>
	/// A valid transporter that tows nothing and has no order, so it may fetch a towable.
	/// </summary>
	public bool CanAPCTow
	{
		get { return IsAPCValid && !APC.HasSlaveUnit() && APC.currentCommand == null && APC.CanMove(); }
	}

	private bool IsHitched
	{
		get { return APC.HasSlaveUnit() && APC.state.slaveUnit == Towable; }
	}

	public float GetSqrDistanceBetweenAPCAndTowable()
	{
		return Towable == null ? 0f : (Towable.ServerPosition - APC.ServerPosition).sqrMagnitude;
	}

	/// <summary>
	/// Sends the transporter to hitch the towable; false when it cannot tow it.
	/// </summary>
	public bool AssignTowable(ServerUnit towable)
	{
		if (!IsAPCValid || towable == null || towable.IsDeadOrDestroyed || !ServerUnit.CheckTowing(APC, towable))
		{
			return false;
		}
		if (Towable != null && Towable != towable)
		{
			DeassignTowable();
		}
		Towable = towable;
		hooked = false;
		UnitGroup.APCTowing.RemoveFreeTowable(towable);
		IssueTow();
		return true;
	}

	/// <summary>
	/// Lets the towable go: the transporter unhitches it or stops driving to it, and a towable
	/// that is still alive and not towed is free again.
	/// </summary>
	public void DeassignTowable()
	{
		if (Towable == null)
		{
			return;
		}
		ServerUnit towable = Towable;
		Towable = null;
		hooked = false;
		if (IsAPCValid)
		{
			APC.ExecuteCommand(new UnitCommand(APC.HasSlaveUnit() && APC.state.slaveUnit == towable ? UnitCommandType.UnTow : UnitCommandType.Stop), true);
		}
		if (!towable.IsDeadOrDestroyed)
		{
			UnitGroup.APCTowing.TryAddFreeTowable(towable);
		}
	}

	internal void Update()
	{
		if (Towable == null || !IsAPCValid)
		{
			return;
		}
		if (IsHitched)
		{
			if (!hooked)
			{
				// Hitched just now: the transporter rejoins the group's movement with its load.
				hooked = true;
				UnitGroup.ExecuteCurrentCommandOnNewUnit(APC);
			}
		}
		else if (APC.currentCommand == null)
		{
			// The hitch order ended without a hitch (blocked, or the towable moved): try again.
			hooked = false;
			IssueTow();
		}
	}

	private void IssueTow()
	{
		APC.ExecuteCommand(new UnitCommand(UnitCommandType.Tow, Towable), true);
	}
}
