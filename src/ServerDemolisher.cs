/*
 * Demolishing an obstacle is a two-stage move. Shoot asks the target for its demolish points and
 * drives the unit along a line to the first point. When that move completes, OnComplete sets the
 * obstacle's hp to 0 and queues a move past the second point. The active flag blocks new requests
 * while the first move is under way.
 */
using UnityEngine;
using Kite;

public class ServerDemolisher : ServerWeapon {
    private bool active = false;
    private Vector3 from = Vector3.zero;
    private Vector3 to = Vector3.zero;

    internal override void Shoot(int projectileIdx) {
        // While the line move is pending, further Shoot calls do nothing.
        if(active) {
            return;
        }

        ServerUnit target = gunner.CurrentCommand.TargetUnit; 
        if(target != null && target.IsObstacle()){
            gunner.AuthorizeControl(null);
            target.GetDemolishPoints(unit.ServerPosition, ref from, ref to);
            target.AddEvent(new OnDemolishEvent(unit.ServerPosition));
            UnitCommand moveCommand = new UnitCommand(UnitCommandType.FollowLine, from, 0.5f);
            unit.currentDriver.RequestMove(moveCommand, this, true, OnComplete);
            active = true;
        }
    }

    void OnComplete(object requester) {
        // Completion callbacks made for other requesters are ignored.
        if(requester != this) {
            return;
        }

        ServerUnit target = gunner.CurrentCommand.TargetUnit;
        if(target != null && target.IsObstacle() && target.IsAlive()){
            target.state.hp = 0;
            // The exit point lies 3 units beyond the far point, in the from-to direction. For
            // example, from (0,0,0) and to (4,0,0) give (7,0,0).
            UnitCommand moveCommand = new UnitCommand(UnitCommandType.MoveToPoint, to + (to-from).normalized * 3, 0.5f);
            unit.QueueCommand(moveCommand);
        }
        active = false;
    }

    internal override void Reset()
    {
        base.Reset();
        active = false;
    }
}
