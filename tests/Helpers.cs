/*
 * Support shared by the tests. TestItem records what the PLC driver sends a client item and
 * answers the driver's requests, handing out a good value once per Set. Image gives each test its
 * own folder through PLCSIM_IMAGE_DIR and reads and writes single bytes of the files in it.
 * Wait.Until polls a condition until a deadline.
 */
using System;
using System.IO;
using System.Threading;
using GARRILIX.Plcsim;
using Xunit;

// The panel's controls and the driver keep static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GARRILIX.Tests
{
	/// <summary>
	/// A client item that keeps what the driver hands it, and hands out a value once after Set.
	/// </summary>
	class TestItem : DeviceItemUpdater
	{
		/// <summary>
		/// Instance, Path and Initial are what GetParameters reports to the driver.
		/// </summary>
		public int Instance = 1;
		public string Path;
		public object Initial;
		/// <summary>
		/// Uncertain until the first ServerToClient call.
		/// </summary>
		public PlcQuality Quality = PlcQuality.Uncertain;
		public object Value;
		public int Updates;
		/// <summary>
		/// Set by Set and cleared by the next ServerFromClient, so one Set yields one Good answer.
		/// </summary>
		private bool m_pending;

		public TestItem(string path, object initial) { Path = path; Initial = initial; }

		public override void GetParameters(out int plcInstance, out string plcPath, out object value)
		{
			plcInstance = Instance; plcPath = Path; value = Initial;
		}

		public override void ServerToClient(PlcQuality quality, object value)
		{
			Quality = quality; Value = value; Updates++;
		}

		/// <summary>
		/// Example: after Set(5) the first call gives Good and 5, the next gives Bad and 5.
		/// </summary>
		public override void ServerFromClient(out PlcQuality quality, out object value)
		{
			quality = m_pending ? PlcQuality.Good : PlcQuality.Bad;
			value = Initial;
			m_pending = false;
		}

		public void Set(object value) { Initial = value; m_pending = true; }

		/// <summary>
		/// Runs the base class's OnUpdateDeviceFromCache with the value and returns the quality it
		/// reports; Read does the same through OnUpdateCacheFromDevice.
		/// </summary>
		public PlcQuality Write(object value)
		{
			PlcQuality quality;
			OnUpdateDeviceFromCache(out quality, value);
			return quality;
		}

		public PlcQuality Read(out object value)
		{
			PlcQuality quality;
			OnUpdateCacheFromDevice(out quality, out value);
			return quality;
		}
	}

	/// <summary>
	/// A fresh image folder for the simulator stand-in, and reading/writing its files.
	/// </summary>
	class Image : IDisposable
	{
		public readonly string Folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "plcsim-test-" + Guid.NewGuid().ToString("N"));

		public Image()
		{
			Directory.CreateDirectory(Folder);
			// The variable is process-wide, so the newest Image decides the folder for every later
			// reader in this process.
			Environment.SetEnvironmentVariable("PLCSIM_IMAGE_DIR", Folder);
		}

		public string File(int instance, string area)
		{
			return System.IO.Path.Combine(Folder, "plcsim" + instance + "_" + area + ".bin");
		}

		public void Set(int instance, string area, int offset, params byte[] bytes)
		{
			// Creates the file if needed and writes the bytes at offset, growing the file when
			// offset lies past its end; sharing ReadWrite lets other open handles stay open.
			using (FileStream f = new FileStream(File(instance, area), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
			{
				f.Position = offset;
				f.Write(bytes, 0, bytes.Length);
			}
		}

		public byte Get(int instance, string area, int offset)
		{
			// A missing file, or an offset at or past the end, reads as 0.
			if (!System.IO.File.Exists(File(instance, area))) return 0;
			using (FileStream f = new FileStream(File(instance, area), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				f.Position = offset;
				int b = f.ReadByte();
				return (byte)(b < 0 ? 0 : b);
			}
		}

		public void Dispose()
		{
			// Delete errors are ignored, and PLCSIM_IMAGE_DIR still names the deleted folder.
			try { Directory.Delete(Folder, true); } catch { }
		}
	}

	static class Wait
	{
		/// <summary>
		/// Checks every 50 ms until the deadline, then once more, so a condition met right at the
		/// end still counts; the default wait is 8 s.
		/// </summary>
		public static bool Until(Func<bool> condition, int milliseconds = 8000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
			while (DateTime.Now < end)
			{
				if (condition()) return true;
				Thread.Sleep(50);
			}
			return condition();
		}
	}
}
