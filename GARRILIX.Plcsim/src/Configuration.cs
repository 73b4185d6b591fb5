namespace GARRILIX.Plcsim
{
	//=========================================================================
	//  The driver core version should be changed to the current core version
	//  supported by the driver.  Previous versions of the core software
	//  will ignore property values that were not defined when they were written
	//  and fail to start if the property is marked as required.
	//=========================================================================

	internal static class Configuration
	{
		//===========================================================================      
		//  The major/minor version of the core software supported by this driver.
		//===========================================================================    

		public const int CoreMajorVersion = 1;
		/// <summary>
		/// Together with the major version this is the core version checked by the core software;
		/// raise it only when the driver relies on newer core properties.
		/// </summary>
		public const int CoreMinorVersion = 5;

		//===========================================================================      
		//  These properties parameterize the driver and control the capabilities
		//  that are published by the default version of the OpcModel class.
		//===========================================================================    

		public const int MaxUpdateRate = 1000;           // maximum mSecs per update.
		/// <summary>
		/// These bounds set the default update window in milliseconds; an instance can only narrow
		/// it.
		/// </summary>
		public const int MinUpdateRate = 10;             // minimum mSecs per update.
		/// <summary>
		/// Zero is passed through as the item limit; this file gives it no other meaning.
		/// </summary>
		public const int MaxItems = 0;					 // limits the number of nodes.
		public const bool SupportArrays = true;          // reading and writing arrays
		public const bool SupportFlagArea = true;        
		public const bool SupportDataBlockArea = true;   
		public const bool SupportInputArea = true;       
		public const bool SupportOutputArea = true;      
	}
}
