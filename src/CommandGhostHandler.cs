/*
 * Keeps a list of unit commands and, on every call to ProcessStaticGhostByCommand, draws a ghost
 * preview at each command's target point using the material given to the constructor. An entry is
 * dropped once its unit dies or the unit's current command type no longer matches the type
 * recorded. Callers add entries with AddCommandGhost and must call the process method again and
 * again to keep the ghosts visible.
 */
using Kite;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CommandGhostHandler
{
    private Material ghostMaterial;
    internal List<CommandGhostInfo> commandGhostInfos = new List<CommandGhostInfo>();

    public CommandGhostHandler(Material ghostMaterial)
    {
        this.ghostMaterial = ghostMaterial;
    }

    internal void AddCommandGhost(UnitState state, UnitCommandType cmdType)
    {
        // Duplicates are judged only by target point. A new entry is ignored if any existing
        // entry's target lies within Mathf.Epsilon of it, whatever the command type or unit.
        var duplicate = commandGhostInfos.Any(x => 
            Vector3.Distance(x.state.currentCommandTargetPoint, state.currentCommandTargetPoint) < Mathf.Epsilon);
        if (duplicate)
        {
            return;
        }

        commandGhostInfos.Add(new CommandGhostInfo(state, cmdType));
    }

    internal void ProcessStaticGhostByCommand()
    {
        // Walking backwards means removing entry i does not shift the entries still to be visited.
        for (var i = commandGhostInfos.Count - 1; i >= 0; i--)
        {
            if (commandGhostInfos[i].ShouldDisableGhost())
            {
                commandGhostInfos.Remove(commandGhostInfos[i]);
                continue;
            }
            var infoCmdType = commandGhostInfos[i].cmdType;
            var cmdType = infoCmdType;
            // Only DigIn is handled: it draws the foxhole prototype at the target with rotation 0.
            // Any other stored command type throws NotImplementedException.
            switch (cmdType)
            {
                case UnitCommandType.DigIn:
                    Ghost.DrawGhost(DamageSystemPrototype.instance.deployableFoxholePrototype,
                        (Vec2)commandGhostInfos[i].state.currentCommandTargetPoint,
                        0, ghostMaterial);
                    break;
                default:
                    throw new NotImplementedException();
            }
        }
    }

    internal class CommandGhostInfo
    {
        internal UnitState state;
        internal readonly UnitCommandType cmdType;

        public CommandGhostInfo(UnitState state, UnitCommandType cmdType)
        {
            this.state = state;
            this.cmdType = cmdType;
        }

        /// <summary>
        /// The unit state is read live on each call, so a ghost ends as soon as the unit switches
        /// command or dies.
        /// </summary>
        public bool ShouldDisableGhost()
        {
            if (this.cmdType != state.currentCommandType
                || this.state.isDead)
            {
                return true;
            }
            return false;
        }
    }
}
