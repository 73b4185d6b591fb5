// STAND-IN: replaces the PLC simulator's COM library (spscomcl), a device's library that
// cannot be had here. It holds one process image per simulator instance (areas I, Q, M and each
// data block) in files of one folder, so another process can read and set it:
//   $PLCSIM_IMAGE_DIR/plcsim<instance>_<area>.bin   (area I, Q, M or DB<n>; default: <temp>/plcsim)
// Byte n of a file is byte n of the area; multi-byte values are big-endian as S7 stores them.
using System;
using System.IO;

namespace spscomcl
{
	public enum PointDataTypeConstants
	{
		S7_Byte,
		S7_Word,
		S7_DoubleWord
	}

	public enum ScanModeConstants
	{
		ContinuousScan
	}

	public delegate void ConnectionErrorEventHandler(string ControlEngine, int Error);
	public delegate void ScanModeChangedEventHandler(string NewState);

	public class S7ProSimClass
	{
		private const int E_FAIL = unchecked((int)0x80004005);

		private int m_instance = 0;

		public event ConnectionErrorEventHandler ConnectionError;
		public event ScanModeChangedEventHandler ScanModeChanged;

		public static string ImageFolder
		{
			get
			{
				string folder = Environment.GetEnvironmentVariable("PLCSIM_IMAGE_DIR");
				return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "plcsim") : folder;
			}
		}

		/// <summary>
		/// Throws when the image folder cannot be made.
		/// </summary>
		public void Connect(int instance)
		{
			Directory.CreateDirectory(ImageFolder);
			m_instance = instance;
		}

		public void Disconnect()
		{
			m_instance = 0;
		}

		public void SetScanMode(ScanModeConstants mode)
		{
			if (ScanModeChanged != null)
				ScanModeChanged(mode.ToString());
		}

		public void ReadFlagValue(int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("M", byteIndex, dataType);
		}

		public void WriteFlagValue(int byteIndex, int bitIndex, ref object pData)
		{
			Write("M", byteIndex, bitIndex, pData);
		}

		public void ReadDataBlockValue(int blockNum, int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("DB" + blockNum, byteIndex, dataType);
		}

		public void WriteDataBlockValue(int blockNum, int byteIndex, int bitIndex, ref object pData)
		{
			Write("DB" + blockNum, byteIndex, bitIndex, pData);
		}

		public void WriteInputPoint(int byteIndex, int bitIndex, ref object pData)
		{
			Write("I", byteIndex, bitIndex, pData);
		}

		public void ReadOutputPoint(int byteIndex, int bitIndex, PointDataTypeConstants dataType, ref object pData)
		{
			pData = Read("Q", byteIndex, dataType);
		}

		private object Read(string area, int byteIndex, PointDataTypeConstants dataType)
		{
			int length = dataType == PointDataTypeConstants.S7_Byte ? 1 : dataType == PointDataTypeConstants.S7_Word ? 2 : 4;
			byte[] bytes = new byte[length];
			using (FileStream file = Open(area))
			{
				// Bytes past the end of the file read as 0.
				file.Position = byteIndex;
				int read = 0;
				while (read < length)
				{
					int count = file.Read(bytes, read, length - read);
					if (count == 0) break;
					read += count;
				}
			}
			if (length == 1) return bytes[0];
			if (length == 2) return (short)((bytes[0] << 8) | bytes[1]);
			return (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
		}

		private void Write(string area, int byteIndex, int bitIndex, object value)
		{
			using (FileStream file = Open(area))
			{
				byte[] bytes;
				if (value is bool)
				{
					file.Position = byteIndex;
					int old = file.ReadByte();
					byte b = (byte)(old < 0 ? 0 : old);
					b = (bool)value ? (byte)(b | (1 << bitIndex)) : (byte)(b & ~(1 << bitIndex));
					bytes = new byte[] { b };
				}
				else if (value is byte)
					bytes = new byte[] { (byte)value };
				else if (value is short)
					bytes = new byte[] { (byte)((short)value >> 8), (byte)(short)value };
				else if (value is int)
					bytes = new byte[] { (byte)((int)value >> 24), (byte)((int)value >> 16), (byte)((int)value >> 8), (byte)(int)value };
				else
					throw new ArgumentException("Unsupported value type " + value.GetType());
				file.Position = byteIndex;
				file.Write(bytes, 0, bytes.Length);
			}
		}

		private FileStream Open(string area)
		{
			if (m_instance < 1)
			{
				RaiseConnectionError();
				throw new InvalidOperationException("Not connected");
			}
			try
			{
				return new FileStream(Path.Combine(ImageFolder, "plcsim" + m_instance + "_" + area + ".bin"),
					FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
			}
			catch
			{
				RaiseConnectionError();
				throw;
			}
		}

		private void RaiseConnectionError()
		{
			if (ConnectionError != null)
				ConnectionError("PLCSIM" + m_instance, E_FAIL);
		}
	}
}
