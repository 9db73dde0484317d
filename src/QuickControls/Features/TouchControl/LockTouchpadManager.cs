/*
 * Sends touchpad lock and gesture settings. It turns a TouchControls object into a model-specific
 * TOUCHPAD_LOCK message and hands it to the SPP manager.
 */
using Serilog;

using QuickControls.Connection.Communication;
using QuickControls.Entity;
using QuickControls.Features.ExtendedStatus;
using QuickControls.Features.Interfaces;
using QuickControls.Features.StatusUpdate;

using SPPMessageParser.SPPMessage;

namespace QuickControls.Features.TouchControl
{
    public class LockTouchPadManager
    {
        private IDeviceStateReceiver deviceStateReceiver;
        internal IDataParsingFinished dataParsingFinished;
        private GBSPPManager sppManager;

        public LockTouchPadManager(IDeviceStateReceiver deviceStateReceiver, GBSPPManager sppManager)
        {
            this.deviceStateReceiver = deviceStateReceiver;
            this.sppManager = sppManager;

            this.sppManager.ReceivedMessage += DidReceiveMessage;
        }

        private void DidReceiveMessage(GBSPPMessage message)
        {
        }

        /// <summary>
        /// The model decides between the one-byte and the seven-byte payload. A null touchControls
        /// yields no message, so nothing is sent.
        /// </summary>
        public void SendMessage(TouchControls touchControls, GBWearableDeviceType gBWearableDeviceType)
        {
            var convertor = new LockTouchpadConverter(touchControls);
            GBSPPMessage gBSPPMessage = convertor.ToMessage(gBWearableDeviceType);
            if (gBSPPMessage != null)
            {
                sppManager.SendMessage(gBSPPMessage);
            }
        }
    }
}
