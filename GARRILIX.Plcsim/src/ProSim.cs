/*
 * Keeps one S7ProSim COM connection per PLC instance number, holding that instance's items in a
 * PlcImage and reading its ranges from a background pool thread. Each read and write runs under
 * lock(this), fails at once while the PS_E_POWEROFF latch is set, and on any exception disconnects
 * and sets that latch. LifeBeat then sees the lost connection and reconnects. PlcDriver groups
 * valid items by offering each to the existing ProSim instances before creating a new one, and
 * Dispose sets m_disposing so the update loop ends on its next beat.
 */
namespace GARRILIX.Plcsim
{
	using System;
	using System.Runtime.InteropServices;
	using System.Collections;
	using System.Threading;

	//=========================================================================
	//=========================================================================

	public partial class ProSim : IDisposable
	{
		// Constructor/Destructor
		public ProSim(PlcItem item, int min, int max)
		{
			m_instanceNumber = item.PlcInstance;
			m_plcImage = new PlcImage();
			m_plcImage.AddItem(item);

			// The arguments can only narrow the configured range, never widen it: min 5 and max
			// 2000 leave 10 and 1000, while min 50 and max 500 give 50 and 500.
			if (min > m_updateMin)
			{
				m_updateMin = min;
			}

			if (max < m_updateMax)
			{
				m_updateMax = max;
			}

			// The loop starts as soon as the object is built, but nothing connects here; the first
			// LifeBeat does that.
			ThreadPool.QueueUserWorkItem(new WaitCallback(OnUpdate));		
		}

		public void Dispose()
		{
			// m_disposing is set before disconnecting, so ProSimDisconnect releases the COM object
			// instead of resetting ranges, and the next LifeBeat ends the loop.
			lock (this)
			{
				m_disposing = true;
				ProSimDisconnect();
				m_plcImage.Dispose();
			}
		}

		//=====================================================================
		// Public Methods

		public bool AddItem(PlcItem item)
		{
			// Items for another instance number are refused, so PlcDriver moves on to the next
			// ProSim; otherwise PlcImage.AddItem decides.
			return item.PlcInstance == m_instanceNumber && m_plcImage.AddItem(item);
		}

		public bool ReadFlagValue(
			int byteIndex,
			int bitIndex,
			spscomcl.PointDataTypeConstants dataType,
			ref object pData)
		{
			lock (this)
			{
				// PS_E_POWEROFF acts as a latch: while it is set, no COM call is made until
				// ProSimConnect clears it.
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				// The error is cleared first, so any error stored by ConnectionError during the
				// call makes this method return false.
				m_prosimError = 0;

				try
				{
					m_prosim.ReadFlagValue(byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					// Any exception disconnects the COM object; LifeBeat sees the lost connection
					// and reconnects.
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		public bool WriteFlagValue(
			int byteIndex,
			int bitIndex,
			ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;

				try
				{
					m_prosim.WriteFlagValue(byteIndex, bitIndex, ref pData);
				}
				catch
				{
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		public bool ReadDataBlockValue(
			int blockNum,
			int byteIndex,
			int bitIndex,
			spscomcl.PointDataTypeConstants dataType,
			ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;

				try
				{
					m_prosim.ReadDataBlockValue(blockNum, byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		public bool WriteDataBlockValue(
			int blockNum,
			int byteIndex,
			int bitIndex,
			ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;

				try
				{
					m_prosim.WriteDataBlockValue(blockNum, byteIndex, bitIndex, ref pData);
				}
				catch
				{
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		public bool WriteInputPoint(
			int byteIndex,
			int bitIndex,
			ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;

				try
				{
					m_prosim.WriteInputPoint(byteIndex, bitIndex, ref pData);
				}
				catch
				{
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		public bool ReadOutputPoint(
			int byteIndex,
			int bitIndex,
			spscomcl.PointDataTypeConstants dataType,
			ref object pData)
		{
			lock (this)
			{
				if (m_prosimError == PS_E_POWEROFF)
				{
					return false;
				}

				m_prosimError = 0;

				try
				{
					m_prosim.ReadOutputPoint(byteIndex, bitIndex, dataType, ref pData);
				}
				catch
				{
					ProSimDisconnect();
					m_prosimError = PS_E_POWEROFF;
				}

				return m_prosimError == 0;
			}
		}

		// Private Members
		private const int E_FAIL          = unchecked((int)(0x80004005));
		private const int E_ACCESSDENIED  = unchecked((int)(0x80070005));

		private const int PS_E_BADBYTENDX        = unchecked((int)(0x80040201));
		private const int PS_E_BADBYTECOUNT      = unchecked((int)(0x80040202));
		private const int PS_E_READFAILED        = unchecked((int)(0x80040203));
		private const int PS_E_BADTYPE           = unchecked((int)(0x80040206));
		private const int PS_E_PLCNOTRUNNING     = unchecked((int)(0x8004020E));
		private const int PS_E_NOTCONNECTED      = unchecked((int)(0x80040211));
		private const int PS_E_POWEROFF			 = unchecked((int)(0x80040212));
		
		private void m_prosim_ConnectionError(
			System.String ControlEngine,
			System.Int32 Error)
		{
			// Once the latch is set, later errors do not overwrite it.
			if (m_prosimError == PS_E_POWEROFF)
			{
				return;
			}

			// These codes are treated as a lost connection and folded into PS_E_POWEROFF. Any
			// other code is stored as is and fails the current call, but it does not lead to a
			// reconnect.
			if (Error == PS_E_PLCNOTRUNNING ||
				Error == PS_E_NOTCONNECTED ||
				Error == PS_E_POWEROFF ||
				Error == E_FAIL             ||
				Error == E_ACCESSDENIED)
			{
				m_prosimError = PS_E_POWEROFF;
			}
			else
			{
				m_prosimError = Error;
			}
		}

		private void m_prosim_ScanModeChanged(System.String NewState)
		{
			// This is the only place m_isConnected becomes true, whatever scan state is reported.
			m_isConnected = true;
		}

		private void ProSimDisconnect()
		{
			lock (this)
			{
				try
				{
					m_prosim.Disconnect();

					// When not disposing, the COM object is kept for the next connect and every
					// range in the image is reset.
					if (m_disposing)
					{
						Marshal.FinalReleaseComObject(m_prosim);
						m_prosim = null;
					}
					else
					{
						foreach (PlcRange range in m_plcImage.RangeList)
						{
							range.Reset();
						}
					}
				}
				catch
				{
					// If Disconnect throws, the object is dropped so that ProSimConnect builds a
					// new one.
					m_prosim = null;
				}

				m_isConnected = false;
			}
		}

		/// <summary>
		/// Connected is set by the scan mode report that continuous scan raises; a failed connect
		/// drops the object so the next beat starts over.
		/// </summary>
		private void ProSimConnect()
		{
			lock (this)
			{
				try
				{
					// Handlers are attached only when the object is created, so reconnecting an
					// existing object does not subscribe them twice.
					if (m_prosim == null)
					{
						m_prosim = new spscomcl.S7ProSimClass();
						m_prosim.ConnectionError += new spscomcl.ConnectionErrorEventHandler(m_prosim_ConnectionError);
						m_prosim.ScanModeChanged += new spscomcl.ScanModeChangedEventHandler(m_prosim_ScanModeChanged);
					}

					// Clearing the error here releases the latch so reads and writes can run
					// again.
					m_prosimError = 0;
					m_prosim.Connect(m_instanceNumber);
					m_prosim.SetScanMode(spscomcl.ScanModeConstants.ContinuousScan);
				}
				catch
				{
					m_prosim = null;
				}
			}
		}

		private bool LifeBeat()
		{
			lock (this)
			{
				if (m_disposing)
				{
					Thread.CurrentThread.Abort();
					return false; 
				}

				// With the latch set while still marked connected, this beat only disconnects;
				// since m_isConnected is then false, the next beat reconnects.
				if (m_prosimError == PS_E_POWEROFF && m_isConnected)
				{
					ProSimDisconnect();
					Thread.Sleep(2000);
					return false;
				}

        		// Each beat that connects or disconnects returns false, so ranges are read only on
        		// a beat that finds the link up and the latch clear.
        		if (m_prosim == null || !m_isConnected)
                { 
					ProSimConnect();
					Thread.Sleep(2000);  // sleep till ProSim has stabilized
					return false;
				}

				return m_isConnected; 
			}
		}

		private void OnUpdate(object stateInfo)
		{
			int elapsed = 0;

			while (true)
			{
				// The maximum period is split across the ranges so each is read about once per
				// period: 1000 ms over 4 ranges gives 250 ms. With 200 ranges this gives 5, which
				// is then raised to the 10 ms minimum.
				int minSleep = m_updateMax / (m_plcImage.RangeList.Count > 0 ? m_plcImage.RangeList.Count : 1);

				if (minSleep < m_updateMin)
				{
					minSleep = m_updateMin;
				}

				// elapsed holds the last iteration's duration. With minSleep 250 and a 40 ms scan,
				// the sleep is 210 ms; a scan of 250 ms or longer gets the full 250.
				Thread.Sleep((elapsed > 0 && elapsed < minSleep) ? minSleep-elapsed : minSleep);

				// this is the start of the current loop;
				// after a scan the time spent is subtracted from the next sleep

				elapsed = Environment.TickCount;

				if (LifeBeat())
				{
					PlcRange range = null;

					// Only one range is read per iteration.
					if (m_plcImage.RangeNext(out range))
					{
						lock (this)
						{
							// The lock is held for the whole range read, so calls from other
							// threads cannot interleave with it.
							range.Read(this);
						}
					}
				}

				elapsed = Environment.TickCount - elapsed;
			}
		}

		//
		//  ProSim plc data
		//

		private int m_updateMin = Configuration.MinUpdateRate;
		private int m_updateMax = Configuration.MaxUpdateRate;

		private bool m_disposing = false;
		private bool m_isConnected = false;
		private int m_prosimError = 0;
		private spscomcl.S7ProSimClass m_prosim = null;
		private PlcImage m_plcImage = null;
		private int m_instanceNumber = 0;
	}

	//=========================================================================
	//=========================================================================

	public class PlcDriver : IDisposable
	{
		// Private Members
		private ArrayList m_plcList = new ArrayList();

		// Constructor/Destructor
		public PlcDriver()
		{
		}

		public void Initialize(ArrayList itemList, int min, int max)
		{
			// Invalid items are skipped. Each valid item goes to the first ProSim that accepts it;
			// otherwise a new ProSim, with its own update thread, is created using min and max.
			foreach (PlcItem item in itemList)
			{
				if (!item.IsValid)
				{
					continue;
				}

				bool isAdded = false;

				foreach (ProSim prosim in m_plcList)
				{
					if (prosim.AddItem(item))
					{
						isAdded = true;
						break;
					}
				}

				if (!isAdded)
				{
					m_plcList.Add(new ProSim(item, min, max));
				}
			}
		}

		public void Dispose()
		{
			foreach (ProSim prosim in m_plcList)
			{
				prosim.Dispose();
			}

			// Emptying the list means a later Initialize builds fresh ProSim instances instead of
			// reusing disposed ones.
			m_plcList.RemoveRange(0, m_plcList.Count);
		}
	}
}
