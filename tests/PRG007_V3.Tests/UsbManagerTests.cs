// UsbManager over the HIDusb stand-in (stubs/HIDInterface.cs): a command sent raises
// NewIncommingData with the reply the simulated interface/device computes; with no interface or no
// answer the retries run out and Fail is raised. The stand-in reads its PRG007_SIM_* environment
// variables when UsbManager constructs it, so the tests of this collection run one at a time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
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

        private static UsbManager ConnectedDevice(string device)
        {
            UsbManager usb = NewUsb("1", device);
            Exchange(usb, GetCommand(MtBusCommands.Interface_SetBaud, (byte)MtBusBaudRate.MTB_BAUD_9600));
            Exchange(usb, GetCommand(MtBusCommands.Interface_EnSerial));
            return usb;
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
        public void DeviceGetId_AfterBaudAndSerialEnable_GivesIdAndVersion()
        {
            UsbManager usb = ConnectedDevice("17,1,5");

            Assert.Equal(new byte[] { 0, 17, 1, 5 }, Exchange(usb, GetCommand(MtBusCommands.Device_GetID)));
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

        [Fact]
        public void BankWrite_ChangesWhatLaterReadsReturn()
        {
            UsbManager usb = ConnectedDevice("17,1,5");
            byte[] before = Exchange(usb, GetCommand(MtBusCommands.Device_EEpromBlockRead_ID_13, 6, 0x20));

            Exchange(usb, GetCommand(MtBusCommands.Device_EEpromBlockWrite_ID_14, 4, 0x21, new byte[] { 9, 8, 7, 6 }));
            byte[] after = Exchange(usb, GetCommand(MtBusCommands.Device_EEpromBlockRead_ID_13, 6, 0x20));

            Assert.All(before, b => Assert.NotEqual(0, b));
            Assert.Equal(new byte[] { before[0], 9, 8, 7, 6, before[5] }, after);
        }

        [Fact]
        public void ClearLog_EmptiesTheLogRecords()
        {
            UsbManager usb = ConnectedDevice("108,1,0");
            byte[] first = Exchange(usb, GetCommand(MtBusCommands.Device_EEreadLog_ID_121, (byte)0));

            Exchange(usb, GetCommand(MtBusCommands.Device_EEclearLog_ID_121));

            Assert.Equal(6, first.Length);
            Assert.NotEqual(0, first[4]);
            Assert.Equal(new byte[6], Exchange(usb, GetCommand(MtBusCommands.Device_EEreadLog_ID_121, (byte)0)));
            Assert.NotEqual(0, Exchange(usb, GetCommand(MtBusCommands.Device_EEreadReg_ID_121, (byte)0))[4]);
        }

        [Fact]
        public void CanUpload_WithTheHostCrc_IsAcceptedAndBecomesASelectableSlot()
        {
            UsbManager usb = ConnectedDevice("109,2,1");
            byte[][] lines = { Enumerable.Range(1, 16).Select(i => (byte)i).ToArray(), Enumerable.Range(40, 16).Select(i => (byte)i).ToArray() };
            ushort crc = 0xFFFF;

            Assert.Equal(new byte[] { 1 }, Exchange(usb, GetCommand(MtBusCommands.Device_Can_UnlockFlash_126, (byte)0x5A)));
            for (byte line = 0; line < lines.Length; line++)
            {
                Assert.Equal(new byte[] { 0, line, 1 }, Exchange(usb, GetCommand(MtBusCommands.Device_Fw_SendDataSlot_124, new byte[] { 0, line }, lines[line])));
                crc = new HexFile().CRC(lines[line], 0, lines[line].Length, crc);
            }
            Assert.Equal(new byte[] { 1 }, Exchange(usb, GetCommand(MtBusCommands.Device_Fw_VerifyCrc_127, crc)));
            Exchange(usb, GetCommand(MtBusCommands.Device_Can_NewSlotSetup_15, (byte)42, (byte)3));
            byte[] current = Exchange(usb, GetCommand(MtBusCommands.Device_Can_ActualSlot_Cfg_9, (byte)0));

            Assert.Equal(42, current[7]);
            Assert.Equal(3, current[2]);
            Assert.Equal(42, Exchange(usb, GetCommand(MtBusCommands.Device_Can_SlotId_Info_12, current[4]))[17]);
        }

        [Fact]
        public void BootRequest_SendsUnsolicitedBootFrames_AndGetIdShowsBootMode()
        {
            UsbManager usb = ConnectedDevice("17,1,5");
            Exchange(usb, GetCommand(MtBusCommands.Device_Boot_Request_120));
            List<byte[]> beacons = new List<byte[]>();
            EventHandler onData = (s, e) => { lock (beacons) beacons.Add(ParseMsg(usb.Read()).B5Bx_data); };
            usb.NewIncommingData += onData;
            Thread.Sleep(900);
            usb.NewIncommingData -= onData;

            Assert.Equal(2, beacons.Count);
            Assert.All(beacons, b => Assert.Equal(1, b[0]));
            Assert.Equal(0x81, Exchange(usb, GetCommand(MtBusCommands.Device_GetID))[2]);
        }

        [Fact]
        public void FirmwarePackets_WithTheHostCrc_PassTheCheck_ThenTheDeviceRunsItsApplication()
        {
            UsbManager usb = ConnectedDevice("108,3,4,boot");
            byte[] hexData = Encoding.ASCII.GetBytes("00112233445566778899AABBCCDDEEFF");
            ushort crc = new HexFile().CRC(hexData, 0, hexData.Length, 0xFFFF);

            // Device id 108 = 0x6C, sent as ASCII hex digits
            Assert.Equal(new byte[] { 1 }, Exchange(usb, GetCommand(MtBusCommands.Device_FW_CleanFlash_131, (byte)'6', (byte)'C')));
            Exchange(usb, GetCommand(MtBusCommands.Device_FW_Update_130, new byte[] { 0, 0x40, 0 }, hexData));
            Assert.Equal(new byte[] { 0 }, Exchange(usb, GetCommand(MtBusCommands.Device_Fw_VerifyCrc_127, (byte)(crc >> 8), (byte)~crc)));
            Assert.Equal(new byte[] { 1 }, Exchange(usb, GetCommand(MtBusCommands.Device_Fw_VerifyCrc_127, (byte)(crc >> 8), (byte)crc)));

            Assert.Equal(new byte[] { 0, 108, 3, 4 }, Exchange(usb, GetCommand(MtBusCommands.Device_GetID)));
        }
    }
}
