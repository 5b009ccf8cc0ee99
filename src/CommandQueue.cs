/*
 * Turns player input into serialized unit commands for a lockstep loop and dispatches received
 * commands to the game. The IssueCommand overloads build a Command from the current selection,
 * report it to StatisticsSystem and append it to pendingCommands under a lock. Each ServerUpdate
 * drains that list into a packet headed by the local checksum. In multiplayer the packet goes out
 * through an OnSendCommandsEvent and the checksum is queued, and once frameCount reaches latency,
 * each peer's stored packet for nextFrameToExecute is checked and run. Outside multiplayer the
 * packet is executed at once. Decoded commands go to Mission, the sender's player object, the
 * group queue or single units.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public class CommandQueue : MonoBehaviourSingleton<CommandQueue>
{
	/// <summary>
	/// Wire form of one command. Serialize and Deserialize must handle the fields in the same order
	/// and with the same widths, or every later field and command in the packet is misread.
	/// </summary>
	[Serializable]
	internal class Command
	{
		internal UnitCommandType commandType;

		/// <summary>
		/// -1 means no target unit; CommandToUnitCommand looks up a target only when this is zero
		/// or more.
		/// </summary>
		internal int targetUnitIdx = -1;

		internal Vector3 targetPoint;

		internal Vector3 inputReleasePoint;

		internal float direction;

		/// <summary>
		/// Written as a count followed by one int per index. The indices go to ExecuteCommand
		/// separately from the UnitCommand built from the other fields.
		/// </summary>
		internal List<int> unitIndices = new List<int>();

		internal CommandFlags flags;

		internal bool forceCommand;

		internal int intParam;

		internal int intParam2;

		internal TeamRequestType teamRequestType;

		internal void Serialize(BinaryWriter bw)
		{
			bw.Write((int)commandType);
			bw.Write(targetUnitIdx);
			bw.Write(targetPoint.x);
			bw.Write(targetPoint.y);
			bw.Write(targetPoint.z);
			bw.Write(inputReleasePoint.x);
			bw.Write(inputReleasePoint.y);
			bw.Write(inputReleasePoint.z);
			bw.Write(direction);
			int count = unitIndices.Count;
			bw.Write(count);
			for (int i = 0; i < count; i++)
			{
				bw.Write(unitIndices[i]);
			}
			bw.Write((int)flags);
			bw.Write(forceCommand);
			bw.Write(intParam);
			bw.Write(intParam2);
			bw.Write((int)teamRequestType);
		}

		internal void Deserialize(BinaryReader br)
		{
			commandType = (UnitCommandType)br.ReadInt32();
			targetUnitIdx = br.ReadInt32();
			targetPoint.x = br.ReadSingle();
			targetPoint.y = br.ReadSingle();
			targetPoint.z = br.ReadSingle();
			inputReleasePoint.x = br.ReadSingle();
			inputReleasePoint.y = br.ReadSingle();
			inputReleasePoint.z = br.ReadSingle();
			direction = br.ReadSingle();
			// Checks the count against the bytes still unread, at 4 bytes per index, before
			// Capacity is set. This stops a corrupt count from forcing a huge allocation.
			int unitCount = ReadCount(br, sizeof(int));
			unitIndices.Capacity = unitCount;
			for (int i = 0; i < unitCount; i++)
			{
				unitIndices.Add(br.ReadInt32());
			}
			flags = (CommandFlags)br.ReadInt32();
			forceCommand = br.ReadBoolean();
			intParam = br.ReadInt32();
			intParam2 = br.ReadInt32();
			teamRequestType = (TeamRequestType)br.ReadInt32();
		}
	}

	/// <summary>
	/// Consulted only when the game is not multiplayer: if true, ServerUpdate runs the replay path
	/// instead of executing the local packet.
	/// </summary>
	internal bool isReplayMode;

	/// <summary>
	/// Shared by every IssueCommand overload and SerializeCommands. Each access takes
	/// pendingCommandsLock.
	/// </summary>
	private readonly List<Command> pendingCommands = new List<Command>();

	/// <summary>
	/// Used only as a monitor object for lock statements.
	/// </summary>
	private UnityEngine.Object pendingCommandsLock = new UnityEngine.Object();

	/// <summary>
	/// Key of the frame whose peer packets run next in ServerUpdate. It starts at 0 and rises by
	/// one per multiplayer update once frameCount has reached latency.
	/// </summary>
	private int nextFrameToExecute;

	/// <summary>
	/// Execution lags sending by this many updates. With 5, nothing runs until frameCount is 5, and
	/// that update runs the packets keyed 0.
	/// </summary>
	private int latency = 5;

	internal const int packetStoreDuration = 5;

	/// <summary>
	/// FIFO of local checksums, one appended per multiplayer update. After the update that sends
	/// frame 5 appends its entry, index 0 still holds the checksum sent with frame 0, which is the
	/// frame executed in that update. The front entry is removed right after.
	/// </summary>
	private List<uint> checkSumList = new List<uint>();

	/// <summary>
	/// Per-command byte size used as the divisor when ReadCount bounds the number of commands in a
	/// packet.
	/// </summary>
	private const int minSerializedCommandSize = 54;

	/// <summary>
	/// Reads an element count and throws InvalidDataException if it is negative or, on a seekable
	/// stream, if the remaining bytes cannot hold that many elements. Example: 20 bytes left with
	/// elementSize 4 allows 5, so a count of 6 throws. Non-seekable streams get only the negative
	/// check.
	/// </summary>
	private static int ReadCount(BinaryReader br, int elementSize)
	{
		int count = br.ReadInt32();
		Stream stream = br.BaseStream;
		if (count < 0 || (stream.CanSeek && count > (stream.Length - stream.Position) / elementSize))
		{
			throw new InvalidDataException("Invalid element count in command packet: " + count);
		}
		return count;
	}

	/// <summary>
	/// Appends to the existing unitIndices without clearing them, so calling it twice on one
	/// command duplicates the indices.
	/// </summary>
	internal void AddSelectedUnitsToCommand(Command cmd)
	{
		foreach (Unit selectedClientUnit in MonoBehaviourSingleton<GameLogic>.instance.selectedClientUnits)
		{
			cmd.unitIndices.Add(selectedClientUnit.serverUnit.unitIdx);
		}
	}

	/// <summary>
	/// A call with only a command type binds here rather than to the next overload, because C#
	/// prefers the candidate that needs no optional argument filled in. This overload raises no
	/// OnIssueCommandEvent.
	/// </summary>
	internal void IssueCommand(UnitCommandType commandType)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.flags = CommandFlags.PlayerCommand;
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	internal void IssueCommand(UnitCommandType commandType, CommandFlags flags = CommandFlags.None)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		// OR keeps the caller's bits and adds PlayerCommand.
		cmd.flags = flags | CommandFlags.PlayerCommand;
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	internal void IssueCommand(UnitCommandType commandType, int intParam)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.intParam = intParam;
		cmd.flags = CommandFlags.PlayerCommand;
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	internal void IssueCommand(UnitCommandType commandType, int intParam, int intParam2)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, CommandFlags.None);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.intParam = intParam;
		cmd.intParam2 = intParam2;
		cmd.flags = CommandFlags.PlayerCommand;
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	/// <summary>
	/// Unlike the overloads above, this one raises an OnIssueCommandEvent before queuing the
	/// command.
	/// </summary>
	internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, CommandFlags flags = CommandFlags.None, bool forceCommand = false)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.targetPoint = targetPoint;
		cmd.flags = flags | CommandFlags.PlayerCommand;
		cmd.forceCommand = forceCommand;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, float direction, CommandFlags flags)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.targetPoint = targetPoint;
		cmd.direction = direction;
		cmd.flags = flags | CommandFlags.PlayerCommand;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	/// <summary>
	/// External support commands carry no selected units and raise no OnIssueCommandEvent. All
	/// other command types get both.
	/// </summary>
	internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, Vector3 inputReleasePoint, int intParam, float direction, CommandFlags flags)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		if (!UnitCommand.IsExternalSupportCommand(commandType))
		{
			AddSelectedUnitsToCommand(cmd);
		}
		cmd.commandType = commandType;
		cmd.targetPoint = targetPoint;
		cmd.inputReleasePoint = inputReleasePoint;
		cmd.intParam = intParam;
		cmd.direction = direction;
		cmd.flags = flags | CommandFlags.PlayerCommand;
		if (!UnitCommand.IsExternalSupportCommand(commandType))
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));
		}
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	/// <summary>
	/// Queues the command without raising an OnIssueCommandEvent.
	/// </summary>
	internal void IssueCommand(UnitCommandType commandType, Vector3 targetPoint, float direction, PlayerId player, CommandFlags flags)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		cmd.targetPoint = targetPoint;
		cmd.direction = direction;
		cmd.flags = flags | CommandFlags.PlayerCommand;
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	internal void IssueCommand(UnitCommandType commandType, Unit targetUnit, CommandFlags flags = CommandFlags.None, bool forceCommand = false)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(commandType, flags);
		Command cmd = new Command();
		AddSelectedUnitsToCommand(cmd);
		cmd.commandType = commandType;
		// targetUnit is dereferenced here, so it must not be null.
		cmd.targetUnitIdx = targetUnit.serverUnit.unitIdx;
		cmd.flags = flags | CommandFlags.PlayerCommand;
		cmd.forceCommand = forceCommand;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(cmd));
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(cmd);
		}
	}

	/// <summary>
	/// Mutates the given command: selected units are appended to any indices it already has, and
	/// PlayerCommand is ORed into its flags.
	/// </summary>
	internal void IssueCommand(Command command)
	{
		MonoBehaviourSingleton<StatisticsSystem>.instance.IssueCommand(command.commandType, command.flags);
		AddSelectedUnitsToCommand(command);
		command.flags |= CommandFlags.PlayerCommand;
		MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnIssueCommandEvent(command));
		if (InGameUI.NeedToPulseControllerWhenCommandIssued(command.commandType))
		{
			MetaGameSingleton<InGameUI>.instance.PulseControllerCursor();
		}
		lock (pendingCommandsLock)
		{
			pendingCommands.Add(command);
		}
	}

	/// <summary>
	/// Packet layout: uint checksum, int command count, then each command. Everything runs under
	/// the lock so no command can be added between writing and Clear. GetBuffer returns the
	/// stream's whole backing array, which may be longer than the data, so bufferLength carries the
	/// real size.
	/// </summary>
	private Packet SerializeCommands()
	{
		Packet result = default(Packet);
		lock (pendingCommandsLock)
		{
			MemoryStream memoryStream = new MemoryStream();
			BinaryWriter binaryWriter = new BinaryWriter(memoryStream, Encoding.UTF8);
			binaryWriter.Write(MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum());
			int count = pendingCommands.Count;
			binaryWriter.Write(count);
			for (int i = 0; i < count; i++)
			{
				pendingCommands[i].Serialize(binaryWriter);
			}
			result.buffer = memoryStream.GetBuffer();
			result.bufferLength = (int)memoryStream.Length;
			pendingCommands.Clear();
			return result;
		}
	}

	internal void ExecuteReceivedCommands(Packet packet, PlayerId sender)
	{
		MemoryStream input = new MemoryStream(packet.buffer);
		BinaryReader binaryReader = new BinaryReader(input, Encoding.UTF8);
		uint remoteCheckSum = binaryReader.ReadUInt32();
		uint localCheckSum = 0u;
		// In multiplayer, the packet executed now was sent latency updates ago, so it is compared
		// with the checksum queued when it was sent. Otherwise the current checksum is used.
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			localCheckSum = checkSumList[0];
		}
		else
		{
			localCheckSum = MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum();
		}
		// On a mismatch, the packet's commands are dropped and the sender is flagged. Later
		// updates then skip that player when waiting for and executing packets.
		if (remoteCheckSum != localCheckSum)
		{
			string[] obj = new string[6]
			{
				"Inconsistency in frame ",
				MonoBehaviourSingleton<GameLogic>.instance.frameCount.ToString(),
				" remote checksum: ",
				remoteCheckSum.ToString("x8"),
				" local checksum: ",
				null
			};
			uint currentCheckSum = MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum();
			obj[5] = currentCheckSum.ToString("x8");
			Debug.LogError(string.Concat(obj));
			for (int i = 0; i < Multiplayer.instance.networkHumanPlayers.Count; i++)
			{
				if (Multiplayer.instance.networkHumanPlayers[i].playerId == sender)
				{
					Multiplayer.instance.networkHumanPlayers[i].hasInconsistency = true;
				}
			}
		}
		else
		{
			// Bounds the count by the remaining bytes at minSerializedCommandSize bytes each, so a
			// bad count throws instead of allocating a huge array.
			int commandCount = ReadCount(binaryReader, minSerializedCommandSize);
			Command[] commands = new Command[commandCount];
			for (int j = 0; j < commandCount; j++)
			{
				Command command = new Command();
				command.Deserialize(binaryReader);
				commands[j] = command;
			}
			ExecuteReceivedCommands(commands, sender);
		}
	}

	private void ExecuteReplayCommands()
	{
	}

	/// <summary>
	/// Returns null when targetUnitIdx is zero or more but no unit has that index, and the caller
	/// then drops the command. BackMoveToPoint forces reversing and AttackUnitWithRAM forbids it;
	/// every other type keeps the default reverseMode.
	/// </summary>
	private static UnitCommand CommandToUnitCommand(Command cmd)
	{
		UnitCommand unitCommand = new UnitCommand(cmd.commandType);
		unitCommand.targetPoint = cmd.targetPoint;
		unitCommand.inputReleasePoint = cmd.inputReleasePoint;
		unitCommand.direction = cmd.direction;
		unitCommand.forceCommand = cmd.forceCommand;
		unitCommand.intParam = cmd.intParam;
		unitCommand.intParam2 = cmd.intParam2;
		unitCommand.flags = cmd.flags;
		if (unitCommand.commandType == UnitCommandType.BackMoveToPoint)
		{
			unitCommand.reverseMode = ReverseMode.ForceReverse;
		}
		if (unitCommand.commandType == UnitCommandType.AttackUnitWithRAM)
		{
			unitCommand.reverseMode = ReverseMode.ForceNoReverse;
		}
		if (cmd.targetUnitIdx >= 0)
		{
			if (!MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(cmd.targetUnitIdx, out unitCommand.targetUnit))
			{
				return null;
			}
		}
		return unitCommand;
	}

	/// <summary>
	/// Reverse of CommandToUnitCommand, used for test commands. Null units are filtered out, and a
	/// missing target becomes -1.
	/// </summary>
	private static Command UnitCommandToCommand(UnitCommand ucmd, IEnumerable<ServerUnit> units)
	{
		Command command = new Command();
		command.commandType = ucmd.commandType;
		command.targetUnitIdx = ((!(ucmd.targetUnit != null)) ? (-1) : ucmd.targetUnit.unitIdx);
		command.targetPoint = ucmd.targetPoint;
		command.inputReleasePoint = ucmd.inputReleasePoint;
		command.direction = ucmd.direction;
		command.unitIndices = (from u in units
			where u != null
			select u.unitIdx).ToList();
		command.flags = ucmd.flags;
		command.forceCommand = ucmd.forceCommand;
		command.intParam = ucmd.intParam;
		command.intParam2 = ucmd.intParam2;
		return command;
	}

	/// <summary>
	/// Returns true when Mission consumed the command, so no unit receives it. ChatterEnded counts
	/// as handled even when autotest suppresses the Mission call. SetControllerMode reads intParam
	/// greater than zero as on. Any other type returns false.
	/// </summary>
	private static bool CheckSpecialHandledCommand(UnitCommand ucmd)
	{
		if (ucmd.commandType == UnitCommandType.DebugMissionSkipObjective)
		{
			MonoBehaviourSingleton<Mission>.instance.SkipObjective();
		}
		else
		{
			if (ucmd.commandType == UnitCommandType.SetControllerMode)
			{
				MonoBehaviourSingleton<Mission>.instance.SetControllerMode(ucmd.intParam > 0);
				return true;
			}
			if (ucmd.commandType == UnitCommandType.TutorialEvent)
			{
				MonoBehaviourSingleton<Mission>.instance.TutorialEvent((TutorialType)ucmd.intParam);
				return true;
			}
			if (ucmd.commandType != UnitCommandType.ChatterEnded)
			{
				return false;
			}
			if (!MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
			{
				MonoBehaviourSingleton<Mission>.instance.ChatterEnded();
			}
		}
		return true;
	}

	/// <summary>
	/// Commands run in packet order. Each one is dropped if its target is missing, handled by
	/// Mission if special, sent whole to the sender's player object if it is player-level, and
	/// otherwise given to units.
	/// </summary>
	private static void ExecuteReceivedCommands(Command[] receivedCommands, PlayerId sender)
	{
		Command[] array = receivedCommands;
		for (int i = 0; i < array.Length; i++)
		{
			Command cmd = array[i];
			UnitCommand unitCommand = CommandToUnitCommand(cmd);
			if (unitCommand != null)
			{
				if (!CheckSpecialHandledCommand(unitCommand))
				{
					if (UnitCommandTypeHelper.IsPlayerCommand(unitCommand.commandType))
					{
						// Players are indexed by the sender id cast to int.
						MonoBehaviourSingleton<GameLogic>.instance.players[(int)sender].ExecuteReceivedCommand(cmd);
					}
					else
					{
						ExecuteCommand(unitCommand, cmd.unitIndices, sender);
					}
				}
			}
		}
	}

	/// <summary>
	/// Runs mission-test commands immediately as the local player, bypassing packets and checksums.
	/// QueueCommand is added only for commands marked queued.
	/// </summary>
	internal static void ExecuteTestPlayerCommands(List<MissionTest.TestPlayerCommand> commands)
	{
		PlayerId sender = MonoBehaviourSingleton<GameLogic>.instance.localPlayer;
		foreach (MissionTest.TestPlayerCommand command in commands)
		{
			UnitCommand uc = command.command;
			uc.flags |= CommandFlags.PlayerCommand;
			if (command.queued)
			{
				uc.flags |= CommandFlags.QueueCommand;
			}
			if (!CheckSpecialHandledCommand(uc))
			{
				if (UnitCommandTypeHelper.IsPlayerCommand(uc.commandType))
				{
					MonoBehaviourSingleton<GameLogic>.instance.players[(int)sender].ExecuteReceivedCommand(UnitCommandToCommand(uc, command.units));
					continue;
				}
				// Inactive units are filtered only on this path. The player-level path above drops
				// only null units.
				List<int> unitIndices = (from u in command.units
					where u != null && u.isActive
					select u.unitIdx).ToList();
				ExecuteCommand(uc, unitIndices, sender);
			}
		}
	}

	/// <summary>
	/// Group landing commands are offered to the group queue even for one unit. The other group
	/// types are offered only when more than one unit is given. If AddGroupMovement returns false,
	/// execution falls through to per-unit handling.
	/// </summary>
	private static void ExecuteCommand(UnitCommand ucmd, List<int> unitIndices, PlayerId sender)
	{
		if (ucmd.IsGroupLandingType())
		{
			if (MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.AddGroupMovement(unitIndices, ucmd, sender))
			{
				return;
			}
		}
		else if (unitIndices.Count > 1 && (ucmd.IsGroupMovementType() || ucmd.IsGroupActionType() || ucmd.IsSelectiveGroupActionType()) && MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.AddGroupMovement(unitIndices, ucmd, sender))
		{
			return;
		}
		for (int i = 0; i < unitIndices.Count; i++)
		{
			ServerUnit unit;
			// Indices with no matching unit are skipped silently.
			if (!MonoBehaviourSingleton<GameLogic>.instance.unitsByIndex.TryGetValue(unitIndices[i], out unit))
			{
				continue;
			}
			// Buying commands skip the control check, while every other type reaches only units
			// the sender can control.
			if (ucmd.commandType != UnitCommandType.BuyUnit && ucmd.commandType != UnitCommandType.ConfirmBuying && ucmd.commandType != UnitCommandType.CancelBuying && !GameLogic.CanControl(unit, sender))
			{
				continue;
			}
			if (ucmd.BreaksGroupMovement())
			{
				MonoBehaviourSingleton<GameLogic>.instance.groupCommandQueue.RemoveUnitFromGroups(unit);
			}
			// Each unit gets its own clone, so units never share one UnitCommand instance.
			UnitCommand cmd = UnitCommand.Clone(ucmd);
			unit.ExecuteCommand(cmd, true);
		}
	}

	/// <summary>
	/// Returns false while any connected, consistent peer still lacks its packet for
	/// nextFrameToExecute. Before latency frames have passed, or with no peer list, there is
	/// nothing to wait for.
	/// </summary>
	internal bool IsEveryPacketReceived()
	{
		if (Multiplayer.instance.networkHumanPlayers == null)
		{
			return true;
		}
		if (MonoBehaviourSingleton<GameLogic>.instance.frameCount < latency)
		{
			return true;
		}
		lock (Multiplayer.instance.networkHumanPlayers)
		{
			foreach (NetworkHumanPlayer networkHumanPlayer in Multiplayer.instance.networkHumanPlayers)
			{
				// A Disconnecting peer becomes Disconnected once it has confirmed the frame before
				// the one due. With nextFrameToExecute at 12, confirmedLastFrame must be 11. After
				// that it is no longer waited for.
				if (networkHumanPlayer.connectionState == NetworkHumanPlayer.ConnectionState.Disconnecting && networkHumanPlayer.confirmedLastFrame == nextFrameToExecute - 1)
				{
					networkHumanPlayer.connectionState = NetworkHumanPlayer.ConnectionState.Disconnected;
				}
				if (networkHumanPlayer.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected)
				{
					continue;
				}
				if (!networkHumanPlayer.hasInconsistency && !networkHumanPlayer.receivedPackets.ContainsKey(nextFrameToExecute))
				{
					return false;
				}
			}
			return true;
		}
	}

	internal void ServerStart()
	{
		if (MonoBehaviourSingleton<GameLogic>.instance.autotestEnabled)
		{
			MonoBehaviourSingleton<MissionTest>.instance.InitGeneralAndSkills();
		}
	}

	internal void ServerUpdate()
	{
		// Always drains the pending commands, even in replay mode.
		Packet packet = SerializeCommands();
		if (Multiplayer.instance.IsMultiplayerGame)
		{
			MonoBehaviourSingleton<GameLogic>.instance.AddEvent(new OnSendCommandsEvent(packet, MonoBehaviourSingleton<GameLogic>.instance.frameCount));
			checkSumList.Add(MonoBehaviourSingleton<GameLogic>.instance.GetCurrentCheckSum());
			if (MonoBehaviourSingleton<GameLogic>.instance.frameCount >= latency)
			{
				lock (Multiplayer.instance.networkHumanPlayers)
				{
					foreach (NetworkHumanPlayer networkHumanPlayer in Multiplayer.instance.networkHumanPlayers)
					{
						if (networkHumanPlayer.connectionState == NetworkHumanPlayer.ConnectionState.Disconnected)
						{
							continue;
						}
						if (!networkHumanPlayer.hasInconsistency)
						{
							// The indexer throws if this frame's packet is absent, so every
							// connected, consistent peer must already have it.
							Packet packet2 = networkHumanPlayer.receivedPackets[nextFrameToExecute];
							ExecuteReceivedCommands(packet2, networkHumanPlayer.playerId);
							// Prunes packets at least five frames old. At frame 12, keys 7 and
							// below are removed.
							int[] staleFrames = (from x in networkHumanPlayer.receivedPackets
								where x.Key <= nextFrameToExecute - 5
								select x.Key).ToArray();
							foreach (int key in staleFrames)
							{
								networkHumanPlayer.receivedPackets.Remove(key);
							}
						}
					}
				}
				// Advances the frame and drops the checksum just compared, keeping checkSumList
				// aligned with nextFrameToExecute.
				nextFrameToExecute++;
				checkSumList.RemoveAt(0);
			}
		}
		else if (isReplayMode)
		{
			ExecuteReplayCommands();
		}
		else
		{
			// Without a network, the local packet is executed in the same update it is built.
			ExecuteReceivedCommands(packet, MonoBehaviourSingleton<GameLogic>.instance.localPlayer);
		}
	}
}
