/*
 * Caches one contiguous byte block of a PLC area, plus its data block number, covering every
 * PlcItem added to it. For most areas, Read fetches the block from a ProSim PLC in chunks and
 * pushes each item's value to its client. For the input area, Read instead pulls values from the
 * clients and writes them to the PLC. Items write through Write and read through CacheByte, both
 * using absolute byte offsets, while the cache itself is indexed from the start of the range.
 */
using System;
using System.Collections;
using GARRILIX.Plcsim;

namespace GARRILIX.Plcsim
{
	public class PlcRange: IDisposable
	{
		#region Member variables
		private PlcAreaType m_areaType;
		private int         m_byteOffset;
		private int         m_byteLength;
		private int         m_dataBlock;
		private ArrayList   m_itemList  = new ArrayList();
		private byte[]      m_cacheArray;

		private ProSim   m_parentPlc;
		private PlcQuality   m_quality  = PlcQuality.Bad_CommFailure;
		#endregion

		#region Properties
		public PlcQuality Quality { get { return m_quality; } }
		#endregion
		
		#region Class management
		public PlcRange(PlcItem item)
		{
			m_itemList.Add(item);
			item.AddToRange(this);
			m_areaType  = item.AreaType;
			m_byteOffset = item.ByteOffset;
			m_byteLength = item.ByteLength;
			m_dataBlock  = item.DataBlock;
			// The cache starts zeroed, and Reset marks it Bad_CommFailure until the first Read.
			m_cacheArray = new byte[m_byteLength];
			for(int i = 0; i < m_cacheArray.Length; i++)
			{
				m_cacheArray[i] = 0;
			}
			Reset();
		}

		public void Dispose()
		{
			foreach (PlcItem item in m_itemList)
			{
				item.Dispose();
			}
			m_itemList.RemoveRange(0, m_itemList.Count);
		}
		#endregion

		#region Item and cache management
		public bool AddItem(PlcItem item)
		{
			// Check if new item is in the same range
			if (!item.AreaType.Equals(m_areaType))
			{
				return (false);
			}

			if (item.AreaType.Equals(PlcAreaType.atDataBlock) && (item.DataBlock != m_dataBlock))
			{
				return (false);
			}
			// Add a new item to the tail of the list, update the cache
			int oldByteOffset = m_byteOffset;
			// The range grows to the union of both spans, including any gap between them: a range
			// at 10 of length 2 plus a 4-byte item at 14 becomes offset 10, length 8.
			m_byteOffset      = (m_byteOffset < item.ByteOffset ? m_byteOffset : item.ByteOffset);			// min offset of the two items
			m_byteLength     += (oldByteOffset - m_byteOffset);											// increase data block length by lower part
			int oldByteEnd = m_byteOffset + m_byteLength;
			int newByteEnd = (m_byteOffset + m_byteLength < item.ByteOffset + item.ByteLength? item.ByteOffset + item.ByteLength : m_byteOffset + m_byteLength);
			m_byteLength     += (newByteEnd - oldByteEnd);										// increase data block length by higher part
			m_itemList.Add(item);
			item.AddToRange(this);
			// The cache is reallocated and cleared, so cached data is lost until the next Read,
			// and Reset pushes bad quality to every client.
			m_cacheArray      = new byte[m_byteLength];
			for(int i = 0; i < m_cacheArray.Length; i++) 
			{
				m_cacheArray[i] = 0;
			}
			Reset();
			return (true);
		}
		
		public void Reset()
		{
			// Every client then receives Bad_CommFailure with a null value.
			m_quality = PlcQuality.Bad_CommFailure;
			foreach (PlcItem item in m_itemList)
			{
				item.ServerToClient();
			}
		}

		public void Read(ProSim plc)
		{
			bool result = true;
			// Input areas are not read from the PLC; their cache is filled by client writes
			// further below.
			if (!m_areaType.Equals(PlcAreaType.atInput))
			{
				object value = null;
				spscomcl.PointDataTypeConstants type = spscomcl.PointDataTypeConstants.S7_Byte;
				// Scan the cache in chunks of up to four bytes
				int scan   = m_byteLength;
				int offset = 0;
				while (scan > 0)
				{
					// Chunks are 4 bytes while at least 4 remain, and 2 bytes when 3 remain, so a
					// 7-byte range is read as 4, 2 and 1 bytes.
					int size = scan >= 4 ? 4 : scan == 3 ? 2 : scan;
					if (size == 1) type = spscomcl.PointDataTypeConstants.S7_Byte;
					if (size == 2) type = spscomcl.PointDataTypeConstants.S7_Word;
					if (size == 4) type = spscomcl.PointDataTypeConstants.S7_DoubleWord;
					if (m_areaType.Equals(PlcAreaType.atMemory))
					{
						if (!plc.ReadFlagValue((ushort)(m_byteOffset + offset), 0, type, ref value))
						{
							result = false;
							break;
						}
					}
					else if (m_areaType.Equals(PlcAreaType.atDataBlock))
					{
						if (!plc.ReadDataBlockValue((ushort)(m_dataBlock), (ushort)(m_byteOffset + offset), 0, type, ref value))
						{
							result = false;
							break;
						}
					}
					else if (m_areaType.Equals(PlcAreaType.atOutput))
					{
						if (!plc.ReadOutputPoint((ushort)(m_byteOffset + offset), 0, type, ref value))
						{
							result = false;
							break;
						}
					}

					// A returned value of a type UpdateCache does not handle marks the read as
					// failed, but the scan continues.
					if (! UpdateCache(offset, 0, value))
					{
						result = false;
					}
					offset += size;
					scan   -= size;
				}
			}

			if (result)
			{
				m_quality  = PlcQuality.Good;
			}
			else
			{
				m_quality  = PlcQuality.Bad;
			}
			// Write sends values to the PLC kept here, which only a successful Read sets.
			m_parentPlc = (result ? plc : null);
			
			if(!m_areaType.Equals(PlcAreaType.atInput))
			{
				foreach (PlcItem item in m_itemList)
				{
					item.ServerToClient();
				}
			}
			else
			{
				foreach (PlcItem item in m_itemList)
				{
					// For inputs, each client's value is written into the PLC and, through Write,
					// into the cache.
					item.ServerFromClient();
				}
			}
		}

		public void Write(int byteOffset, int bitOffset, ref object plcValue)
		{
			// byteOffset is absolute, and only input writes are mirrored into the cache, converted
			// to a range-relative offset.
			switch(m_areaType.ToChar())
			{
				case PlcAreaType.atMemory :
					m_parentPlc.WriteFlagValue(  (ushort)(byteOffset), (ushort)(bitOffset), ref plcValue);
					break;
				case PlcAreaType.atDataBlock :
					m_parentPlc.WriteDataBlockValue(m_dataBlock, (ushort)(byteOffset), (ushort)(bitOffset), ref plcValue);
					break;
				case PlcAreaType.atInput :
					m_parentPlc.WriteInputPoint( (ushort)(byteOffset), (ushort)(bitOffset), ref plcValue);
					UpdateCache(byteOffset - m_byteOffset, bitOffset, plcValue);
					break;
			}
		}

		public byte CacheByte(int byteOffset)
		{
			// Takes an absolute byte offset: offset 12 in a range starting at 10 reads cache index
			// 2.
			return m_cacheArray[byteOffset-m_byteOffset];
		}
		#endregion

		#region Private methods
		private bool UpdateCache(int byteOffset, int bitOffset, Object result)
		{
			// Stores a value big-endian at a range-relative offset; a bool sets or clears one bit,
			// and any type other than bool, byte, short or int returns false.
			if (typeof(System.Boolean).IsInstanceOfType(result))
			{
				if ((bool)result)
				{
					m_cacheArray[byteOffset] = (byte)(m_cacheArray[byteOffset] | (1 << bitOffset));
				}
				else
				{
					m_cacheArray[byteOffset] = (byte)(m_cacheArray[byteOffset] & ~(1 << bitOffset));
				}
				return true;
			}
			else if (typeof(System.Byte).IsInstanceOfType(result))
			{
				m_cacheArray[byteOffset] = (byte)result;
				return true;
			}
			else if (typeof(System.Int16).IsInstanceOfType(result))
			{
				// Short -2 is 65534 as an unsigned word, which gives the bytes 0xFF then 0xFE.
				UInt16 word = (ushort)((Int16)result);
				m_cacheArray[byteOffset + 1] = (byte)(word - ((word / 256) * 256));
				word = (ushort)(word / 256);
				m_cacheArray[byteOffset    ] = (byte)(word - ((word / 256) * 256));
				return true;
			}
			else if (typeof(System.Int32).IsInstanceOfType(result))
			{
				// The same split applies to 32 bits, so 0x01020304 becomes the bytes 1, 2, 3, 4.
				UInt32 dword = (uint)((Int32)result);
				m_cacheArray[byteOffset + 3] = (byte)(dword - ((dword / 256) * 256));
				dword = dword / 256;
				m_cacheArray[byteOffset + 2] = (byte)(dword - ((dword / 256) * 256));
				dword = dword / 256;
				m_cacheArray[byteOffset + 1] = (byte)(dword - ((dword / 256) * 256));
				dword = dword / 256;
				m_cacheArray[byteOffset    ] = (byte)(dword - ((dword / 256) * 256));
				return true;
			}
			return false;
		}
		#endregion
	}
}
