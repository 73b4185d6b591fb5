/*
 * Wraps a single PLC memory-area letter (input, output, memory or data block) so it can be
 * compared with another area or with a raw letter, and used as a hashtable key.
 */
using System;

namespace GARRILIX.Plcsim
{
	public class PlcAreaType
	{
		public const char atInput  = 'I';
		public const char atOutput = 'Q';
		public const char atMemory = 'M';
		public const char atDataBlock = 'D';
		
		private char m_areaType;

		public PlcAreaType()
		{
		}

		// For use in hashtables
		public override int GetHashCode()
		{
			return m_areaType.GetHashCode();
		}

		// For comparison and use in hashtables
		public override bool Equals(object obj)
		{
			if (obj == null) return false;
			return ((obj is PlcAreaType)&&(m_areaType == ((PlcAreaType)obj).m_areaType));
		}

		public bool Equals(char type)
		{
			return (m_areaType == type);
		}

		public override string ToString()
		{
			return m_areaType.ToString();
		}

		public char ToChar()
		{
			return m_areaType;
		}

		public static PlcAreaType FromString(string s)
		{
			PlcAreaType areaType = new PlcAreaType();
			// Only the first character counts, upper-cased, so "db12" gives 'D' and "m3" gives
			// 'M'; any other first letter yields null.
			char[] prefix = s.ToUpper().ToCharArray(0,1);
			if ((prefix[0] == atInput)||(prefix[0] == atOutput)||(prefix[0] == atMemory)||(prefix[0] == atDataBlock))
			{
				areaType.m_areaType = prefix[0];
				return areaType;
			}
			return null;
		}
	}
}
