/*
 * Implemented by controls that report a runnable count and respond to runtime start and stop.
 */
namespace GARRILIX.SimPanel.GUI.Controls.Base
{
    internal interface IControlRunnable
    {
        int RunnableControlsCount { get; }
        void RuntimeStart();
        void RuntimeStop();
    }
}
