// UsbManager over the HIDusb stand-in (stubs/HIDInterface.cs): a command sent raises
// NewIncommingData with the reply the simulated interface/device computes; with no interface or no
// answer the retries run out and Fail is raised. The stand-in reads its PRG007_SIM_* environment
// variables when UsbManager constructs it, so the tests of this collection run one at a time.
using System;
using System.Threading;
using Xunit;
using static PRG007_V3.MtBusCmd;

namespace PRG007_V3.Tests
{
    [Collection("HIDusb stand-in")]
    public class UsbManagerTests : IDisposable
    {
        private static readonly string[] SimVariables =
            { "PRG007_SIM_INTERFACE", "PRG007_SIM_DEVICE", "PRG007_SIM_BAUD", "PRG007_SIM_AUX", "PRG007_SIM_LOG" };

        public void Dispose()
        {
            foreach (string name in SimVariables)
                Environment.SetEnvironmentVariable(name, null);
        }

        private static UsbManager NewUsb(string iface, string device, string baud = null)
        {
            Environment.SetEnvironmentVariable("PRG007_SIM_INTERFACE", iface);
            Environment.SetEnvironmentVariable("PRG007_SIM_DEVICE", device);
            Environment.SetEnvironmentVariable("PRG007_SIM_BAUD", baud);
            return new UsbManager(50, 1, 2);
        }

        /// <summary>
        /// Sends one frame and returns the data of the report announced by NewIncommingData, or
        /// null when none comes.
        /// </summary>
        private static byte[] Exchange(UsbManager usb, byte[] frame)
        {
            byte[] raw = null;
            ManualResetEventSlim got = new ManualResetEventSlim();
            EventHandler onData = (s, e) => { raw = usb.Read(); got.Set(); };
            usb.NewIncommingData += onData;
            try
            {
                Assert.True(usb.Send(frame));
                if (!got.Wait(1000))
                    return null;
                MtBusCmdStruct msg = ParseMsg(raw);
                Assert.True(msg.IsValid);
                return msg.B5Bx_data;
            }
            finally
            {
                usb.NewIncommingData -= onData;
            }
        }

        [Fact]
        public void InterfaceGetId_ReplyRaisesNewIncommingData()
        {
            UsbManager usb = NewUsb("2.3", null);

            Assert.True(usb.IsConnected);
            Assert.Equal(new byte[] { 0, 1, 2, 3 }, Exchange(usb, GetCommand(MtBusCommands.Interface_GetID)));
            Assert.False(usb.IsBusy);
        }

        [Fact]
        public void DeviceAtAnotherBaud_DoesNotAnswer_AndRetriesEndInFail()
        {
            UsbManager usb = NewUsb("1", "17,1,5", "1200");
            Exchange(usb, GetCommand(MtBusCommands.Interface_SetBaud, (byte)MtBusBaudRate.MTB_BAUD_9600));
            Exchange(usb, GetCommand(MtBusCommands.Interface_EnSerial));
            int retries = 0;
            ManualResetEventSlim failed = new ManualResetEventSlim();
            usb.Retry += (s, e) => retries++;
            usb.Fail += (s, e) => failed.Set();
            usb.EnableRetryTimer(true);

            Assert.Null(Exchange(usb, GetCommand(MtBusCommands.Device_GetID)));
            Assert.True(failed.Wait(3000));
            Assert.Equal(2, retries);
            Assert.False(usb.IsBusy);
        }

        [Fact]
        public void NoInterface_IsNotConnected_AndSendEndsInFail()
        {
            UsbManager usb = NewUsb(null, "17,1,5");
            ManualResetEventSlim failed = new ManualResetEventSlim();
            usb.Fail += (s, e) => failed.Set();
            usb.EnableRetryTimer(true);

            Assert.False(usb.IsConnected);
            Assert.True(usb.Send(GetCommand(MtBusCommands.Interface_GetID)));
            Assert.True(failed.Wait(3000));
        }
    }
}

