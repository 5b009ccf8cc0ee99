/*
 * Holds the lobby state a host shares with clients: player slots plus the mission, random seed,
 * lock flag, game type, password and two timer settings. The host fills it with InitAsServer and
 * clients start with InitAsClient, each creating eight slots. Peers take open slots with AddPeer
 * and free them with RemovePeer, and a slot's index is its PlayerId. Serialize and Deserialize
 * write and read fields in the same order, so the two must change together.
 */
using System;
using System.IO;

public class MultiplayerLobby
{
	public SlotInfo[] slots;

	public class SlotInfo
	{
		internal SlotState state;
		internal string playerName;
		internal string id;
		internal PeerId peerId;
		internal int selectedGeneralID;
		internal TeamId team;
		internal bool ready;

		/// <summary>
		/// This resets only identity and occupancy; team, ready and general keep their values, so a
		/// slot freed by RemovePeer keeps them.
		/// </summary>
		public void Init()
		{
			state = SlotState.Open;
			playerName = string.Empty;
			id = string.Empty;
			peerId = PeerId.Invalid;
		}
	}

	/// <summary>
	/// Order matters here: IsComputer treats every value from ComputerEasy through ComputerHard as
	/// a computer, and the value is sent as one byte.
	/// </summary>
	public enum SlotState : byte
	{
		Human,
		Open,
		Closed,
		ComputerEasy,
		ComputerNormal,
		ComputerHard,
		Disabled,
	}

	internal Missions mission;
	internal int seed;
	internal string password = string.Empty;

	internal bool gameLocked;

	internal GameType gameType;
	internal int timeUntilDefeat;
	internal int timeUntilCaptureZeppelin;

	public void InitAsServer(int maxPlayers, string playerName, string id, int selectedGeneralID)
	{
		Init();

		for (int slotIndex = 0, count = slots.Length; slotIndex < count; slotIndex++)
		{
			// Even slots go to OAK and odd ones to Resistance; for example, slot 3 is Resistance.
			slots[slotIndex].team = (slotIndex % 2 == 0 ? TeamId.OAK : TeamId.Resistance);
			slots[slotIndex].ready = false;
		}

		slots[0].state = SlotState.Human;
		slots[0].peerId = PeerId.Server;
		slots[0].playerName = playerName;
		slots[0].id = id;
		slots[0].ready = true;
		slots[0].selectedGeneralID = selectedGeneralID;

		// Slots from maxPlayers upward are disabled, so GetFirstOpenSlot never hands them out.
		// With maxPlayers 4, slots 4 to 7 are disabled; with 8 or more, none are.
		for (int i = maxPlayers; i < slots.Length; i++)
		{
			slots[i].state = SlotState.Disabled;
		}

		// The tick count is truncated to 32 bits.
		seed = (int)DateTime.Now.Ticks;
		gameLocked = false;
	}

	public void InitAsClient()
	{
		Init();
	}

	private void Init()
	{
		slots = new SlotInfo[8];
		for (int i = 0; i < slots.Length; i++)
		{
			slots[i] = new SlotInfo();
			slots[i].Init();
		}
	}

	public string GetPlayerName(PeerId peerId)
	{
		var slot = GetSlot(peerId);
		if (slot != null)
		{
			return slot.playerName;
		}
		return null;
	}

	public string GetControlType(PeerId peerId)
	{
		var slot = GetSlot(peerId);
		if (slot != null)
		{
			return slot.state.ToString();
		}
		return null;
	}

	public PlayerId GetPlayerId(PeerId peerId)
	{
		for (int i = 0; i < slots.Length; i++)
		{
			// Unlike GetSlot, this does not filter out PeerId.Invalid, so that value matches the
			// first slot with no peer.
			if (slots[i].peerId == peerId)
			{
				return (PlayerId)i;
			}
		}
		return PlayerId.Invalid;
	}

	public PlayerId GetPlayerId(string id)
	{
		for (int i = 0; i < slots.Length; i++)
		{
			if (slots[i].id == id)
			{
				return (PlayerId)i;
			}
		}
		return PlayerId.Invalid;
	}

	internal bool IsComputer(int slotIndex)
	{
		return slots[slotIndex].state >= SlotState.ComputerEasy && slots[slotIndex].state <= SlotState.ComputerHard;
	}

	internal bool IsHuman(int slotIndex)
	{
		return slots[slotIndex].state == SlotState.Human;
	}

	internal SlotInfo GetSlot(PlayerId playerId)
	{
		// The PlayerId is used directly as the array index, with no range check.
		return slots[(int)playerId];
	}

	internal SlotInfo GetSlot(PeerId peerId)
	{
		if (peerId != PeerId.Invalid)
		{
			foreach (SlotInfo slot in slots)
			{
				if (slot.peerId == peerId)
				{
					return slot;
				}
			}
		}
		return null;
	}

	private SlotInfo GetFirstOpenSlot()
	{
		foreach (SlotInfo slot in slots)
		{
			if (slot.state == SlotState.Open)
			{
				return slot;
			}
		}

		return null;
	}

	public bool AddPeer(PeerId peerId, string playerName, string id)
	{
		// A peer already in a slot keeps it and has its name and id overwritten. Otherwise it
		// takes the first Open slot, and false means none is left; closed, computer and disabled
		// slots are never taken.
		var slot = GetSlot(peerId);
		if (slot == null)
		{
			slot = GetFirstOpenSlot();
			if (slot == null)
			{
				return false;
			}
		}

		slot.peerId = peerId;
		slot.state = SlotState.Human;
		slot.playerName = playerName;
		slot.id = id;
		return true;
	}

	public bool RemovePeer(PeerId peerId)
	{
		var slot = GetSlot(peerId);
		if (slot != null)
		{
			// The freed slot goes back to Open and can be handed out again.
			slot.Init();
			return true;
		}
		return false;
	}

	public void Serialize(BinaryWriter writer)
	{
		{
			// The count goes first so Deserialize can size the array.
			writer.Write(slots.Length);
			foreach (SlotInfo slot in slots)
			{
				writer.Write((byte)slot.state);
				writer.Write(slot.playerName);
				writer.Write(slot.id);
				// PeerId, team, mission and game type are each narrowed to one byte.
				writer.Write((byte)slot.peerId);
				writer.Write(slot.selectedGeneralID);
				writer.Write((byte)slot.team);
				writer.Write(slot.ready);
			}
		}

		writer.Write((byte)mission);
		writer.Write(seed);
		writer.Write(gameLocked);
		writer.Write((byte)gameType);
		writer.Write(password);
		writer.Write(timeUntilDefeat);
		writer.Write(timeUntilCaptureZeppelin);
	}

	public static MultiplayerLobby Deserialize(BinaryReader reader)
	{
		// Each slot takes at least 10 bytes: state, two length-prefixed strings, peer, general, team and ready.
		const int minSlotSize = 10;
		int slotCount = reader.ReadInt32();
		// When the stream can seek, the count is capped by the bytes left; for example, 50 bytes
		// left allows at most 5 slots, which keeps a bad count from allocating a huge array.
		if (slotCount < 0 || (reader.BaseStream.CanSeek && slotCount > (reader.BaseStream.Length - reader.BaseStream.Position) / minSlotSize))
		{
			throw new InvalidDataException("Invalid lobby slot count: " + slotCount);
		}

		// The lobby takes whatever slot count was received instead of always 8.
		var lobby = new MultiplayerLobby
		{
			slots = new MultiplayerLobby.SlotInfo[slotCount],
		};

		for (int i = 0; i < lobby.slots.Length; i++)
		{
			lobby.slots[i] = new MultiplayerLobby.SlotInfo
			{
				state = (MultiplayerLobby.SlotState)reader.ReadByte(),
				playerName = reader.ReadString(),
				id = reader.ReadString(),
				peerId = (PeerId)reader.ReadByte(),
				selectedGeneralID = reader.ReadInt32(),
				team = (TeamId)reader.ReadByte(),
				ready = reader.ReadBoolean(),
			};
		}

		lobby.mission = (Missions)reader.ReadByte();
		lobby.seed = reader.ReadInt32();
		lobby.gameLocked = reader.ReadBoolean();
		lobby.gameType = (GameType)reader.ReadByte();
		lobby.password = reader.ReadString();
		lobby.timeUntilDefeat = reader.ReadInt32();
		lobby.timeUntilCaptureZeppelin = reader.ReadInt32();
		return lobby;
	}
}
