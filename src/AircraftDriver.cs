using Kite;
using UnityEngine;

// Aircraft unit type that does not requlates its speed.
public class AircraftDriver : PathDriver
{
    protected override float GetMaxSpeed(Vec2 position)
    {
        float speed = MoveSpeed;

        if (currentCommand != null && currentCommand.command != null && (currentCommand.command.flags & CommandFlags.Rush) != 0)
        {
            // A Rush command multiplies the base speed by 1.6, e.g. 30 becomes 48. Every null
            // check is needed because a unit may have no command at all.
            speed *= 1.6f;
        }

        return speed;
    }
}
