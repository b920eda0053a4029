/*
 * Wraps one device model as a set of GUI pages: a parameter page, a log page, one EEprom page and
 * the test pages, each paired with the bus commands that load, store or reset it. The constructor
 * builds everything in a fixed order: the parameter-to-page map, base initialisation, metadata,
 * EEprom pages, parameter pages, then test pages. GetPages then flattens the pages into one list,
 * with parameter pages first, EEprom next and test pages last. The read, write and real-time
 * handlers rely on that order and reach the parameters through pages[0] and the logs through
 * pages[1]. Raw log rows are decoded into per-language text using labels from a SQLite database
 * opened once in the constructor.
 */
using static PRG007_V3.GuiManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRG007_V3.Device
{
    /// <summary>
    /// Gets its page storage, metadata assembly and page builders from DeviceBase, and the calls
    /// the GUI makes from InterfaceDevice. The overloads CreateEEpages(List) and
    /// CreateParametersPages(List, Dictionary) called below resolve to the base class.
    /// </summary>
    class EasyCan_EVO_PSA : PRG007_V3.Devices.DeviceBase, PRG007_V3.Devices.InterfaceDevice
    {
        #region Paramters

        /// <summary>
        /// Each command set starts empty and is replaced by the constructor's sets during page
        /// creation, so GetPages must run after construction to see real commands.
        /// </summary>
        private DeviceCommands _Command_EEprom = new DeviceCommands();
        private DeviceCommands _Command_Parameter = new DeviceCommands();
        private DeviceCommands _Command_Log = new DeviceCommands();

        //Panel variables
        private int _DelayBetweenEachWrite = 250;
        /// <summary>
        /// Upper bound on parameter pages; it is passed to the base Init and checked in
        /// CreateParametersPages, which throws if more pages are requested.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;
        private bool _IsPasswordActive = false;

        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        private byte _DeviceMajorVersion = 0;
        private byte _DeviceMinorVersion = 0;

        /// <summary>
        /// Used by GetPages as both MaxLog and MaxReg on the log page.
        /// </summary>
        private byte _MaxLogNumber = 16;

        private SpecialCanManager _CanData;
        /// <summary>
        /// Opened in the constructor and queried by both log decoders for the label strings in
        /// every language.
        /// </summary>
        private SqlLiteManager _SQL = null;

        //override manager
        private OverrideData _OverrideManager;

        private AntiCarJackingData _AntiCarJackingManager;

        //Disable parameter
        private List<int> _DisabledParameterIDs = new List<int>();

        //page ID
        private Dictionary<int, int> _AssignParameterToPages = new Dictionary<int, int>();

        //_UsCfg[level, byte1,byte2] ex. [1 , 0x00, 0x00]
        private byte[,] _UsCfg = new byte[,] {  {0x00 , 0x00},
                                                {0x01 , 0x1A},
                                                {0x02 , 0x17},
                                                {0x03 , 0x17},
                                                {0x04 , 0x17},
                                                {0x05 , 0x17},
                                                {0x06 , 0x17},
                                                {0x06 , 0x15},
                                                {0x06 , 0x13}};
        public event EventHandler<Devices.MessageFromDevice> MsgToGui;
        /// <summary>
        /// Each level is a row index into _UsCfg: column 0 is compared with parameter 274 and
        /// column 1 with parameter 273. Row 0 (US_LVL_NONE) is excluded from the reading search,
        /// and the table has 9 rows, one for each of the 9 enum values.
        /// </summary>
        private enum usSensLevels
        {
            US_LVL_NONE = 0,
            US_LVL_1,
            US_LVL_2,
            US_LVL_3,
            US_LVL_4,
            US_LVL_5,
            US_LVL_6,
            US_LVL_7,
            US_LVL_8,
        }

        /// <summary>
        /// Scratch state for the override-code handling in UpdateRealTimeParameters. PageIdx_Code
        /// and PageIdx_Option use int.MaxValue as "not found", and OverrideManager resizes the code
        /// only after both have been replaced with real page indexes.
        /// </summary>
        private struct OverrideData
        {
            public bool IsOperationEnd;
            public int OverrideCode_Id;
            public int OverrideLenght_Id;
            public int OverrideShortSize;
            public int OverrideDefaultSize;

            public DeviceParameterInfo OverrideCode_Info;
            public DeviceParameterInfo OverrideLenght_Info;
            public int PageIdx_Code;
            public int PageIdx_Option;

            /// <summary>
            /// Clears only the info records, page indexes and end flag; the Id and size fields keep
            /// whatever they held before.
            /// </summary>
            public void Reset()
            {
                OverrideCode_Info = new DeviceParameterInfo();
                OverrideLenght_Info = new DeviceParameterInfo();
                PageIdx_Code = int.MaxValue;
                PageIdx_Option = int.MaxValue;
                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Scratch state for the anti-car-jacking option, rebuilt on each real-time update. The
        /// PageIdx fields use int.MaxValue as the "not found" marker, as in OverrideData.
        /// </summary>
        private struct AntiCarJackingData
        {
            public bool IsOperationEnd;
            public int AcjOption_Id;
            public int StarterLock_Id;
            public DeviceParameterInfo AcjOption_Info;
            public DeviceParameterInfo StarterLock_Info;
            public int PageIdx_Option;
            public int PageIdx_StarterCfg;

            /// <summary>
            /// As in OverrideData.Reset, the two Id fields are left untouched.
            /// </summary>
            public void Reset()
            {
                AcjOption_Info = new DeviceParameterInfo();
                StarterLock_Info = new DeviceParameterInfo();
                PageIdx_StarterCfg = int.MaxValue;
                PageIdx_Option = int.MaxValue;
                IsOperationEnd = false;
            }
        }

        #endregion

        /// <summary>
        /// DevInfo_Raw needs at least 4 bytes, because bytes 2 and 3 are read as the major and
        /// minor version. The page map must be filled before CreateParametersPages, which receives
        /// it. The EEprom command set is passed twice: once for the EEprom page and once as the
        /// parameter-page command, so the parameter page loads and stores with the same block read
        /// and write commands.
        /// </summary>
        public EasyCan_EVO_PSA(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, byte[] DevInfo_Raw) //construttore
        {
            _DeviceMajorVersion = DevInfo_Raw[2];
            _DeviceMinorVersion = DevInfo_Raw[3];
            _DisabledParameterIDs = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();

            // The log-label database lives under the application root; both log decoders query it
            // each time they run.
            _SQL = new SqlLiteManager(true);
            _SQL.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\LOG_Labels.db", false);

            // Each listed parameter ID is mapped to the page value 1 and then passed to the base
            // page builder. Adding the same ID twice would make Dictionary.Add throw during
            // construction.
            int tmpParametreper = 1;        //both on page_1
            _AssignParameterToPages.Add(1, tmpParametreper);
            _AssignParameterToPages.Add(16, tmpParametreper);
            _AssignParameterToPages.Add(17, tmpParametreper);
            _AssignParameterToPages.Add(2, tmpParametreper);
            _AssignParameterToPages.Add(12, tmpParametreper);
            _AssignParameterToPages.Add(273, tmpParametreper);
            _AssignParameterToPages.Add(274, tmpParametreper);
            _AssignParameterToPages.Add(13, tmpParametreper);
            _AssignParameterToPages.Add(14, tmpParametreper);

            // The per-panel maximum and the page limit of 2 are forwarded to the base class before
            // any metadata or pages are built.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            ParseMetaData(parametersMetaData);

            DeviceCommands tmp_EEpromCommand = new DeviceCommands();
            tmp_EEpromCommand.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            tmp_EEpromCommand.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            tmp_EEpromCommand.ResetPage = MtBusCmd.MtBusCommands.No_Command;

            DeviceCommands tmp_LogCommand = new DeviceCommands();

            tmp_LogCommand.ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            tmp_LogCommand.WritePage = MtBusCmd.MtBusCommands.No_Command;
            tmp_LogCommand.ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121;
            tmp_LogCommand.ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121;

            CreateEEpages(tmp_EEpromCommand);

            // The log command set has no write command but has both a normal and a protected
            // reset. That gives the log page Load, Reset and special Reset buttons and no Store.
            CreateParametersPages(tmp_EEpromCommand, tmp_LogCommand);

            CreateTestPages();
        }

        /// <summary>
        /// Always false here, so no password is ever requested.
        /// </summary>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Returns an empty array, matching IsPasswordActive being false.
        /// </summary>
        public byte[] GetPassword()
        {
            return new byte[] { };
        }

        public bool IsFwUpdateSupported { get { return _IsFwUpdateSupported; } }

        public bool ExistModule { get { return _ExistModule; } }

        /// <summary>
        /// Returns the fixed delay of 250 set in the field; no other code in this class changes it.
        /// </summary>
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }

        /// <summary>
        /// This device reports no CAN retry delay.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 0;
        }

        /// <summary>
        /// Prepares the log page for a new read: it sets the reading flag for events (not
        /// registers), clears parsed text and raw rows, and zeroes both counters. The log data is
        /// assigned back through the parameters page and the list entry so that pages[1] holds the
        /// reset state. Nothing happens when pages[1] is not a log page.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            if (pages[1].ParPage.Type == TabPageType.TAB_PAGE_LOG)
            {
                DevicePage tmpDevicePage = pages[1];
                ParametersPage tmpParametersPage = tmpDevicePage.ParPage;
                LogData tmpLogData = tmpParametersPage.Logs;
                tmpLogData.IsReadingLog = true;
                tmpLogData.IsReadingReg = false;
                tmpLogData.ParsedData.Clear();
                tmpLogData.RowLogData.Clear();
                tmpLogData.RowRegData.Clear();
                tmpLogData.TotLogCnt = 0;
                tmpLogData.TotRegCnt = 0;
                tmpParametersPage.Logs = tmpLogData;
                tmpDevicePage.ParPage = tmpParametersPage;
                pages[1] = tmpDevicePage;
            }
        }
        
        /// <summary>
        /// Runs after a page load. For the parameter page it recomputes the accelerometer lock and
        /// the US level shown in parameter 12 from the raw values. For the log page it decodes the
        /// raw rows into text.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            if (pages[0].ParPage.Parameters != null)
            {
                AccelerometerParManager(pages[0]);
                ManageUSData_Reading(pages[0]);
            }
            
            if (pages[1].ParPage.Logs.RowLogData.Count > 0)       //if it's a log page (pages[1] is always a log page)
            {
                DevicePage tmpDevicePage = pages[1];
                // ParsedData is rebuilt from scratch: key 0 holds the event log text and key 1 the
                // reset-register text, each keyed by language.
                tmpDevicePage.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<Languages, StringBuilder>>();
                tmpDevicePage.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(tmpDevicePage.ParPage.Logs.RowLogData));
                tmpDevicePage.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(tmpDevicePage.ParPage.Logs.RowRegData));
                pages[1] = tmpDevicePage;
            }
            return pages;
        }

        /// <summary>
        /// Called after the user changes a parameter. It returns true when any GUI row needs a
        /// redraw, and each changed row is appended to parToModify. The third-button check runs on
        /// every call, before the override and anti-car-jacking branches, which are mutually
        /// exclusive.
        /// </summary>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool NeedToUpdateGui = false;
            // Both managers are reset on every call. Their Id fields are never assigned in this
            // class, so they stay at their default value, and the Id comparisons below depend
            // on that.
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();

            DeviceParameterInfo tmpParameterInfos;
            DevicePage tmpParametersPage;

            // When the third button's disabled state flips, the updated parameter 2 is read back
            // from the parameter page so the GUI receives the new state.
            if (ThirdButtonManager(pages))
            {
                tmpParameterInfos = new DeviceParameterInfo();
                tmpParametersPage = pages[0];
                tmpParametersPage.ParPage.GetParameterInfo(2, ref tmpParameterInfos);
                parToModify.Add(tmpParameterInfos);

                NeedToUpdateGui = true;
            }

            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {

                // OverrideManager fills OverrideCode_Info from the parameter page; its Page field
                // then picks which page gets the resized entry back.
                OverrideManager(pages[0]);
                parToModify.Add(_OverrideManager.OverrideCode_Info);

                tmpParametersPage = pages[_OverrideManager.OverrideCode_Info.Page];
                tmpParametersPage.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);

                NeedToUpdateGui = true;
            }
            else if (modifiedParInfos.Id == _AntiCarJackingManager.StarterLock_Id)
            {
                // Both pages are searched because the option and the starter-lock parameter may
                // sit on either one.
                AntiCarJackingManager(pages[0]);
                AntiCarJackingManager(pages[1]);
                parToModify.Add(_AntiCarJackingManager.AcjOption_Info);

                tmpParametersPage = pages[_AntiCarJackingManager.AcjOption_Info.Page];
                tmpParametersPage.ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);

                NeedToUpdateGui = true;
            }
            return NeedToUpdateGui;
        }

        /// <summary>
        /// Builds the bytes to send for one modified parameter. The US level (ID 12) is not written
        /// directly: its two hidden rows are queued in multySendParameters and the result is
        /// WRITE_TYPE_SKIP. Text boxes are sent as entered, and every other control type has its
        /// bytes reversed.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> multySendParameters)
        {
            WriteOpType writeType = WriteOpType.WRITE_TYPE_NONE;
     
            // Zero-filled buffer of the value's length. It stays all zeros on the ID 12 path,
            // where only the queued hidden rows carry data.
            byte[] tmpMsg = new byte[writeParameter.ModifiedparameterData.Value.Length];
            if (writeParameter.ModifiedparameterData.Id == 12)
            {
                // Requires at least two hidden rows on the modified parameter: row 0 receives the
                // low byte and row 1 the high byte.
                List<HiddenRowParameter> hiddenParameters = ManageUSData_Writing(writeParameter);                

                ParameterRowDescriptor tmpParRowDesc = new ParameterRowDescriptor();
                tmpParRowDesc.Address           = hiddenParameters[0].Address;
                tmpParRowDesc.Id                = hiddenParameters[0].Id;
                tmpParRowDesc.Size              = hiddenParameters[0].Size;
                // TableIdx is set only here, so the second queued row keeps the same table index
                // as the first.
                tmpParRowDesc.TableIdx          = writeParameter.ModifiedparameterData.TableIdx;
                tmpParRowDesc.Value             = new byte[hiddenParameters[0].Size];
                tmpParRowDesc.BitMask           = hiddenParameters[0].BitMask;
                // Only byte 0 of the hidden value is copied; the rest of the new array stays zero.
                tmpParRowDesc.Value[0]          = hiddenParameters[0].Value[0];
                
                multySendParameters.Add(tmpParRowDesc);
                
                //it's the second to write after 3seconds
                tmpParRowDesc.Address = hiddenParameters[1].Address;
                tmpParRowDesc.Id = hiddenParameters[1].Id;
                tmpParRowDesc.Size = hiddenParameters[1].Size;
                tmpParRowDesc.Value = new byte[hiddenParameters[1].Size];
                tmpParRowDesc.BitMask = hiddenParameters[1].BitMask;
                tmpParRowDesc.Value[0] = hiddenParameters[1].Value[0];

                multySendParameters.Add(tmpParRowDesc);

                writeType = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Type == ControlType.ROW_TEXT_BOX)
            {
                tmpMsg = writeParameter.ModifiedparameterData.Value;
            }
            else
            {
                // Reverses the first Size bytes, so Size must not exceed Value.Length. Example:
                // Value {0x12, 0x34} with Size 2 gives MsgToSend {0x34, 0x12}.
                int j = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    tmpMsg[i] = writeParameter.ModifiedparameterData.Value[j--];
            }

            writeParameter.MsgToSend = tmpMsg;
            return writeType;
        }

        /// <summary>
        /// Flattens the base-class page stores into one list. Parameter pages come first (index 0
        /// parameters, index 1 log, in the order CreateParametersPages built them), then EEprom
        /// pages, then test pages. Each GUI button is enabled only when its command is not
        /// No_Command.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> devicePages = new List<DevicePage>();

            Dictionary<int, ParametersPage> tmpParameterPages = ParameterPages;
            Dictionary<int, EEpromPage> tmpEEpromPages = EEpromPages;
            Dictionary<int, TestModePage> tmpTestPages = TestPages;
            // The dictionaries are indexed by position, so their keys must run from 0 to Count-1.
            for (int i = 0; i < tmpParameterPages.Count; i++)
            {
                DevicePage devPage = new DevicePage();
                devPage.ParPage = tmpParameterPages[i];

                // A log page gets fresh empty row lists and the log command set; every other
                // parameter page gets the parameter command set.
                if (devPage.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    devPage.ParPage.Logs.RowLogData = new List<byte[]>();
                    devPage.ParPage.Logs.RowRegData = new List<byte[]>();
                    devPage.ParPage.Logs.MaxLog = _MaxLogNumber;
                    devPage.ParPage.Logs.MaxReg = _MaxLogNumber;
                    devPage.Commands = _Command_Log;
                }
                else
                    devPage.Commands = _Command_Parameter;

                // With the constructor's commands, the parameter page gets Load and Store, and the
                // log page gets Load, Reset and special Reset.
                if (devPage.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.ParPage.EnableLoad = true;
                if (devPage.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.ParPage.EnableStore = true;
                if (devPage.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.ParPage.EnableReset = true;
                if (devPage.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command)
                    devPage.ParPage.EnableReset_Special = true;

                devicePages.Add(devPage);
            }

            // Each EEprom page shares the one EEprom command set, and its buttons are enabled from
            // that set in the same way.
            for (int i = 0; i < tmpEEpromPages.Count; i++)
            {
                EEpromPage eeprom = tmpEEpromPages[i];
                DevicePage devPage = new DevicePage();
                devPage.EePage = eeprom;
                devPage.Commands = _Command_EEprom;
                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    devPage.EePage.GuiButtonsState.EnableReset = true;
                devicePages.Add(devPage);
            }

            for (int i = 0; i < tmpTestPages.Count; i++)    //needed for UDS testing panel
            {
                DevicePage devPage = new DevicePage();
                devPage.TestPage = tmpTestPages[i];
                devicePages.Add(devPage);
            }
            
            return devicePages;
        }

        /// <summary>
        /// Reads the code and length parameters from one page. A page index is recorded only for an
        /// entry with a non-zero Id and a value. When both are found, the code's size is chosen
        /// from the length flag, the code's text box is limited to digits, and IsOperationEnd is
        /// set.
        /// </summary>
        private void OverrideManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id, ref _OverrideManager.OverrideCode_Info);
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id, ref _OverrideManager.OverrideLenght_Info);

            if (_OverrideManager.OverrideCode_Info.Id != 0 && _OverrideManager.OverrideCode_Info.Value != null)
                _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;

            if (_OverrideManager.OverrideLenght_Info.Id != 0 && _OverrideManager.OverrideLenght_Info.Value != null)
                _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;

            if ((_OverrideManager.PageIdx_Code != int.MaxValue) && (_OverrideManager.PageIdx_Option != int.MaxValue))
            {
                // Example: length value 0x05 with mask 0x04 gives 4 > 0, so the short size is
                // used; value 0x01 with the same mask gives 0, so the default size is used.
                if ((_OverrideManager.OverrideLenght_Info.Value[0] & _OverrideManager.OverrideLenght_Info.BitMask) > 0)
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideShortSize;
                else
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideDefaultSize;

                _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                _OverrideManager.IsOperationEnd = true;
            }
        }

        /// <summary>
        /// Sets ChkBox_ForceUnchecked on parameters 27, 28 and 29 of the log page so those check
        /// boxes show unchecked. Each one is read, changed and written back.
        /// </summary>
        private void ResetParametersManager(List<DevicePage> pages)
        {
            DeviceParameterInfo param27_Par = new DeviceParameterInfo();      //Reset Pars Button
            pages[1].ParPage.GetParameterInfo(27, ref param27_Par);
            param27_Par.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[1].ParPage.SetParameterInfo(27, param27_Par);

            param27_Par = new DeviceParameterInfo();      //Reset logs Button
            pages[1].ParPage.GetParameterInfo(28, ref param27_Par);
            param27_Par.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[1].ParPage.SetParameterInfo(28, param27_Par);

            param27_Par = new DeviceParameterInfo();      //Reset logs Button
            pages[1].ParPage.GetParameterInfo(29, ref param27_Par);
            param27_Par.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[1].ParPage.SetParameterInfo(29, param27_Par);
        }

        /// <summary>
        /// Parameter 275 on the log page controls whether parameter 2 on the parameter page is
        /// editable. Returns true only when the disabled state actually changes, so repeated calls
        /// with the same values cause no redraw.
        /// </summary>
        private bool ThirdButtonManager(List<DevicePage> pages)
        {
            bool NeedToUpdateGui = false;
            DeviceParameterInfo param02_Par = new DeviceParameterInfo();      //third button
            DeviceParameterInfo param275_Par = new DeviceParameterInfo();      //com0 enabled
            pages[0].ParPage.GetParameterInfo(2, ref param02_Par);
            pages[1].ParPage.GetParameterInfo(275, ref param275_Par);

            // Example: value 0x02 with mask 0x03 gives 2 > 1, so parameter 2 is disabled. Value
            // 0x01 gives 1, which is not above 1, so parameter 2 is enabled; a null value also
            // enables it.
            if (param275_Par.Value != null && ((param275_Par.Value[0] & param275_Par.BitMask) > 1))//custom
            {
                if (!param02_Par.GuiInfo.Disabled)
                {
                    param02_Par.GuiInfo.Disabled = true;
                    pages[0].ParPage.SetParameterInfo(2, param02_Par);
                    NeedToUpdateGui = true;
                }
            }
            else//not custom
            {
                if (param02_Par.GuiInfo.Disabled)
                {
                    param02_Par.GuiInfo.Disabled = false;
                    pages[0].ParPage.SetParameterInfo(2, param02_Par);
                    NeedToUpdateGui = true;
                }
            }
            return NeedToUpdateGui;
        }

        /// <summary>
        /// Reads the option and starter-lock parameters from one page and records their page
        /// indexes. When the starter-lock value is present, the option row is disabled if the
        /// masked starter-lock value is non-zero and enabled otherwise, and IsOperationEnd is set.
        /// </summary>
        private void AntiCarJackingManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.AcjOption_Id, ref _AntiCarJackingManager.AcjOption_Info);
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.StarterLock_Id, ref _AntiCarJackingManager.StarterLock_Info);

            if (_AntiCarJackingManager.AcjOption_Id != 0 && _AntiCarJackingManager.AcjOption_Info.Value != null)
                _AntiCarJackingManager.PageIdx_Option = _AntiCarJackingManager.AcjOption_Info.Page;

            if (_AntiCarJackingManager.StarterLock_Id != 0 && _AntiCarJackingManager.StarterLock_Info.Value != null)
                _AntiCarJackingManager.PageIdx_StarterCfg = _AntiCarJackingManager.StarterLock_Info.Page;


            if ((_AntiCarJackingManager.AcjOption_Id != int.MaxValue) && (_AntiCarJackingManager.StarterLock_Id != int.MaxValue))
            {

                if (_AntiCarJackingManager.StarterLock_Info.Value != null)
                {
                    // Example: starter value 0x01 with mask 0x01 gives 1, so the option is
                    // disabled; value 0x00 gives 0, so it is enabled.
                    if ((_AntiCarJackingManager.StarterLock_Info.Value[0] & _AntiCarJackingManager.StarterLock_Info.BitMask) > 0)     //if it isn't disabled
                        _AntiCarJackingManager.AcjOption_Info.GuiInfo.Disabled = true;
                    else
                        _AntiCarJackingManager.AcjOption_Info.GuiInfo.Disabled = false;

                    _AntiCarJackingManager.IsOperationEnd = true;
                }
            }
        }

        /// <summary>
        /// Parameter 14 is disabled whenever bit 7 or bit 6 of parameter 13 is set. The same info
        /// variable is reused to read parameter 14 and write it back.
        /// </summary>
        private void AccelerometerParManager(DevicePage page)
        {
            DeviceParameterInfo param13_par = new DeviceParameterInfo();        //accelerometer
            page.ParPage.GetParameterInfo(13, ref param13_par);
            // Needs parameter 13 to carry a value. Example: 0x80 (bit 7) or 0x40 (bit 6) disables
            // parameter 14, while 0x20 leaves it enabled.
            byte tmpByte = param13_par.Value[0];
            if (GetBit(tmpByte, 7) || GetBit(tmpByte, 6))//sensor detected or sensor state
            {
                page.ParPage.GetParameterInfo(14, ref param13_par);
                param13_par.GuiInfo.Disabled = true;
            }
            else
            {
                page.ParPage.GetParameterInfo(14, ref param13_par);
                param13_par.GuiInfo.Disabled = false;
            }
            page.ParPage.SetParameterInfo(14, param13_par);
        }

        /// <summary>
        /// Shift binds tighter than &amp;, so this is (b &gt;&gt; bitNumber) &amp; 1. Example: b =
        /// 0x40 and bitNumber 6 give 1, so the result is true.
        /// </summary>
        private bool GetBit(byte b, int bitNumber)
        {
            return (b >> bitNumber & 1) != 0;
        }

        /// <summary>
        /// Turns the two raw bytes in parameters 274 and 273 back into a level number for parameter
        /// 12. It writes 0 when either value is missing or when no row of _UsCfg matches.
        /// </summary>
        private void ManageUSData_Reading(DevicePage page)
        {
            DeviceParameterInfo param273_Par = new DeviceParameterInfo();      //low byte
            DeviceParameterInfo param274_Par = new DeviceParameterInfo();      //high byte
            DeviceParameterInfo param12_Par = new DeviceParameterInfo();
            page.ParPage.GetParameterInfo(273, ref param273_Par);
            page.ParPage.GetParameterInfo(274, ref param274_Par);
            page.ParPage.GetParameterInfo(12, ref param12_Par);

            bool matchParameters = false;
            usSensLevels tmpLevel = usSensLevels.US_LVL_NONE;
            if (param274_Par.Value != null && param273_Par.Value != null)
            {
                // The first matching row wins; the pairs in rows 1 to 8 are all distinct, so at
                // most one can match. Example: 274 = 0x03 and 273 = 0x17 match row 3, so parameter
                // 12 becomes 3.
                for (tmpLevel = usSensLevels.US_LVL_1; tmpLevel <= usSensLevels.US_LVL_8; tmpLevel++)
                {
                    if ((param274_Par.Value[0] == _UsCfg[(int)tmpLevel, 0]) && (param273_Par.Value[0] == _UsCfg[(int)tmpLevel, 1]))
                    {
                        matchParameters = true;
                        break;
                    }
                }
            }

            // After a full loop without a match, tmpLevel has stepped past US_LVL_8, which is why
            // the match flag, not tmpLevel, decides what gets written.
            if (matchParameters)
                param12_Par.Value[0] = (byte)tmpLevel;
            else
                param12_Par.Value[0] = 0;

            page.ParPage.SetParameterInfo(12, param12_Par);
        }

        /// <summary>
        /// Inverse of ManageUS-reading: the chosen level picks a _UsCfg row, and its two bytes are
        /// written into the first byte of the two hidden rows. The hidden rows are taken from the
        /// modified parameter itself and returned to the caller.
        /// </summary>
        private List<HiddenRowParameter> ManageUSData_Writing(WriteData writeParameter)
        {
            // The selected radio index is used directly as the row index, so it must be from 0 to
            // 8.
            int radioIdx = writeParameter.ModifiedparameterData.Value[0];
            int highByte = _UsCfg[radioIdx, 0];
            int lowByte = _UsCfg[radioIdx, 1];
            List<HiddenRowParameter> hiddenParameters = writeParameter.ModifiedparameterData.HiddenParameters;

            // Example: level 3 gives row {0x03, 0x17}, so hidden row 0 receives 0x17 and hidden
            // row 1 receives 0x03, matching the bytes ManageUSData_Reading compares.
            hiddenParameters[0].Value[0] = (byte)lowByte;                       // low byte
            hiddenParameters[1].Value[0] = (byte)highByte;                      // high byte

            return hiddenParameters;
        }

        /// <summary>
        /// Marks every parameter from position 16 onward on the first two pages to be shown in the
        /// second column. This leaves the first 16 in the first column.
        /// </summary>
        private void OrderPageManager(ref List<DevicePage> pages)
        {
            DeviceParameterInfo tmpParameterInfos;

            //flip the second column of paramters
            if (pages[0].ParPage.Parameters.Count > 0)
            {
                // Example: with 20 parameters, positions 16 to 19 move to the second column; with
                // 16 or fewer, the loop does nothing.
                for (int i = 16; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    tmpParameterInfos = pages[0].ParPage.Parameters[i];
                    tmpParameterInfos.GuiInfo.DisplayOnSecondColumn = true;
                    pages[0].ParPage.Parameters[i] = tmpParameterInfos;
                }
            }

            if (pages[1].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    tmpParameterInfos = pages[1].ParPage.Parameters[i];
                    tmpParameterInfos.GuiInfo.DisplayOnSecondColumn = true;
                    pages[1].ParPage.Parameters[i] = tmpParameterInfos;
                }
            }
        }

        /// <summary>
        /// Passes the metadata to the base AssembleDBData together with a fresh empty dictionary
        /// for the parameter values.
        /// </summary>
        private void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> tmpParameterValues = new Dictionary<int, DeviceParameterInfo>();

            AssembleDBData(metaData, tmpParameterValues);
        }

        /// <summary>
        /// Forwards to the base Init. The constructor passes the per-panel maximum as maxParameter
        /// and the page limit as maxparameterPerPg.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Describes a single editable EEprom view and builds it through the base overload. The
        /// command set is stored afterwards, for GetPages to use.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> tmpEEpgToBuild = new List<EEpgToBuild>();
            EEpgToBuild tmpEEpage = new EEpgToBuild();
            tmpEEpage.Name = "EEprom";
            tmpEEpage.IsEditable = true;
            tmpEEpage.RowByteSize = 16;
            tmpEEpage.RowsPerPage = 16;
            // 16 rows of 16 bytes is 256 bytes a page; 8 pages from address 0 give 2048 bytes in
            // all.
            tmpEEpage.TotPage = 8;
            tmpEEpage.StartAddress = 0;
            tmpEEpgToBuild.Add(tmpEEpage);
            CreateEEpages(tmpEEpgToBuild);
            _Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// Builds exactly two pages in this order: parameters, then log. Index 1 being the log page
        /// is what ReadParameters, UpdateParameters and the managers depend on.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> tmpParametersPgToBuild = new List<ParameterPgToBuild>();
            ParameterPgToBuild tmpParameterPageToBuild = new ParameterPgToBuild();
            tmpParameterPageToBuild.Name = "Parametri";
            tmpParameterPageToBuild.Type = TabPageType.TAB_PAGE_PARAMETERS;

            ParameterPgToBuild tmpLogPageToBuild = new ParameterPgToBuild();
            tmpLogPageToBuild.Name = "Log";
            tmpLogPageToBuild.Type = TabPageType.TAB_PAGE_LOG;
            

            tmpParametersPgToBuild.Add(tmpParameterPageToBuild);
            tmpParametersPgToBuild.Add(tmpLogPageToBuild);
            // Two pages against a limit of 2 passes. Adding a third page here without raising
            // _MaxSuportedParameterPages would make construction throw.
            if (tmpParametersPgToBuild.Count <= _MaxSuportedParameterPages)
                CreateParametersPages(tmpParametersPgToBuild, _AssignParameterToPages);
            else
                throw new Exception("EasyCan Evo CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        /// <summary>
        /// Event codes stored in byte 5 of each log row. The last member equals the number of codes
        /// before it (20) and is used as the upper bound when filtering.
        /// </summary>
        private enum LOG_ECE_2019
        {
            LOG_ECE19_EMPTY,
            LOG_ECE19_UNKNOW,
            LOG_ECE19_POR,
            LOG_ECE19_BAU,
            LOG_ECE19_COF,
            LOG_ECE19_US,
            LOG_ECE19_AUX,
            LOG_ECE19_TOFF,
            LOG_ECE19_BOOT,
            LOG_ECE19_RESET,
            LOG_ECE19_LOWBAT,
            LOG_ECE19_BATFAIL,
            LOG_ECE19_WCUT,
            LOG_ECE19_PAIRED,
            LOG_ECE19_PAIRING,
            LOG_ECE19_ENDPAIRING,
            LOG_ECE19_JAMING,
            LOG_ECE19_JAMMING_DISABLED,
            LOG_ECE19_ACCELEROMETER,
            LOG_ECE19_KEY,
            LOG_M8299_HIGHER_LIMIT
        }
        /// <summary>
        /// Reset-register codes stored in byte 5 of each register row. RESET_ECE19_HIGHER_LIMIT (5)
        /// is used as the filter bound.
        /// </summary>
        private enum REG_ECE19
        {
            RESET_ECE19_EMPTY,
            RESET_ECE19_WATCHDOG_ARMED,
            RESET_ECE19_WATCHDOG_DISARMED,
            RESET_ECE19_PRESTACKOVERFLOW_ARMED,
            RESET_ECE19_PRESTACKOVERFLOW_DISARMED,
            RESET_ECE19_HIGHER_LIMIT
        }

        /// <summary>
        /// Turns raw 6-byte event rows into numbered lines, one block per language, newest first.
        /// Rows are filtered, ordered by byte 4, mapped to shared label codes, and then formatted
        /// with the timestamp. When nothing survives, each language gets the database's
        /// empty-memory text instead.
        /// </summary>
        private Dictionary<Languages, StringBuilder> LogEventsDecode(List<byte[]> dataLog)
        {
            List<SqlLiteManager.LogDecoded> logDecoded = new List<SqlLiteManager.LogDecoded>();
            Dictionary<Languages, StringBuilder> ret = new Dictionary<Languages, StringBuilder>();
            Dictionary<int, byte[]> dataLogFiltered = new Dictionary<int, byte[]>();
            Dictionary<int, string> timeStampFiltered = new Dictionary<int, string>();
            
            //filter parameters in the list for only retrieve valid logs
            int timeStampIdx = 4;
            int evtIdx = 5;                               //range : value = 5
            string newline = "    ";                      //workaround for alineate each line as with std horizontal tab

            for (int i = 0; i < dataLog.Count; i++)
            {
                byte[] tmpByte = dataLog[i];
                // Rows of any other length are dropped silently. A kept row has bytes 0 to 3 as
                // the timestamp, byte 4 as the ordering key and byte 5 as the event code.
                if(tmpByte.Length == 6)
                {
                    int tmpKey = tmpByte[timeStampIdx];                         //byte used as ordering key
                    // A key of 0 marks an unused row, and codes from 20 upward are dropped. Two
                    // kept rows with the same byte 4 would make Dictionary.Add throw. Example: {…,
                    // 0x03, 0x05} is kept under key 3 as the US event.
                    if (tmpKey != 0)
                        if(tmpByte[evtIdx] < (int)LOG_ECE_2019.LOG_M8299_HIGHER_LIMIT)     //filter out the not decoded events
                            dataLogFiltered.Add(tmpKey , tmpByte);
                }
            }

            int count = 1;

            SqlLiteManager.LogStrings logStrings = _SQL.Query_GetLogInfo();
            //Sort from last to first read                                                           //then, reserialize dictionaries
            dataLogFiltered = dataLogFiltered.OrderByDescending(u => u.Key).ToDictionary((z) => z.Key, (y) => y.Value);

            List<int> indexes = dataLogFiltered.Keys.ToList();

            foreach (int idx in indexes)
            {
                byte[] tmpByte = dataLogFiltered[idx];
                string timestamp = ExtractTimeStamp(tmpByte);
                // The cast accepts any byte, but only codes below the limit reach this point
                // because of the filter.
                LOG_ECE_2019 event18 = (LOG_ECE_2019)tmpByte[evtIdx];
                //Add logs
                if (event18 != LOG_ECE_2019.LOG_ECE19_EMPTY)         //pay attention --> should be filtered out
                {
                    //Dictionary is compile order, so is logical to do like this
                    timeStampFiltered.Add(count, timestamp);

                    // Each event maps to a label code shared with the database; the language
                    // dictionaries are indexed by these codes when the text is built.
                    switch (event18)
                    {
                        case LOG_ECE_2019.LOG_ECE19_EMPTY: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_EMPTY); break;
                        case LOG_ECE_2019.LOG_ECE19_UNKNOW: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW); break;
                        case LOG_ECE_2019.LOG_ECE19_POR: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_DOORS); break;
                        case LOG_ECE_2019.LOG_ECE19_BAU: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_TRUNK); break;
                        case LOG_ECE_2019.LOG_ECE19_COF: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_BONNET); break;
                        case LOG_ECE_2019.LOG_ECE19_US: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_US); break;
                        case LOG_ECE_2019.LOG_ECE19_AUX: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_AUX); break;
                        case LOG_ECE_2019.LOG_ECE19_TOFF: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_TOFF); break;
                        case LOG_ECE_2019.LOG_ECE19_BOOT: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_BOOT); break;
                        case LOG_ECE_2019.LOG_ECE19_RESET: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_RESET); break;
                        case LOG_ECE_2019.LOG_ECE19_LOWBAT: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING); break;
                        case LOG_ECE_2019.LOG_ECE19_BATFAIL: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL); break;
                        case LOG_ECE_2019.LOG_ECE19_WCUT: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_WCUT); break;
                        case LOG_ECE_2019.LOG_ECE19_PAIRED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED); break;
                        case LOG_ECE_2019.LOG_ECE19_PAIRING: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START); break;
                        case LOG_ECE_2019.LOG_ECE19_ENDPAIRING: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END); break;
                        case LOG_ECE_2019.LOG_ECE19_JAMING: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED); break;
                        case LOG_ECE_2019.LOG_ECE19_JAMMING_DISABLED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED); break;
                        case LOG_ECE_2019.LOG_ECE19_ACCELEROMETER: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER); break;
                        case LOG_ECE_2019.LOG_ECE19_KEY: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_KEY); break;
                        default: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED); break;
                    }
                    count++;
                }
            }

            // Numbering restarts at 1 so that each decoded entry lines up with the timestamp
            // stored under the same count in timeStampFiltered.
            count = 1;
            StringBuilder german = new StringBuilder();
            StringBuilder english = new StringBuilder();
            StringBuilder spanish = new StringBuilder();
            StringBuilder french = new StringBuilder();
            StringBuilder italian = new StringBuilder();

            if (logDecoded.Count > 0)
            {
                german = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                english = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                spanish = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                french = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                italian = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                foreach (SqlLiteManager.LogDecoded log in logDecoded)
                {
                    // Each entry is written as indent, number, timestamp and label, followed by a
                    // separator line; all five languages use the same layout and numbering.
                    german.Append(newline + count + "  " + timeStampFiltered[count] + "\t\t   " + logStrings.German[log] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    english.Append(newline + count + "  " + timeStampFiltered[count] + "\t\t   " + logStrings.English[log] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    spanish.Append(newline + count + "  " + timeStampFiltered[count] + "\t\t   " + logStrings.Spanish[log] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    french.Append(newline + count + "  " + timeStampFiltered[count] + "\t\t   " + logStrings.French[log] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    italian.Append(newline + count + "  " + timeStampFiltered[count] + "\t\t   " + logStrings.Italian[log] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    count++;
                }
            }
            else
            {
                // With no decoded events, each language gets just the empty-memory label with no
                // separators.
                german = new StringBuilder(logStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                english = new StringBuilder(logStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                spanish = new StringBuilder(logStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                french = new StringBuilder(logStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                italian = new StringBuilder(logStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            ret.Add(Languages.LANG_GERMAN, german);
            ret.Add(Languages.LANG_ENGLISH, english);
            ret.Add(Languages.LANG_SPANISH, spanish);
            ret.Add(Languages.LANG_FRENCH, french);
            ret.Add(Languages.LANG_ITALIAN, italian);
            return ret;
        }

        /// <summary>
        /// Same pipeline as LogEventsDecode, applied to the reset-register rows. The filter bound
        /// is REG_ECE19's limit, the label codes are watchdog and stack entries, and the separator
        /// is shorter and the tab narrower.
        /// </summary>
        private Dictionary<Languages, StringBuilder> LogRegistersDecode(List<byte[]> dataLog)
        {
            Dictionary<Languages, StringBuilder> ret = new Dictionary<Languages, StringBuilder>();
            Dictionary<int, string> timeStampFiltered = new Dictionary<int, string>();
            List<SqlLiteManager.LogDecoded> logDecoded = new List<SqlLiteManager.LogDecoded>();

            StringBuilder german = new StringBuilder();
            StringBuilder english = new StringBuilder();
            StringBuilder spanish = new StringBuilder();
            StringBuilder french = new StringBuilder();
            StringBuilder italian = new StringBuilder();

            string newline = "    ";                                       //workaround for alineate each line as with std horizontal tab
            
            //filter parameters in the list for only retrieve valid logs
            Dictionary<int, byte[]> dataLogFiltered = new Dictionary<int, byte[]>();
            int timeStampIdx = 4;
            int evtIdx = 5;                                                     //range : value = 5
            SqlLiteManager.LogStrings logStrings = _SQL.Query_GetLogInfo();
            for (int index = 0; index < dataLog.Count; index++)
            {
                byte[] tmpByte = dataLog[index];
                // The same filter rules apply: the row must be 6 bytes long, byte 4 must be
                // non-zero, and the code in byte 5 must be below 5. Duplicate byte-4 keys would
                // throw here as well.
                if (tmpByte.Length == 6)
                {
                    int tmpKey = tmpByte[timeStampIdx];                         //byte used as ordering key
                    if (tmpKey != 0)
                        if (tmpByte[evtIdx] < (int)REG_ECE19.RESET_ECE19_HIGHER_LIMIT)     //filter out the not decoded events
                            dataLogFiltered.Add(tmpKey, tmpByte);
                }
            }

            // The counter starts at 1 and is reused when building the text, keeping each timestamp
            // paired with its entry.
            int counter = 1;
            //Sort from last to first read                                                           //then, reserialize dictionaries
            dataLogFiltered = dataLogFiltered.OrderByDescending(u => u.Key).ToDictionary((z) => z.Key, (y) => y.Value);

            List<int> indexes = dataLogFiltered.Keys.ToList();
            
            foreach (int idx in indexes)
            {
                byte[] tmpByte = dataLogFiltered[idx];
                string timestamp = ExtractTimeStamp(tmpByte);
                REG_ECE19 reg18 = (REG_ECE19)tmpByte[evtIdx];

                if (reg18 != REG_ECE19.RESET_ECE19_EMPTY)  //skip empty registers
                {
                    timeStampFiltered.Add(counter, timestamp);
                    // Codes 1 to 4 each map to an armed or disarmed watchdog or stack label; code
                    // 0 has already been skipped by the test above.
                    switch (reg18)
                    {
                        case REG_ECE19.RESET_ECE19_EMPTY: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_EMPTY); break;
                        case REG_ECE19.RESET_ECE19_WATCHDOG_ARMED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_WD_ARMED); break;
                        case REG_ECE19.RESET_ECE19_WATCHDOG_DISARMED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_WD_DISARMED); break;
                        case REG_ECE19.RESET_ECE19_PRESTACKOVERFLOW_ARMED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_PSO_ARMED); break;
                        case REG_ECE19.RESET_ECE19_PRESTACKOVERFLOW_DISARMED: logDecoded.Add(SqlLiteManager.LogDecoded.LOG_PSO_DISARMED); break;
                    }
                    counter++;
                }
            }
            // Without any decoded registers, every language falls back to the empty-memory label,
            // as in the event decoder.
            if (logDecoded.Count > 0)
            {
                counter = 1;
                german = new StringBuilder("---------------------------------------------------------------------------\r\n");
                english = new StringBuilder("---------------------------------------------------------------------------\r\n");
                spanish = new StringBuilder("---------------------------------------------------------------------------\r\n");
                french = new StringBuilder("---------------------------------------------------------------------------\r\n");
                italian = new StringBuilder("---------------------------------------------------------------------------\r\n");
                foreach (SqlLiteManager.LogDecoded log in logDecoded)
                {
                    german.Append(newline + counter + "  " + timeStampFiltered[counter] + "\t " + logStrings.German[log] + "\r\n---------------------------------------------------------------------------\r\n");
                    english.Append(newline + counter + "  " + timeStampFiltered[counter] + "\t " + logStrings.English[log] + "\r\n---------------------------------------------------------------------------\r\n");
                    spanish.Append(newline + counter + "  " + timeStampFiltered[counter] + "\t " + logStrings.Spanish[log] + "\r\n---------------------------------------------------------------------------\r\n");
                    french.Append(newline + counter + "  " + timeStampFiltered[counter] + "\t " + logStrings.French[log] + "\r\n---------------------------------------------------------------------------\r\n");
                    italian.Append(newline + counter + "  " + timeStampFiltered[counter] + "\t " + logStrings.Italian[log] + "\r\n---------------------------------------------------------------------------\r\n");
                    counter++;
                }
            }
            else
            {
                german = new StringBuilder(logStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                english = new StringBuilder(logStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                spanish = new StringBuilder(logStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                french = new StringBuilder(logStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                italian = new StringBuilder(logStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            ret.Add(Languages.LANG_GERMAN, german);
            ret.Add(Languages.LANG_ENGLISH, english);
            ret.Add(Languages.LANG_SPANISH, spanish);
            ret.Add(Languages.LANG_FRENCH, french);
            ret.Add(Languages.LANG_ITALIAN, italian);
            return ret;
        }

        /// <summary>
        /// Builds a 32-bit little-endian count from bytes 0 to 3, then splits it into tenths,
        /// seconds, minutes, hours, days and years. It returns a string of the form year\day
        /// hh:mm.ss,t.
        /// </summary>
        private static string ExtractTimeStamp(byte[] rowLog)
        {
            // Example: bytes {0x10, 0x27, 0x00, 0x00} give 10000, which splits into 0 tenths, then
            // 1000 s, giving 40 s and 16 min, then 0 h. The result is 0\00  00:16.40,0.
            uint Timestamp = rowLog[0];
            Timestamp += (uint)(rowLog[1] * 256);
            Timestamp += (uint)(rowLog[2] * 65536);
            Timestamp += (uint)(rowLog[3] * 16777216);
            // Each step keeps the remainder as one field and carries the quotient into the next
            // larger unit.
            string decs = (Timestamp % 10).ToString("D1");
            Timestamp = Timestamp / 10;
            string secs = (Timestamp % 60).ToString("D2");
            Timestamp = Timestamp / 60;
            string mins = (Timestamp % 60).ToString("D2");
            Timestamp = Timestamp / 60;
            string hs = (Timestamp % 24).ToString("D2");
            Timestamp = Timestamp / 24;
            // Days use D2, so day 5 is shown as 05, while days from 100 to 364 show three digits.
            string d = (Timestamp % 365).ToString("D2");
            Timestamp = Timestamp / 365;
            string y = (Timestamp % 365).ToString();

            // The backslash separating year and day is a single escaped character in the output.
            return y + "\\" + d + "  " + hs + ":" + mins + "." + secs + "," + decs;
        }
    }
}
