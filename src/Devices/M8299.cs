/*
 * Adapts the M8299 device to the shared device framework. The constructor maps parameter ids to
 * pages, loads the parameter metadata and builds one EEprom block, a parameter-and-CAN page and a
 * log page, each paired with its bus commands, which GetPages later hands out as one list.
 * ReadParameters and UpdateParameters expect pages[0] to be the parameter-and-CAN page and
 * pages[1] the log page. After each bus read, ReadParameters alternates between two passes: one
 * turns raw values on page 0 into what the panel shows (a sensitivity level, a halved percentage,
 * a derived max time-out, CAN fields), and the next decodes the raw log and register rows of page
 * 1 into text in five languages. UpdateRealTimeParameters and WriteParameters do the reverse on
 * user edits and depend on state saved by ReadParameters, namely the max time-out descriptor and
 * the CAN slot data.
 */
using static PRG007_V3.GuiManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
namespace PRG007_V3.Devices
{
    /// <summary>
    /// Implements InterfaceDevice on top of DeviceBase; ParameterPages, EEpromPages, TestPages,
    /// AssembleDBData and the page builders used here are inherited.
    /// </summary>
    class M8299 : DeviceBase, InterfaceDevice
    {
        // --- Class constructor ---
        public M8299(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)   // Value in XML metadata
        {
            // The steps run in a set order: both collections exist before the page map is filled,
            // Init runs before ParseMetaData stores the metadata, and the pages are created last
            // from both. Field initialisers have already run, so _Can_Prot_IDX (54) and
            // _MaxSuportedParameterPages (2) hold their values here.
            _DisabledParameterIDs = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();

            // SqlLite.Net.Ext DLL (https://sqlite.org/2020/sqlite-netFx46-static-binary-bundle-Win32-2020.zip)
            _SQL = new SqlLiteManager(true); // Force Labels Enabled for this device
            // LogEventsDecode and LogRegistersDecode later read their texts through this
            // connection with Query_GetLogInfo; the path is built from the application root
            // folder.
            _SQL.Connect(SystemCfg.ApplicationRootPath + @"\DataBase\LOG_Labels.db", false); /// Direct Ref : LOG_Labels.db

            // Each Add maps a parameter id (the key) to page value 1; Dictionary.Add throws on a
            // repeated key, so each id may appear only once in this list.
            _AssignParameterToPages.Add(1, 1);
            _AssignParameterToPages.Add(16, 1);
            _AssignParameterToPages.Add(17, 1);
            _AssignParameterToPages.Add(226, 1);
            _AssignParameterToPages.Add(12, 1);
            _AssignParameterToPages.Add(273, 1);
            _AssignParameterToPages.Add(274, 1);
            _AssignParameterToPages.Add(15, 1);
            _AssignParameterToPages.Add(25, 1);
            _AssignParameterToPages.Add(18, 1);
            _AssignParameterToPages.Add(236, 1);
            _AssignParameterToPages.Add(269, 1);
            _AssignParameterToPages.Add(271, 1);
            _AssignParameterToPages.Add(270, 1);
            // _Can_Prot_IDX is 54, so the CAN protocol parameter gets the same page value as the
            // ids above.
            _AssignParameterToPages.Add(_Can_Prot_IDX, 1);

            // Forwards to DeviceBase.Init with the per-panel limit and the page limit of 2.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            ParseMetaData(parametersMetaData);  // Copy the structure and content of protocollo in each page

            // Order is making reading faster !!!
            DeviceCommands commands_Proto = new DeviceCommands(); // Why Protocollo instead Page ?? (label waits for this name, IDJ has too many labels...)
            // Both the parameter pages and the EEprom pages receive this command set, so both load
            // and store through the EEprom block read and write commands.
            commands_Proto.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            commands_Proto.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            // With no reset command here, GetPages leaves EnableReset off for the parameter page.
            commands_Proto.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            // CAN bus support
            commands_Proto.CanReadCfg_ActualSlotCfg = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            commands_Proto.CanReadCfg_AllSlotCfg = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            commands_Proto.CanSlotInfo = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_12;
            commands_Proto.CanSlotSetup = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            // Copied from _ExistModule, which is false and is not assigned anywhere else in this
            // class.
            commands_Proto.ExistExternModule = _ExistModule;

            // The log page can be read and cleared, and its protected clear turns on
            // EnableReset_Special in GetPages; with no write command its Store button stays off.
            DeviceCommands commands_Log = new DeviceCommands();
            commands_Log.ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            commands_Log.WritePage = MtBusCmd.MtBusCommands.No_Command;
            commands_Log.ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121;
            commands_Log.ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121;

            // CreateEEpages stores commands_Proto as _Command_EEprom, and CreateParametersPages
            // stores the other two sets as _Command_Parameter and _Command_Log; GetPages reads
            // these fields.
            CreateEEpages(commands_Proto);
            CreateParametersPages(commands_Proto, commands_Log);
            CreateTestPages();
        }
        /// <summary>
        /// Returns false because _IsPasswordActive is never set to true in this class; GetPassword
        /// matches this by returning a zero-length array.
        /// </summary>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }
        public byte[] GetPassword()
        {
            byte[] pwd = new byte[0];
            return pwd;
        }
        public bool IsFwUpdateSupported
        {
            get { return _IsFwUpdateSupported; }
        }
        public bool ExistModule
        {
            get { return _ExistModule; }
        }
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }
        /// <summary>
        /// Fixed value, unlike the write delay, which comes from _DelayBetweenEachWrite (50).
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 200; // Milliseconds delay
        }
        /// <summary>
        /// Prepares the log page before a new read, and only when pages[1] is the log page. It sets
        /// IsReadingLog, clears IsReadingReg and empties the parsed text, the raw log rows, the raw
        /// register rows and both counters, so rows from the earlier read are not decoded again.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            if (pages[1].ParPage.Type == TabPageType.TAB_PAGE_LOG)
            {
                DevicePage page;
                page   = pages[1];                  // Structure is immutable so I need a working instance
                ParametersPage myPage = page.ParPage; // The current page
                LogData logData = myPage.Logs;      // All about LOG data
                // Write the command, next are coming the log msg
                logData.IsReadingLog = true;
                logData.IsReadingReg = false;
                logData.ParsedData.Clear();
                logData.RowLogData.Clear();
                logData.RowRegData.Clear();
                logData.TotLogCnt = 0;
                logData.TotRegCnt = 0;

                // Each copy is assigned back in turn, from Logs to ParPage to the list element, so
                // the changes reach the entry held in pages.
                myPage.Logs = logData;
                page.ParPage = myPage;
                pages[1] = page;            // You have to write the copy variable back to the structure
            }
        }
        /// <summary>
        /// Runs in two alternating passes switched by _pageZeroDone. While the flag is false and
        /// pages[0] is the parameter-and-CAN page, it converts page 0 and sets the flag. Otherwise,
        /// if pages[1] is the log page, it decodes the log rows and clears the flag. In either case
        /// the CAN data is kept in _CanData, and the same list is returned.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            // modify is reused for each Get/Set pair below; each GetParameterInfo call fills it
            // with the data of the next parameter.
            DeviceParameterInfo modify;
            modify = new DeviceParameterInfo();
            Byte maxPercTimeOut;
            Byte maxCiclicTimeOut;

            if (pages[0].ParPage.Type == TabPageType.TAB_PAGE_PARAM_AND_CAN && !_pageZeroDone)
            {
                // Convert User Speed data
                ManageUSData_Reading(pages[0]);

                // Percentage Time out => convert from percentage to time
                // Warning is that used the original value of the parameters
                pages[0].ParPage.GetParameterInfo(271, ref modify);
                // The stored percentage is halved for display, and the halved value also feeds the
                // product below; for example, a stored 90 shows as 45. WriteParameters doubles the
                // value of id 268 before sending it.
                modify.Value[0] /= 2;
                maxPercTimeOut = modify.Value[0];
                pages[0].ParPage.SetParameterInfo(271, modify);

                // Ciclic Time out => convert from timeOut value to Percentage.
                pages[0].ParPage.GetParameterInfo(269, ref modify);
                // The cyclic time-out becomes a protected one-byte field limited to 1..9 in its
                // text box; its raw value is kept for the product below.
                modify.GuiInfo.Protected_Level = true;
                modify.GuiInfo.TxtBox_MaxVal = 9;
                modify.GuiInfo.TxtBox_MinVal = 1;
                modify.Size = 1;
                maxCiclicTimeOut = modify.Value[0];
                pages[0].ParPage.SetParameterInfo(269, modify);

                // Max time-out
                pages[0].ParPage.GetParameterInfo(270, ref modify);
                // The max time-out is the halved percentage times the cyclic time-out, for example
                // 45 × 5 = 225. The Byte cast keeps only the low eight bits, so a product above
                // 255 wraps: 45 × 9 = 405 becomes 149.
                modify.Value[0] = (Byte)(maxPercTimeOut * maxCiclicTimeOut);
                modify.GuiInfo.ReadOnly = true;
                modify.GuiInfo.EventsDisabled = true;
                // This field is assigned only here. UpdateRealTimeParameters later sends updated
                // copies of this read-only field.
                _MaxCiclicTimeOut = modify;
                pages[0].ParPage.SetParameterInfo(270, modify);

                // Start CAN read data
                // Other data are populated within CanOrganizeBusConfiguration inside Cfg_Can.cs
                pages[0].ParPage.GetParameterInfo(_Can_Prot_IDX, ref modify);
                modify.GuiInfo.DisplayOnSecondColumn = true;
                pages[0].ParPage.SetParameterInfo(_Can_Prot_IDX, modify);

                pages[0].ParPage.GetParameterInfo(_Can_Transponder, ref modify);
                // Bit 0 of Selected_MaxParameter_B decides whether the transponder field is used.
                // When set, the field is enabled and shows Enabled_Parameter_B. When clear, the
                // field is disabled and holds a single zero byte, since a new Byte[1] is
                // zero-filled.
                if ((canData.CurrentSlot_Cfg.Selected_MaxParameter_B & 0x01) == 1)
                {
                    modify.Value = new Byte[1];
                    modify.Value[0] = canData.CurrentSlot_Cfg.Enabled_Parameter_B;

                    modify.GuiInfo.Disabled = false;
                }
                else
                {
                    modify.GuiInfo.Disabled = true;
                    modify.Value = new Byte[1];
                }
                modify.GuiInfo.Color = ColorGorup.COLOR_CAN_GROUP;
                modify.GuiInfo.DisplayOnSecondColumn = true;
                pages[0].ParPage.SetParameterInfo(_Can_Transponder, modify);

                // Marks page 0 as done, so the next call takes the log branch.
                _pageZeroDone = true;
            }
            else if (pages[1].ParPage.Type == TabPageType.TAB_PAGE_LOG)
            {
                // Final message has been received or LOG has no msg at all
                if (pages[1].ParPage.Logs.RowLogData.Count > 0 || pages[1].ParPage.Logs.RowRegData.Count > 0)
                {
                    DevicePage page;
                    page = pages[1];
                    // Key 0 receives the decoded events and key 1 the decoded registers, each as
                    // one text per language. Both decoders run only when at least one raw row
                    // exists; otherwise ParsedData is left as it is.
                    page.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<Languages, StringBuilder>>();
                    page.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(page.ParPage.Logs.RowLogData)); // Order is important
                    page.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(page.ParPage.Logs.RowRegData));
                    pages[1] = page;
                }

                // The flag is cleared even when there were no rows, so the following call converts
                // page 0 again.
                _pageZeroDone = false;  // Prepare the flag for the next reading
            }

            // WriteParameters reads Enabled_Parameter_B and sets Selected_Slot through this field
            // when the CAN protocol is written.
            _CanData = canData;

            return pages;
        }
        /// <summary>
        /// Handles an edit of id 268 (percentage) or 269 (cyclic time-out) by recomputing the max
        /// time-out from the two values and queuing it in parToModify. It returns true only in that
        /// case. The partner value comes from HiddenParameters[0] of the edited row, so each of
        /// these rows must carry at least one hidden parameter.
        /// </summary>
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool advance = false;

            if (modifiedParInfos.Id == 268 || modifiedParInfos.Id == 269)
            {
                DeviceParameterInfo dataToSend;
                dataToSend = new DeviceParameterInfo();

                Byte ciclicTimeOut;
                Byte percTimeOut;

                if (modifiedParInfos.Id == 268)
                {
                    // A two-byte value holds two decimal digits, tens first, so {4,5} gives 45; a
                    // one-byte value is used as it is.
                    if (modifiedParInfos.Value.Length == 2)
                        percTimeOut = (Byte)((modifiedParInfos.Value[0] * 10) + modifiedParInfos.Value[1]);
                    else
                        percTimeOut = modifiedParInfos.Value[0];

                    ciclicTimeOut = modifiedParInfos.HiddenParameters[0].Value[0];
                }
                else
                {
                    ciclicTimeOut = modifiedParInfos.Value[0];

                    if (modifiedParInfos.HiddenParameters[0].Value.Length == 2)
                        percTimeOut = (Byte)((modifiedParInfos.HiddenParameters[0].Value[0] * 10) + modifiedParInfos.HiddenParameters[0].Value[1]);
                    else
                        percTimeOut = modifiedParInfos.HiddenParameters[0].Value[0];
                }

                // Starts from the descriptor saved by ReadParameters, so page 0 must have been
                // read first; only the value byte changes. For example, percentage 45 and cyclic 5
                // give 225, with the same low-byte wrap as in ReadParameters.
                dataToSend.Clone(_MaxCiclicTimeOut);
                dataToSend.Value[0] = (Byte)(ciclicTimeOut * percTimeOut);
                parToModify.Add(dataToSend);

                advance = true;
            }

            return advance;
        }

        /// <summary>
        /// Puts the bytes to send for one edited parameter into writeParameter.MsgToSend and
        /// returns how the caller should send them. Id 12 returns SKIP, because its data goes out
        /// as the two rows added to multySendParameters. The CAN protocol id returns CAN_PROTSETUP,
        /// and every other id returns NONE.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> multySendParameters)
        {
            WriteOpType retCode = WriteOpType.WRITE_TYPE_NONE;
            // The default buffer is zero-filled and as long as the edited value; the branches
            // below replace it or fill it in.
            Byte[] temp = new Byte[writeParameter.ModifiedparameterData.Value.Length];

            if (writeParameter.ModifiedparameterData.Id == 12) // Set the bit of USS SENS matrix of level
            {
                // Id 12 holds a sensitivity level index; ManageUSData_Writing turns it into values
                // for the two hidden rows, which are sent in place of id 12.
                List<HiddenRowParameter> hiddenPars = ManageUSData_Writing(writeParameter);
                ParameterRowDescriptor toSend;
                toSend = new ParameterRowDescriptor();

                toSend.Address = hiddenPars[0].Address;
                toSend.Id = hiddenPars[0].Id;
                toSend.Size = hiddenPars[0].Size;
                toSend.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                toSend.Value = new Byte[hiddenPars[0].Size];
                toSend.BitMask = hiddenPars[0].BitMask;
                toSend.Value[0] = hiddenPars[0].Value[0];
                multySendParameters.Add(toSend);
                
                // TableIdx and BitMask are not reassigned here, so the second entry keeps the
                // values set for the first one.
                toSend.Address = hiddenPars[1].Address;
                toSend.Id = hiddenPars[1].Id;
                toSend.Size = hiddenPars[1].Size;
                toSend.Value = new Byte[hiddenPars[1].Size];
                toSend.Value[0] = hiddenPars[1].Value[0];
                multySendParameters.Add(toSend);

                // MsgToSend still receives the zero-filled buffer created above.
                retCode = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == _Can_Prot_IDX) // Whenever this parameter change we need to send also other information
            {
                // Fill the protocol only since the structure is already full of data
                temp = new Byte[writeParameter.ModifiedparameterData.Value.Length + 1];
                // The message holds the chosen protocol byte at [0] and Enabled_Parameter_B from
                // the CAN data saved by ReadParameters at [1]. The buffer is one byte longer than
                // the value, so with a one-byte value both bytes fit exactly.
                temp[0] = writeParameter.ModifiedparameterData.Value[0];
                temp[1] = _CanData.CurrentSlot_Cfg.Enabled_Parameter_B;

                // Keep the info updated
                _CanData.CurrentSlot_Cfg.Selected_Slot = writeParameter.ModifiedparameterData.Value[0];

                retCode = WriteOpType.WRITE_TYPE_CAN_PROTSETUP;
            }
            else if (writeParameter.ModifiedparameterData.Id == 268)
            {
                // Two decimal digits (or one byte, as in UpdateRealTimeParameters) make the
                // percentage, which is sent doubled. For example, {4,5} sends 90, the reverse of
                // the halving done when reading.
                Byte perc_TimeOut;
                if (writeParameter.ModifiedparameterData.Value.Length == 2)
                    perc_TimeOut = (Byte)((writeParameter.ModifiedparameterData.Value[0] * 10) + writeParameter.ModifiedparameterData.Value[1]);
                else
                    perc_TimeOut = writeParameter.ModifiedparameterData.Value[0];
                // The Byte cast keeps the low eight bits, so a percentage above 127 wraps: 130
                // sends 4.
                temp[0] = (Byte)(perc_TimeOut * 2);
            }
            
            else if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // Other non-text values are sent with their bytes reversed; for example, Size 2
                // with Value {0x12,0x34} sends {0x34,0x12}. Value must hold at least Size bytes,
                // and Size must not exceed the buffer length.
                int popIdx = writeParameter.ModifiedparameterData.Size - 1;

                for (int idx = 0; idx < writeParameter.ModifiedparameterData.Size; idx++)
                    temp[idx] = writeParameter.ModifiedparameterData.Value[popIdx--];
            }
            else
                temp = writeParameter.ModifiedparameterData.Value;

            writeParameter.MsgToSend = temp;

            return retCode;
        }
        /// <summary>
        /// Builds the list the panel works with: parameter pages first, then EEprom pages, then
        /// test pages. Each is looked up by keys 0..Count-1, so a gap in the keys throws
        /// KeyNotFoundException. Each page's Load, Store, Reset and special-reset buttons are
        /// enabled only for the commands its command set defines.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> pages = new List<DevicePage>();
            Dictionary<int, ParametersPage> parameterPages = ParameterPages;
            Dictionary<int, EEpromPage> eEpromPages = EEpromPages;
            Dictionary<int, TestModePage> testPages = TestPages;

            for (int idx = 0; idx < parameterPages.Count; idx++)
            {
                DevicePage page;
                page = new DevicePage();

                page.ParPage = parameterPages[idx];

                if (page.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    // The log page gets new raw row lists, a limit of 16 for both logs and
                    // registers, and the log command set; every other parameter page uses the
                    // parameter commands.
                    page.ParPage.Logs.RowLogData = new List<byte[]>();
                    page.ParPage.Logs.RowRegData = new List<byte[]>();

                    page.ParPage.Logs.MaxLog = _MaxLogNumber;
                    page.ParPage.Logs.MaxReg = _MaxLogNumber;

                    page.Commands = _Command_Log;
                }
                else
                    page.Commands = _Command_Parameter;

                if (page.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableLoad = true;

                if (page.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableStore = true;

                if (page.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableReset = true;

                if (page.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableReset_Special = true;

                pages.Add(page);
            }

            for (int idx = 0; idx < eEpromPages.Count; idx++)
            {
                EEpromPage guiPage = eEpromPages[idx];
                DevicePage page;
                page = new DevicePage();

                page.EePage = guiPage;
                // All EEprom pages share one command set, so the three button flags come out the
                // same for each of them.
                page.Commands = _Command_EEprom;

                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableLoad = true;

                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableStore = true;

                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableReset = true;

                pages.Add(page);
            }

            for (int idx = 0; idx < testPages.Count; idx++)
            {
                DevicePage page;
                page = new DevicePage();

                // Test pages are added without a command set, so no button flags are set for them
                // here.
                page.TestPage = testPages[idx];
                pages.Add(page);
            }

            return pages;
        }
        // --- Local Methods ---
        void ManageUSData_Reading(DevicePage pages)
        {
            // Derives the level index shown in id 12 from the raw values read into ids 273 and
            // 274. It looks for the _UsCfg row, from level 1 to 8, whose column 0 equals the value
            // of 274 and whose column 1 equals the value of 273. For example, 274 = 2 and 273 = 23
            // match row 2, so id 12 becomes 2. No match, or a missing value, sets id 12 to 0, and
            // row 0 is never tested.
            DeviceParameterInfo sensUS;
            sensUS = new DeviceParameterInfo();
            DeviceParameterInfo sensUS_matrx;
            sensUS_matrx = new DeviceParameterInfo();
            DeviceParameterInfo sensValueUs;
            sensValueUs = new DeviceParameterInfo();

            pages.ParPage.GetParameterInfo(273, ref sensUS);
            pages.ParPage.GetParameterInfo(274, ref sensUS_matrx);
            pages.ParPage.GetParameterInfo(12, ref sensValueUs);

            Boolean isLevelFound = false;
            usSensLevels lvlFound = usSensLevels.US_LVL_NONE;

            if (sensUS_matrx.Value != null && sensUS.Value != null)
            {
                for (lvlFound = usSensLevels.US_LVL_1; lvlFound <= usSensLevels.US_LVL_8; lvlFound++)
                {
                    if (sensUS_matrx.Value[0] == _UsCfg[(int)lvlFound, 0]
                    && sensUS.Value[0] == _UsCfg[(int)lvlFound, 1])
                    {
                        isLevelFound = true;
                        break;
                    }
                }
            }

            if (isLevelFound)
                sensValueUs.Value[0] = (Byte)lvlFound;
            else
                sensValueUs.Value[0] = 0;

            pages.ParPage.SetParameterInfo(12, sensValueUs);
        }
        /// <summary>
        /// Does the reverse of the reading lookup. The level index in Value[0] picks a _UsCfg row;
        /// column 1 goes into hidden row 0 and column 0 into hidden row 1. For example, index 7
        /// gives {6, 21}, so hidden row 0 gets 21 and hidden row 1 gets 6. The hidden rows are
        /// changed in place and the same list is returned, and an index above 8 falls outside the
        /// table and throws.
        /// </summary>
        List<HiddenRowParameter> ManageUSData_Writing(WriteData writeParameter) // convert from index to find the proper value
        {
            int tableIdx_SensValue = writeParameter.ModifiedparameterData.Value[0]; // UsSens Idx
            Byte sensUS = _UsCfg[tableIdx_SensValue, 0];        // _UsCfg 2 dimension : [Selection_Idx][0 = indicate id of : SensValue] , [Selection_Idx][1 = indicate id of : SensUS]
            Byte sensUS_matrx = _UsCfg[tableIdx_SensValue, 1];
            List<HiddenRowParameter> hiddenPars = writeParameter.ModifiedparameterData.HiddenParameters;
            hiddenPars[0].Value[0] = sensUS_matrx;
            hiddenPars[1].Value[0] = sensUS;

            return hiddenPars;
        }
        /// <summary>
        /// Passes the metadata to DeviceBase.AssembleDBData together with an empty dictionary
        /// created here.
        /// </summary>
        void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> tmpProtocollo = new Dictionary<int, DeviceParameterInfo>();
            AssembleDBData(metaData, tmpProtocollo);
        }
        void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }
        /// <summary>
        /// Describes one editable EEprom block of 8 pages, each with 16 rows of 16 bytes, starting
        /// at address 0, so it covers 8 × 16 × 16 = 2048 bytes; the base overload builds the pages
        /// from this description.
        /// </summary>
        void CreateEEpages(DeviceCommands command_EEprom)
        {
            // Create all EEprom page(s)
            List<DeviceBase.EEpgToBuild> Pg_Arrange = new List<DeviceBase.EEpgToBuild>();
            DeviceBase.EEpgToBuild item0;

            item0 = new DeviceBase.EEpgToBuild();

            item0.Name = "EEprom";
            item0.IsEditable = true;
            item0.RowByteSize = 16;
            item0.RowsPerPage = 16;
            item0.TotPage = 8;
            item0.StartAddress = 0;

            Pg_Arrange.Add(item0);

            CreateEEpages(Pg_Arrange);

            _Command_EEprom = command_EEprom;
        }
        /// <summary>
        /// Declares two pages in this order: the parameter-and-CAN page, then the log page.
        /// ReadParameters and UpdateParameters test pages[0] and pages[1] for exactly these types.
        /// More entries than _MaxSuportedParameterPages (2) throws before anything is built.
        /// </summary>
        void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            // Create all parameters page(s)
            List<ParameterPgToBuild> Pg_Arrange = new List<ParameterPgToBuild>();
            ParameterPgToBuild item0;
            ParameterPgToBuild item1;

            item0 = new ParameterPgToBuild();
            item1 = new ParameterPgToBuild();

            item0.Name = "Parametri";
            item0.Type = TabPageType.TAB_PAGE_PARAM_AND_CAN;
            item1.Name = "Logs";
            item1.Type = TabPageType.TAB_PAGE_LOG;

            Pg_Arrange.Add(item0);
            Pg_Arrange.Add(item1);

            if (Pg_Arrange.Count <= _MaxSuportedParameterPages)
            {
                CreateParametersPages(Pg_Arrange, _AssignParameterToPages);
            }
            else
            {
                throw new Exception("M8299 CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            }

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
        // ---------------------------------------- NEW FUNCTION ------------------------
        Dictionary<Languages, StringBuilder> LogEventsDecode(List<byte[]> dataLog)
        {
            // Turns raw event rows into one text per language. A row is kept only if it is 6 bytes
            // long, byte 4 (its id) is not 0, and byte 5 (the event code) is below
            // LOG_M8299_HIGHER_LIMIT (20). Kept rows are keyed by their id, and a repeated id
            // makes Dictionary.Add throw. Each listed row shows a running number from 1, the time
            // from bytes 0..3 and the database text for its code.
            List<SqlLiteManager.LogDecoded> decodedLog = new List<SqlLiteManager.LogDecoded>();
            Dictionary<Languages, StringBuilder> typeD = new Dictionary<Languages, StringBuilder>();
            Dictionary<int, byte[]> ordinedLogData = new Dictionary<int, byte[]>();
            Dictionary<int, string> timeVsLogs = new Dictionary<int, string>();
            const int LOG_REG_ID_IDX = 4;
            const int LOG_REG_NAME_IDX = 5;
            string identSpaces = "    ";
            int msgNum;
            SqlLiteManager.LogStrings sqlLogStrings;


            for (int rowIdx = 0; rowIdx < dataLog.Count; rowIdx++)
            {
                byte[] currLog = dataLog[rowIdx];

                if (currLog.Length == 6) // Valid Log
                {
                    int stampId = currLog[LOG_REG_ID_IDX];

                    if (stampId != 0 && currLog[LOG_REG_NAME_IDX] < (int)LOG_M8299.LOG_M8299_HIGHER_LIMIT)
                        ordinedLogData.Add(stampId, currLog);
                }
            }

            // msgNum counts only the rows that are decoded, so the timeVsLogs keys 1..n line up
            // with the entries of decodedLog.
            msgNum = 1;

            // The texts are loaded once and used for all five languages below.
            sqlLogStrings = _SQL.Query_GetLogInfo();
            // The rows are sorted by descending id before their keys are listed, so the highest id
            // comes first in the text.
            ordinedLogData = ordinedLogData.OrderByDescending(u => u.Key).ToDictionary(z => z.Key, y => y.Value);

            List<int> ordinedKey = ordinedLogData.Keys.ToList<int>();

            foreach (var ordinedKeyData in ordinedKey)
            {
                byte[] tracedLog = ordinedLogData[ordinedKeyData];
                string logStamp = ExtractTimeStamp(tracedLog);
                LOG_M8299 decodeLog = (LOG_M8299)tracedLog[LOG_REG_NAME_IDX];

                // Code 0 adds neither a time nor a text, so it takes no number.
                if (decodeLog != LOG_M8299.LOG_M8299_EMPTY)
                {
                    timeVsLogs.Add(msgNum, logStamp);

                    // In order to have to access to the data we have to point a specific element
                    switch (decodeLog)
                    {
                        case LOG_M8299.LOG_M8299_EMPTY:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_EMPTY);
                            break;
                        case LOG_M8299.LOG_M8299_UNKNOW:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW);
                            break;
                        case LOG_M8299.LOG_M8299_POR:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_DOORS);
                            break;
                        case LOG_M8299.LOG_M8299_BAU:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_TRUNK);
                            break;
                        case LOG_M8299.LOG_M8299_COF:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_BONNET);
                            break;
                        case LOG_M8299.LOG_M8299_US:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_US);
                            break;
                        case LOG_M8299.LOG_M8299_AUX:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_AUX);
                            break;
                        case LOG_M8299.LOG_M8299_TOFF:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_TOFF);
                            break;
                        case LOG_M8299.LOG_M8299_BOOT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_BOOT);
                            break;
                        case LOG_M8299.LOG_M8299_RESET:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_RESET);
                            break;
                        case LOG_M8299.LOG_M8299_LOWBAT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING);
                            break;
                        case LOG_M8299.LOG_M8299_BATFAIL:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL);
                            break;
                        case LOG_M8299.LOG_M8299_WCUT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WCUT);
                            break;
                        case LOG_M8299.LOG_M8299_PAIRED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED);
                            break;
                        case LOG_M8299.LOG_M8299_PAIRING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START);
                            break;
                        case LOG_M8299.LOG_M8299_ENDPAIRING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END);
                            break;
                        case LOG_M8299.LOG_M8299_JAMING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED);
                            break;
                        case LOG_M8299.LOG_M8299_JAMMING_DISABLED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED);
                            break;
                        case LOG_M8299.LOG_M8299_ACCELEROMETER:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER);
                            break;
                        case LOG_M8299.LOG_M8299_KEY:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_KEY);
                            break;
                        default:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED);
                            break;
                    }

                    msgNum++;
                }
            }

            // msgNum restarts at 1, so each text line picks up the time stored under the same
            // number in the first loop.
            msgNum = 1;
            StringBuilder germanString = new StringBuilder();
            StringBuilder englString = new StringBuilder();
            StringBuilder spanString = new StringBuilder();
            StringBuilder frString = new StringBuilder();
            StringBuilder italyString = new StringBuilder();

            // With at least one entry, each language text starts with a dash rule, and every entry
            // adds its number, time, tabs, text and another rule. With no entries, each language
            // gets only the database's empty-memory text.
            if (decodedLog.Count > 0)
            {
                germanString = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                englString = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                spanString = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                frString = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                italyString = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");

                foreach (var logIdx in decodedLog)
                {
                    germanString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t\t   " + sqlLogStrings.German[logIdx] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    englString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t\t   " + sqlLogStrings.English[logIdx] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    spanString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t\t   " + sqlLogStrings.Spanish[logIdx] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    frString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t\t   " + sqlLogStrings.French[logIdx] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    italyString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t\t   " + sqlLogStrings.Italian[logIdx] + "\r\n------------------------------------------------------------------------------------------------\r\n");

                    msgNum++;
                }
            }
            else
            {
                germanString = new StringBuilder(sqlLogStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                englString = new StringBuilder(sqlLogStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                spanString = new StringBuilder(sqlLogStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                frString = new StringBuilder(sqlLogStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                italyString = new StringBuilder(sqlLogStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }

            typeD.Add(Languages.LANG_GERMAN, germanString);
            typeD.Add(Languages.LANG_ENGLISH, englString);
            typeD.Add(Languages.LANG_SPANISH, spanString);
            typeD.Add(Languages.LANG_FRENCH, frString);
            typeD.Add(Languages.LANG_ITALIAN, italyString);

            return typeD;
        }
        /// <summary>
        /// Follows the same steps as LogEventsDecode for register rows. Rows that are 6 bytes long,
        /// have a non-zero id in byte 4 and a code in byte 5 below RESET_M8299_HIGHER_LIMIT (5) are
        /// kept, listed by descending id and mapped to their database texts. The dash rules are
        /// shorter, and the time is followed by a single tab.
        /// </summary>
        Dictionary<Languages, StringBuilder> LogRegistersDecode(List<byte[]> dataLog)
        {
            Dictionary<Languages, StringBuilder> typeD = new Dictionary<Languages, StringBuilder>();
            Dictionary<int, string> timeVsLogs = new Dictionary<int, string>();

            List<SqlLiteManager.LogDecoded> decodedLog = new List<SqlLiteManager.LogDecoded>();
            StringBuilder germanString = new StringBuilder();
            StringBuilder englString = new StringBuilder();
            StringBuilder spanString = new StringBuilder();
            StringBuilder frString = new StringBuilder();
            StringBuilder italyString = new StringBuilder();
            string identSpaces = "    ";

            Dictionary<int, byte[]> ordinedRegData = new Dictionary<int, byte[]>();
            const int LOG_REG_ID_IDX = 4;
            const int LOG_REG_NAME_IDX = 5;

            for (int rowIdx = 0; rowIdx < dataLog.Count; rowIdx++)
            {
                byte[] currLog = dataLog[rowIdx];

                if (currLog.Length == 6) // Valid Log
                {
                    int stampId = currLog[LOG_REG_ID_IDX];

                    // With codes limited to 0..4 and code 0 skipped below, every kept row reaches
                    // one of the four named cases, so decodedLog gets one entry for each number
                    // added to timeVsLogs.
                    if (stampId != 0 && currLog[LOG_REG_NAME_IDX] < (int)REG_M8299.RESET_M8299_HIGHER_LIMIT)
                        ordinedRegData.Add(stampId, currLog);
                }
            }

            int msgNum = 1;
            SqlLiteManager.LogStrings sqlLogStrings = _SQL.Query_GetLogInfo();
            ordinedRegData = ordinedRegData.OrderByDescending(u => u.Key).ToDictionary(z => z.Key, y => y.Value);
            List<int> ordinedKey = ordinedRegData.Keys.ToList<int>();

            foreach (var ordinedKeyData in ordinedKey)
            {
                byte[] tracedLog = ordinedRegData[ordinedKeyData];
                string logStamp = ExtractTimeStamp(tracedLog);
                REG_M8299 decodeLog = (REG_M8299)tracedLog[LOG_REG_NAME_IDX];

                if (decodeLog != REG_M8299.REST_M8299_EMPTY)
                {
                    timeVsLogs.Add(msgNum, logStamp);

                    switch (decodeLog)
                    {
                        case REG_M8299.REST_M8299_EMPTY:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_EMPTY);
                            break;
                        case REG_M8299.RESET_M8299_WATCHDOG_ARMED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WD_ARMED);
                            break;
                        case REG_M8299.RESET_M8299_WATCHDOG_DISARMED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WD_DISARMED);
                            break;
                        case REG_M8299.RESET_M8299_PRESTACKOVERFLOW_ARMED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PSO_ARMED);
                            break;
                        case REG_M8299.RESET_M8299_PRESTACKOVERFLOW_DISARMED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PSO_DISARMED);
                            break;
                    }

                    msgNum++;
                }
            }

            if (decodedLog.Count > 0)
            {
                msgNum = 1;
                germanString = new StringBuilder("---------------------------------------------------------------------------\r\n");
                englString = new StringBuilder("---------------------------------------------------------------------------\r\n");
                spanString = new StringBuilder("---------------------------------------------------------------------------\r\n");
                frString = new StringBuilder("---------------------------------------------------------------------------\r\n");
                italyString = new StringBuilder("---------------------------------------------------------------------------\r\n");

                foreach (var logIdx in decodedLog)
                {
                    germanString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t " + sqlLogStrings.German[logIdx] + "\r\n---------------------------------------------------------------------------\r\n");
                    englString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t " + sqlLogStrings.English[logIdx] + "\r\n---------------------------------------------------------------------------\r\n");
                    spanString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t " + sqlLogStrings.Spanish[logIdx] + "\r\n---------------------------------------------------------------------------\r\n");
                    frString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t " + sqlLogStrings.French[logIdx] + "\r\n---------------------------------------------------------------------------\r\n");
                    italyString.Append(identSpaces + msgNum + "  " + timeVsLogs[msgNum] + "\t " + sqlLogStrings.Italian[logIdx] + "\r\n---------------------------------------------------------------------------\r\n");

                    msgNum++;
                }
            }
            else
            {
                germanString = new StringBuilder(sqlLogStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                englString = new StringBuilder(sqlLogStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                spanString = new StringBuilder(sqlLogStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                frString = new StringBuilder(sqlLogStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                italyString = new StringBuilder(sqlLogStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }

            typeD.Add(Languages.LANG_GERMAN, germanString);
            typeD.Add(Languages.LANG_ENGLISH, englString);
            typeD.Add(Languages.LANG_SPANISH, spanString);
            typeD.Add(Languages.LANG_FRENCH, frString);
            typeD.Add(Languages.LANG_ITALIAN, italyString);

            return typeD;
        }
        /// <summary>
        /// Reads bytes 0..3 as a little-endian 32-bit count of tenths of a second and splits it
        /// into years, days, hours, minutes, seconds and tenths. For example, 10000 (bytes 0x10,
        /// 0x27, 0, 0) gives tenths 0, seconds 40 and minutes 16, producing 0\00  00:16.40,0. Days
        /// are the day count modulo 365, and the remainder becomes the years field, taken modulo
        /// 365.
        /// </summary>
        static String ExtractTimeStamp(byte[] rowLog)
        {
            uint stamp = rowLog[0];
            stamp += (uint)(rowLog[1] << 8);
            stamp += (uint)(rowLog[2] << 16);
            stamp += (uint)(rowLog[3] << 24);

            string tenths = (stamp % 10).ToString("D1");
            stamp /= 10;
            string seconds = (stamp % 60).ToString("D2");
            stamp /= 60;
            string minutes = (stamp % 60).ToString("D2");
            stamp /= 60;
            string hours = (stamp % 24).ToString("D2");
            stamp /= 24;
            string days = (stamp % 365).ToString("D2");
            stamp /= 365;
            string years = (stamp % 365).ToString();

            string hms = years + "\\" + days + "  " + hours + ":" + minutes + "." + seconds + "," + tenths;

            return hms;
        }

        /// <summary>
        /// These are the event codes found in byte 5 of a log row. LOG_M8299_HIGHER_LIMIT is one
        /// past the last code and is the filter bound in LogEventsDecode, so a new code must go
        /// before it.
        /// </summary>
        private enum LOG_M8299
        {
            LOG_M8299_EMPTY = 0,    // 0
            LOG_M8299_UNKNOW,   //1
            LOG_M8299_POR,  // 2
            LOG_M8299_BAU,  // 3
            LOG_M8299_COF,  // 4
            LOG_M8299_US,   // 5
            LOG_M8299_AUX,  // 6
            LOG_M8299_TOFF, // 7
            LOG_M8299_BOOT, // 8
            LOG_M8299_RESET,    // 9
            LOG_M8299_LOWBAT,   // 10
            LOG_M8299_BATFAIL,  // 11
            LOG_M8299_WCUT, // 12
            LOG_M8299_PAIRED,   // 13 
            LOG_M8299_PAIRING,  // 14 
            LOG_M8299_ENDPAIRING,   // 15
            LOG_M8299_JAMING,   // 16
            LOG_M8299_JAMMING_DISABLED, // 17
            LOG_M8299_ACCELEROMETER,    // 18
            LOG_M8299_KEY,  // 19
            LOG_M8299_HIGHER_LIMIT, // 20
        };
        /// <summary>
        /// These are the codes found in byte 5 of a register row; RESET_M8299_HIGHER_LIMIT is the
        /// filter bound in LogRegistersDecode.
        /// </summary>
        private enum REG_M8299
        {
            REST_M8299_EMPTY = 0,       // 0
            RESET_M8299_WATCHDOG_ARMED,     // 1
            RESET_M8299_WATCHDOG_DISARMED,  // 2
            RESET_M8299_PRESTACKOVERFLOW_ARMED, // 3
            RESET_M8299_PRESTACKOVERFLOW_DISARMED,  // 4
            RESET_M8299_HIGHER_LIMIT,   // 5
        };
        // --- Class Overrdie Data ---
        private struct OverrideData
        {
            public Boolean IsOperationEnd;
            public int OverrideCode_Id;
            public int OverrideLenght_Id;
            public int OverrideShortSize;
            public int OverrideDefaultSize;
            public DeviceParameterInfo OverrideCode_Info;
            public DeviceParameterInfo OverrideLenght_Info;
            public int PageIdx_Code;
            public int PageIdx_Option;

            /// <summary>
            /// Replaces both info fields with new instances, sets both page indexes to int.MaxValue
            /// and clears IsOperationEnd; the id and size fields keep their values.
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
        private struct AntiCarJackingData
        {
            public Boolean IsOperationEnd;
            public int AcjOption_Id;
            public int StarterLock_Id;
            public DeviceParameterInfo AcjOption_Info;
            public DeviceParameterInfo StarterLock_Info;
            public int PageIdx_Option;
            public int PageIdx_StarterCfg;

            /// <summary>
            /// Follows the same pattern as OverrideData.Reset: new info instances, both page
            /// indexes set to int.MaxValue and IsOperationEnd cleared, while the two ids keep their
            /// values.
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
        /// <summary>
        /// The level numbers double as row indexes into _UsCfg; US_LVL_NONE is 0, and levels 1..8
        /// are the rows that ManageUSData_Reading searches.
        /// </summary>
        enum usSensLevels
        {
            US_LVL_NONE = 0,
            US_LVL_1,
            US_LVL_2,
            US_LVL_3,
            US_LVL_4,
            US_LVL_5,
            US_LVL_6,
            US_LVL_7,
            US_LVL_8
        };
        // --- Class Event method ---
        public event EventHandler<MessageFromDevice> MsgToGui;
        // --- Private member ---
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;
        /// <summary>
        /// Set at the end of every ReadParameters call; WriteParameters needs it when the CAN
        /// protocol is written.
        /// </summary>
        private SpecialCanManager _CanData;
        private SqlLiteManager _SQL;
        private List<int> _DisabledParameterIDs;
        private Dictionary<int, int> _AssignParameterToPages;
        private int _DelayBetweenEachWrite = 50;
        private int _MaxSuportedParameterPages = 2;  // Number of parameters page that can support the device
        private Boolean _IsPasswordActive = false;
        private Boolean _ExistModule = false;           //The physical has a module to connect
        private Boolean _IsFwUpdateSupported = true;    // At the moment this parameters is always enabled
        /// <summary>
        /// Used as both MaxLog and MaxReg on the log page.
        /// </summary>
        private Byte _MaxLogNumber = 16; // Register plus logs
        /// <summary>
        /// This is the id of the CAN protocol parameter, handled specially in ReadParameters and
        /// WriteParameters. The next field is the CAN transponder id, which only ReadParameters
        /// handles.
        /// </summary>
        private Byte _Can_Prot_IDX = 54;
        private Byte _Can_Transponder = 55;

        /// <summary>
        /// Selects which pass ReadParameters runs: false converts page 0, and true decodes the log
        /// page.
        /// </summary>
        private bool _pageZeroDone = false;

        /// <summary>
        /// Template for the max time-out parameter (id 270); ReadParameters saves it and
        /// UpdateRealTimeParameters copies it.
        /// </summary>
        private DeviceParameterInfo _MaxCiclicTimeOut;

        //Manage Data for USS_SENS and USS_SENS_MATRIX
        Byte[ ,]_UsCfg =
        {
            { 0, 0  },
            { 1, 26 },
            { 2, 23 },
            { 3, 23 },
            { 4, 23 },
            { 5, 23 },
            { 6, 23 },
            { 6, 21 },
            { 6, 19 },
        };
    }
}
