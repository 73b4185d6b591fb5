/*
 * Pushes a light state to an output and updates the inputs.
 */
namespace GARRILIX.SimPanel.PLC
{
    internal interface ISignalUpdater
    {
        void SetOutput(bool light);
        void SetInputs();
    }
}
