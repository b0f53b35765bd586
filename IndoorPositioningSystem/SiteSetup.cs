/*
 * Builds serial command frames from an enum of commands and an enum of command kinds. A frame
 * starts with four ASCII bytes: the kind letter, a space, the command letter and a space, all read
 * from attributes on the enum members. A UInt32 length, the payload and a UInt16 CRC16-CCITT of
 * the payload follow, with the length counting the payload plus the two CRC bytes.
 * GetCommandOrNull first checks that the command supports the kind, while GetCommand takes raw
 * letters unchecked.
 */
using System;
using System.Linq;
using System.Text;
using IndoorPositioningSystem.Helper;
using Racelogic.Core;

namespace IndoorPositioningSystem
{
	/// <summary>
	/// Holds the letter written into a frame header for the enum member it decorates.
	/// </summary>
	internal class CommandCharacterAttribute : Attribute
	{
		public Char Character { get; set; }
	}

	internal class SiteSetup
	{
		#region Implementation
		/// <summary>
		/// Every member needs both attributes, since validation and header building read them and
		/// would fail on a missing one.
		/// </summary>
		internal enum Command
		{
			[CommandCharacter(Character = 'A'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			ReferenceAntennaDelay,
			[CommandCharacter(Character = 'B'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			BeaconId,
			[CommandCharacter(Character = 'C'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set | CommandType.Measurment | CommandType.Other)]
			Checksum,
			[CommandCharacter(Character = 'D'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			DiagnosticTable,
			[CommandCharacter(Character = 'E'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			BeaconMappingStart,
			[CommandCharacter(Character = 'F'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			BeaconMapping,
			[CommandCharacter(Character = 'G'), CommandTypesSupportedAttribute(Supports = CommandType.Get)]
			GenerationData,
			[CommandCharacter(Character = 'H'), CommandTypesSupportedAttribute(Supports = CommandType.Get)]
			GetFirmwareData,
			[CommandCharacter(Character = 'I'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Measurment | CommandType.Other)]
			SiteId,
			[CommandCharacter(Character = 'J'), CommandTypesSupportedAttribute(Supports = CommandType.Get)]
			ProtocolVersion,
			[CommandCharacter(Character = 'K'), CommandTypesSupportedAttribute(Supports = CommandType.Set)]
			EndDynamicUpload,
			[CommandCharacter(Character = 'L'), CommandTypesSupportedAttribute(Supports = CommandType.Set)]
			KeepQuiet,
			[CommandCharacter(Character = 'M'), CommandTypesSupportedAttribute(Supports = CommandType.Set)]
			StartDynamicUpload,
			[CommandCharacter(Character = 'P'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			PingTable,
			[CommandCharacter(Character = 'S'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set | CommandType.Measurment | CommandType.Other)]
			SiteConfiguration,
			[CommandCharacter(Character = 'U'), CommandTypesSupportedAttribute(Supports = CommandType.Get)]
			BeaconUniqueId,
			[CommandCharacter(Character = 'O'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			NextBeacon,
			[CommandCharacter(Character = 'Q'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			BeaconRow,
			[CommandCharacter(Character = 'W'), CommandTypesSupportedAttribute(Supports = CommandType.Get | CommandType.Set)]
			UwBRadioConfiguration,
			[CommandCharacter(Character = 'X'), CommandTypesSupportedAttribute(Supports = CommandType.Set)]
			ExitLpc
		}

		/// <summary>
		/// Bits can be combined in a command's supported set, but building a header needs a single
		/// bit, because only a named member has a letter.
		/// </summary>
		[Flags]
		internal enum CommandType
		{
			[CommandCharacter(Character = 'G')]
			Get = 0x01 << 0,
			[CommandCharacter(Character = 'S')]
			Set = 0x01 << 1,
			[CommandCharacter(Character = 'M')]
			Measurment = 0x01 << 2,
			[CommandCharacter(Character = 'O')]
			Other = 0x01 << 3,
		}

		private class CommandTypesSupportedAttribute : Attribute
		{
			public CommandType Supports { get; set; }
		}

		/// <summary>
		/// Every requested bit must be supported: KeepQuiet supports only Set, so asking for Get
		/// gives Set &amp; Get = 0, not Get, and the command is rejected.
		/// </summary>
		internal Boolean CommandIsValid(CommandType commandType, Command command)
		{
			return ((command.GetAttribute<CommandTypesSupportedAttribute>().Supports & commandType) == commandType);
		}

		internal String GetCommandAsString(CommandType commandType, Command command)
		{
			return GetCommandAsString(commandType.GetAttribute<CommandCharacterAttribute>().Character, command.GetAttribute<CommandCharacterAttribute>().Character);
		}

		/// <summary>
		/// Get with BeaconId gives "G B ", four characters.
		/// </summary>
		internal String GetCommandAsString(Char char1, Char char2)
		{
			return new StringBuilder().Append(char1).Append(' ').Append(char2).Append(' ').ToString();
		}

		/// <summary>
		/// Returns null rather than a frame when the command does not list the requested kind.
		/// </summary>
		internal Byte[] GetCommandOrNull(CommandType commandType, Command command, Byte[] data = null)
		{
			if (!CommandIsValid(commandType, command))
			{
				return null;
			}
			return Encoding.ASCII.GetBytes(GetCommandAsString(commandType, command)).
				Append(ChecksumedData(data));
		}

		/// <summary>
		/// Builds a frame from any two letters, with no check that the device supports them.
		/// </summary>
		internal Byte[] GetCommand(Char char1, Char char2, Byte[] data = null)
		{
			return Encoding.ASCII.GetBytes(GetCommandAsString(char1, char2)).
				Append(ChecksumedData(data));
		}

		private Byte[] ChecksumedData(Byte[] data)
		{
			// Three payload bytes give a length of 5, then the payload, then its CRC truncated to
			// 16 bits.
			if (data != null && data.Length > 0)
			{
				return new Byte[] { }.
					Append(Convert.ToUInt32(data.Length + 2)).
					Append(data).Append((UInt16)Checksum.Calculate(data, Convert.ToUInt32(data.Length), PolynomialUnitType.PolynomialUnitCrc16Ccitt));
			}
			else
			{
				// With no payload the frame ends with a length of 2 and a zero CRC.
				return new Byte[] { }.
					Append(Convert.ToUInt32(2)).
					Append(Convert.ToUInt16(0));
			}
		}
		#endregion
	}

	/// <summary>
	/// Outcomes of a send and reply, such as Nak when the reply starts with 'N' and ResponseError
	/// when an 'A' reply echoes a different command letter or is shorter than four bytes.
	/// </summary>
	public enum TxDataResult
	{
		PortClosed,
		TxFail,
		NoDataToSend,
		Timeout,
		Success,
		ResponseError,
		Nak,
		CrcError,
		CommandNotSupportedByUnit,
		InvalidResponse
	}
}
