namespace GARRILIX.Plcsim
{
	using System;

	//=========================================================================
	//  Defines the restricts on the quality field.
	//=========================================================================

	public enum qualityMasks : int
	{
		/// <summary>
		/// The high six bits hold the quality status and the low two bits hold the limit state.
		/// </summary>
		qualityMask = 0xFC,
		limitMask	= 0x03,
		/// <summary>
		/// The vendor mask keeps the limit bits and everything above the low byte, leaving out the
		/// quality bits.
		/// </summary>
		vendorMask	= unchecked((int)0xFFFFFF03)
	}
    
	//=========================================================================
	//  Defines the limit bits in the quality field.
	//=========================================================================

	public enum limitBits : int
	{
		/// <summary>
		/// The limit values occupy only the two bits of limitMask and are combined with a quality
		/// value by OR.
		/// </summary>
		none     = 0x00,
		low      = 0x01,
		high     = 0x02,
		constant = 0x03
	}
    
	//=========================================================================
	//  Defines the values for the quality field.
	//=========================================================================

	[Flags]
	public enum qualityBits : int
	{
		/// <summary>
		/// These values are codes within the quality bits, not independent flags. Example: good
		/// with limit high is 0xC0 | 0x02 = 0xC2.
		/// </summary>
		good                  = 0xC0,
		goodLocalOverride     = 0xD8,
		bad                   = 0x00,
		badConfigurationError = 0x04,
		badNotConnected       = 0x08,
		badDeviceFailure      = 0x0C,
		badSensorFailure      = 0x10,
		badLastKnownValue     = 0x14,
		badCommFailure        = 0x18,
		badOutOfService       = 0x1C,
		badWaitingForInitialData = 0x20,
		/// <summary>
		/// The top two bits select good, uncertain or bad, and the bits below them give the
		/// substatus.
		/// </summary>
		uncertain               = 0x40,
		uncertainLastUsableValue  =0x44,
		uncertainSensorNotAccurate = 0x50,
		uncertainEUExceeded = 0x54,
		uncertainSubNormal  = 0x58
	}
    
	//=========================================================================
	//  The interface used by a PLC to receive update calls.
	//  
	//  The PLC code must implement this interface and pass an instance
	//  on subscribe.
	//=========================================================================

	public interface IDeviceDriverUpdater
	{
		/// <summary>
		/// The first method fills the server cache from the device; the second writes a cache value
		/// to the device and reports the resulting quality.
		/// </summary>
		void UpdateCacheFromDevice(out PlcQuality quality, out object value);
		void UpdateDeviceFromCache(out PlcQuality quality, object value);
	}
    
	//=========================================================================
	//  Defines the methods by a PLC object that supports data change subscriptions.
	// 
	//  This interface would be implemented in the PLC code.
	//=========================================================================

	public interface IDeviceItemUpdater
	{
		/// <summary>
		/// The instance number returned here is what groups items onto one simulator connection.
		/// </summary>
		void GetParameters(out int plcInstance, out string plcPath, out object value);
		void Subscribe(IDeviceDriverUpdater updater);
		void Unsubscribe();
		void ServerToClient(PlcQuality quality, object value);
		void ServerFromClient(out PlcQuality quality, out object value);
	}
}
