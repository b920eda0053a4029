/*
 * Event arguments for HPA3's MsgToGui event, holding the given interfMessage list and returning
 * that same list from Messages.
 */
using System;
using System.Collections.Generic;
using PRG007_V3.Devices;

namespace PRG007_V3.Devices
{
    public class MessageFromDevice : EventArgs
    {
        List<interfMessage> _DeviceMessages;

        public MessageFromDevice(List<interfMessage> deviceMessages)
        {
            _DeviceMessages = deviceMessages;
        }

        public List<interfMessage> Messages { get { return _DeviceMessages; } }
    }
}
