/*
 * Modes the application can be launched in; Unknown is the default value.
 */
namespace GARRILIX.SimPanel
{
	internal enum LaunchType
	{
		Unknown,
		Registration,
		Com,
		Runtime,
        Edit
	}
}
