namespace GARRILIX.Plcsim
{
	/// <summary>
	/// Quality of an item's value, as the codes of qualityBits.
	/// </summary>
	public enum PlcQuality : int
	{
		Good                   = (int)qualityBits.good,
		Bad                    = (int)qualityBits.bad,
		Bad_ConfigurationError = (int)qualityBits.badConfigurationError,
		Bad_CommFailure        = (int)qualityBits.badCommFailure,
		Uncertain              = (int)qualityBits.uncertain
	}
}
