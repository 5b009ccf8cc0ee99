using UnityEngine;

/// <summary>
/// An aircraft carrier's flight deck. A DeployFighter, DeployBomber or DeployTorpedoBomber order
/// (ServerWeapon picks projectile 0, 1 or 2 for it) launches the carrier's aircraft of that kind,
/// one each shot of the weapon's burst: each is taken from the carrier's stock, created on the
/// carrier with the carrier as its home, and sent on the order's mission
/// (ServerUnit.SendNavalAirplane), after which it lands back into the stock. The order is done
/// when the burst is out.
/// </summary>
public class NavalDeployer : ServerWeapon
{
	private readonly ServerUnit carrier;

	public NavalDeployer(ServerUnit carrier)
	{
		this.carrier = carrier;
	}

	internal override void Shoot(int projectileIdx)
	{
		UnitCommand command = gunner.CurrentCommand.Command;
		gunner.state.isFiring = true;
		// The aircraft's slot on the runway staggers the takeoffs of one burst.
		int squadIdx = burstCounter;
		carrier.state.resources.Shoot(weaponInfo.projectiles[projectileIdx].ammo);
		ClientWeapon.WeaponSoundMode soundMode = GetSoundMode();
		ShootTime();
		UnitPrototype aircraftPrototype;
		AircraftType aircraftType;
		switch (command.commandType)
		{
		case UnitCommandType.DeployBomber:
			aircraftPrototype = carrier.prototype.navalBomber;
			aircraftType = AircraftType.NavalBomber;
			carrier.state.navalBombersOnMission++;
			break;
		case UnitCommandType.DeployTorpedoBomber:
			aircraftPrototype = carrier.prototype.navalTorpedoBomber;
			aircraftType = AircraftType.NavalTorpedoBomber;
			carrier.state.navalTorpedoBombersOnMission++;
			break;
		default:
			// Carrier fighters are of the type the fighter escort code of ServerUnit and Gunner
			// checks for.
			aircraftPrototype = carrier.prototype.navalFighter;
			aircraftType = AircraftType.EXTERNAL_AIR_SUPPORT_COUNT;
			carrier.state.navalFightersOnMission++;
			break;
		}
		ServerUnit aircraft = MonoBehaviourSingleton<GameLogic>.instance.CreateUnit(aircraftPrototype, carrier.ServerPosition, carrier.ServerRotation, carrier.state.player);
		aircraft.aircraftType = aircraftType;
		aircraft.carrier = carrier;
		// The order's fields as the input and the AI handlers fill them: the point, the aim offset
		// on a target ship (inputReleasePoint), the run-in point (offset), heading and run-in flag.
		aircraft.SendNavalAirplane(command.targetUnit, command.targetPoint, command.inputReleasePoint, command.offset, carrier, squadIdx, command.direction, command.intParam);
		unit.AddEvent(new OnWeaponShootEvent(weaponId, muzzleCounter, true, false, soundMode, DamageSystem.DamageType.Miss, command.targetPoint, null));
		if (burstCounter == 0)
		{
			Reset();
			gunner.CompleteCommand();
		}
	}
}
