/*
 * Handles the BLE42_TELDAVIA device type behind the program's generic device interface. It decides
 * which parameter IDs appear on its single parameter page, converts values between their stored
 * byte form and the form shown in the GUI, and turns some GUI edits into test commands. The
 * constructor builds the ID-to-page map and the helper structs that carry parameter IDs, hands the
 * metadata to AssembleDBData, and creates an EEPROM page, the parameter page and the test pages.
 * After each read the caller runs ReadParameters, which adjusts MAC slots, override code size,
 * RSSI level and RSSI readings. Edits go through WriteParameters, and device feedback goes through
 * UpdateRealTimeParameters, which returns extra row changes and raises MsgToGui messages. These
 * methods share _CycleCounter, _IsPollingActive, _DisabledRSSIMonitor and the op-mode lock, so the
 * order of reads, writes and feedback decides what each call sees.
 */
using MetaSystemAutoupdater;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// Every hook here works on index 0 of the page list it receives, which GetPages fills with the
    /// parameter page first, followed by the EEPROM page and then the test pages.
    /// </summary>
    internal class BLE42_TELDAVIA : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// Set by UpdateParameters from the level row's control type. When true,
        /// RssiSetLevelManager shows the level as three decimal digits and WriteParameters sums
        /// those digits back into one byte.
        /// </summary>
        private bool _EnableRSSI_byTextBox;
        /// <summary>
        /// While true, RssiCurrentLevelManager only disables the monitor row (ID 257). MAC config
        /// edits and writes set this flag, and a finished polling sequence in
        /// UpdateRealTimeParameters clears it.
        /// </summary>
        private bool _DisabledRSSIMonitor;
        /// <summary>
        /// Read-only command set that GetPages attaches to the EEPROM page.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Command set that GetPages attaches to the parameter page, with both read and block
        /// write.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        /// <summary>
        /// Kept from the latest ReadParameters call.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Holds the level row info captured right after metadata parsing. UpdateParameters uses it
        /// to undo the Size change made for text-box display.
        /// </summary>
        private Dictionary<int, GuiManager.DeviceParameterInfo> _RestoreInfosOnLoad;
        private OverrideData _OverrideManager;
        private RssiLevelData _RssiLevelManager;
        private RssiCurrentData _RssiCurrentManager;
        private PasswordData _PasswordManager;
        private MacData _MacManager;
        /// <summary>
        /// Maps parameter ID to parameter page number. The base CreateParametersPages places rows
        /// by this map.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;

        /// <summary>
        /// Messages sent to GUI
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Milliseconds returned by GetWriteDelay.
        /// </summary>
        private int _DelayBetweenEachWrite = 100;
        /// <summary>
        /// Limit checked by CreateParametersPages and passed to DeviceBase.Init.
        /// </summary>
        private int _MaxSuportedParameterPages = 1;
        private bool _IsPasswordActive = false;
        private bool _addCommandPwd = false;
        private bool _ExistModule = false;
        /// <summary>
        /// IsFwUpdateSupported and ExistModule report these two fields, and this class assigns
        /// neither of them, so both stay false.
        /// </summary>
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// ReadParameters resets the helper structs only when this is 0. Each write, each feedback
        /// and each UpdateParameters call sets it back to 0.
        /// </summary>
        private int _CycleCounter = 0;
        /// <summary>
        /// Byte flag, 0 or 1, for RSSI polling. WriteParameters sets it from row 257, or to 1 for
        /// the polling pseudo-ID, and UpdateRealTimeParameters clears it. While it is 1,
        /// ReadParameters disables most rows, and RssiCurrentLevelManager copies it into byte 0 of
        /// row 257.
        /// </summary>
        private byte _IsPollingActive = 0;
        /// <summary>
        /// Pseudo parameter ID that is not in the page map. A MAC config write queues a descriptor
        /// with this ID in multySendParameters. When that descriptor comes back through
        /// WriteParameters, it becomes test command 6 with the single byte 40.
        /// </summary>
        private int _B9Config_PollingID = int.MaxValue;
        /// <summary>
        /// CustomId used when row 257 toggles polling. UpdateRealTimeParameters also matches this
        /// ID to recognise a six-byte reading reply.
        /// </summary>
        private byte _RssiReadingID = 23;
        private byte[] _arrayIDX = new byte[] { 48, 41, 42, 43, 44, 45, 237, 49, 238, 239, 36, 50, 240, 241, 37, 51, 242, 243, 38, 52, 244, 245, 39, 53, 246, 247, 40 };
        /// <summary>
        /// Disabled-info IDs of slots 1 to 5 in order, matching MACdisabledInfo_1_Id to
        /// MACdisabledInfo_5_Id. The index order sets the alternating slot colours in
        /// ReadParameters.
        /// </summary>
        private byte[] _ArrayMACsDisabledInfo = new byte[] { 49, 50, 51, 52, 53 };
        /// <summary>
        /// Op-mode lock used by UpdateRealTimeParameters: while true, the other MAC config rows are
        /// read-only. _OpModeCurrValue holds the value that set the lock.
        /// </summary>
        private bool _ReadOnlyOpMode = false;
        private byte _OpModeCurrValue = 0;

        /// <summary>
        /// Costructor
        /// </summary>
        /// <param name="parametersMetaData"></param>
        /// <param name="maxParametersPerPanel"></param>
       
        public BLE42_TELDAVIA(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, bool mngPwd, bool mngFunction6)
        {
            // Dictionary.Add throws on a repeated key, so each ID may be added only once below.
            _AssignParameterToPages = new Dictionary<int, int>();

            _DisabledRSSIMonitor = false;

            // mngPwd both marks the protocol password as active, for IsPasswordActive and
            // ManagePassowrd, and decides whether the password row (ID 48) is put on the page.
            _IsPasswordActive = mngPwd;
            _addCommandPwd = mngPwd;

            // Every row goes to page 1, the only page allowed by _MaxSuportedParameterPages.
            int ParPagePos = 1;
            if(_addCommandPwd) _AssignParameterToPages.Add(48, ParPagePos);
            // When ContentManager.TELDAVIA_LAYER is set, IDs 41 to 44, 237, 46, 47, 257 and 59
            // stay off the page. ID 45 depends only on mngFunction6.
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(41, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(42, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(43, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(44, ParPagePos);
            if (mngFunction6) _AssignParameterToPages.Add(45, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(237, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(46, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(47, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(257, ParPagePos);
            if (!ContentManager.TELDAVIA_LAYER) _AssignParameterToPages.Add(59, ParPagePos);
            // The MAC slot rows are always added, four per slot: disabled-info, config, monitor
            // and MAC. For example, slot 1 is 49, 238, 239 and 36, matching the IDs set in
            // _MacManager and the monitor IDs read in ManageMAC.
            _AssignParameterToPages.Add(49, ParPagePos);
            _AssignParameterToPages.Add(238, ParPagePos);
            _AssignParameterToPages.Add(239, ParPagePos);
            _AssignParameterToPages.Add(36, ParPagePos);
            _AssignParameterToPages.Add(50, ParPagePos);
            _AssignParameterToPages.Add(240, ParPagePos);
            _AssignParameterToPages.Add(241, ParPagePos);
            _AssignParameterToPages.Add(37, ParPagePos);
            _AssignParameterToPages.Add(51, ParPagePos);
            _AssignParameterToPages.Add(242, ParPagePos);
            _AssignParameterToPages.Add(243, ParPagePos);
            _AssignParameterToPages.Add(38, ParPagePos);
            _AssignParameterToPages.Add(52, ParPagePos);
            _AssignParameterToPages.Add(244, ParPagePos);
            _AssignParameterToPages.Add(245, ParPagePos);
            _AssignParameterToPages.Add(39, ParPagePos);
            _AssignParameterToPages.Add(53, ParPagePos);
            _AssignParameterToPages.Add(246, ParPagePos);
            _AssignParameterToPages.Add(247, ParPagePos);
            _AssignParameterToPages.Add(40, ParPagePos);

            // The helper structs are value types held in non-readonly fields, so setting members
            // through the field, as here, changes the stored copy. Copying one into a local would
            // detach it.
            _PasswordManager = new PasswordData();
            _PasswordManager.Password_Id = 48;

            // Override code is ID 41 and its length option is ID 42. OverrideManager sizes the
            // code to 3 digits when the length value is nonzero and to 5 digits otherwise.
            _OverrideManager = new OverrideData();
            _OverrideManager.OverrideCode_Id = 41;
            _OverrideManager.OverrideLenght_Id = 42;
            _OverrideManager.OverrideDefaultSize = 5;
            _OverrideManager.OverrideShortSize = 3;

            // Each slot gets its MAC, disabled-info and config IDs. The MAC values start as empty
            // arrays, which MacIsVoid treats as void, so RssiCurrentLevelManager zeroes every slot
            // reading until ManageMAC stores MACs read from the page.
            _MacManager = new MacData();
            _MacManager.MAC_1_Id                  = 36;
            _MacManager.MACdisabledInfo_1_Id      = 49;
            _MacManager.MAC_1_Cfg_Id              = 238;
            // IsMac1_Deactive to IsMac5_Deactive are set true here and assigned nowhere else in
            // this class. RssiCurrentLevelManager scales a slot's reading only when this flag is
            // true and the stored MAC is not void.
            _MacManager.IsMac1_Deactive           = true;
            _MacManager.MAC_1_MAC.Value = new byte[0];
            _MacManager.MAC_2_Id                  = 37;
            _MacManager.MACdisabledInfo_2_Id      = 50;
            _MacManager.MAC_2_Cfg_Id              = 240;
            _MacManager.IsMac2_Deactive           = true;
            _MacManager.MAC_2_MAC.Value = new byte[0];
            _MacManager.MAC_3_Id                  = 38;
            _MacManager.MACdisabledInfo_3_Id      = 51;
            _MacManager.MAC_3_Cfg_Id              = 242;
            _MacManager.IsMac3_Deactive           = true;
            _MacManager.MAC_3_MAC.Value = new byte[0];
            _MacManager.MAC_4_Id                  = 39;
            _MacManager.MACdisabledInfo_4_Id      = 52;
            _MacManager.MAC_4_Cfg_Id              = 244;
            _MacManager.IsMac4_Deactive           = true;
            _MacManager.MAC_4_MAC.Value = new byte[0];
            _MacManager.MAC_5_Id                  = 40;
            _MacManager.MACdisabledInfo_5_Id      = 53;
            _MacManager.MAC_5_Cfg_Id              = 246;
            _MacManager.IsMac5_Deactive           = true;
            _MacManager.MAC_5_MAC.Value = new byte[0];

            // The RSSI set level is ID 47 and the RSSI reading row is ID 59.
            _RssiLevelManager = new RssiLevelData();
            _RssiLevelManager.RssiLevelValue_Id = 47;

            _RssiCurrentManager = new RssiCurrentData();
            _RssiCurrentManager.RssiCurrente_Id = 59;

            // Keyed by parameter ID. Only the level ID is entered, first with an empty
            // placeholder.
            _RestoreInfosOnLoad = new Dictionary<int, GuiManager.DeviceParameterInfo>();
            // Holds the level parameter info as loaded (filled once the metadata is parsed), so
            // UpdateParameters can restore its original size after the text-box mode widened it.
            _RestoreInfosOnLoad.Add(_RssiLevelManager.RssiLevelValue_Id, new GuiManager.DeviceParameterInfo());

            // Passes maxParametersPerPanel and the one-page limit to DeviceBase.Init before the
            // metadata is parsed.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            // Wich commands to use, depending on definition in metadata file

            ParseMetaData(parametersMetaData);
            // Replaces the placeholder with the level row as parsed from metadata, before any GUI
            // call has changed its Size.
            _RestoreInfosOnLoad[_RssiLevelManager.RssiLevelValue_Id] = parametersToManage[_RssiLevelManager.RssiLevelValue_Id];

            // The EEPROM page gets only a block-read command. Write and reset are No_Command, and
            // GetPages enables a button only for a nonzero command.
            DeviceCommands cmds = new DeviceCommands();
            cmds.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_22;
            cmds.WritePage = MtBusCmd.MtBusCommands.No_Command;
            cmds.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            CreateEEpages(cmds);

            // The same cmds variable, now with block write added, is passed for the parameter
            // page. Its reset stays No_Command.
            cmds.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_21;
            CreateParametersPages(cmds);

            // Test pages are created with no command set, and GetPages appends them last.
            CreateTestPages();
        }

        /// <summary>
        /// Check if a protocol level password is defined
        /// </summary>
        /// <returns></returns>
        public bool IsPasswordActive() { return _IsPasswordActive; }

        /// <summary>
        /// Returns the protocol level set password content
        /// </summary>
        /// <returns></returns>
        public byte[] GetPassword() { return _PasswordManager.Password_Info.Value; }

        /// <summary>
        /// If device is compatible with Firmware update
        /// </summary>
        public bool IsFwUpdateSupported { get { return _IsFwUpdateSupported; } }

        /// <summary>
        /// If we can exclude or not Flash Dump module
        /// </summary>
        public bool ExistModule { get { return _ExistModule; } }

        /// <summary>
        /// Returns delay in ms to wait between two consecutive write operation
        /// </summary>
        /// <returns></returns>
        public int GetWriteDelay() { return _DelayBetweenEachWrite; }

        /// <summary>
        /// Return delay between the two message of CAN retry transaction
        /// </summary>
        /// <returns></returns>
        public int GetCanRetryDelay() { return 0; }

        /// <summary>
        /// Called from GUI, indicates that the user wants to refresh the showed informations
        /// </summary>
        /// <param name="pages"></param>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            // Works on the parameter page, which GetPages puts at index 0.
            DevicePage page = pages[0];

            page.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref _RssiLevelManager.RssiValue_info);

            // Clearing the counter makes the next ReadParameters reset the helper structs and
            // recompute every row.
            _CycleCounter = 0;

            // The level row's control type decides how the level is shown: as three decimal digits
            // in a text box, or otherwise as a 0 to 10 sens value.
            _EnableRSSI_byTextBox = _RssiLevelManager.RssiValue_info.Type == GuiManager.ControlType.ROW_TEXT_BOX;

            if(_EnableRSSI_byTextBox)
            {
                GuiManager.DeviceParameterInfo readedInfo = _RestoreInfosOnLoad[_RssiLevelManager.RssiLevelValue_Id];
                // RssiSetLevelManager widened the row to Size 3. Restoring the size recorded at
                // load lets its Size == 1 check pass again on the next read, if that recorded size
                // was 1.
                _RssiLevelManager.RssiValue_info.Size = readedInfo.Size;
                page.ParPage.SetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, _RssiLevelManager.RssiValue_info);
            }
        }

        /// <summary>
        /// Reads parameters from CAN and setup parameters for GUI
        /// Does NOT produce a MessageEventArgs
        /// </summary>
        /// <param name="pages"></param>
        /// <param name="canData"></param>
        /// <returns></returns>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            // Becomes true while polling is active. It is passed down as the disable or read-only
            // flag for nearly every row.
            bool setReadOnlyChecker = false;

            // On the first call after the counter was zeroed, the helper structs drop their cached
            // infos and IsOperationEnd flags, so each manager below runs its one-time setup again.
            if (_CycleCounter == 0)
            {
                _OverrideManager.Reset();
                _RssiLevelManager.Reset();
                _RssiCurrentManager.Reset();
                _PasswordManager.Reset();
            }

            // Only the value 0 is tested, so later increments just record that the reset has
            // already happened.
            _CycleCounter++;

            if (_IsPollingActive == 1) setReadOnlyChecker = true;

            DevicePage pag = pages[0];

            // The MAC pass runs only when the page has rows and its first row has a value, that
            // is, once data has been loaded.
            if (pag.ParPage.Parameters.Count > 0 && pag.ParPage.Parameters[0].Value != null)
            {
                GuiManager.ColorGorup colorToSet = GuiManager.ColorGorup.COLOR_DEFAULT;

                // One pass per slot. Even indexes (slots 1, 3, 5) get COLOR_GROUP_4 and odd
                // indexes (slots 2, 4) get COLOR_GROUP_2, so adjacent slots alternate colours.
                for (int i = 0; i < _ArrayMACsDisabledInfo.Length; i++)
                {
                    GuiManager.DeviceParameterInfo off = new GuiManager.DeviceParameterInfo();
                    pag.ParPage.GetParameterInfo(_ArrayMACsDisabledInfo[i], ref off);

                    if (i % 2 != 0)
                        colorToSet = GuiManager.ColorGorup.COLOR_GROUP_2;
                    else
                        colorToSet = GuiManager.ColorGorup.COLOR_GROUP_4;

                    // ManageMAC reads and writes pages[0] through the list, not through pag.
                    ManageMAC(setReadOnlyChecker, colorToSet, off, ref pages);
                }
            }

            // pag is taken again so that it reflects ManageMAC's writes before the other managers
            // run.
            pag = pages[0];
            // Runs the override, set-level and reading managers in turn on the same page; each
            // stores its rows with SetParameterInfo.
            OverrideManager(ref pag, setReadOnlyChecker);
            RssiSetLevelManager(ref pag, setReadOnlyChecker);
            RssiCurrentLevelManager(ref pag, setReadOnlyChecker);

            GuiManager.DeviceParameterInfo par = new GuiManager.DeviceParameterInfo();

            pag.ParPage.GetParameterInfo(46, ref par);

            // ID 46 is shown as hex and disabled while polling, but only once it has a value.
            if (par.Value != null)
            {
                par.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                par.GuiInfo.Disabled = setReadOnlyChecker;
                pag.ParPage.SetParameterInfo(46, par);
            }

            // ManagePassowrd takes the page by value and returns it, so its result is assigned
            // back.
            pag = ManagePassowrd(setReadOnlyChecker, pag);

            // Both static helpers reuse par as a scratch info, so afterwards it holds the last row
            // they read.
            ManageTestCommandAUX(setReadOnlyChecker, ref pag, ref par);

            ManageOutPutCfg(setReadOnlyChecker, ref pag, ref par);

            // IDs 46 and 257 are flagged DoNotSave on every read, whether or not the blocks above
            // changed them.
            GuiManager.DeviceParameterInfo outPutPar2Cfg = new GuiManager.DeviceParameterInfo();
            pag.ParPage.GetParameterInfo(46, ref outPutPar2Cfg);
            outPutPar2Cfg.GuiInfo.DoNotSave = true;
            pag.ParPage.SetParameterInfo(46, outPutPar2Cfg);

            GuiManager.DeviceParameterInfo polling = new GuiManager.DeviceParameterInfo();
            pag.ParPage.GetParameterInfo(257, ref polling);
            polling.GuiInfo.DoNotSave = true;
            pag.ParPage.SetParameterInfo(257, polling);

            // Keeps the CAN manager passed with the latest read.
            _CanData = canData;

            // Writes the adjusted page back at index 0 so that the returned list carries all the
            // changes.
            pages[0] = pag;

            return pages;
        }

        /// <summary>
        /// Updates parameters based upon Real Time feedback, but only the already modified parameters
        /// </summary>
        /// <param name="modifiedParInfos"></param>
        /// <param name="pages"></param>
        /// <param name="parToModify"></param>
        /// <returns></returns>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<GuiManager.DeviceParameterInfo> parToModify)
        {
            // Returns true when the caller should apply parToModify. The branches below set or
            // clear it.
            bool modificationsToDo = false;

            // Feedback also resets the cycle counter and the override state. The next read then
            // recomputes the rows, and the length check at the end can size the code again.
            _CycleCounter = 0;
            _OverrideManager.Reset();

            // Editing the monitor row while polling only stops polling here; nothing is queued.
            if (modifiedParInfos.Id == 257 && _IsPollingActive == 1)
            {
                _IsPollingActive = 0;
                modificationsToDo = false;
            }
            else if (modifiedParInfos.Id == _MacManager.MAC_1_Cfg_Id || modifiedParInfos.Id == _MacManager.MAC_2_Cfg_Id || modifiedParInfos.Id == _MacManager.MAC_3_Cfg_Id || modifiedParInfos.Id == _MacManager.MAC_4_Cfg_Id || modifiedParInfos.Id == 245 || modifiedParInfos.Id == _MacManager.MAC_5_Cfg_Id)
            {
                // All these rows live on the parameter page at index 0.
                int pageIdx = 0;

                GuiManager.DeviceParameterInfo parCurrOp = new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo parOtherOp1 = new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo parOtherOp2 = new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo parOtherOp3 = new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo parOtherOp4 = new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo parOtherOp5 = new GuiManager.DeviceParameterInfo();

                // Each case loads the edited row into parCurrOp and the other five rows of the
                // group into parOtherOp1 to parOtherOp5. The config cases also make the next reads
                // disable the monitor row; case 245 leaves that flag alone.
                switch (modifiedParInfos.Id)
                {
                    case 238:
                        _DisabledRSSIMonitor = true;
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parCurrOp);
                        break;
                    case 240:
                        _DisabledRSSIMonitor = true;
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parCurrOp);
                        break;
                    case 242:
                        _DisabledRSSIMonitor = true;
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parCurrOp);
                        break;
                    case 244:
                        _DisabledRSSIMonitor = true;
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parCurrOp);
                        break;
                    case 245:
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parCurrOp);
                        break;
                    case 246:
                        _DisabledRSSIMonitor = true;
                        pages[pageIdx].ParPage.GetParameterInfo(238, ref parOtherOp1);
                        pages[pageIdx].ParPage.GetParameterInfo(240, ref parOtherOp2);
                        pages[pageIdx].ParPage.GetParameterInfo(242, ref parOtherOp3);
                        pages[pageIdx].ParPage.GetParameterInfo(244, ref parOtherOp4);
                        pages[pageIdx].ParPage.GetParameterInfo(245, ref parOtherOp5);
                        pages[pageIdx].ParPage.GetParameterInfo(246, ref parCurrOp);
                        break;
                }

                // Op-mode lock: the first edit that differs from the page value locks the other
                // rows and remembers the new value, and a later edit with a different value
                // unlocks them. For example, if the page holds 0 and the user picks 1, the rows
                // lock with 1 remembered; picking 0 next gives 0 != 1, so they unlock.
                if (!_ReadOnlyOpMode && modifiedParInfos.Value[0] != parCurrOp.Value[0])
                {
                    _ReadOnlyOpMode = true;
                    _OpModeCurrValue = modifiedParInfos.Value[0];
                }
                else if (_OpModeCurrValue != modifiedParInfos.Value[0])
                    _ReadOnlyOpMode = false;

                // The lock state goes to all five other rows, each with EventsDisabled set.
                parOtherOp1.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                parOtherOp1.GuiInfo.EventsDisabled = true;
                parOtherOp2.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                parOtherOp2.GuiInfo.EventsDisabled = true;
                parOtherOp3.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                parOtherOp3.GuiInfo.EventsDisabled = true;
                parOtherOp4.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                parOtherOp4.GuiInfo.EventsDisabled = true;
                parOtherOp5.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                parOtherOp5.GuiInfo.EventsDisabled = true;

                // The other rows are queued for the caller to apply.
                parToModify.Add(parOtherOp1);
                parToModify.Add(parOtherOp2);
                parToModify.Add(parOtherOp3);
                parToModify.Add(parOtherOp4);
                parToModify.Add(parOtherOp5);

                // Always true for this group, so the caller applies the queued rows.
                modificationsToDo = true;
            }
            else if (modifiedParInfos.Id == _RssiReadingID && modifiedParInfos.Value[0] == 1 && modifiedParInfos.Value.Length == 6)
            {
                DevicePage pag = pages[0];
                GuiManager.DeviceParameterInfo rssiReadingSave = new GuiManager.DeviceParameterInfo();

                // Takes the reading row (ID 59) so that its existing Value and Size receive the
                // levels.
                pag.ParPage.GetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, ref rssiReadingSave);
                // Copies Size bytes starting after the leading byte. Value must already be
                // allocated with at least that length.
                Array.Copy(modifiedParInfos.Value, 1, rssiReadingSave.Value, 0, rssiReadingSave.Size);

                // Each slot is scaled to sens, e.g. raw 130 gives 130 / 25 = 5, raw 255 gives 10,
                // and raw 0 gives 0.
                rssiReadingSave.Value = RssiToSens(rssiReadingSave.Value, 0);
                rssiReadingSave.Value = RssiToSens(rssiReadingSave.Value, 1);
                rssiReadingSave.Value = RssiToSens(rssiReadingSave.Value, 2);
                rssiReadingSave.Value = RssiToSens(rssiReadingSave.Value, 3);
                rssiReadingSave.Value = RssiToSens(rssiReadingSave.Value, 4);

                parToModify.Add(rssiReadingSave);

                // Clears the leading byte in the caller's array, so the same descriptor no longer
                // passes the reply test.
                modifiedParInfos.Value[0] = 0;

                pag = pages[0];
                // Stores the scaled reading on the page as well as queueing it.
                pag.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, rssiReadingSave);

                // Reports modifications only while polling is active; the page is updated either
                // way.
                if (_IsPollingActive == 1)
                    modificationsToDo = true;
                else
                    modificationsToDo = false;
            }
            else if (modifiedParInfos.Id == 6 && modifiedParInfos.Value[0] == 40)
            {
                // Defaults to true, so codes 0, 1 and 11 to 18 keep the sequence going. Codes 2
                // and 19, and any code not listed, end it with a message box.
                modificationsToDo = true;

                switch (modifiedParInfos.Value[1])
                {
                    case 0:
                        //Write Ok
                        break;

                    case 1:
                        //Generic Error
                        break;

                    case 2:
                        MessageToGui("Device B9 not found", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        modificationsToDo = false;
                        break;

                    case 11:
                        // Codes 11 to 18 report steps of the sequence and are only logged.
                        MessageToGui("CONNESSIONE B9 AVVENUTA E PASSAGGIO DELL'HANDLE AL BLE42 PER LE SUCCESSIVE COMUNICAZIONI", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 12:
                        MessageToGui("AVVISO B9 CONNESSO E INVIO DI ACCESS_REQUEST AL B9 ", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 13:
                        MessageToGui("CONFERMO INVIO ACCESS_REQUEST E RICHIESTA LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 14:
                        MessageToGui("CONFERMO LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9 E INVIO DEL CHALLENGE_DECRIPTATO AL B9 ", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 15:
                        MessageToGui("CONFERMA INVIO DEL CHALLENGE_DECRIPTATO AL B9 E RICHIESTA LETTURA DELLO STATO DI ACCETTAZIONE DEL BLE42 DA PARTE DEL B9", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 16:
                        MessageToGui("CONFERMA LETTURA RESPONSE B9, CONFERMA DEL SUO ACCESSO DA PARTE DEL BLE42*** E INVIO DEL SETTING TAG SCELTO", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 17:
                        MessageToGui(" CONFERMA SCRITTURA DEL SETTING TAG SCELTO E INVIO DEL SETTING B9 ACTIVE ", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 18:
                        MessageToGui(" COMANDO ATTIVAZIONE B9 AVVENUTA CON SUCCESSO ", interfMessageType.MSG_TYPE_LOG);
                        break;

                    case 19:
                        MessageToGui("Operation Done.", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        modificationsToDo = false;
                        break;

                    default:
                        // Unlisted codes are shown with their number; for example, code 7 shows
                        // "Error #7".
                        MessageToGui("Error #" + modifiedParInfos.Value[1], interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        modificationsToDo = false;
                        break;
                }

                // When the sequence ends, polling stops and the next read enables the monitor row
                // again.
                if (!modificationsToDo)
                {
                    _IsPollingActive = 0;
                    _DisabledRSSIMonitor = false;
                }
            }

            // Checked separately from the branches above. An override length edit sizes the code
            // row again, e.g. length 1 gives 3 digits and 0 gives 5. OverrideManager can run
            // because the reset at the top cleared IsOperationEnd.
            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {
                DevicePage pag = pages[0];
                OverrideManager(ref pag, false);
                parToModify.Add(_OverrideManager.OverrideCode_Info);

                // The code row is stored on the page index recorded in its info.
                pag = pages[_OverrideManager.OverrideCode_Info.Page];
                pag.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);

                modificationsToDo = true;
            }

            return modificationsToDo;
        }

        /// <summary>
        /// Used for process the parameter in wait for send
        /// Operation of input modified from GUI -> outgoing messages
        /// </summary>
        /// <param name="writeParameter"></param>
        /// <param name="multySendParameters"></param>
        /// <returns></returns>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<GuiManager.ParameterRowDescriptor> multySendParameters)
        {
            // msg starts as a zeroed buffer the size of the edited value. Only the byte-reversing
            // branch fills it in place; the other branches replace it.
            byte[] msg = new byte[writeParameter.ModifiedparameterData.Value.Length];
            byte[] msgRevert;
            WriteOpType isToSend = WriteOpType.WRITE_TYPE_NONE;
            GuiManager.ParameterRowDescriptor pollingCfg = new GuiManager.ParameterRowDescriptor();

            // Any write resets the cycle counter so that the next read recomputes rows.
            _CycleCounter = 0;

            // Polling pseudo-ID, queued by a MAC config write: turns polling on and sends test
            // command 6 with the single byte 40. UpdateRealTimeParameters handles its progress
            // replies.
            if(writeParameter.ModifiedparameterData.Id == _B9Config_PollingID)
            {
                _IsPollingActive = 1;

                if(_IsPollingActive == 1) writeParameter.IsPollingRequest = true;
                else writeParameter.IsPollingRequest = false;

                writeParameter.CustomId = 6;
                writeParameter.ModifiedparameterData.Value = new byte[1];
                writeParameter.ModifiedparameterData.Value[0] = 40;
                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if  (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Cfg_Id)
            {
                byte tempVal = writeParameter.ModifiedparameterData.Value[0];
                writeParameter.ModifiedparameterData.Value = new byte[2];
                writeParameter.CustomId = 24;
                writeParameter.ModifiedparameterData.Value[0] = tempVal;
                writeParameter.ModifiedparameterData.Value[1] = 1;

                // Queues a polling request for the caller to send next. The monitor row stays
                // disabled until the reply sequence ends.
                pollingCfg.Init();
                pollingCfg.Id = _B9Config_PollingID;
                multySendParameters.Add(pollingCfg);

                _DisabledRSSIMonitor = true;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if  (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Cfg_Id)
            {
                // Same form for slot 2; for example, value 0 sends {0, 2}.
                byte tempVal = writeParameter.ModifiedparameterData.Value[0];
                writeParameter.ModifiedparameterData.Value = new byte[2];
                writeParameter.CustomId = 24;
                writeParameter.ModifiedparameterData.Value[0] = tempVal;
                writeParameter.ModifiedparameterData.Value[1] = 2;

                pollingCfg.Init();
                pollingCfg.Id = _B9Config_PollingID;
                multySendParameters.Add(pollingCfg);

                _DisabledRSSIMonitor = true;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Cfg_Id)
            {
                // Slot 3 sends 3 in the second byte.
                byte tempVal = writeParameter.ModifiedparameterData.Value[0];
                writeParameter.ModifiedparameterData.Value = new byte[2];
                writeParameter.CustomId = 24;
                writeParameter.ModifiedparameterData.Value[0] = tempVal;
                writeParameter.ModifiedparameterData.Value[1] = 3;

                pollingCfg.Init();
                pollingCfg.Id = _B9Config_PollingID;
                multySendParameters.Add(pollingCfg);

                _DisabledRSSIMonitor = true;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Cfg_Id)
            {
                // Slot 4 sends 4 in the second byte.
                byte tempVal = writeParameter.ModifiedparameterData.Value[0];
                writeParameter.ModifiedparameterData.Value = new byte[2];
                writeParameter.CustomId = 24;
                writeParameter.ModifiedparameterData.Value[0] = tempVal;
                writeParameter.ModifiedparameterData.Value[1] = 4;

                pollingCfg.Init();
                pollingCfg.Id = _B9Config_PollingID;
                multySendParameters.Add(pollingCfg);

                _DisabledRSSIMonitor = true;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Cfg_Id)
            {
                // Slot 5 sends 5 in the second byte.
                byte tempVal = writeParameter.ModifiedparameterData.Value[0];
                writeParameter.ModifiedparameterData.Value = new byte[2];
                writeParameter.CustomId = 24;
                writeParameter.ModifiedparameterData.Value[0] = tempVal;
                writeParameter.ModifiedparameterData.Value[1] = 5;

                pollingCfg.Init();
                pollingCfg.Id = _B9Config_PollingID;
                multySendParameters.Add(pollingCfg);

                _DisabledRSSIMonitor = true;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == 257)
            {
                // The monitor row toggles polling: its first byte, 0 or 1, is sent as test command
                // 23. For example, 1 sends {1} and marks the write as a polling request.
                _IsPollingActive = writeParameter.ModifiedparameterData.Value[0];

                if (_IsPollingActive == 1) writeParameter.IsPollingRequest = true;
                else writeParameter.IsPollingRequest = false;

                writeParameter.CustomId = _RssiReadingID;
                writeParameter.ModifiedparameterData.Value = new byte[1];
                writeParameter.ModifiedparameterData.Value[0] = _IsPollingActive;

                isToSend = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == 237)
            {
                // ID 237 is sent unchanged with WRITE_TYPE_NONE.
                msg = writeParameter.ModifiedparameterData.Value;
            }
            else if (writeParameter.ModifiedparameterData.Id == _RssiCurrentManager.RssiCurrente_Id)
            {
                // The reading row is display-only and is skipped.
                isToSend = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == 46)    // Parametro di On/Off dell'output cfg bit
            {
                // Six digits, one per Value byte, are packed two per byte into three bytes,
                // followed by two zeros; for example, {1,2,3,4,5,6} gives {0x12,0x34,0x56,0,0}.
                // Value must hold at least six entries.
                writeParameter.ModifiedparameterData.Size = 5;

                msg = new byte[writeParameter.ModifiedparameterData.Size];
                msg[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 16 + writeParameter.ModifiedparameterData.Value[1]);
                msg[1] = (byte)(writeParameter.ModifiedparameterData.Value[2] * 16 + writeParameter.ModifiedparameterData.Value[3]);
                msg[2] = (byte)(writeParameter.ModifiedparameterData.Value[4] * 16 + writeParameter.ModifiedparameterData.Value[5]);
                msg[3] = 0;
                msg[4] = 0;
            }
            else if (writeParameter.ModifiedparameterData.Id == _RssiLevelManager.RssiLevelValue_Id) // RSSI set level in sens
            {
                // The level goes out as one raw byte.
                if (_EnableRSSI_byTextBox)
                {
                    // In text-box mode the three digits are reversed so that index 0 holds the
                    // units, then summed by powers of ten; for example, {2,0,0} becomes {0,0,2},
                    // giving 0 + 0 + 200 = 200. RssiSetLevelManager sets a 255 maximum on this
                    // text box.
                    byte[] valToSave = (byte[])writeParameter.ModifiedparameterData.Value.Clone();

                    Array.Reverse(valToSave);

                    msgRevert = new byte[1];

                    for (int i = 0; i < valToSave.Length; i++)
                    {
                        byte workVal;
                        double power = Math.Pow(10, i);
                        if (i == 0)
                            workVal = valToSave[i];
                        else
                            workVal = (byte)(valToSave[i] * power);

                        msgRevert[0] += workVal;
                    }
                }
                else
                    msgRevert = SensToRssi(writeParameter.ModifiedparameterData.Value, 0);

                msg = msgRevert;
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Id ||
                writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Id ||
                writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Id ||
                writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Id ||
                writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Id)
            {
                // MAC rows arrive as hex digits and are packed into bytes in device order.
                msg = MAC_fromGui2EE(writeParameter);
            }
            else if (writeParameter.ModifiedparameterData.Type != GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Other non-text rows are sent with their first Size bytes reversed, e.g. Size 2
                // and {0x12,0x34} give {0x34,0x12}. Size must not exceed the Value length.
                int invertedIdx = writeParameter.ModifiedparameterData.Size - 1;
                for (int j = 0; j < writeParameter.ModifiedparameterData.Size; j++)
                    msg[j] = writeParameter.ModifiedparameterData.Value[invertedIdx--];
            }
            else
            {
                // Text boxes are sent as typed.
                msg = writeParameter.ModifiedparameterData.Value;
            }

            // Every branch, including the skipped one, leaves MsgToSend set; the return value
            // tells the caller how to send it.
            writeParameter.MsgToSend = msg;

            return isToSend;
        }

        /// <summary>
        /// Return a list of Device page organized in EE Pages, Parameter Pages and Test Pages
        /// </summary>
        /// <returns></returns>
        public List<DevicePage> GetPages()
        {
            // Order matters: parameter pages first, then EEPROM pages, then test pages. The other
            // methods rely on this when they use index 0 for the parameter page.
            List<DevicePage> pages = new List<DevicePage>();

            Dictionary<int, GuiManager.ParametersPage> parPgs = ParameterPages;
            Dictionary<int, GuiManager.EEpromPage> eepPgs = EEpromPages;
            Dictionary<int, GuiManager.TestModePage> tstPgs = TestPages;

            // Each dictionary is read by keys 0 to Count - 1, so its keys must run consecutively
            // from 0.
            for (int i = 0; i < parPgs.Count; i++)
            {
                DevicePage parPage = new DevicePage();
                parPage.ParPage = parPgs[i];
                parPage.Commands = _Command_Parameter;
                // Load, store and reset are enabled only for nonzero commands.
                if (_Command_Parameter.ReadPage != 0)
                    parPage.ParPage.EnableLoad = true;
                if (_Command_Parameter.WritePage != 0)
                    parPage.ParPage.EnableStore = true;
                if (_Command_Parameter.ResetPage != 0)
                    parPage.ParPage.EnableReset = true;

                pages.Add(parPage);
            }

            for (int i = 0; i < eepPgs.Count; i++)
            {
                GuiManager.EEpromPage pag = eepPgs[i];

                DevicePage eePage = new DevicePage();
                eePage.EePage = pag;
                // The EEPROM page uses the read-only command set stored by CreateEEpages.
                eePage.Commands = _Command_EEprom;

                if (_Command_EEprom.ReadPage != 0)
                    eePage.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != 0)
                    eePage.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != 0)
                    eePage.EePage.GuiButtonsState.EnableReset = true;

                pages.Add(eePage);
            }

            for (int i = 0; i < tstPgs.Count; i++)
            {
                DevicePage tstPage = new DevicePage();
                // Test pages carry no command set.
                tstPage.TestPage = tstPgs[i];

                pages.Add(tstPage);
            }

            return pages;
        }

        /// <summary>
        /// Send a message to GUI
        /// </summary>
        /// <param name="textToPrint"></param>
        /// <param name="type"></param>
        private void MessageToGui(string textToPrint, interfMessageType type)
        {
            // Wraps one text and its type in a single-message list.
            List<interfMessage> messages = new List<interfMessage>();

            interfMessage Message = new interfMessage();
            Message.Text = new System.Text.StringBuilder(textToPrint);
            Message.Type = type;
            messages.Add(Message);

            // Copying the delegate first means a handler removed between the test and the call
            // cannot cause a call on null. With no subscriber, the message is dropped.
            var handler = MsgToGui;
            if (handler != null)
                handler(this, new MessageFromDevice(messages));
        }

        /// <summary>
        /// Manage Override features on the device:
        /// Lenght, dimension, mod and code
        /// </summary>
        /// <param name="parameterPages"></param>
        /// <param name="isRssiEnabled"></param>
        private void OverrideManager(ref DevicePage parameterPages, bool isRssiEnabled)
        {
            // Runs until both rows have been found and sized, then stays idle until Reset clears
            // IsOperationEnd.
            if (!_OverrideManager.IsOperationEnd)
            {
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id, ref _OverrideManager.OverrideCode_Info);
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id, ref _OverrideManager.OverrideLenght_Info);

                // A page index is recorded only for a row with a nonzero Id and a loaded Value.
                // The int.MaxValue set by Reset means not found yet, so sizing waits until both
                // rows are found.
                if (_OverrideManager.OverrideCode_Info.Id != 0 && _OverrideManager.OverrideCode_Info.Value != null)
                    _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;
                if (_OverrideManager.OverrideLenght_Info.Id != 0 && _OverrideManager.OverrideLenght_Info.Value != null)
                    _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;

                if (_OverrideManager.PageIdx_Code != int.MaxValue && _OverrideManager.PageIdx_Option != int.MaxValue)
                {
                    // A nonzero length value selects the short size, e.g. 1 gives 3 digits and 0
                    // gives 5 digits.
                    if (_OverrideManager.OverrideLenght_Info.Value[0] > 0)
                        _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideShortSize;
                    else
                        _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideDefaultSize;

                    // The code is typed as digits 0 to 9, and both rows are disabled when the flag
                    // passed in is true.
                    _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                    _OverrideManager.OverrideCode_Info.GuiInfo.Disabled = isRssiEnabled;
                    parameterPages.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);

                    _OverrideManager.OverrideLenght_Info.GuiInfo.Disabled = isRssiEnabled;
                    parameterPages.ParPage.SetParameterInfo(_OverrideManager.OverrideLenght_Id, _OverrideManager.OverrideLenght_Info);

                    _OverrideManager.IsOperationEnd = true;
                }
            }
        }

        /// <summary>
        /// Manage Set Level
        /// </summary>
        /// <param name="page"></param>
        /// <param name="isRssiEnabled"></param>
        private void RssiSetLevelManager(ref DevicePage page, bool isRssiEnabled)
        {
            // Acts once per reset and only while the row still has size 1, so a row already
            // widened to three digits is left alone.
            page.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref _RssiLevelManager.RssiValue_info);

            if (_RssiLevelManager.RssiValue_info.Size == 1 && !_RssiLevelManager.IsOperationEnd)
            {
                if (_EnableRSSI_byTextBox)
                {
                    // Text-box mode shows the raw byte as three decimal digits with a maximum of
                    // 255. For example, 200 splits into units 0, tens 0 and hundreds 2, and the
                    // reversal puts hundreds first: {2,0,0}.
                    _RssiLevelManager.RssiValue_info.Size = 3;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_MaxVal = 255;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;

                    byte[] workArray = new byte[_RssiLevelManager.RssiValue_info.Size];

                    workArray[0] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] % 10);
                    workArray[1] = (byte)((_RssiLevelManager.RssiValue_info.Value[0] % 100) / 10);
                    workArray[2] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] / 100);

                    Array.Reverse(workArray);

                    _RssiLevelManager.RssiValue_info.Value = workArray;

                    _RssiLevelManager.IsOperationEnd = true;
                }
                else
                {
                    // Otherwise the raw byte is shown as sens, e.g. 200 gives 8.
                    _RssiLevelManager.RssiValue_info.Size = 1;
                    _RssiLevelManager.RssiValue_info.Value = RssiToSens(_RssiLevelManager.RssiValue_info.Value, 0);
                    _RssiLevelManager.IsOperationEnd = true;
                }

                // The row is disabled when the flag passed in is true.
                _RssiLevelManager.RssiValue_info.GuiInfo.Disabled = isRssiEnabled;
                page.ParPage.SetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, _RssiLevelManager.RssiValue_info);
            }
        }

        /// <summary>
        /// Convert retrieved value from RSSI to Sens, MonitorRSSI also
        /// </summary>
        /// <param name="readVal"></param>
        /// <param name="idx"></param>
        private byte[] RssiToSens(byte[] readVal, int idx)
        {
            // Returns a copy with only index idx converted, so callers chain one call per slot.
            // Above 250 gives 10, 1 to 250 gives the integer part of value / 25, and 0 stays 0;
            // e.g. 249 gives 9, 24 gives 0 and 251 gives 10.
            byte[] newArray = new byte[readVal.Length];
            Array.Copy(readVal, newArray, readVal.Length);
            byte tempValRssi = readVal[idx];

            if (tempValRssi > 250)
                newArray[idx] = 10;
            else if (tempValRssi > 0)
            {
                newArray[idx] = (byte)(tempValRssi / 25);
            }
            else
                newArray[idx] = 0;

            return newArray;
        }

        /// <summary>
        /// Converts one index of a copy back from sens by multiplying by 25, e.g. 4 gives 100. Sens
        /// 0 becomes 25, so a level written as 0 reads back as 1.
        /// </summary>
        private byte[] SensToRssi(byte[] readVal, int idx)
        {
            byte[] newArray = new byte[readVal.Length];
            Array.Copy(readVal, newArray, readVal.Length);

            if (readVal[idx] > 0)
                newArray[idx] = (byte)(readVal[idx] * 25);
            else
                newArray[idx] = 25;

            return newArray;
        }

        /// <summary>
        /// Manage Current Rssi
        /// </summary>
        /// <param name="page"></param>
        /// <param name="isRssiEnabled"></param>
        private void RssiCurrentLevelManager(ref DevicePage page, bool isRssiEnabled)
        {
            GuiManager.DeviceParameterInfo monitorRssiPar = new GuiManager.DeviceParameterInfo();

            // Nothing below happens when the reading row has no size.
            page.ParPage.GetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, ref _RssiCurrentManager.RssiCurent_info);

            if (_RssiCurrentManager.RssiCurent_info.Size > 0)
            {
                // While a MAC config sequence runs, the monitor row is only disabled. Otherwise it
                // is enabled, coloured and kept in sync.
                if(!_DisabledRSSIMonitor)
                {
                    // abilito/disabilito MonitorRssi
                    page.ParPage.GetParameterInfo(257, ref monitorRssiPar);
                    monitorRssiPar.GuiInfo.Disabled = false;
                    monitorRssiPar.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_2;

                    // On first use, both values are allocated as zeros.
                    if (monitorRssiPar.Value == null)
                    {
                        monitorRssiPar.Value = new byte[monitorRssiPar.Size];
                        _RssiCurrentManager.RssiCurent_info.Value = new byte[_RssiCurrentManager.RssiCurent_info.Size];
                    }
                    else if (monitorRssiPar.Value.Length == monitorRssiPar.Size)
                    {
                        // When the monitor row holds its full value, its bytes after the first are
                        // the slot levels, and they are copied into the reading row.
                        Array.Copy(monitorRssiPar.Value, 1, _RssiCurrentManager.RssiCurent_info.Value, 0, _RssiCurrentManager.RssiCurent_info.Size);
                    }

                    // Byte 0 of the monitor row mirrors the polling flag, so its checkbox shows
                    // whether polling is on.
                    monitorRssiPar.Value[0] = _IsPollingActive;

                    _RssiCurrentManager.RssiCurent_info.GuiInfo.EventsDisabled = true;

                    page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
                    page.ParPage.SetParameterInfo(257, monitorRssiPar);
                }
                else
                {
                    page.ParPage.GetParameterInfo(257, ref monitorRssiPar);
                    monitorRssiPar.GuiInfo.Disabled = true;
                    page.ParPage.SetParameterInfo(257, monitorRssiPar);
                }

                // For each slot, the level is kept and scaled only when that slot's Deactive flag
                // is true and its stored MAC is not all zeros; otherwise it is zeroed. Setting
                // IsOperationEnd then skips the second scaling block below.
                if (_RssiCurrentManager.RssiCurent_info.Value != null)
                {
                    //B9 MAC 1
                    if (_MacManager.IsMac1_Deactive && !MacIsVoid(_MacManager.MAC_1_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[0] = 0;
                    //B9 MAC 2
                    if (_MacManager.IsMac2_Deactive && !MacIsVoid(_MacManager.MAC_2_MAC.Value))
                      _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[1] = 0;
                    //B9 MAC 3
                    if (_MacManager.IsMac3_Deactive && !MacIsVoid(_MacManager.MAC_3_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[2] = 0;
                    //B9 MAC 4
                    if (_MacManager.IsMac4_Deactive && !MacIsVoid(_MacManager.MAC_4_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[3] = 0;
                    //B9 MAC 5
                    if (_MacManager.IsMac5_Deactive && !MacIsVoid(_MacManager.MAC_5_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[4] = 0;

                    _RssiCurrentManager.IsOperationEnd = true;
                }
                else
                    _RssiCurrentManager.RssiCurent_info.Value = new byte[5];

                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_ShowWithSeparators = true;
                // Unlike the other rows, the reading row is enabled only while the flag is true,
                // which from ReadParameters means while polling. It is always read-only.
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Disabled = !isRssiEnabled;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.ReadOnly = true;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_1;

                // Scaled here only when the slots were not already scaled above, so levels are not
                // divided twice.
                if (!_RssiCurrentManager.IsOperationEnd)
                {
                    // This path runs only right after the zero allocation above, so these values
                    // stay 0.
                    _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                    _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                    _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                    _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                    _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                }

                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
            }
        }

        /// <summary>
        /// Check if the mac address is '0'
        /// </summary>
        /// <param name="macVal"></param>
        /// <returns></returns>
        private bool MacIsVoid(byte[] macVal)
        {
            // True for an empty array or all zeros, e.g. {} and {0,0,0} give true and {0,0,1}
            // gives false. The loop stops at the first nonzero byte.
            bool res = true;

            for (int i = 0; i < macVal.Length; i++)
            {
                if(macVal[i] > 0)
                {
                    res = false;
                    break;
                }
            }

            return res;
        }

        /// <summary>
        /// Updates outputCfg parameter based on override values
        /// </summary>
        /// <param name="isReadOnlyForced"></param>
        /// <param name="page"></param>
        /// <param name="tempPar"></param>
        private static void ManageOutPutCfg(bool isReadOnlyForced, ref DevicePage page, ref GuiManager.DeviceParameterInfo tempPar)
        {
            // Uses only the page passed in. IDs 43, 44 and 45 are disabled while the flag is true,
            // and tempPar, the caller's scratch info, ends up holding ID 45.
            page.ParPage.GetParameterInfo(43, ref tempPar);// lenght
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(43, tempPar);

            page.ParPage.GetParameterInfo(44, ref tempPar);// mode
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(44, tempPar);

            page.ParPage.GetParameterInfo(45, ref tempPar);// code
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(45, tempPar);
        }

        /// <summary>
        /// Manage AUX command aspect depending on current active test fixture
        /// </summary>
        /// <param name="isReadOnlyForced"></param>
        /// <param name="page"></param>
        /// <param name="tempPar"></param>
        private static void ManageTestCommandAUX(bool isReadOnlyForced, ref DevicePage page, ref GuiManager.DeviceParameterInfo tempPar)
        {
            // ID 237 is always shown unchecked, and it is disabled while the flag is true.
            page.ParPage.GetParameterInfo(237, ref tempPar);
            tempPar.GuiInfo.ChkBox_ForceUnchecked = true;
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(237, tempPar);
        }

        /// <summary>
        /// Manage Password aspect
        /// </summary>
        /// <param name="isReadOnlyForced"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        private DevicePage ManagePassowrd(bool isReadOnlyForced, DevicePage page)
        {
            // The password is typed as digits 0 to 9, disabled when no protocol password is
            // active, read-only while polling, and marked Protected_Level. The cached info is what
            // GetPassword returns.
            page.ParPage.GetParameterInfo(_PasswordManager.Password_Id, ref _PasswordManager.Password_Info);
            _PasswordManager.Password_Info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;

            if (!_IsPasswordActive) _PasswordManager.Password_Info.GuiInfo.Disabled = true;

            _PasswordManager.Password_Info.GuiInfo.ReadOnly = isReadOnlyForced;
            _PasswordManager.Password_Info.GuiInfo.Protected_Level = true;
            page.ParPage.SetParameterInfo(_PasswordManager.Password_Id, _PasswordManager.Password_Info);

            return page;
        }

        /// <summary>
        /// Setup MAC addresses enables
        /// </summary>
        /// <param name="isReadOnly"></param>
        /// <param name="colorToSet"></param>
        /// <param name="parInfo"></param>
        /// <param name="pages"></param>
        private void ManageMAC(bool isReadOnly, GuiManager.ColorGorup colorToSet, GuiManager.DeviceParameterInfo parInfo, ref List<DevicePage> pages)
        {
            // Handles one slot, chosen by the disabled-info ID in parInfo. An ID that matches no
            // slot leaves pMac and pPoll as fresh infos.
            bool disableState = false;
            GuiManager.DeviceParameterInfo pMac = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo pPoll = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo pRssi = new GuiManager.DeviceParameterInfo();
            
            int pageToWork = 0;

            if (parInfo.Id == _MacManager.MACdisabledInfo_1_Id)
            {
                // For slot 1, the slot counts as disabled when any masked bit is set, e.g.
                // Value[0] 0x05 with BitMask 0x01 gives 1.
                disableState = ((parInfo.Value[0] & parInfo.BitMask) >= 1);// maschero il valore di mac off info col bitMask
                
                // The MAC row is shown as hex with its bytes reversed from EEPROM order, then
                // cached so that RssiCurrentLevelManager can test it with MacIsVoid.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_1_Id, ref pMac);
                pMac.GuiInfo.Disabled = disableState;
                pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref pMac.Value);
                _MacManager.MAC_1_MAC = pMac;

                // The config row gets a one-byte value rebuilt from the slot's monitor row (ID 239
                // for slot 1): 1 when its masked bit is set, else 0. For example, Value[0] 0x04
                // with BitMask 0x04 gives 1.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_1_Cfg_Id, ref pPoll);
                pages[pageToWork].ParPage.GetParameterInfo(239, ref pRssi); // Monito RSSI

                pPoll.GuiInfo.Color = colorToSet;
                pPoll.GuiInfo.Disabled = disableState;
                pPoll.Value = new byte[1];

                if ((pRssi.Value[0] & pRssi.BitMask) >= 1)
                    pPoll.Value[0] = 1;
                else
                    pPoll.Value[0] = 0;

                _MacManager.MAC_1_CFG = pPoll;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_2_Id)
            {
                disableState = ((parInfo.Value[0] & parInfo.BitMask) > 1);

                // Slot 2 takes the same steps with MAC 37, config 240 and monitor 241.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_2_Id, ref pMac);
                pMac.GuiInfo.Disabled = disableState;
                pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref pMac.Value);
                _MacManager.MAC_2_MAC = pMac;

                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_2_Cfg_Id, ref pPoll);
                pages[pageToWork].ParPage.GetParameterInfo(241, ref pRssi);// Monitor RSSI

                pPoll.GuiInfo.Color = colorToSet;
                pPoll.GuiInfo.Disabled = disableState;
                pPoll.Value = new byte[1];

                if ((pRssi.Value[0] & pRssi.BitMask) >= 1)
                    pPoll.Value[0] = 1;
                else
                    pPoll.Value[0] = 0;

                _MacManager.MAC_1_CFG = pPoll;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_3_Id)
            {
                disableState = ((parInfo.Value[0] & parInfo.BitMask) > 1);

                // Slot 3 uses MAC 38, config 242 and monitor 243.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_3_Id, ref pMac);
                pMac.GuiInfo.Disabled = disableState;
                pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref pMac.Value);
                _MacManager.MAC_3_MAC = pMac;

                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_3_Cfg_Id, ref pPoll);
                pages[pageToWork].ParPage.GetParameterInfo(243, ref pRssi);// Monitor RSSI

                pPoll.GuiInfo.Color = colorToSet;
                pPoll.GuiInfo.Disabled = disableState;
                pPoll.Value = new byte[1];

                if ((pRssi.Value[0] & pRssi.BitMask) >= 1)
                    pPoll.Value[0] = 1;
                else
                    pPoll.Value[0] = 0;

                _MacManager.MAC_1_CFG = pPoll;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_4_Id)
            {
                disableState = ((parInfo.Value[0] & parInfo.BitMask) > 1);

                // Slot 4 uses MAC 39, config 244 and monitor 245.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_4_Id, ref pMac);
                pMac.GuiInfo.Disabled = disableState;
                pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref pMac.Value);
                _MacManager.MAC_4_MAC = pMac;

                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_4_Cfg_Id, ref pPoll);
                pages[pageToWork].ParPage.GetParameterInfo(245, ref pRssi);// Monitor RSSI

                pPoll.GuiInfo.Color = colorToSet;
                pPoll.GuiInfo.Disabled = disableState;
                pPoll.Value = new byte[1];

                if ((pRssi.Value[0] & pRssi.BitMask) >= 1)
                    pPoll.Value[0] = 1;
                else
                    pPoll.Value[0] = 0;

                _MacManager.MAC_1_CFG = pPoll;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_5_Id)
            {
                disableState = ((parInfo.Value[0] & parInfo.BitMask) > 1);

                // Slot 5 uses MAC 40, config 246 and monitor 247.
                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_5_Id, ref pMac);
                pMac.GuiInfo.Disabled = disableState;
                pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref pMac.Value);
                _MacManager.MAC_5_MAC = pMac;

                pages[pageToWork].ParPage.GetParameterInfo(_MacManager.MAC_5_Cfg_Id, ref pPoll);
                pages[pageToWork].ParPage.GetParameterInfo(247, ref pRssi);// Monitor RSSI

                pPoll.GuiInfo.Color = colorToSet;
                pPoll.GuiInfo.Disabled = disableState;
                pPoll.Value = new byte[1];

                if ((pRssi.Value[0] & pRssi.BitMask) >= 1)
                    pPoll.Value[0] = 1;
                else
                    pPoll.Value[0] = 0;

                _MacManager.MAC_1_CFG = pPoll;
            }

            // Common tail: a MAC row not disabled by its slot state is disabled, with its config
            // row, while polling. A disabled slot stays disabled either way.
            pMac.GuiInfo.Color = colorToSet;

            if (!pMac.GuiInfo.Disabled)
            {
                pMac.GuiInfo.Disabled = isReadOnly;
                pPoll.GuiInfo.Disabled = isReadOnly;
            }

            pMac.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
            parInfo.GuiInfo.Color = colorToSet;
            // The disabled-info row follows the polling flag alone.
            parInfo.GuiInfo.Disabled = isReadOnly;
            // All three rows are flagged DoNotSave.
            parInfo.GuiInfo.DoNotSave = true;
            pMac.GuiInfo.DoNotSave = true;
            pPoll.GuiInfo.DoNotSave = true;

            // Written back through the list at index 0 so that ReadParameters sees them.
            pages[pageToWork].ParPage.SetParameterInfo(parInfo.Id, parInfo);
            pages[pageToWork].ParPage.SetParameterInfo(pMac.Id, pMac);
            pages[pageToWork].ParPage.SetParameterInfo(pPoll.Id, pPoll);
        }

        /// <summary>
        /// Procedure to convert EE presentation of MAC address to Gui and CAN presentation
        /// </summary>
        /// <param name="macValue">Is either: value to read / value to send</param>
        private void MAC_fromEE2Gui(ref byte[] macValue)
        {
            // Replaces the caller's array with a reversed copy, e.g. {0xAA,0xBB,0xCC} gives
            // {0xCC,0xBB,0xAA}. An empty array stays empty.
            byte[] macValue_temp = new byte[macValue.Length];

            int indexOfFromGui = macValue.Length - 1;

            for (int y = 0; y < macValue.Length; y++)
            {
                macValue_temp[indexOfFromGui] = macValue[y];
                indexOfFromGui--;
            }

            macValue = macValue_temp;
        }

        /// <summary>
        /// Procedure to convert Gui presentation of MAC address to EE presentation
        /// </summary>
        /// <param name="writeParameter">Value to send</param>
        private static byte[] MAC_fromGui2EE(WriteData writeParameter)
        {
            // The GUI value holds one hex digit per byte. Pairs are read from the end, with the
            // first digit of each pair as the high nibble, so the last pair becomes the first
            // byte; e.g. {1,2,3,4} gives {0x34,0x12}. An even number of digits is expected.
            byte[] msgRevert = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];

            int dstIdx = 0;

            for (int y = writeParameter.ModifiedparameterData.Value.Length - 1; y >= 0; y -= 2)
            {
                msgRevert[dstIdx] = (byte)(writeParameter.ModifiedparameterData.Value[y - 1] << 4);
                msgRevert[dstIdx] = (byte)(msgRevert[dstIdx] | writeParameter.ModifiedparameterData.Value[y]);
                dstIdx++;
            }

            return msgRevert;
        }

        /// <summary>
        /// Extract info from MetaData object to organize pages and setup a loaded list of parameters
        /// </summary>
        /// <param name="metaData"></param>
        private void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            // Hands the metadata to AssembleDBData with a new empty dictionary. The constructor
            // reads parametersToManage right after this call.
            Dictionary<int, GuiManager.DeviceParameterInfo> dataExtracted = new Dictionary<int, GuiManager.DeviceParameterInfo>();

            AssembleDBData(metaData, dataExtracted);
        }

        /// <summary>
        /// Init procedure
        /// </summary>
        /// <param name="maxParameter">Number of parameters in the list</param>
        /// <param name="maxparameterPerPg">Number of parameters in a parameters page</param>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            // Forwards to DeviceBase.Init with the arguments in the same order.
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Creation of EE Pages
        /// </summary>
        private void CreateEEpages(DeviceCommands command)
        {
            List<EEpgToBuild> pages = new List<EEpgToBuild>();

            // One editable page named Flash, with 16 rows of 16 bytes (256 bytes) starting at
            // address 0, built by the base overload.
            EEpgToBuild eePg = new EEpgToBuild();
            eePg.Name = "Flash";
            eePg.IsEditable = true;
            eePg.RowByteSize = 16;
            eePg.RowsPerPage = 16;
            eePg.TotPage = 1;
            eePg.StartAddress = 0;

            pages.Add(eePg);

            CreateEEpages(pages);

            // Stores the command set that GetPages attaches to the EEPROM page.
            _Command_EEprom = command;
        }

        /// <summary>
        /// Creation of Parameter Pages
        /// </summary>
        private void CreateParametersPages(DeviceCommands command)
        {
            List<ParameterPgToBuild> pages = new List<ParameterPgToBuild>();

            // One parameter tab. Creating more pages than _MaxSuportedParameterPages throws, so
            // adding a page also means raising that limit and mapping its rows in
            // _AssignParameterToPages.
            ParameterPgToBuild parameter = new ParameterPgToBuild();
            parameter.Name = "Parametri";
            parameter.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;

            pages.Add(parameter);

            if (pages.Count > _MaxSuportedParameterPages)
                throw new Exception("BLE42 CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            // The base overload places rows by the ID-to-page map built in the constructor.
            CreateParametersPages(pages, _AssignParameterToPages);

            _Command_Parameter = command;
        }

        /// <summary>
        /// Manage the Password
        /// </summary>
        private struct PasswordData
        {
            /// <summary>
            /// If Manager refreshing operation ended
            /// </summary>
            public bool IsOperationEnd;
            /// <summary>
            /// Id Parameter "Password"
            /// </summary>
            public int Password_Id;
            /// <summary>
            /// Informations about Password Parameter
            /// </summary>
            public GuiManager.DeviceParameterInfo Password_Info;

            /// <summary>
            /// Procedure to reset Password operation
            /// </summary>
            public void Reset()
            {
                // Reset drops the cached info and IsOperationEnd but keeps Password_Id.
                // ReadParameters calls it on the first cycle after a counter reset.
                Password_Info = new GuiManager.DeviceParameterInfo();

                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Manage the Override process
        /// </summary>
        private struct OverrideData
        {
            /// <summary>
            /// If Manager refreshing operation ended
            /// </summary>
            public bool IsOperationEnd;

            /// <summary>
            ///Id Parameter "Override code"
            /// </summary>
            public int OverrideCode_Id;

            /// <summary>
            /// Id Parameter "Override lenght"
            /// </summary>
            public int OverrideLenght_Id;

            /// <summary>
            /// Short dimension fora Override Lenght
            /// </summary>
            public int OverrideShortSize;

            /// <summary>
            /// Default Dimension for Override Lenght
            /// </summary>
            public int OverrideDefaultSize;

            /// <summary>
            /// Info about OverrideCode
            /// </summary>
            public GuiManager.DeviceParameterInfo OverrideCode_Info;

            /// <summary>
            /// Info about OverrideLenght
            /// </summary>
            public GuiManager.DeviceParameterInfo OverrideLenght_Info;

            /// <summary>
            /// Page where to found Override Code parameter
            /// </summary>
            public int PageIdx_Code;

            /// <summary>
            /// Page where to found Override Option parameter
            /// </summary>
            public int PageIdx_Option;

            /// <summary>
            /// Procedure to reset Override operation
            /// </summary>
            public void Reset()
            {
                // Reset keeps the IDs and sizes set in the constructor. The int.MaxValue page
                // indexes mean not found, and OverrideManager waits on them.
                OverrideCode_Info = new GuiManager.DeviceParameterInfo();
                OverrideLenght_Info = new GuiManager.DeviceParameterInfo();

                PageIdx_Code = int.MaxValue;
                PageIdx_Option = int.MaxValue;

                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Manage the Rssi Level
        /// </summary>
        private struct RssiLevelData
        {
            /// <summary>
            /// If Manager refreshing operation ended
            /// </summary>
            public bool IsOperationEnd;

            /// <summary>
            /// Parameter Rssi value in Sens
            /// </summary>
            public int RssiLevelValue_Id;

            /// <summary>
            /// Information about RssiValue
            /// </summary>
            public GuiManager.DeviceParameterInfo RssiValue_info;

            /// <summary>
            /// Procedure to reset Rssi Level
            /// </summary>
            public void Reset()
            {
                // Reset keeps RssiLevelValue_Id. Clearing IsOperationEnd lets RssiSetLevelManager
                // convert the level again.
                RssiValue_info = new GuiManager.DeviceParameterInfo();

                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Manage the Rssi Current
        /// </summary>
        private struct RssiCurrentData
        {
            /// <summary>
            /// If Manager refreshing operation ended
            /// </summary>
            public bool IsOperationEnd;

            /// <summary>
            /// Parameter Current Rssi Value in Sens
            /// </summary>
            public int RssiCurrente_Id;
            /// <summary>
            /// Information about RssiCurrent
            /// </summary>
            public GuiManager.DeviceParameterInfo RssiCurent_info;

            /// <summary>
            /// Procedure to reset Rssi Current
            /// </summary>
            public void Reset()
            {
                // Reset keeps RssiCurrente_Id and clears the cached reading and its flag.
                RssiCurent_info = new GuiManager.DeviceParameterInfo();

                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Manage the MAC part
        /// </summary>
        private struct MacData
        {
            /// <summary>
            /// If Manager refreshing operation ended
            /// </summary>
            public bool IsOperationEnd;

            /// <summary>
            /// MAC 1 parameter Id
            /// </summary>
            public int MAC_1_Id;

            /// <summary>
            /// MAC 1 disabled info ID
            /// </summary>
            public int MACdisabledInfo_1_Id;

            /// <summary>
            /// MAC 1 config ID
            /// </summary>
            public int MAC_1_Cfg_Id;

            /// <summary>
            /// MAC 2 parameter Id
            /// </summary>
            public int MAC_2_Id;

            /// <summary>
            /// MAC 2 disabled info ID
            /// </summary>
            public int MACdisabledInfo_2_Id;

            /// <summary>
            /// MAC 2 config ID
            /// </summary>
            public int MAC_2_Cfg_Id;

            /// <summary>
            /// MAC 3 parameter Id
            /// </summary>
            public int MAC_3_Id;

            /// <summary>
            /// MAC 3 disabled info ID
            /// </summary>
            public int MACdisabledInfo_3_Id;

            /// <summary>
            /// MAC 3 config ID
            /// </summary>
            public int MAC_3_Cfg_Id;

            /// <summary>
            /// MAC 4 parameter Id
            /// </summary>
            public int MAC_4_Id;

            /// <summary>
            /// MAC 4 disabled info ID
            /// </summary>
            public int MACdisabledInfo_4_Id;

            /// <summary>
            /// MAC 4 config ID
            /// </summary>
            public int MAC_4_Cfg_Id;

            /// <summary>
            /// MAC 5 parameter Id
            /// </summary>
            public int MAC_5_Id;

            /// <summary>
            /// MAC 5 disabled info ID
            /// </summary>
            public int MACdisabledInfo_5_Id;

            /// <summary>
            /// MAC 5 config ID
            /// </summary>
            public int MAC_5_Cfg_Id;

            /// <summary>
            /// Mac 1 present if true != 0
            /// </summary>
            public bool IsMac1_Deactive;

            /// <summary>
            /// Mac 2 present if true != 0
            /// </summary>
            public bool IsMac2_Deactive;

            /// <summary>
            /// Mac 3 present if true != 0
            /// </summary>
            public bool IsMac3_Deactive;

            /// <summary>
            /// Mac 4 present if true != 0
            /// </summary>
            public bool IsMac4_Deactive;

            /// <summary>
            /// Mac 5 present if true != 0
            /// </summary>
            public bool IsMac5_Deactive;

            /// <summary>
            /// Mac 1 value
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_1_MAC;

            /// <summary>
            /// Mac 2 Value
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_2_MAC;

            /// <summary>
            /// Mac 3 value
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_3_MAC;

            /// <summary>
            /// Mac 4 value
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_4_MAC;

            /// <summary>
            /// Mac 5 value
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_5_MAC;


            /// <summary>
            /// Mac 1 information
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_1_CFG;

            /// <summary>
            /// Mac 2 information
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_2_CFG;

            /// <summary>
            /// Mac 3 information
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_3_CFG;

            /// <summary>
            /// Mac 4 information
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_4_CFG;

            /// <summary>
            /// Mac 5 information
            /// </summary>
            public GuiManager.DeviceParameterInfo MAC_5_CFG;
            /// <summary>
            /// Procedure to reset MAC value
            /// </summary>
            public void Reset()
            {
                // Reset clears only the five MAC infos and IsOperationEnd. The IDs, config infos
                // and Deactive flags stay as they were.
                MAC_1_MAC = new GuiManager.DeviceParameterInfo();
                MAC_2_MAC = new GuiManager.DeviceParameterInfo();
                MAC_3_MAC = new GuiManager.DeviceParameterInfo();
                MAC_4_MAC = new GuiManager.DeviceParameterInfo();
                MAC_5_MAC = new GuiManager.DeviceParameterInfo();

                IsOperationEnd = false;
            }
        }
    }
}
