/*
 * Internal callback that is told which device type a finished parse found.
 */
using QuickControls.Entity;

namespace QuickControls.Features.ExtendedStatus
{
    internal interface IDataParsingFinished
    {
        void DidFinishParsingData(GBWearableDeviceType deviceType);
    }
}
