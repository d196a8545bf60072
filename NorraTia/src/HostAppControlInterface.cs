/*
 * Being internal, this callback contract is visible only inside its assembly.
 */
namespace NorraTia
{
    internal interface HostAppControlInterface
    {
        void ProcessDllData(DLLData data);
        void BoardPowerStatusChanged(bool isSPIenable, bool isM0Enable, bool issavestatus);
    }
}
