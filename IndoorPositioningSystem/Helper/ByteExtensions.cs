using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorPositioningSystem.Helper
{
	/// <summary>
	/// Builds the byte layouts sent to units; every value is appended little-endian. The byte[]
	/// forms return a new array, the List forms change the list and return it.
	/// </summary>
	internal static class ByteExtensions
	{
		#region Implementation
		internal static Byte[] Append(this Byte[] array, Byte[] data) => data == null ? array : array.Concat(data).ToArray();

		internal static Byte[] Append(this Byte[] array, Byte value) => array.Append(new[] { value });

		internal static Byte[] Append(this Byte[] array, UInt16 value) => array.Append(BitConverter.GetBytes(value));

		internal static Byte[] Append(this Byte[] array, UInt32 value) => array.Append(BitConverter.GetBytes(value));

		internal static Byte[] Append(this Byte[] array, Single value) => array.Append(BitConverter.GetBytes(value));

		internal static List<Byte> Append(this List<Byte> list, Byte[] data)
		{
			list.AddRange(data);
			return list;
		}

		internal static List<Byte> Append(this List<Byte> list, Byte value) => list.Append(new[] { value });

		internal static List<Byte> Append(this List<Byte> list, UInt16 value) => list.Append(BitConverter.GetBytes(value));

		internal static List<Byte> Append(this List<Byte> list, Int32 value) => list.Append(BitConverter.GetBytes(value));

		internal static List<Byte> Append(this List<Byte> list, UInt32 value) => list.Append(BitConverter.GetBytes(value));

		internal static List<Byte> Append(this List<Byte> list, Single value) => list.Append(BitConverter.GetBytes(value));

		internal static List<Byte> Append(this List<Byte> list, Double value) => list.Append(BitConverter.GetBytes(value));

		/// <summary>
		/// A date and time go as two 32-bit values: the date as yyyyMMdd and the time as HHmmss.
		/// </summary>
		internal static List<Byte> Append(this List<Byte> list, DateTime value) => list.Append((UInt32)(value.Year * 10000 + value.Month * 100 + value.Day)).Append((UInt32)(value.Hour * 10000 + value.Minute * 100 + value.Second));

		/// <summary>
		/// Each beacon: identifier, east, north and up positions and delay in metres as singles,
		/// then whether it is used for ranging and whether it faces up.
		/// </summary>
		internal static List<Byte> Append(this List<Byte> list, IEnumerable<Beacon> beacons)
		{
			foreach (Beacon beacon in beacons)
			{
				list.Append(beacon.Identifier).Append(Convert.ToSingle(beacon.XMetres)).Append(Convert.ToSingle(beacon.YMetres)).Append(Convert.ToSingle(beacon.UpMetres))
					.Append(Convert.ToSingle(beacon.DelayMetres)).Append(beacon.IsUsedForRanging ? (Byte)1 : (Byte)0).Append(beacon.UpOrientation ? (Byte)1 : (Byte)0);
			}
			return list;
		}

		internal static List<Byte> Append(this List<Byte> list, IEnumerable<RegisterSettings> registers)
		{
			foreach (RegisterSettings register in registers)
			{
				list.Append(register.Address).Append(register.Value);
			}
			return list;
		}

		/// <summary>
		/// Appends exactly length bytes: the data cut to that length, or padded with zeros.
		/// </summary>
		internal static Byte[] AppendFixedLengthByteArray(this Byte[] array, Byte[] data, Int32 length) => array.Append(data.Take(length).Concat(Enumerable.Repeat((Byte)0, Math.Max(0, length - data.Length))).ToArray());

		internal static Byte[] AppendBeaconElements<T>(this Byte[] array, IEnumerable<T> elements, Func<Byte[], T, Byte[]> appendElement) => elements.Aggregate(array, appendElement);

		/// <summary>
		/// Builds a response header in place: the first four bytes must be 'A' or 'N', ' ', a
		/// command character and ' '. A byte that does not fit clears the list; any byte after the
		/// header is kept.
		/// </summary>
		internal static List<Byte> AppendIfValidElseClear(this List<Byte> list, Byte value)
		{
			Boolean isValid;
			switch (list.Count)
			{
				case 0:
					isValid = value == 'A' || value == 'N';
					break;
				case 1:
				case 3:
					isValid = value == ' ';
					break;
				case 2:
					isValid = value >= 'A' && value <= 'Z';
					break;
				default:
					isValid = true;
					break;
			}
			if (isValid)
			{
				list.Add(value);
			}
			else
			{
				list.Clear();
			}
			return list;
		}
		#endregion
	}
}
