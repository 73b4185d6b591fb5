/*
 * Base class for a client-side item that exchanges values with a PlcItem through two delegate
 * events. A subclass supplies the item's PLC instance, address path and a sample value via
 * GetParameters, and receives or supplies values through ServerToClient and ServerFromClient.
 * Subscribe attaches the PlcItem's cache methods to the events and Unsubscribe detaches them.
 * Between those calls a subclass calls OnUpdateDeviceFromCache to write a value into the PLC and
 * OnUpdateCacheFromDevice to read the cached one.
 */
using System;
namespace GARRILIX.Plcsim
{
	public abstract class DeviceItemUpdater : IDeviceItemUpdater
	{
		#region Properties
		protected bool Subscribed { get { return m_subscribed; } }
		#endregion

		#region Events
		public delegate void UpdateDeviceFromCacheEventHandler   (out PlcQuality quality, object value);
		public delegate void UpdateCacheFromDeviceEventHandler   (out PlcQuality quality, out object value);

		public event UpdateDeviceFromCacheEventHandler UpdateDeviceFromCache
		{
			add { lock(this) { m_updateDeviceFromCache += value;}}
			remove { lock(this) { m_updateDeviceFromCache -= value; }}
		}

		public event UpdateCacheFromDeviceEventHandler UpdateCacheFromDevice
		{
			add { lock(this) { m_updateCacheFromDevice += value;}}
			remove { lock(this) { m_updateCacheFromDevice -= value; }}
		}
		#endregion

		// Public methods
		void IDeviceItemUpdater.Subscribe(IDeviceDriverUpdater updater)
		{
			// The delegates are kept in fields so that Unsubscribe can remove exactly the
			// instances added here.
			m_updateDeviceFromCacheEventHandler     = new UpdateDeviceFromCacheEventHandler(updater.UpdateDeviceFromCache);
			m_updateCacheFromDeviceEventHandler     = new UpdateCacheFromDeviceEventHandler(updater.UpdateCacheFromDevice);
			m_updateDeviceFromCache                += m_updateDeviceFromCacheEventHandler;
			m_updateCacheFromDevice                += m_updateCacheFromDeviceEventHandler;
			m_subscribed = true;
		}

		public abstract void GetParameters(out int plcInstance, out string plcPath, out object value);
		void IDeviceItemUpdater.Unsubscribe()
		{
			// Does nothing when not subscribed, so repeated calls are harmless.
			if (m_subscribed)
			{
				m_updateDeviceFromCache        -= m_updateDeviceFromCacheEventHandler;
				m_updateCacheFromDevice        -= m_updateCacheFromDeviceEventHandler;
				m_updateDeviceFromCacheEventHandler = null;
				m_updateCacheFromDeviceEventHandler = null;
				m_subscribed = false;
			}
		}
		public abstract void ServerToClient(PlcQuality quality, object value);
		public abstract void ServerFromClient(out PlcQuality quality, out object value);

		// Plcsim protected methods
		protected void OnUpdateDeviceFromCache(out PlcQuality quality, object value)
		{
			// This is what the caller gets when no handler is attached, for example before
			// Subscribe or after Unsubscribe; a subscribed item overwrites it with its range
			// quality.
			quality = PlcQuality.Bad_ConfigurationError;
			if (m_updateDeviceFromCache!=null)
			{
				m_updateDeviceFromCache(out quality, value);
			}
		}
		protected void OnUpdateCacheFromDevice(out PlcQuality quality, out object value) 
		{
			quality = PlcQuality.Bad_ConfigurationError;
			// With no handler attached, the caller gets null together with Bad_ConfigurationError.
			value = null;
			if (m_updateCacheFromDevice != null)
			{
				m_updateCacheFromDevice(out quality, out value);
			}
		}

		#region Member variables
		private UpdateDeviceFromCacheEventHandler m_updateDeviceFromCache;	
	
			private UpdateCacheFromDeviceEventHandler m_updateCacheFromDevice;

				private bool m_subscribed;
		private UpdateDeviceFromCacheEventHandler m_updateDeviceFromCacheEventHandler;
		private UpdateCacheFromDeviceEventHandler m_updateCacheFromDeviceEventHandler;
		#endregion
	}
}
