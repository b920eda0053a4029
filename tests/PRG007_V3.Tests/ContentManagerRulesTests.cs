// Rules of the content manager's own data: the pending USB actions, the USB exchange holder, the
// state changes, the interface version check, and the firmware file handling (HexFile, CRC,
// FwUpdateStruct). The content manager keeps all of this in private statics, reached here by
// reflection; the checks that log through the GUI build it the way Init_GUI does (X display needed).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

// Every test class of this assembly works on the program's process-wide statics (ContentManager,
// SystemCfg), so no two may run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PRG007_V3.Tests
{
    /// <summary>
    /// Checks the content manager's own bookkeeping without a device: the pending-action flags that
    /// gate a USB request and its reply, and the CmUsbData holder. It also covers session resets,
    /// state changes, the interface version gate and Intel HEX firmware parsing with its CRC.
    /// Private nested types, statics and methods are reached through the reflection helpers at the
    /// end. Every test starts and ends with a fresh _CmData, so no state passes between tests.
    /// Tests that log through the GUI call CreateGui, which points SystemCfg at a scratch folder
    /// and builds the GuiManager; Dispose disposes it, restores the folders and deletes the scratch
    /// tree.
    /// </summary>
    [Collection("ContentManager statics")]
    public class ContentManagerRulesTests : IDisposable
    {
        /// <summary>
        /// Finds private statics of ContentManager and SystemCfg.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
        /// <summary>
        /// Finds instance members of any visibility, for the properties read from pending-action
        /// objects.
        /// </summary>
        private const BindingFlags Members = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Private nested types, created with Activator because they cannot be named here.
        /// </summary>
        private static readonly Type CmDataType = typeof(ContentManager).GetNestedType("contentManagerData", BindingFlags.NonPublic);
        private static readonly Type PendingType = typeof(ContentManager).GetNestedType("PendingActions", BindingFlags.NonPublic);

        /// <summary>
        /// The SystemCfg fields that CreateGui redirects and Dispose puts back, in the same order
        /// as _SystemCfgSaved.
        /// </summary>
        private static readonly string[] SystemCfgFolders = { "_PrivateExternFilePath", "_DesktopPath", "_ApplicationRootPath" };

        /// <summary>
        /// Scratch folder of the test; null when none was created.
        /// </summary>
        private string _Root;
        /// <summary>
        /// Original SystemCfg folder values, set only by CreateGui.
        /// </summary>
        private object[] _SystemCfgSaved;

        public ContentManagerRulesTests()
        {
            // Every test starts from the never-constructed session data the program starts with.
            SetStatic("_CmData", Activator.CreateInstance(CmDataType));
            SetStatic("_FwUpdateData", new ContentManager.FwUpdateStruct());
        }

        public void Dispose()
        {
            // A GUI exists only if CreateGui ran; it is disposed and cleared so the next test
            // starts without one.
            GuiManager gui = (GuiManager)GetStatic("_GUI");
            if (gui != null)
                gui.Dispose();
            SetStatic("_GUI", null);
            SetStatic("_CmData", Activator.CreateInstance(CmDataType));
            // Folders are restored only when CreateGui saved them.
            if (_SystemCfgSaved != null)
                for (int i = 0; i < SystemCfgFolders.Length; i++)
                    SetStatic(typeof(SystemCfg), SystemCfgFolders[i], _SystemCfgSaved[i]);
            // Deletion is best effort: an IOException, such as one from a file still open, is
            // ignored.
            if (_Root != null)
                try { Directory.Delete(_Root, true); } catch (IOException) { }
        }

        #region Pending actions

        [Fact]
        public void PendingActions_BusyFromSendUntilTheReplyIsTaken()
        {
            object pa = Activator.CreateInstance(PendingType);
            // A fresh object has no action pending.
            Assert.False(Get<bool>(pa, "USB_Busy"));

            // CM_USB_SendAndLock, then CM_USB_Send: rx is locked before tx is released.
            SetAction(pa, "Lock_USB_tx");
            Assert.True(Get<bool>(pa, "USB_TxLock"));
            Assert.True(Get<bool>(pa, "USB_Busy"));
            SetAction(pa, "Lock_USB_rx");
            SetAction(pa, "Unlock_USB_tx");
            Assert.False(Get<bool>(pa, "USB_TxLock"));
            Assert.True(Get<bool>(pa, "USB_RxLock"));
            Assert.True(Get<bool>(pa, "USB_Busy"));

            // OnUSB_ReceivedData, then CM_USB_Receive.
            SetAction(pa, "Lock_USB_NewData");
            Assert.True(Get<bool>(pa, "USB_NewData"));
            SetAction(pa, "Unlock_USB_rx");
            SetAction(pa, "Unlock_USB_NewData");
            Assert.False(Get<bool>(pa, "USB_NewData"));
            Assert.False(Get<bool>(pa, "USB_Busy"));
        }

        [Fact]
        public void PendingActions_FailEndsTheRequestUntilClearAll()
        {
            object pa = Activator.CreateInstance(PendingType);
            SetAction(pa, "Lock_USB_tx");
            SetAction(pa, "Lock_USB_rx");
            SetAction(pa, "Unlock_USB_tx");

            SetAction(pa, "Set_USB_Fail");
            Assert.True(Get<bool>(pa, "USB_Fail"));
            // No reply is awaited any more, so the next request can be queued.
            Assert.False(Get<bool>(pa, "USB_Busy"));

            SetAction(pa, "Lock_USB_NewData");
            // Clear_USB_ALL drops both the fail flag and a late new-data flag.
            SetAction(pa, "Clear_USB_ALL");
            Assert.False(Get<bool>(pa, "USB_Fail"));
            Assert.False(Get<bool>(pa, "USB_NewData"));
            Assert.False(Get<bool>(pa, "USB_Busy"));
        }

        [Fact]
        public void PendingActions_ClearAllKeepsTheConnectClickAndRendering()
        {
            object pa = Activator.CreateInstance(PendingType);
            SetAction(pa, "Set_ConnectClickEvent");
            SetAction(pa, "Rendering_Start");
            // Clear_USB_ALL touches only the USB flags: the connect click and rendering outlive it
            // and are cleared by their own actions.
            SetAction(pa, "Clear_USB_ALL");
            Assert.True(Get<bool>(pa, "GUI_ConnectClickEvent"));
            Assert.True(Get<bool>(pa, "Rendering"));

            SetAction(pa, "Clear_ConenctClickEvent");
            SetAction(pa, "Rendering_End");
            Assert.False(Get<bool>(pa, "GUI_ConnectClickEvent"));
            Assert.False(Get<bool>(pa, "Rendering"));
        }

        #endregion

        #region USB exchange holder

        [Fact]
        public void Usb_ReplyIsReadyOnlyAfterFillAndGoesStaleWithTheNextRequest()
        {
            ContentManager.CmUsbData usb = new ContentManager.CmUsbData();
            Assert.False(usb.IsNewDataEnable);
            Assert.Empty(usb.GetMsgDataField());                       // never null

            usb.TxMsg = new byte[] { 1 };
            // Once a request is set, FillRxMsg marks the reply as new, and its data bytes come
            // back from all three getters.
            usb.FillRxMsg(Reply(0x11, 0x22));
            Assert.True(usb.IsNewDataEnable);
            Assert.Equal(new byte[] { 0x11, 0x22 }, usb.GetMsgDataField());
            Assert.Equal(new byte[] { 0x11, 0x22 }, usb.GetRxMessage().B5Bx_data);
            Assert.Equal(new byte[] { 0x11, 0x22 }, usb.GetMtBusMsg().B5Bx_data);

            // A new request: the reply held so far is not its answer.
            usb.TxMsg = new byte[] { 2 };
            Assert.False(usb.IsNewDataEnable);
        }

        [Fact]
        public void Usb_ResetKeepsConnected()
        {
            ContentManager.CmUsbData usb = new ContentManager.CmUsbData();
            // Connected is set to show that Reset leaves the link flag alone while it clears
            // everything about the exchange.
            usb.Connected = true;
            usb.IsMsgSend = true;
            usb.TxMsg = new byte[] { 1 };
            usb.FillRxMsg(Reply(1));
            // An unexpected message is held apart from the reply, with its own flag and getter.
            usb.FillUnexpectedRxMsg(Reply(1));
            Assert.True(usb.IsUnexpectedDataEnable);
            Assert.Equal(new byte[] { 1 }, usb.GetUnexpectedRxMessage().B5Bx_data);

            usb.Reset();
            Assert.True(usb.Connected);
            Assert.False(usb.IsMsgSend);
            Assert.Null(usb.TxMsg);
            Assert.False(usb.IsNewDataEnable);
            // Consumes a boot beacon, so CM_IsBootMode counts each one once.
            Assert.False(usb.IsUnexpectedDataEnable);
        }

        #endregion

        #region Session data

        [Fact]
        public void Data_ResetForgetsTheDeviceButKeepsTheSupportedList()
        {
            ContentManager.CmDataInfo data = new ContentManager.CmDataInfo();
            data.SuportedDevices = new Dictionary<int, SqlLiteManager.DeviceDescriptor>();
            data.SuportedDevices.Add(3, new SqlLiteManager.DeviceDescriptor());
            data.DeviceInfos.Name = "HPA EVO";
            data.DeviceInfos.IsModuleActive = true;
            data.DeviceInfos.DevInfo_Raw = new byte[] { 0, 3, 1, 0 };
            data.AuxInfos.Name = "CAN";
            data.IsSetupBaudRate = true;
            data.IsAuxConnected = true;
            data.InterfaceReconnect_Step = 6;

            // Reset sets the device name to "" but the aux name to null, so each check matches its
            // own value.
            data.Reset();
            Assert.Single(data.SuportedDevices);
            Assert.Equal("", data.DeviceInfos.Name);
            Assert.False(data.DeviceInfos.IsModuleActive);
            Assert.Null(data.DeviceInfos.DevInfo_Raw);
            Assert.Null(data.AuxInfos.Name);
            Assert.False(data.IsSetupBaudRate);
            Assert.False(data.IsAuxConnected);
            Assert.Equal(0, data.InterfaceReconnect_Step);
        }

        [Fact]
        public void Gui_ResetDropsThePagesAndUpdateRequestsAddUp()
        {
            ContentManager.GuiData gui = new ContentManager.GuiData();
            gui.Pages = new List<DevicePage>();
            gui.CurPageIdx = 2;
            gui.CurParameterRowIdx = 5;

            // _CM_GUI_ClickOnLoadEEprom asks for the EEPROM page and then runs the parameter update.
            gui.PageToUpdate(ContentManager.GuiData.PageType.PAGE_EEPROM);
            gui.PageToUpdate(ContentManager.GuiData.PageType.PAGE_PARAMETERS);
            Assert.True(gui.IsEEpromUpdate);
            Assert.True(gui.IsParameterToUpdate);
            // Requests add up until PAGE_NONE clears both at once.
            gui.PageToUpdate(ContentManager.GuiData.PageType.PAGE_NONE);
            Assert.False(gui.IsEEpromUpdate);
            Assert.False(gui.IsParameterToUpdate);

            gui.PageToUpdate(ContentManager.GuiData.PageType.PAGE_PARAMETERS);
            // Reset also drops the pending parameter update.
            gui.Reset();
            // CM_DeviceFactory reports success only if a device installed its pages after this.
            Assert.Null(gui.Pages);
            Assert.Equal(0, gui.CurPageIdx);
            Assert.Equal(0, gui.CurParameterRowIdx);
            Assert.False(gui.IsParameterToUpdate);
        }

        [Fact]
        public void DebugLevels_ShareTheConfigScale()
        {
            // The names from three enumerations must equal the same GuiManager level, so a level
            // number means the same in each.
            Assert.Equal(GuiManager.DebugLevel.DEBUG_LVL_1, ContentManager.ContentManager_DebugLevel.CM_DEBUG_1);
            Assert.Equal(GuiManager.DebugLevel.DEBUG_LVL_1, PartGlobVariableManagment.DebugLvl.MEDIUM_DEBUG_LEVEL);
            Assert.Equal(GuiManager.DebugLevel.DEBUG_LVL_2, Constants.DEBUG_MODE_INTERMEDIATE_COMUNICATION);
        }

        #endregion

        #region State changes

        [Fact]
        public void State_FreshSessionIsIdleWithPollingOff()
        {
            ContentManager.CmStateInfo state = State();
            // MainState's numeric 0 is CM_STATE_IDLE, so a zero-initialised session is idle.
            Assert.Equal(0, (int)state.MainState);
            Assert.Equal(ContentManager.ContentManager_State.CM_STATE_IDLE, state.MainState);
            Assert.Equal(ContentManager.ContentManager_SubState.CM_SUBS_IDLE, state.MainSubState);
            Assert.Equal(ContentManager.PollingThread_State.POLLING_TH_DEACTIVE, state.PollingTh_State);
        }

        [Fact]
        public void State_ChangeResetsTheSubStateAndCanStoreTheOldOne()
        {
            // The first change stores nothing; the third stores CONNECTED together with the sub
            // state set in between.
            Invoke("CM_ChangeState", ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
            Invoke("CM_ChangeSubState", ContentManager.ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
            // A state change sets the sub state back to CM_SUBS_IDLE, so the stored pair is the
            // only copy of GUI_UPDATE_DATA.
            Invoke("CM_ChangeState", ContentManager.ContentManager_State.CM_STATE_INTERFACE_RECONNECTING, true);

            ContentManager.CmStateInfo state = State();
            Assert.Equal(ContentManager.ContentManager_State.CM_STATE_INTERFACE_RECONNECTING, state.MainState);
            Assert.Equal(ContentManager.ContentManager_SubState.CM_SUBS_IDLE, state.MainSubState);
            Assert.Equal(ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTED, state.PrevMainState);
            Assert.Equal(ContentManager.ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA, state.PrevMainSubState);

            // CM_SetStoredState brings back CONNECTED and GUI_UPDATE_DATA, and
            // CM_DeleteStoredState then sets the stored pair to idle.
            Invoke("CM_SetStoredState");
            Invoke("CM_DeleteStoredState");
            state = State();
            Assert.Equal(ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTED, state.MainState);
            Assert.Equal(ContentManager.ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA, state.MainSubState);
            Assert.Equal(ContentManager.ContentManager_State.CM_STATE_IDLE, state.PrevMainState);
            Assert.Equal(ContentManager.ContentManager_SubState.CM_SUBS_IDLE, state.PrevMainSubState);
        }

        [Fact]
        public void State_PollingChangeKeepsThePreviousState()
        {
            // Each polling change moves the current value into PollingTh_OldState: ACTIVE then
            // PAUSE leaves PAUSE current and ACTIVE old.
            Invoke("CM_ChangePollingThState", ContentManager.PollingThread_State.POLLING_TH_ACTIVE);
            Invoke("CM_ChangePollingThState", ContentManager.PollingThread_State.POLLING_TH_PAUSE);
            ContentManager.CmStateInfo state = State();
            Assert.Equal(ContentManager.PollingThread_State.POLLING_TH_PAUSE, state.PollingTh_State);
            Assert.Equal(ContentManager.PollingThread_State.POLLING_TH_ACTIVE, state.PollingTh_OldState);
        }

        #endregion

        #region Interface version check

        /// <summary>
        /// Reply byte 2 is the major version: 2 and 3 go on to CM_STATE_DEVICE_CONNECTING, while 1
        /// falls back to CM_STATE_IDLE.
        /// </summary>
        [Theory]
        [InlineData(2, true)]
        [InlineData(3, true)]
        [InlineData(1, false)]
        public void InterfaceId_VersionTwoOrLaterGoesOnToTheDevice(int version, bool goesOn)
        {
            // CM_Interf_CONNECTING works with the GUI, so one is built first.
            CreateGui();
            Invoke("CM_ChangeState", ContentManager.ContentManager_State.CM_STATE_INTERF_CONNECTING, false);

            // Interface_GetID was sent and its reply [0, id, version, sub-version] has been stored.
            ContentManager.CmUsbData usb = Usb();
            // Connected, a sent TxMsg and a filled reply together make the stored answer the one
            // for the request.
            usb.Connected = true;
            usb.TxMsg = new byte[] { 1 };
            usb.IsMsgSend = true;
            usb.FillRxMsg(Reply(0, 7, (byte)version, 4));
            // The changed holder is written back into _CmData before the method reads it.
            SetUsb(usb);

            // Run through RunGuarded, so a blocking dialog fails the test after 30 s instead of
            // hanging it.
            RunGuarded(() => Invoke("CM_Interf_CONNECTING"));

            Assert.Equal(goesOn ? ContentManager.ContentManager_State.CM_STATE_DEVICE_CONNECTING : ContentManager.ContentManager_State.CM_STATE_IDLE,
                State().MainState);
            // The reply is taken once.
            Assert.False(Usb().IsMsgSend);
        }

        #endregion

        #region Firmware file

        [Fact]
        public void Crc_IsCcittFromTheGivenSeedAndCanBeContinued()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            HexFile hex = new HexFile();

            // 0x29B1 is the well-known check value of CRC-16/CCITT-FALSE over "123456789" with
            // seed 0xFFFF, and the instance and static forms agree.
            Assert.Equal(0x29B1, hex.CRC(data, 0, data.Length, 0xFFFF));
            Assert.Equal(0x29B1, HexFile.Crc16(data, 0, data.Length, 0xFFFF));

            // Seeding the last 5 bytes with the CRC of the first 4 gives the whole-string value;
            // the protocol tests chain lines the same way.
            ushort part = hex.CRC(data, 0, 4, 0xFFFF);
            Assert.Equal(0x29B1, hex.CRC(data, 4, 5, part));
        }

        [Fact]
        public void Hex_TextToBytesCharactersAndDigits()
        {
            HexFile hex = new HexFile();

            // Each byte takes two hex characters in either case, so "ff" gives 0xFF.
            Assert.Equal(new byte[] { 0x0A, 0x1B, 0xFF }, hex.StringToByte("0A1Bff"));
            // With a key, each decoded byte is XORed with it, e.g. 0x0A ^ 101.
            Assert.Equal(new byte[] { 0x0A ^ 101, 0x1B ^ 101 }, hex.StringToByte("0A1B", 101));
            Assert.Equal("AB", new string(hex.StringToAscii("4142", 0)));
            // A protocol header written with the decryption key reads back as plain text.
            string hidden = ((byte)('N' ^ 101)).ToString("X2") + ((byte)('W' ^ 101)).ToString("X2");
            Assert.Equal("NW", new string(hex.StringToAscii(hidden, 101)));

            // Device id 0x6C is sent to the boot loader as '6', 'C'.
            Assert.Equal('6', hex.IntToAscii((char)(0x6C >> 4)));
            // The low nibble 0x6C & 0x0F = 12 maps to the letter 'C'.
            Assert.Equal('C', hex.IntToAscii((char)(0x6C & 0x0F)));
        }

        [Fact]
        public void Hex_RecordFields()
        {
            HexFile hex = new HexFile();
            // The marker lengths add up to a record's non-data bytes; the asserts below hold only
            // if the total is 6.
            int markers = hex.MARKER_RECORD_LEN + hex.MARKER_RECLEN_LEN + hex.MARKER_OFFSET_LEN + hex.MARKER_RECTYP_LEN + hex.MARKER_CHECKSUM_LEN;
            // A 16-byte data record at offset 0x0120: ':' plus 21 bytes in hex, 43 characters.
            string data = Record(0x0120, 0x00, Bytes(0x10));

            // CM_ManageFwPacket cuts (data bytes + markers) * 2 - 1 characters: the whole record.
            Assert.Equal(16, hex.EvalRecordDataLen(data.Substring(0, 3)));
            // (16 + 6) * 2 - 1 = 43, the record's full length; the end record ':00000001FF' gives
            // (0 + 6) * 2 - 1 = 11.
            Assert.Equal(data.Length, (hex.EvalRecordDataLen(data) + markers) * 2 - 1);
            Assert.Equal(":00000001FF".Length, (hex.EvalRecordDataLen(":00") + markers) * 2 - 1);
            // Without the segment flag the result is the record's address field, 0x0120.
            Assert.Equal(0x0120, hex.EvalRecordDataOffset(data, false));

            string segment = Record(0, 0x02, new byte[] { 0x10, 0x00 });
            // The checksum is worked out as 02 + 00 + 00 + 02 + 10 + 00 = 0x14, and -0x14 is 0xEC.
            Assert.Equal(":020000021000EC", segment);
            // With the flag the data is read as the segment value 0x1000, which the packet test
            // shows becoming base 0x10000.
            Assert.Equal(0x1000, hex.EvalRecordDataOffset(segment, true));

            string start = Record(0, 0x03, new byte[] { 0x00, 0x00, 0x38, 0x00 });
            // A start-address record, type 03, yields its four data bytes 00003800 as the entry
            // point.
            Assert.Contains("00003800", hex.EvalRecordEntryPoint(start, start.Length));

            // The custom tokens are no records.
            Assert.Equal(0, hex.EvalRecordDataLen("ID:"));
            Assert.Equal(0, hex.EvalRecordDataLen("WAI"));
        }

        [Fact]
        public void FwUpdate_ResetLoadsTheFileAndStartsOver()
        {
            // This test writes a real file, so it makes its own scratch folder for Dispose to
            // delete.
            _Root = Path.Combine(Path.GetTempPath(), "prg007_cmrules_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Root);
            string path = Path.Combine(_Root, "fw.hex");
            File.WriteAllText(path, ":00000001FF\r\n");

            ContentManager.FwUpdateStruct fw = new ContentManager.FwUpdateStruct();
            fw.SubstringCounter = 40;
            fw.Error = true;
            fw.PreBootMsgCnt = 2;
            fw.Crc = 0x1234;

            // Reset(path) reads the whole file, sets the CRC back to its 0xFFFF seed and the
            // counters to 0, and clears the error.
            fw.Reset(path);
            Assert.Equal(":00000001FF\r\n", fw.HexFile);
            Assert.NotNull(fw.HexTools);
            Assert.Equal(0xFFFF, fw.Crc);
            Assert.Equal(0, fw.SubstringCounter);
            Assert.False(fw.Error);
            Assert.Equal(0, fw.PreBootMsgCnt);
        }

        [Fact]
        public void FwPacket_RecordsAreSentInOrderWithTheirCrc()
        {
            // CM_ManageFwPacket works with the GUI, so one is built first.
            CreateGui();
            byte[] first = Bytes(0x00);
            byte[] second = Bytes(0x40);
            string file =
                Record(0, 0x02, new byte[] { 0x10, 0x00 }) + "\r\n" +       // segment 0x1000: base 0x10000
                Record(0x0100, 0x00, first) + "\r\n" +
                Record(0x0110, 0x00, Fill(0xFF)) + "\r\n" +                  // erased flash: skipped
                Record(0x0120, 0x00, second) + "\r\n" +
                "WAIT:123456\r\n" +
                ":00000001FF\r\n";

            ContentManager.FwUpdateStruct fw = new ContentManager.FwUpdateStruct();
            fw.HexFile = file;
            fw.HexTools = new HexFile();
            fw.Crc = 0xFFFF;
            // The args array is reused, so each call starts from what the previous call left in
            // args[0].
            object[] args = new object[] { fw };
            Func<ContentManager.FwUpdateStruct> next = () =>
            {
                RunGuarded(() => Invoke("CM_ManageFwPacket", args));
                return (ContentManager.FwUpdateStruct)args[0];
            };

            // The segment record sets base 0x10000, and the first data record at 0x0100 gives
            // address 0x010100, split into the bytes 01, 01, 00.
            fw = next();
            Assert.True(fw.IsDataRecord);
            Assert.Equal(0x10000, fw.HexSectorOffset);
            Assert.Equal(new byte[] { 0x01, 0x01, 0x00 }, new[] { fw.FwPacket.Address_MSB, fw.FwPacket.Address_MidSB, fw.FwPacket.Address_LSB });
            // The packet carries the record's data as ASCII hex characters.
            byte[] text1 = Encoding.ASCII.GetBytes(Hex(first));
            Assert.Equal(text1, fw.FwPacket.HexData);
            Assert.NotNull(fw.Cmd);
            // The CRC covers the ASCII hex text that is sent, not the binary data, and starts from
            // the seed 0xFFFF.
            ushort crc = HexFile.Crc16(text1, 0, text1.Length, 0xFFFF);
            Assert.Equal(crc, fw.Crc);

            // The all-0xFF record at 0x0110 is skipped, so the second packet is the record at
            // 0x0120, address 0x010120.
            fw = next();
            Assert.Equal(new byte[] { 0x01, 0x01, 0x20 }, new[] { fw.FwPacket.Address_MSB, fw.FwPacket.Address_MidSB, fw.FwPacket.Address_LSB });
            byte[] text2 = Encoding.ASCII.GetBytes(Hex(second));
            Assert.Equal(text2, fw.FwPacket.HexData);
            // The CRC continues from the first packet's value.
            crc = HexFile.Crc16(text2, 0, text2.Length, crc);
            Assert.Equal(crc, fw.Crc);

            // WAIT: the CRC so far goes to the device for checking.
            fw = next();
            Assert.True(fw.IsEndOfBoot);
            Assert.Equal(crc, fw.Crc);
            // The counter now stands at the end-of-file record, just past the WAIT line.
            Assert.Equal(file.IndexOf(":00000001FF"), fw.SubstringCounter);

            // The last call reaches the type 01 record and ends the file.
            fw = next();
            Assert.True(fw.IsEndOfFile);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Wraps data bytes in a message as B5Bx_data, the field the reply getters return.
        /// </summary>
        private static MtBusCmd.MtBusCmdStruct Reply(params byte[] data)
        {
            MtBusCmd.MtBusCmdStruct msg = new MtBusCmd.MtBusCmdStruct();
            msg.B5Bx_data = data;
            return msg;
        }

        /// <summary>
        /// Sixteen consecutive bytes counting up from first, e.g. 0x40 gives 0x40 to 0x4F.
        /// </summary>
        private static byte[] Bytes(int first)
        {
            byte[] data = new byte[16];
            for (int i = 0; i < data.Length; i++)
                data[i] = (byte)(first + i);
            return data;
        }

        /// <summary>
        /// Sixteen bytes of one value; 0xFF makes a record of erased flash.
        /// </summary>
        private static byte[] Fill(byte value)
        {
            byte[] data = new byte[16];
            for (int i = 0; i < data.Length; i++)
                data[i] = value;
            return data;
        }

        /// <summary>
        /// Upper-case hex, two digits per byte.
        /// </summary>
        private static string Hex(byte[] data)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in data)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        /// <summary>
        /// An Intel-HEX record with its checksum.
        /// </summary>
        private static string Record(int offset, byte type, byte[] data)
        {
            // As in Intel HEX, the length, the offset's high and low byte and the type come before
            // the data.
            List<byte> bytes = new List<byte> { (byte)data.Length, (byte)(offset >> 8), (byte)offset, type };
            bytes.AddRange(data);
            int sum = 0;
            foreach (byte b in bytes)
                sum += b;
            // The checksum is the two's complement of the byte sum, so all bytes including it add
            // up to 0 modulo 256; a sum of 0x14 gives 0xEC.
            bytes.Add((byte)(-sum));
            return ":" + Hex(bytes.ToArray());
        }

        private static void SetAction(object pendingActions, string action)
        {
            // ActionName is nested in PendingActions, so the enum value is parsed from its name
            // and passed to SetAction.
            object name = Enum.Parse(PendingType.GetNestedType("ActionName"), action);
            PendingType.GetMethod("SetAction").Invoke(pendingActions, new[] { name });
        }

        private static T Get<T>(object target, string property)
        {
            // Reads a property of any visibility.
            return (T)target.GetType().GetProperty(property, Members).GetValue(target, null);
        }

        private static ContentManager.CmStateInfo State()
        {
            // Reads State from the current _CmData on each call, so it sees what the invoked
            // methods left.
            return (ContentManager.CmStateInfo)CmDataType.GetField("State").GetValue(GetStatic("_CmData"));
        }

        private static ContentManager.CmUsbData Usb()
        {
            return (ContentManager.CmUsbData)CmDataType.GetField("USB").GetValue(GetStatic("_CmData"));
        }

        private static void SetUsb(ContentManager.CmUsbData usb)
        {
            object cmData = GetStatic("_CmData");
            CmDataType.GetField("USB").SetValue(cmData, usb);
            // Storing cmData back keeps the USB change even if contentManagerData is a struct,
            // because GetStatic would then return a boxed copy.
            SetStatic("_CmData", cmData);
        }

        /// <summary>
        /// Main's order: USB and databases first, then the GUI with Init_GUI's arguments. The
        /// program folders are moved into a scratch folder.
        /// </summary>
        private void CreateGui()
        {
            _Root = Path.Combine(Path.GetTempPath(), "prg007_cmrules_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Root);
            // The original folder values are kept before they are overwritten, so Dispose can
            // restore them.
            _SystemCfgSaved = new object[SystemCfgFolders.Length];
            for (int i = 0; i < SystemCfgFolders.Length; i++)
                _SystemCfgSaved[i] = typeof(SystemCfg).GetField(SystemCfgFolders[i], Private).GetValue(null);
            SetStatic(typeof(SystemCfg), "_PrivateExternFilePath", Path.Combine(_Root, "local"));
            SetStatic(typeof(SystemCfg), "_DesktopPath", Path.Combine(_Root, "desktop"));
            SetStatic(typeof(SystemCfg), "_ApplicationRootPath", Path.Combine(_Root, "app"));
            // The local and database folders are created, and Devices.db is copied from the test
            // output into the scratch DataBase folder before Init_SQLlite runs.
            Directory.CreateDirectory(SystemCfg.UserLocalFilePath);
            Directory.CreateDirectory(SystemCfg.ApplicationRootPath + "\\DataBase");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBase", "Devices.db"),
                SystemCfg.ApplicationRootPath + "\\DataBase\\Devices.db");

            // A patch record with an empty change log and protocol version is set as
            // _UpdatePatchDataInfo and also passed to the GUI.
            GuiManager.UpdatePatchData patch = new GuiManager.UpdatePatchData();
            patch.ChangeLog = new StringBuilder();
            patch.ProtocolsVersion = String.Empty;
            SetStatic("_UpdatePatchDataInfo", patch);

            Invoke("Init_USB");
            Invoke("Init_SQLlite");
            UsbManager usb = (UsbManager)GetStatic("_USB");
            SqlLiteManager sql = (SqlLiteManager)GetStatic("_SQL");
            // Version is a private static property, read by reflection and passed with the USB,
            // bus and SQL versions.
            byte[] cmVersion = (byte[])typeof(ContentManager).GetProperty("Version", Private).GetValue(null, null);

            GuiManager gui = new GuiManager((bool)GetStatic("_IsMSPROG"), (bool)GetStatic("_IsBetaVersion"), (bool)GetStatic("_IsAutoUpdate"),
                null, "", (int)GetStatic("_MAX_PARAMETERS_PER_PANEL"), usb.Version, MtBusCmd.Version, cmVersion, sql.Version, patch);
            SetStatic("_GUI", gui);
        }

        /// <summary>
        /// On a thread of its own, so a message box left open ends the test instead of hanging it.
        /// </summary>
        private static void RunGuarded(Action action)
        {
            Exception error = null;
            Thread worker = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
            // The thread is a background thread, so one stuck in a dialog does not keep the test
            // process alive.
            worker.IsBackground = true;
            worker.Start();
            // The wait is bounded at 30 s; on timeout the assertion fails with this message.
            Assert.True(worker.Join(TimeSpan.FromSeconds(30)), "the content manager did not return (a message box is probably open)");
            // An exception from the action is rethrown on the test thread as the inner exception.
            if (error != null)
                throw new Exception("the content manager failed", error);
        }

        private static object Invoke(string method, params object[] args)
        {
            try
            {
                // Only private statics are searched; a wrong name makes GetMethod return null, and
                // the call then throws a NullReferenceException.
                return typeof(ContentManager).GetMethod(method, Private).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                // The reflection wrapper is unwrapped, so the test shows the method's own
                // exception under its name.
                throw new Exception(method + " failed", ex.InnerException);
            }
        }

        private static object GetStatic(string field)
        {
            return typeof(ContentManager).GetField(field, Private).GetValue(null);
        }

        private static void SetStatic(string field, object value)
        {
            SetStatic(typeof(ContentManager), field, value);
        }

        private static void SetStatic(Type type, string field, object value)
        {
            type.GetField(field, Private).SetValue(null, value);
        }

        #endregion
    }
}
