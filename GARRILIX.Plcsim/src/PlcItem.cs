/*
 * Binds one client item to a byte or bit address in a PLC area and converts between .NET values
 * and the big-endian bytes cached by its parent PlcRange. The constructor asks the updater for an
 * instance, a path and a sample value, takes the data type from that sample and parses the path;
 * only an item whose checks all pass becomes valid. After AddToRange links the item to a range and
 * subscribes the updater, reads go from the range cache to the client, and writes go from the
 * client through WriteValue into PlcRange.Write.
 */
using System;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace GARRILIX.Plcsim
{
	public class PlcItem: IDeviceDriverUpdater, IDisposable
	{
		private bool         m_isValid;
		private int          m_plcInstance;
		private Type         m_dataType;
		private PlcAreaType  m_areaType;
		private int          m_byteOffset;
		private int          m_bitOffset;
		private int          m_dataBlock;
		private int          m_arrayCount;
		private PlcRange     m_parentRange;
		private IDeviceItemUpdater m_updater;


		#region Properties
		public bool IsValid { get { return m_isValid; } }
		public PlcAreaType AreaType { get { return m_areaType; } }
		public int PlcInstance { get { return m_plcInstance; } }
		public int ByteOffset { get { return m_byteOffset; } }
		public int DataBlock { get { return m_dataBlock; } }
		/// <summary>
		/// This is the size of the item's slice of the range, taken from the sample value's type:
		/// ushort gives 2, a 6-element byte[] gives 6, and any type not listed gives 0.
		/// </summary>
		public int ByteLength { get {
			if (m_dataType == typeof(bool)) return 1;
			if (m_dataType == typeof(byte)) return 1;
			if (m_dataType == typeof(sbyte)) return 1;
			if (m_dataType == typeof(char)) return 1;
			if (m_dataType == typeof(System.DateTime)) return 8;
			if (m_dataType == typeof(ushort)) return 2;
			if (m_dataType == typeof(short)) return 2;
			if (m_dataType == typeof(uint)) return 4;
			if (m_dataType == typeof(int)) return 4;
			if (m_dataType == typeof(float)) return 4;
			if (m_dataType == typeof(Byte[])) return m_arrayCount;
			if (m_dataType == typeof(SByte[])) return m_arrayCount;

			return 0;
		} }
		#endregion

		public PlcItem(IDeviceItemUpdater updater)
		{
			// Any exception here, including one from parsing the path, is swallowed and leaves the
			// item invalid.
			try
			{
				m_isValid        = false;
				string plcPath;
				object value;
				updater.GetParameters(out m_plcInstance, out plcPath, out value);		
				// Without a sample value no data type is known, so the item stays invalid and
				// keeps no updater.
				if (value != null) 
				{
					m_dataType = value.GetType();
					if (typeof(Byte[]).IsInstanceOfType(value))
					{
						m_arrayCount = ((byte[])value).Length; // bytes
					}
					if (typeof(SByte[]).IsInstanceOfType(value))
					{
						m_arrayCount = ((sbyte[])value).Length; // bytes
					}

					m_updater = updater;
					ValidateItem(plcPath);
				}
			}
			catch
			{
			}
		}
		
		public void AddToRange(PlcRange range)
		{
			// The range is set before subscribing because the updater's callbacks read and write
			// through it.
			m_parentRange = range;
			m_updater.Subscribe(this);
		}

		public void Dispose()
		{
			if (m_updater != null)
			{
				m_updater.Unsubscribe();
				m_updater = null;
			}
		}

		public void UpdateCacheFromDevice(out PlcQuality quality, out object value)
		{
			ReadValueFromCache(out quality, out value);
		}

		public void UpdateDeviceFromCache(out PlcQuality quality, object value)
		{
			// The quality returned is the range's quality; WriteValue does nothing unless that
			// quality is Good.
			quality = m_parentRange.Quality;
			WriteValue(value);
		}

		public void ServerToClient()
		{
			if (m_updater != null)
			{
				PlcQuality quality;
				object value;
				try
				{
					// With bad range quality the client receives that quality and a null value.
					ReadValueFromCache(out quality, out value);
					m_updater.ServerToClient(quality, value);
				}
				catch
				{
				}
			}
		}

		public void ServerFromClient()
		{
			if (m_updater != null)
			{
				try
				{
					PlcQuality quality;
					object value;
					m_updater.ServerFromClient(out quality, out value);
					// A client value is written only when the client reports Good quality;
					// exceptions from the client or from casting its value are discarded.
					if (quality.Equals(PlcQuality.Good))
					{
						WriteValue(value);
					}
				}
				catch
				{
				}
			}
		}

		// Private methods
	
		unsafe private void ReadValueFromCache(out PlcQuality quality, out Object value)
		{
			quality = m_parentRange.Quality;

			value = null;
			if (quality.Equals(PlcQuality.Good))
			{
				if (m_dataType == typeof(bool))
				{
					value = (((m_parentRange.CacheByte(m_byteOffset) >> m_bitOffset) & 1) > 0);
				}
				else if (m_dataType == typeof(byte))
				{
					value = m_parentRange.CacheByte(m_byteOffset);
				}
				else if (m_dataType == typeof(sbyte))
				{
					value = (sbyte)m_parentRange.CacheByte(m_byteOffset);
				}
				else if (m_dataType == typeof(uint))
				{
					value = (
						(uint)(m_parentRange.CacheByte(m_byteOffset)) * 256u * 256u * 256u +
						(uint)(m_parentRange.CacheByte(m_byteOffset + 1)) * 256u * 256u +
						(uint)(m_parentRange.CacheByte(m_byteOffset + 2)) * 256u +
						(uint)(m_parentRange.CacheByte(m_byteOffset + 3)));
				}
				else if (m_dataType == typeof(int))
				{
					value = (
						(int)(m_parentRange.CacheByte(m_byteOffset)) * 256 * 256 * 256 +
						(int)(m_parentRange.CacheByte(m_byteOffset + 1)) * 256 * 256 +
						(int)(m_parentRange.CacheByte(m_byteOffset + 2)) * 256 +
						(int)(m_parentRange.CacheByte(m_byteOffset + 3)));
				}
				else if (m_dataType == typeof(ushort))
				{
					value = (ushort)(
						(ushort)(m_parentRange.CacheByte(m_byteOffset)) * 256 +
						(ushort)(m_parentRange.CacheByte(m_byteOffset + 1)));
				}
				else if (m_dataType == typeof(short))
				{
					// The bytes 0xFF, 0xFE give 65534, which the cast reinterprets as -2.
					value = (short)(
						(ushort)(m_parentRange.CacheByte(m_byteOffset)) * 256 +
						(ushort)(m_parentRange.CacheByte(m_byteOffset + 1)));
				}
				else if (m_dataType == typeof(float))
				{
					float result = 0;
					IntPtr pFloat = new IntPtr(&result);
					// The four cache bytes are copied into the float's memory in reverse order, so
					// the first cache byte lands at the highest address, which is the most
					// significant byte on a little-endian host.
					Marshal.WriteByte(pFloat, 0, m_parentRange.CacheByte(m_byteOffset + 3));
					Marshal.WriteByte(pFloat, 1, m_parentRange.CacheByte(m_byteOffset + 2));
					Marshal.WriteByte(pFloat, 2, m_parentRange.CacheByte(m_byteOffset + 1));
					Marshal.WriteByte(pFloat, 3, m_parentRange.CacheByte(m_byteOffset));
					value = result;
				}
				else if (m_dataType == typeof(System.DateTime))
				{
					// Each byte holds two BCD digits with the tens in the high nibble, so byte
					// 0x47 gives 4*10+7 = 47; two-digit years from 90 up go in the 1900s and lower
					// ones in the 2000s.
					int year = (m_parentRange.CacheByte(m_byteOffset)&15)+((m_parentRange.CacheByte(m_byteOffset)>>4)&15)*10;
					if (year >= 90)
					{
						year += 1900;
					}
					else
					{
						year += 2000;
					}
					int month = (m_parentRange.CacheByte(m_byteOffset+1)&15)+((m_parentRange.CacheByte(m_byteOffset+1)>>4)&15)*10;
					int day = (m_parentRange.CacheByte(m_byteOffset+2)&15)+((m_parentRange.CacheByte(m_byteOffset+2)>>4)&15)*10;
					int hour = (m_parentRange.CacheByte(m_byteOffset+3)&15)+((m_parentRange.CacheByte(m_byteOffset+3)>>4)&15)*10;
					int minute = (m_parentRange.CacheByte(m_byteOffset+4)&15)+((m_parentRange.CacheByte(m_byteOffset+4)>>4)&15)*10;
					int second = (m_parentRange.CacheByte(m_byteOffset+5)&15)+((m_parentRange.CacheByte(m_byteOffset+5)>>4)&15)*10;
					// Milliseconds are three BCD digits: hundreds and tens come from byte 6 and
					// units from the high nibble of byte 7, so bytes 0x34 and 0x51 give 345.
					int ms = ((m_parentRange.CacheByte(m_byteOffset+7)>>4)&15) + (m_parentRange.CacheByte(m_byteOffset+6)&15)*10 + ((m_parentRange.CacheByte(m_byteOffset+6)>>4)&15)*100;
					try
					{
						value = new System.DateTime(year, month, day, hour, minute, second, ms);
					}
					catch
					{
						// Digits that form no valid date, such as month 13, give Uncertain quality
						// and a fixed fallback date instead of an exception.
						quality = PlcQuality.Uncertain;
						value = new System.DateTime(1999, 11, 30);
					}
				}
				else if (m_dataType == typeof(byte[]))
				{
					byte[] array = new byte[m_arrayCount];
					for (int i = 0; i < m_arrayCount; i++)
					{
						array[i] = m_parentRange.CacheByte(m_byteOffset + i);
					}
					value = array;
				}
				else if (m_dataType == typeof(sbyte[]))
				{
					sbyte[] array = new sbyte[m_arrayCount];
					for (int i = 0; i < m_arrayCount; i++)
					{
						array[i] = (sbyte)m_parentRange.CacheByte(m_byteOffset + i);
					}
					value = array;
				}
			}
		}

		unsafe void WriteValue(object value)
		{
			// Good quality is set only by a successful Read, which is also what gives the range a
			// PLC to write to.
			if (m_parentRange.Quality.Equals(PlcQuality.Good))
			{
				Object plcValue = null;

				System.Type dataType = m_dataType;
			
				if (dataType == typeof(System.DateTime))
				{
					// The date is BCD-encoded into two ints that mirror the read layout: dword1
					// holds year, month, day and hour, and dword2 holds minute, second,
					// milliseconds and weekday. Byte index 3 is the most significant byte on a
					// little-endian host, so it is stored first; for example, hour 17 becomes
					// 0x17.
					DateTime dt           = (DateTime)value;
					int dword1            = 0;
					int dword2            = 0;
					IntPtr ptrDword       = new IntPtr(&dword1);
					int year              = dt.Year % 100;
					Marshal.WriteByte(ptrDword, 3, (byte)((((year   / 10) & 15) << 4) + ((year   % 10) & 15)));
					int month             = dt.Month;
					Marshal.WriteByte(ptrDword, 2, (byte)((((month  / 10) & 15) << 4) + ((month  % 10) & 15)));
					int day               = dt.Day;
					Marshal.WriteByte(ptrDword, 1, (byte)((((day    / 10) & 15) << 4) + ((day    % 10) & 15)));
					int hour              = dt.Hour;
					Marshal.WriteByte(ptrDword, 0, (byte)((((hour   / 10) & 15) << 4) + ((hour   % 10) & 15)));
					ptrDword              = new IntPtr(&dword2);
					int minutes           = dt.Minute;
					Marshal.WriteByte(ptrDword, 3, (byte)((((minutes/ 10) & 15) << 4) + ((minutes% 10) & 15)));
					int seconds           = dt.Second;
					Marshal.WriteByte(ptrDword, 2, (byte)((((seconds/ 10) & 15) << 4) + ((seconds% 10) & 15)));
					int ms                = dt.Millisecond;
					Marshal.WriteByte(ptrDword, 1, (byte)((((ms / 100) & 15) << 4) + ((ms / 10 % 10) & 15)));
					// Millisecond units go in the high nibble of the low byte of dword2, and
					// DayOfWeek 0 to 6 becomes 1 to 7 in its low nibble.
					int dayOfWeek         = (int)dt.DayOfWeek + 1;
					Marshal.WriteByte(ptrDword, 0, (byte)(((ms % 10) << 4) + ((dayOfWeek% 10) & 15)));
				
					plcValue = dword1;
					m_parentRange.Write(m_byteOffset, 0, ref plcValue);
					plcValue = dword2;
					m_parentRange.Write(m_byteOffset + 4, 0, ref plcValue);
				}
				else if (!(dataType.IsArray))
				{
					// These types pass through unchanged, while the unsigned types below are
					// reinterpreted as the signed type of the same width, so ushort 65535 becomes
					// short -1 with the same bits.
					if ((dataType == typeof(bool))||(dataType == typeof(byte))||(dataType == typeof(short))||(dataType == typeof(int)))
					{
						plcValue = value;
					}
					else if (dataType == typeof(sbyte))
					{
						plcValue = (byte)((sbyte)value);
					}
					else if (dataType == typeof(ushort))
					{
						plcValue = (short)((ushort)value);
					}
					else if (dataType == typeof(uint))
					{
						plcValue = (int)((uint)value);
					}
					else if (dataType == typeof(float))
					{
						// The float's four bytes are read back as an int, so its bit pattern is
						// written as a double word.
						float number = (float)value;
						IntPtr pFloat = new IntPtr(&number);
						plcValue = Marshal.ReadInt32(pFloat);
					}
					else
					{
						// Types without a conversion here, such as char, are not written.
						return;
					}
					m_parentRange.Write(m_byteOffset, m_bitOffset, ref plcValue);
				}
				else if (dataType == typeof(Byte[]))
				{
					byte[] valueBytes = (byte[])value;
					// The client array's own length decides how many bytes are written, one byte
					// per Write call.
					for (int i = 0; i < valueBytes.Length; i++)
					{
						plcValue = valueBytes[i];
						m_parentRange.Write(m_byteOffset + i, 0, ref plcValue);
					}
				}
				else if (dataType == typeof(SByte[]))
				{
					sbyte[] valueBytes = (sbyte[])value;
					for (int i = 0; i < valueBytes.Length; i++)
					{
						plcValue = (byte)valueBytes[i];
						m_parentRange.Write(m_byteOffset + i, 0, ref plcValue);
					}
				}
			}
		}

		// Name construction

		private bool ValidateDataType(Type type, string s)
		{
			// Empty string means bit
			if (type != null && s!= null)
			{
				if (s.Length == 0)
				{
					if (type == typeof(bool)) return true;
				}
				else
				{
					// The type letter must fit the sample's type: X is bool; B is a one-byte
					// value, a DateTime or a byte or sbyte array; W is a 16-bit integer; D is a
					// 32-bit integer or a float. C and any other letter are rejected.
					char[] prefix = s.ToUpper().ToCharArray(0,1);
					// Byte, word or double word
					switch(prefix[0])
					{
						case 'X' :
							if (type == typeof(bool)) return true;
							break;
						case 'B' :
							if ((type == typeof(byte))||(type == typeof(sbyte))||(type == typeof(char))||(type == typeof(DateTime)))
								return (true);
							if (type.IsArray)
							{
								if ((type == typeof(byte[]))||(type == typeof(sbyte[])))
									return true;
							}
							break;
						case 'W' :
							if ((type == typeof(System.UInt16))||(type == typeof(System.Int16))) return true;
							break;
						case 'D' :
							if ((type == typeof(System.UInt32))||(type == typeof(System.Int32))||(type == typeof(System.Single))) return true;
							break;
						case 'C' :
							break;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Sets m_isValid only if every check passes: an instance of at least 1, a known area, a
		/// type letter that fits the sample, a byte offset, a bit for bool items, a block number
		/// for data blocks, and an updater. Fields parsed along the way keep their values even when
		/// the item ends up invalid.
		/// </summary>
		private void ValidateItem(object plcPath)
		{
			bool instFlag = false;
			bool areaTypeFlag = false;
			bool dataTypeFlag = false;
			bool byteFlag = false;
			bool bitFlag = false;
			bool blockFlag = false;

			string s = "";
			if ((plcPath != null) && (plcPath.GetType() == typeof(System.String))) s = (string)plcPath;

			Type type = m_dataType;
			
			instFlag = (m_plcInstance >= 1);
			// PlcItemId		::=		[db<nn>.][db]<area><type><byte> | [db<nn>.][db]<area><byte>.<bit>
			// PlcItemId		::=		item name in PLC or driver private namespace
			// nn          		::=		<Decimal number>
			// area				::=		'i' | 'q' | 'm'
			// type				::=		'b' | 'w' | 'd'
			// byte				::=		<Decimal number>
			// bit				::=		'0' | '1' | '2' | '3' | '4' | '5' | '6' | '7'
			Regex reg = new Regex("^(?(db(?<block>[0-9]+).)((?<area>d)b(?<block>[0-9]+).db(?([bwd])((?<type>[bwd])(?<byte>[0-9]+))|(x(?<byte>[0-9]+).(?<bit>[0-7]))))|((?<area>[iqm]{1})(?([bwd])((?<type>[bwd])(?<byte>[0-9]+))|((?<byte>[0-9]+).(?<bit>[0-7])))))", RegexOptions.IgnoreCase);	
			// Accepts either a data-block form, dbN.dbx<byte>.<bit> or dbN.db<type><byte>, or an
			// i, q or m area followed by <type><byte> or <byte>.<bit>. The match ignores case and
			// is anchored only at the start, so "DB5.DBW12" gives area D, block 5, type W and byte
			// 12.
			Match  m   = reg.Match(s);
			if( m.Success )
			{
				if (m.Groups["area"].Success)
				{
					m_areaType = PlcAreaType.FromString(m.Groups["area"].Value);
					if (m_areaType != null)
					{
						if (m_areaType.Equals(PlcAreaType.atMemory) || m_areaType.Equals(PlcAreaType.atDataBlock) || m_areaType.Equals(PlcAreaType.atInput) || m_areaType.Equals(PlcAreaType.atOutput))
						{
							areaTypeFlag = true;
						}
					}
					else
					{
						areaTypeFlag = false;
					}
				}
				// Only data blocks need a block number.
				if (m_areaType.Equals(PlcAreaType.atDataBlock))
				{
					if (m.Groups["block"].Success)
					{
						// Int16.Parse here and below throws for numbers above 32767, and the
						// constructor's catch turns that into an invalid item.
						m_dataBlock      = Int16.Parse(m.Groups["block"].Value);
						blockFlag = true;
					}
				}
				else
				{
					blockFlag = true;
				}
				
				dataTypeFlag = ValidateDataType(type,m.Groups["type"].Value);

				if (m.Groups["byte"].Success)
				{
					m_byteOffset     = Int16.Parse(m.Groups["byte"].Value);
					byteFlag = true;
				}
				// Only bool items take a bit number; all other types keep a bit offset of 0.
				if (type == typeof(bool))
				{
					if (m.Groups["bit"].Success)
					{
						m_bitOffset = Int16.Parse(m.Groups["bit"].Value);
						bitFlag = true;
					}
				}
				else
				{
					bitFlag = true;
				}
			}

			if (instFlag)
			{
				if (areaTypeFlag)
				{
					if (dataTypeFlag)
					{
						if (byteFlag)
						{
							if (bitFlag)
							{
								if (blockFlag)
								{
									if (m_updater != null)
									{
										m_isValid = true;
									}
								}
							}
						}
					}
				}
			}
		}
	}
}
