/*
 * Runs four client items against simulator instance 1 through the driver. Each Item supplies its
 * address and start value through GetParameters, prints every value the driver reports in
 * ServerToClient, and offers a pending value through ServerFromClient. Main wraps the items for
 * the driver, waits, writes MW10 directly, then queues I0.0 for the next handoff before disposing
 * the driver.
 */
using System;
using System.Collections;
using System.Threading;
using GARRILIX.Plcsim;

namespace GARRILIX.Plcsim.Example
{
	/// <summary>
	/// One client item: an address on simulator instance 1 and the value the driver last handed
	/// it.
	/// </summary>
	class Item : DeviceItemUpdater
	{
		private string m_path;
		private object m_value;
		/// <summary>
		/// Starting true makes ServerFromClient report Bad, with nothing new to hand over, until
		/// Set queues a value.
		/// </summary>
		private bool m_written = true;

		public Item(string path, object value)
		{
			m_path = path;
			m_value = value;
		}

		public override void GetParameters(out int plcInstance, out string plcPath, out object value)
		{
			plcInstance = 1;
			plcPath = m_path;
			value = m_value;
		}

		public override void ServerToClient(PlcQuality quality, object value)
		{
			Console.WriteLine("{0,-10} {1,-24} {2}", m_path, quality, value);
		}

		public override void ServerFromClient(out PlcQuality quality, out object value)
		{
			// The value is handed to the simulator once after each change.
			quality = m_written ? PlcQuality.Bad : PlcQuality.Good;
			value = m_value;
			m_written = true;
		}

		public void Set(object value)
		{
			m_value = value;
			// Clearing the flag makes the next ServerFromClient return Good with this value, and
			// only that one call.
			m_written = false;
		}

		public PlcQuality Write(object value)
		{
			PlcQuality quality;
			OnUpdateDeviceFromCache(out quality, value);
			return quality;
		}
	}

	static class Program
	{
		static void Main()
		{
			Item word = new Item("MW10", (short)0);
			Item real = new Item("DB1.DBD4", 0.0f);
			Item input = new Item("I0.0", false);
			Item output = new Item("Q0.0", false);

			PlcDriver driver = new PlcDriver();
			ArrayList items = new ArrayList();
			foreach (Item item in new Item[] { word, real, input, output })
				items.Add(new PlcItem(item));
			driver.Initialize(items, 100, 200);

			Thread.Sleep(3000);
			Console.WriteLine("write MW10 = 1234: " + word.Write((short)1234));
			input.Set(true);
			Console.WriteLine("set I0.0 = true");
			Thread.Sleep(1000);

			driver.Dispose();
		}
	}
}
