/*
 * Adapts one device model to the GUI. The constructor reads the version bytes and builds an EEprom
 * view and three tabs (two parameter tabs and a log tab) from a fixed ID-to-page map. It binds
 * each page to either block read/write commands or log read/clear commands, and GetPages hands the
 * pages out with buttons enabled for whichever commands exist. After a read, ReadParameters
 * applies dependent GUI rules through helper managers that share the _OverrideManager and
 * _AntiCarJackingManager structs, reset at the start of each pass, and decodes raw log bytes into
 * five-language text. UpdateRealTimeParameters repeats those rules after a single edit, and
 * WriteParameters turns an edit into outgoing bytes, splitting the US level into two hidden rows.
 */
using PRG007_V3.Devices;
using static PRG007_V3.MtBusCmd;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static PRG007_V3.GuiManager;
using static PRG007_V3.MtBusCmd.MtBusCommands;


namespace PRG007_V3.Device
{
    /// <summary>
    /// Implements InterfaceDevice on top of DeviceBase. Page storage and the SaveEditedValue and
    /// AssembleDBData plumbing come from the base class, while this class holds the device-specific
    /// rules that link parameters to each other.
    /// </summary>
    class HPA_Evo : DeviceBase, InterfaceDevice
    {
        #region INTERFACE
        public event EventHandler<MessageFromDevice> MsgToGui;
        #endregion
        #region PRIVATE_FIELD
        /// <summary>
        /// Command set bound to the EEprom pages by CreateEEpages; GetPages reads it to decide
        /// which EEprom buttons to enable.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Command set for the two parameter tabs. The constructor passes the same EEprom block
        /// read/write set here, so parameter tabs load and store through those commands.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        /// <summary>
        /// Command set for the log tab: log read, No_Command for writing and two clear commands, so
        /// the log tab gets Load and both Reset buttons but no Store.
        /// </summary>
        private DeviceCommands _Command_Log;
        /// <summary>
        /// Replaced at the end of every ReadParameters call with its canData argument.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Label database opened in the constructor; LogEventsDecode queries it for the
        /// per-language event texts.
        /// </summary>
        private SqlLiteManager _SQL;
        /// <summary>
        /// Shared state for the override rule. ReadParameters and UpdateRealTimeParameters reset
        /// it, OverrideManager fills it, and the caller then writes the adjusted code parameter
        /// back into its page.
        /// </summary>
        private OverrideData _OverrideManager;
        /// <summary>
        /// Shared state for the anti-car-jacking rule, handled in the same reset, fill and
        /// write-back sequence as _OverrideManager.
        /// </summary>
        private AntiCarJackingData _AntiCarJackingManager;
        /// <summary>
        /// Returned unchanged by GetWriteDelay.
        /// </summary>
        private int _DelayBetweenEachWrite = 50;
        /// <summary>
        /// Page limit passed to the base Init and checked in CreateParametersPages, which throws
        /// when more tabs are requested; three tabs are built, which is exactly the limit.
        /// </summary>
        private int _MaxSuportedParameterPages = 3;
        /// <summary>
        /// Nothing in this class sets it to true, so IsPasswordActive reports false.
        /// </summary>
        private bool _IsPasswordActive = false;

        private List<int> _DisabledParameterIDs;
        private Dictionary<int, int> _AssignParameterToPages;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = true;
        /// <summary>
        /// Filled from DevInfo_Raw byte 2 in the constructor, alongside the minor byte from byte 3.
        /// </summary>
        private byte _DeviceMajorVersion = 0;
        /// <summary>
        /// The minor byte decides whether parameter 0x0113 is placed on a tab.
        /// </summary>
        private byte _DeviceMinorVersion = 0;
        #endregion
        /// <summary>
        /// Copied into the log tab's MaxLog by GetPages.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// Event codes as stored byte by byte in the first log block. LogEventsDecode maps each one
        /// to a SqlLiteManager.LogDecoded label, skips LOG_HPA17_EMPTY and maps any byte outside
        /// this list to LOG_NOT_DECODED.
        /// </summary>
        enum LOG_HPA_2017
        {
            LOG_HPA17_EMPTY = 0x00,   /* Memory empty */
            LOG_HPA17_UNKNOW = 0x01,
            LOG_HPA17_POR = 0x02,
            LOG_HPA17_BAU = 0x03,
            LOG_HPA17_COF = 0x04,
            LOG_HPA17_US = 0x05,
            LOG_HPA17_AUX = 0x06,
            LOG_HPA17_TOFF = 0x07,
            LOG_HPA17_BOOT = 0x08,
            LOG_HPA17_RESET = 0x09,
            LOG_HPA17_LOWBAT = 0x0A,
            LOG_HPA17_BATFAIL = 0x0B,
            LOG_HPA17_WCUT = 0x0C,
            LOG_HPA17_PAIRED = 0x0D,
            LOG_HPA17_PAIRING = 0x0E,
            LOG_HPA17_ENDPAIRING = 0x0F,
            LOG_HPA17_JAMING = 0x10,
            LOG_HPA17_JAMMING_DISABLED = 0x11,
            LOG_HPA17_ACCELEROMETER = 0x12,
            LOG_HPA17_KEY = 0x13,
        };
        /// <summary>
        /// Level numbers 0 to 8; each value is both the row index into _UsCfg and the byte stored
        /// in parameter 0x000C.
        /// </summary>
        enum usSensLevels
        {
            US_LVL_NONE =0,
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
        /// Row n holds the pair for level n: column 0 is matched against and written to the CF
        /// byte, column 1 the CS byte. Rows 6 to 8 share column 0 and differ only in column 1, so
        /// both bytes are needed to tell those levels apart.
        /// </summary>
        byte[,] _UsCfg = { { 0x00, 0x00 }   //None
                            ,{ 0x01, 0x1A } //Lvl 1
                            ,{ 0x02, 0x17 } //Lvl 2
                            ,{ 0x03, 0x17 } //Lvl 3
                            ,{ 0x04, 0x17 } //Lvl 4
                            ,{ 0x05, 0x17 } //Lvl 5
                            ,{ 0x06, 0x17 } //Lvl 6
                            ,{ 0x06, 0x15 } //Lvl 7
                            ,{ 0x06, 0x13 } //Lvl 8
                         };
        #region CONSTRUCTOR
        /// <summary>
        /// Builds all pages from the metadata. DevInfo_Raw must hold at least four bytes. The
        /// ID-to-page map must be complete before CreateParametersPages, which receives it.
        /// Dictionary.Add throws on a repeated key, so each parameter ID may appear only once in
        /// the map.
        /// </summary>
        public HPA_Evo(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, byte[] DevInfo_Raw)
        {
            _DeviceMajorVersion = DevInfo_Raw[2];
            _DeviceMinorVersion = DevInfo_Raw[3];
            _DisabledParameterIDs = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();
            _SQL = new SqlLiteManager(true);
            // Opens the log-label database under the application root; LogEventsDecode is the only
            // reader in this class.
            _SQL.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\LOG_Labels.db", false);

            // Parameter IDs added from here up to the next page assignment are placed on page 1.
            int page = 1;
            _AssignParameterToPages.Add(0x0001, page);
            _AssignParameterToPages.Add(0x0010, page);
            _AssignParameterToPages.Add(0x0011, page);
            _AssignParameterToPages.Add(0x0006, page);
            _AssignParameterToPages.Add(0x0009, page);
            _AssignParameterToPages.Add(0x0004, page);
            _AssignParameterToPages.Add(0x0002, page);
            _AssignParameterToPages.Add(0x000C, page);
            _AssignParameterToPages.Add(0x0111, page);
            _AssignParameterToPages.Add(0x0112, page);

            _AssignParameterToPages.Add(0x000D, page);
            _AssignParameterToPages.Add(0x000E, page);
            _AssignParameterToPages.Add(0x000F, page);
            _AssignParameterToPages.Add(0x0007, page);
            _AssignParameterToPages.Add(0x0008, page);
            _AssignParameterToPages.Add(0x0016, page);

            _AssignParameterToPages.Add(0x0005, page);
            _AssignParameterToPages.Add(0x0013, page);

            page = 2;
            _AssignParameterToPages.Add(0x0003, page);
            _AssignParameterToPages.Add(0x0017, page);
            _AssignParameterToPages.Add(0x0018, page);
            _AssignParameterToPages.Add(0x0019, page);
            _AssignParameterToPages.Add(0x001A, page);
            _AssignParameterToPages.Add(0x0103, page);
            _AssignParameterToPages.Add(0x000A, page);
            _AssignParameterToPages.Add(0x000B, page);
            _AssignParameterToPages.Add(0x0012, page);
            _AssignParameterToPages.Add(0x0014, page);
            _AssignParameterToPages.Add(0x0015, page);
            _AssignParameterToPages.Add(0x001B, page);
            _AssignParameterToPages.Add(0x001C, page);
            _AssignParameterToPages.Add(0x001D, page);

            // Parameter 0x0113 gets a page only when the minor version byte is 0x1A or higher.
            // Whenever ThirdButtonManager reads back a null value for it, it takes the branch that
            // keeps parameter 0x0002 enabled.
            if(_DeviceMinorVersion >= 0x1A)
            {
                _AssignParameterToPages.Add(0x0113, page);
            }

            // Override rule: the masked bit of length parameter 0x0013 chooses whether code
            // parameter 0x0005 has size 3 or size 5.
            _OverrideManager = new OverrideData()
            {
                OverrideCode_Id = 0x0005,
                OverrideLenght_Id = 0x0013,
                OverrideShortSize = 3,
                OverrideDefaultSize = 5,
            };

            // Anti-car-jacking rule: the masked bit of starter-lock parameter 0x0017 disables or
            // enables option parameter 0x0003.
            _AntiCarJackingManager = new AntiCarJackingData()
            {
                AcjOption_Id = 0x0003,
                StarterLock_Id = 0x0017
            };
            // Init receives the same page limit that CreateParametersPages later enforces.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);
            // EEprom command set: block read and block write with no reset, so EEprom pages get
            // only Load and Store buttons.
            DeviceCommands cmdEE = new DeviceCommands();
            cmdEE.ReadPage = Device_EEpromBlockRead_ID_13;
            cmdEE.WritePage = Device_EEpromBlockWrite_ID_14;
            cmdEE.ResetPage = No_Command;
            cmdEE.ResetPage_protected = No_Command;

            // Log command set: reads the log, has no write, and uses the two clear commands as the
            // normal and the protected reset.
            DeviceCommands cmd = new DeviceCommands();
            cmd.ReadPage = Device_EEreadLog_ID_121;  
            cmd.WritePage = No_Command;
            cmd.ResetPage = Device_EEclearLog_ID_121;
            cmd.ResetPage_protected = Device_EEclearReg_ID_121;

            // cmdEE serves both the EEprom pages and the parameter tabs, while cmd goes only to
            // the log tab.
            CreateEEpages(cmdEE);
            CreateParametersPages(cmdEE, cmd);
            CreateTestPages();
        }
        #endregion

        #region INTERFACE_FUNCTION
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Returns an empty array, since no password bytes are held.
        /// </summary>
        public byte[] GetPassword()
        {
            return new byte[0];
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
        /// This device uses no extra CAN retry delay.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 0;
        }

        /// <summary>
        /// Prepares the log tab for a fresh read. It marks a log read in progress, clears earlier
        /// raw and parsed data, zeroes both counters, and stores the modified page back at the log
        /// index. Other pages are untouched, and nothing changes if the page at that index is not a
        /// log tab.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            if (pages[(int)ParameterPageType.PAR_PG_LOG].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
            {
                DevicePage devPg = pages[(int)ParameterPageType.PAR_PG_LOG];
                GuiManager.ParametersPage parPg = devPg.ParPage;
                GuiManager.LogData log = parPg.Logs;

                log.IsReadingLog = true;
                log.IsReadingReg = false;
                log.ParsedData.Clear();
                log.RowLogData.Clear();
                log.TotLogCnt = 0;
                log.TotRegCnt = 0;

                parPg.Logs = log;
                devPg.ParPage = parPg;
                pages[(int)ParameterPageType.PAR_PG_LOG] = devPg;
            }
        }
        /// <summary>
        /// Applies dependent GUI rules after a read. Each manager reads parameters from the page it
        /// is given and records results in the shared structs. The structs are reset first, so
        /// results from an earlier pass cannot carry over. Changes are written into pages only when
        /// a rule found the parameters it needs. Finally canData is kept in _CanData.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            // IDs whose GUI entries are marked Protected_Level on the special tab on every read.
            const int _IDPar_StarterLock = 0x0017;
            const int _IDPar_USOption_CS = 0x0014;
            const int _IDPar_USOption_CF = 0x0015;

            DeviceParameterInfo tmpPar;
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();

            // The general-tab rules run only when that tab has a parameter list.
            // AccelerometerParManager there reads Value[0] of 0x000D directly, so that parameter
            // must carry a value.
            if (pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.Parameters != null)
            {
                OverrideManager(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
                AntiCarJackingManager(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
                AccelerometerParManager(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
                ManageUSData_Reading(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
            }
            // Special-tab pass. The anti-car-jacking rule runs again here, ThirdButtonManager
            // reads across both tabs, and the reset checkboxes are forced unchecked on every read.
            if (pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.Parameters != null)
            {
                AntiCarJackingManager(pages[(int)ParameterPageType.PAR_PG_SPECIAL]);
                ThirdButtonManager(pages);
                ResetParametersManager(pages);

                // Each of the three protected IDs gets the same treatment: fetch its entry, set
                // Protected_Level, and store it back under the same ID.
                tmpPar = new DeviceParameterInfo();
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(_IDPar_StarterLock, ref tmpPar);
                tmpPar.GuiInfo.Protected_Level = true;
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(_IDPar_StarterLock, tmpPar);

                tmpPar = new DeviceParameterInfo();
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(_IDPar_USOption_CS, ref tmpPar);
                tmpPar.GuiInfo.Protected_Level = true;
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(_IDPar_USOption_CS, tmpPar);

                tmpPar = new DeviceParameterInfo();
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(_IDPar_USOption_CF, ref tmpPar);
                tmpPar.GuiInfo.Protected_Level = true;
                pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(_IDPar_USOption_CF, tmpPar);
            }
            // Raw log blocks exist only after a log read. A new ParsedData dictionary replaces the
            // old one, with key 0 holding the decoded events and key 1 the register dump, each as
            // one text per language.
            if (pages[(int)ParameterPageType.PAR_PG_LOG].ParPage.Logs.RowLogData.Count > 0)
            {
                DevicePage newPage = pages[(int)ParameterPageType.PAR_PG_LOG];
                newPage.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<Languages, StringBuilder>>();
                newPage.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(newPage.ParPage.Logs.RowLogData));
                newPage.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(newPage.ParPage.Logs.RowLogData));
                pages[(int)ParameterPageType.PAR_PG_LOG] = newPage;
            }
            // The option's Disabled state is written back, to the page recorded in its info, only
            // when AntiCarJackingManager saw a starter-lock value.
            if (_AntiCarJackingManager.IsOperationEnd)
            {
                pages[_AntiCarJackingManager.AcjOption_Info.Page].ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);
            }
            // In the same way, the code parameter's adjusted Size and text mode are stored only
            // when both override parameters had values.
            if (_OverrideManager.IsOperationEnd)
            {
                pages[_OverrideManager.OverrideCode_Info.Page].ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
            }
            _CanData = canData;
            return pages;
        }
        /// <summary>
        /// Re-applies dependent rules after one parameter edit, collects entries whose GUI state
        /// changed in parToModify, and returns true when the GUI should refresh. The third-button
        /// check runs on every edit. The override and anti-car-jacking rules run only when the
        /// edited ID is their trigger, 0x0013 or 0x0017, and at most one of them runs per call.
        /// </summary>
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos,List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool isToRefresh = false;
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();
            DeviceParameterInfo paramInfo;

            if (ThirdButtonManager(pages))
            {
                paramInfo = new DeviceParameterInfo();
                pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.GetParameterInfo(0x0002,ref paramInfo);
                parToModify.Add(paramInfo);
                isToRefresh = true;
            }

            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {
                // The edit is saved into the pages first, because OverrideManager reads the length
                // parameter back from the page, not from modifiedParInfos.
                SaveEditedValue(modifiedParInfos, pages);
                OverrideManager(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
                parToModify.Add(_OverrideManager.OverrideCode_Info);
                pages[_OverrideManager.OverrideCode_Info.Page].ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
                isToRefresh = true;
            }
            else if (modifiedParInfos.Id == _AntiCarJackingManager.StarterLock_Id)
            {
                SaveEditedValue(modifiedParInfos, pages);
                // Both tabs are scanned, so the struct is filled whichever tab holds the two
                // parameters; the special-tab pass runs last.
                AntiCarJackingManager(pages[(int)ParameterPageType.PAR_PG_GENERAL]);
                AntiCarJackingManager(pages[(int)ParameterPageType.PAR_PG_SPECIAL]);
                parToModify.Add(_AntiCarJackingManager.AcjOption_Info);
                pages[_AntiCarJackingManager.AcjOption_Info.Page].ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);
                isToRefresh = true;
            }
            return isToRefresh;
        }
        /// <summary>
        /// Converts the edited value into MsgToSend. The US level (ID 0x0C) is not written itself:
        /// its two hidden rows are queued in multySendParameters and WRITE_TYPE_SKIP is returned,
        /// leaving MsgToSend as a zero-filled array of the edited value's length. Every other
        /// parameter returns WRITE_TYPE_NONE with its bytes in MsgToSend.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> multySendParameters)
        {
            WriteOpType result = WriteOpType.WRITE_TYPE_NONE;
            byte[] tmpArray = new byte[writeParameter.ModifiedparameterData.Value.Length];
            if (writeParameter.ModifiedparameterData.Id == 0x0C)
            {
                // Sets the first value byte of each hidden row from _UsCfg for the chosen level:
                // row 0 receives the CS byte and row 1 the CF byte.
                List<HiddenRowParameter> parRow = ManageUSData_Writing(writeParameter);

                ParameterRowDescriptor dataToSend = new ParameterRowDescriptor();
                dataToSend.Address = parRow[0].Address;
                dataToSend.Id = parRow[0].Id;
                dataToSend.Size = parRow[0].Size;
                dataToSend.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                // Only the first value byte is copied, so any further bytes of the new array stay
                // zero.
                dataToSend.Value = new byte[parRow[0].Size];
                dataToSend.BitMask = parRow[0].BitMask;
                dataToSend.Value[0] = parRow[0].Value[0];
                multySendParameters.Add(dataToSend);

                // dataToSend is reused for the second row. TableIdx is not reassigned, so the
                // second entry keeps the first row's value for it.
                dataToSend.Address = parRow[1].Address;
                dataToSend.Id = parRow[1].Id;
                dataToSend.Size = parRow[1].Size;
                dataToSend.Value = new byte[parRow[1].Size];
                dataToSend.BitMask = parRow[1].BitMask;
                dataToSend.Value[0] = parRow[1].Value[0];
                multySendParameters.Add(dataToSend);

                result = WriteOpType.WRITE_TYPE_SKIP;
            }
            else
            {
                // Non-text values are sent with their bytes reversed: Size 2 with Value {0x12,
                // 0x34} gives {0x34, 0x12}. If Size is smaller than Value.Length, the trailing
                // bytes of tmpArray stay zero, e.g. Size 2 over {a, b, c} gives {b, a, 0}.
                if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
                {
                    int cnt = writeParameter.ModifiedparameterData.Size - 1;
                    for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                        tmpArray[i] = writeParameter.ModifiedparameterData.Value[cnt--];
                }
                else
                {
                    // Text-box values go out in their stored order, with tmpArray becoming the
                    // same array as the edited value.
                    tmpArray = writeParameter.ModifiedparameterData.Value;
                }
            }
            writeParameter.MsgToSend = tmpArray;
            return result;
        }
        /// <summary>
        /// Wraps the base pages as DevicePage entries in this order: parameter tabs, EEprom pages,
        /// then test pages. Each dictionary is walked by keys 0 to Count-1, so its keys must run
        /// contiguously from 0. Buttons are enabled only for commands other than No_Command:
        /// parameter tabs get Load and Store, the log tab gets Load, Reset and Reset_Special, and
        /// EEprom pages get Load and Store. Test pages carry no commands.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> retList = new List<DevicePage>();

            Dictionary<int, GuiManager.ParametersPage> parameterPages = ParameterPages;
            Dictionary<int, GuiManager.EEpromPage> eePages = EEpromPages;
            Dictionary<int, GuiManager.TestModePage> testPages = TestPages;

            for (int i = 0; i < parameterPages.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.ParPage = parameterPages[i];
                if (page.ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                {
                    // The log tab starts with an empty raw-data list, which ReadParameters checks
                    // before decoding, and with MaxLog set to 16.
                    page.ParPage.Logs.RowLogData = new List<byte[]>();
                    page.ParPage.Logs.MaxLog = _MaxLogNumber;
                    page.Commands = _Command_Log;
                }
                else
                    page.Commands = _Command_Parameter;

                //*** Make buttons enabled
                if (page.Commands.ReadPage != No_Command) page.ParPage.EnableLoad = true;
                if (page.Commands.WritePage != No_Command) page.ParPage.EnableStore = true;
                if (page.Commands.ResetPage != No_Command) page.ParPage.EnableReset = true;
                if (page.Commands.ResetPage_protected != No_Command) page.ParPage.EnableReset_Special = true;

                retList.Add(page);
            }
            for (int i = 0; i < eePages.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.EePage = eePages[i];
                page.Commands = _Command_EEprom;

                if (_Command_EEprom.ReadPage != No_Command) page.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != No_Command) page.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != No_Command) page.EePage.GuiButtonsState.EnableReset = true;

                retList.Add(page);
            }
            for (int i = 0; i < testPages.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.TestPage = testPages[i];
                retList.Add(page);
            }
            return retList;
        }
        #endregion
        #region PRIVATE_FUNCTION
        /// <summary>
        /// Working state for the override rule. The IDs and the two sizes are set once in the
        /// constructor and survive Reset, while the info entries, page indices and IsOperationEnd
        /// belong to one pass. A page index of int.MaxValue means that parameter was not found with
        /// a value.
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
        /// Working state for the anti-car-jacking rule. As with OverrideData, the two IDs survive
        /// Reset, and int.MaxValue in a page index marks a parameter not found with a value.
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
        /// Reads the code and length parameters from the page into the shared struct. If both have
        /// an ID and a value, it sizes the code from the length's masked bit, limits its text box
        /// to digits, and sets IsOperationEnd so the caller stores it. Example: length Value[0]
        /// 0x04 with BitMask 0x04 gives 4 &gt; 0, so Size becomes 3, while Value[0] 0x00 gives Size
        /// 5.
        /// </summary>
        private void OverrideManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id, ref _OverrideManager.OverrideCode_Info);
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id, ref _OverrideManager.OverrideLenght_Info);

            if (_OverrideManager.OverrideCode_Info.Id != 0x0000 && _OverrideManager.OverrideCode_Info.Value != null)
                _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;
            if (_OverrideManager.OverrideLenght_Info.Id != 0x0000 && _OverrideManager.OverrideLenght_Info.Value != null)
                _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;

            if (_OverrideManager.PageIdx_Code != int.MaxValue && _OverrideManager.PageIdx_Option != int.MaxValue)
            {
                if ((_OverrideManager.OverrideLenght_Info.Value[0] & _OverrideManager.OverrideLenght_Info.BitMask) > 0)
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideShortSize;
                else
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideDefaultSize;

                _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                _OverrideManager.IsOperationEnd = true;
            }
        }
        /// <summary>
        /// Forces the checkboxes of 0x001B, 0x001C and 0x001D on the special tab to show unchecked,
        /// using the same fetch, change and store-back pattern for each.
        /// </summary>
        private void ResetParametersManager(List<DevicePage> pages)
        {
            DeviceParameterInfo tmpPar = new DeviceParameterInfo();
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(0x001B, ref tmpPar);
            tmpPar.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(0x001B, tmpPar);

            tmpPar = new DeviceParameterInfo();
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(0x001C, ref tmpPar);
            tmpPar.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(0x001C, tmpPar);

            tmpPar = new DeviceParameterInfo();
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(0x001D, ref tmpPar);
            tmpPar.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.SetParameterInfo(0x001D, tmpPar);
        }
        /// <summary>
        /// Disables parameter 0x0002 on the general tab when the masked value of 0x0113 on the
        /// special tab is above 1; otherwise, including when 0x0113 has no value, it enables it. It
        /// writes back and returns true only when the Disabled state changes, so repeated calls
        /// report no refresh. Example: BitMask 0x06 and Value[0] 0x04 give 4 &gt; 1, which disables
        /// it, while a masked result of exactly 1 leaves it enabled.
        /// </summary>
        private bool ThirdButtonManager(List<DevicePage> pages)
        {
            bool isToRefresh = false;
            DeviceParameterInfo secondButtonPar = new DeviceParameterInfo();
            DeviceParameterInfo protTlcThirdButtonEn = new DeviceParameterInfo();

            pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.GetParameterInfo(0x0002,ref secondButtonPar);
            pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.GetParameterInfo(0x0113, ref protTlcThirdButtonEn);

            if (protTlcThirdButtonEn.Value != null && (protTlcThirdButtonEn.Value[0] & protTlcThirdButtonEn.BitMask) > 1)
            {
                if (secondButtonPar.GuiInfo.Disabled == false)
                {
                    secondButtonPar.GuiInfo.Disabled = true;
                    pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.SetParameterInfo(0x0002, secondButtonPar);
                    isToRefresh = true;
                }
            }
            else
            {
                if (secondButtonPar.GuiInfo.Disabled == true)
                {
                    secondButtonPar.GuiInfo.Disabled = false;
                    pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.SetParameterInfo(0x0002, secondButtonPar);
                    isToRefresh = true;
                }
            }
            return isToRefresh;
        }
        /// <summary>
        /// Loads the option and starter-lock parameters from the page into the shared struct. When
        /// the starter lock has a value, its masked bit sets the option's Disabled flag and
        /// IsOperationEnd is raised, so the caller stores the option. Example: starter-lock
        /// Value[0] 0x01 with BitMask 0x01 disables the option, and 0x00 enables it.
        /// </summary>
        private void AntiCarJackingManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.AcjOption_Id, ref _AntiCarJackingManager.AcjOption_Info);
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.StarterLock_Id, ref _AntiCarJackingManager.StarterLock_Info);

            if (_AntiCarJackingManager.AcjOption_Id != 0x0000 && _AntiCarJackingManager.AcjOption_Info.Value != null)
                _AntiCarJackingManager.PageIdx_Option = _AntiCarJackingManager.AcjOption_Info.Page;
            if (_AntiCarJackingManager.StarterLock_Id != 0x0000 && _AntiCarJackingManager.StarterLock_Info.Value != null)
                _AntiCarJackingManager.PageIdx_StarterCfg = _AntiCarJackingManager.StarterLock_Info.Page;

            if (_AntiCarJackingManager.AcjOption_Id != int.MaxValue && _AntiCarJackingManager.StarterLock_Id != int.MaxValue)
            {
                if (_AntiCarJackingManager.StarterLock_Info.Value != null)
                {
                    if ((_AntiCarJackingManager.StarterLock_Info.Value[0] & _AntiCarJackingManager.StarterLock_Info.BitMask) > 0)
                        _AntiCarJackingManager.AcjOption_Info.GuiInfo.Disabled = true;
                    else
                        _AntiCarJackingManager.AcjOption_Info.GuiInfo.Disabled = false;

                    _AntiCarJackingManager.IsOperationEnd = true;
                }
            }
        }
        /// <summary>
        /// Disables parameter 0x000E when bit 7 or bit 6 of the first byte of 0x000D is set, and
        /// enables it otherwise. Example: 0x40 has bit 6, so 0x000E is disabled, while 0x3F has
        /// neither bit and leaves it enabled. The local p is reused, so it holds the 0x000E entry
        /// when that entry is stored back.
        /// </summary>
        private void AccelerometerParManager(DevicePage page)
        {
            const int MAX_TIMEOUT_CONFIGURABLE_ADDRESS = 0x000E;
            const int SPECIAL_CONFIGURATION_ADDRESS = 0x000D;
            DeviceParameterInfo p = new DeviceParameterInfo();
            page.ParPage.GetParameterInfo(SPECIAL_CONFIGURATION_ADDRESS, ref p);
            byte specCfg = p.Value[0];
            if (GetBit(specCfg, 7) || GetBit(specCfg, 6))
            {
                page.ParPage.GetParameterInfo(MAX_TIMEOUT_CONFIGURABLE_ADDRESS, ref p);
                p.GuiInfo.Disabled = true;
            }
            else
            {
                page.ParPage.GetParameterInfo(MAX_TIMEOUT_CONFIGURABLE_ADDRESS, ref p);
                p.GuiInfo.Disabled = false;
            }
            page.ParPage.SetParameterInfo(MAX_TIMEOUT_CONFIGURABLE_ADDRESS, p);

        }
        /// <summary>
        /// Tests one bit, counted from 0 at the least significant end: GetBit(0x80, 7) is true and
        /// GetBit(0x80, 6) is false.
        /// </summary>
        private bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }
        /// <summary>
        /// Derives the level shown in 0x000C from the hidden bytes 0x0111 (CS) and 0x0112 (CF). It
        /// searches _UsCfg rows 1 to 8 for the first row whose column 0 equals CF and whose column
        /// 1 equals CS; no match, or a missing CF or CS value, stores level 0. Example: CF 0x06
        /// with CS 0x15 fails row 6 (0x17) and stops at row 7, storing 7. Parameter 0x000C must
        /// already have a value array.
        /// </summary>
        private void ManageUSData_Reading(DevicePage page)
        {
            const int _IDPar_USOption_CS = 0x0111;
            const int _IDPar_USOption_CF = 0x0112;
            const int _IDPar_USOption_LVL = 0x000C;

            DeviceParameterInfo par_USCS = new DeviceParameterInfo();
            DeviceParameterInfo par_USCF = new DeviceParameterInfo();
            DeviceParameterInfo par_USLvl = new DeviceParameterInfo();

            page.ParPage.GetParameterInfo(_IDPar_USOption_CS, ref par_USCS);
            page.ParPage.GetParameterInfo(_IDPar_USOption_CF, ref par_USCF);
            page.ParPage.GetParameterInfo(_IDPar_USOption_LVL, ref par_USLvl);

            bool foundLvl = false;
            usSensLevels US_Lvl = usSensLevels.US_LVL_NONE;
            if (par_USCF.Value != null && par_USCS.Value != null)
            {
                US_Lvl = usSensLevels.US_LVL_1;
                // The loop ends after US_LVL_8, so foundLvl stays false when no row matches.
                while (US_Lvl <= usSensLevels.US_LVL_8)
                {
                    if ((par_USCF.Value[0] == _UsCfg[(int)US_Lvl,0])
                                    && (par_USCS.Value[0] == _UsCfg[(int)US_Lvl,1]))
                    {
                        foundLvl = true;
                        break;
                    }
                    US_Lvl = US_Lvl + 1;
                }
            }

            if (foundLvl) par_USLvl.Value[0] = (byte)US_Lvl;
            else par_USLvl.Value[0] = 0;

            page.ParPage.SetParameterInfo(_IDPar_USOption_LVL, par_USLvl);
        }
        /// <summary>
        /// Inverse of ManageUSData_Reading. The level in Value[0] picks a _UsCfg row, and must
        /// therefore be 0 to 8. Hidden row 0 receives column 1 (CS) and hidden row 1 receives
        /// column 0 (CF), so the rows are expected in CS, CF order. Example: level 2 writes 0x17 to
        /// row 0 and 0x02 to row 1, and level 0 writes 0x00 to both.
        /// </summary>
        private List<HiddenRowParameter> ManageUSData_Writing(WriteData writeParameter)
        {
            int indexUSlvl = writeParameter.ModifiedparameterData.Value[0];
            byte cfVal = _UsCfg[indexUSlvl, 0];
            byte csVal = _UsCfg[indexUSlvl, 1];

            // The hidden rows are changed in place through their Value arrays, and the same list
            // is returned.
            List<HiddenRowParameter> parRow = writeParameter.ModifiedparameterData.HiddenParameters;
            parRow[0].Value[0] = csVal;
            parRow[1].Value[0] = cfVal;

            return parRow;
        }
        /// <summary>
        /// Flags every parameter from index 16 onward on the general and special tabs to be shown
        /// in the second column; with 20 parameters, indices 16 to 19 are flagged. Each entry is
        /// read, flagged and assigned back to the list.
        /// </summary>
        private void OrderPageManager(ref List<DevicePage> pages)
        {
            DeviceParameterInfo p;
            if (pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.Parameters.Count > 0)
                for (int i = 16; i < pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.Parameters.Count; i++)
                {
                    p = pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.Parameters[i];
                    p.GuiInfo.DisplayOnSecondColumn = true;
                    pages[(int)ParameterPageType.PAR_PG_GENERAL].ParPage.Parameters[i] = p;
                }

            if (pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.Parameters.Count > 0)
                for (int i = 16; i < pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.Parameters.Count; i++)
                {
                    p = pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.Parameters[i];
                    p.GuiInfo.DisplayOnSecondColumn = true;
                    pages[(int)ParameterPageType.PAR_PG_SPECIAL].ParPage.Parameters[i] = p;
                }
        }
        /// <summary>
        /// Passes the metadata to the base AssembleDBData together with a fresh dictionary, which
        /// is not kept after the call.
        /// </summary>
        private void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> parameters = new Dictionary<int, DeviceParameterInfo>();
            AssembleDBData(metaData, parameters);
        }
        /// <summary>
        /// Forwards to DeviceBase.Init. The explicit base call is needed, since an unqualified Init
        /// with these arguments would call this method again endlessly.
        /// </summary>
        private void Init(int maxNumOfParameters, int maxParameterPages)
        {
            base.Init(maxNumOfParameters, maxParameterPages);
        }
        /// <summary>
        /// Describes one editable EEprom page group of 16 rows of 16 bytes, i.e. 256 bytes per
        /// page, with TotPage 8 starting at address 0. It builds the group through the base
        /// overload and keeps the command set for GetPages.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<DeviceBase.EEpgToBuild> pages = new List<DeviceBase.EEpgToBuild>();
            DeviceBase.EEpgToBuild page = new DeviceBase.EEpgToBuild();

            page.Name = "EEprom";
            page.IsEditable = true;
            page.RowByteSize = 16;
            page.RowsPerPage = 16;
            page.TotPage = 8;
            page.StartAddress = 0;
            pages.Add(page);

            CreateEEpages(pages);
            _Command_EEprom = command_EEprom;
        }
        /// <summary>
        /// Declares three tabs in list order (two parameter tabs, then the log tab) and builds them
        /// with the ID-to-page map through the base overload. If more tabs than
        /// _MaxSuportedParameterPages are declared, it throws before anything is built. The command
        /// sets are kept for GetPages.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<DeviceBase.ParameterPgToBuild> pages = new List<DeviceBase.ParameterPgToBuild>();
            DeviceBase.ParameterPgToBuild page = new DeviceBase.ParameterPgToBuild();

            page.Name = "Parametri";
            page.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;
            DeviceBase.ParameterPgToBuild page2 = new DeviceBase.ParameterPgToBuild();
            page2.Name = "Parametri Speciali";
            page2.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;
            DeviceBase.ParameterPgToBuild page3 = new DeviceBase.ParameterPgToBuild();
            page3.Name = "Log";
            page3.Type = GuiManager.TabPageType.TAB_PAGE_LOG;
            pages.Add(page);
            pages.Add(page2);
            pages.Add(page3);

            if (pages.Count <= _MaxSuportedParameterPages)
                CreateParametersPages(pages, _AssignParameterToPages);
            else
                throw new Exception("HPA Evo CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
        /// <summary>
        /// Turns the first raw log block into one numbered text per language. Byte 16 holds the
        /// head count, and event bytes are read from index head-1 down to 0, skipping empty bytes.
        /// Example: head 3 with bytes {0x02, 0x00, 0x0D} gives row 1 for 0x0D and row 2 for 0x02.
        /// With no events, each language gets only the empty-memory label. The block needs at least
        /// 17 bytes.
        /// </summary>
        private Dictionary<GuiManager.Languages, StringBuilder> LogEventsDecode(List<byte[]> dataLog)
        {
            string indent = "    ";
            int totalRow = 1;

            int LogHead = dataLog[0][16];

            List<SqlLiteManager.LogDecoded> _eventsDecoded = new List<SqlLiteManager.LogDecoded>();
            Dictionary<Languages, StringBuilder> _retDecoded = new Dictionary<Languages, StringBuilder>();
            // All five label sets come from this single query.
            SqlLiteManager.LogStrings language = _SQL.Query_GetLogInfo();

            for (int i = LogHead - 1; i >= 0; i--)
            {
                LOG_HPA_2017 logEvent = (LOG_HPA_2017)dataLog[0][i];
                if (logEvent == LOG_HPA_2017.LOG_HPA17_EMPTY)
                    continue;

                switch (logEvent)
                {
                    case LOG_HPA_2017.LOG_HPA17_UNKNOW:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_POR:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_DOORS);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_BAU:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_TRUNK);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_COF:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_BONNET);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_US:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_US);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_AUX:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_AUX);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_TOFF:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_TOFF);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_BOOT:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_BOOT);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_RESET:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_RESET);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_LOWBAT:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_BATFAIL:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_WCUT:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_WCUT);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_PAIRED:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_PAIRING:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_ENDPAIRING:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_JAMING:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_JAMMING_DISABLED:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_ACCELEROMETER:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER);
                        break;
                    case LOG_HPA_2017.LOG_HPA17_KEY:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_KEY);
                        break;
                    default:
                        _eventsDecoded.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED);
                        break;
                }
            }

            StringBuilder builder_German;
            StringBuilder builder_English;
            StringBuilder builder_Spanish;
            StringBuilder builder_French;
            StringBuilder builder_Italian;

            // Each row is the running row number followed by the label, framed by dashed
            // separators. The counter is shared across languages, so all five texts number their
            // rows identically.
            if (_eventsDecoded.Count > 0)
            {
                builder_German = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                builder_English = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                builder_Spanish = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                builder_French = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                builder_Italian = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");

                foreach (SqlLiteManager.LogDecoded ev in _eventsDecoded)
                {
                    builder_German.Append(indent + totalRow + "\t\t   " + language.German[ev] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    builder_English.Append(indent + totalRow + "\t\t   " + language.English[ev] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    builder_Spanish.Append(indent + totalRow + "\t\t   " + language.Spanish[ev] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    builder_French.Append(indent + totalRow + "\t\t   " + language.French[ev] + "\r\n------------------------------------------------------------------------------------------------\r\n");
                    builder_Italian.Append(indent + totalRow + "\t\t   " + language.Italian[ev] + "\r\n------------------------------------------------------------------------------------------------\r\n");

                    totalRow++;
                }
            }
            else
            {
                builder_German = new StringBuilder(language.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                builder_English = new StringBuilder(language.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                builder_Spanish = new StringBuilder(language.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                builder_French = new StringBuilder(language.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                builder_Italian = new StringBuilder(language.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            _retDecoded.Add(GuiManager.Languages.LANG_GERMAN, builder_German);
            _retDecoded.Add(GuiManager.Languages.LANG_ENGLISH, builder_English);
            _retDecoded.Add(GuiManager.Languages.LANG_SPANISH, builder_Spanish);
            _retDecoded.Add(GuiManager.Languages.LANG_FRENCH, builder_French);
            _retDecoded.Add(GuiManager.Languages.LANG_ITALIAN, builder_Italian);

            return _retDecoded;
        }
        /// <summary>
        /// Lists bytes 17 to 20 of the first block under the labels WDG_ARM, PSO_ARM, WDG_DIS and
        /// PSO_DIS, in that order, each printed in decimal. The labels are not translated, so all
        /// five languages receive identical text. The block must hold at least 21 bytes.
        /// </summary>
        private Dictionary<Languages, StringBuilder> LogRegistersDecode(List<byte[]> dataLog)
        {
            Dictionary<Languages, StringBuilder> _retDecoded = new Dictionary<Languages, StringBuilder>();

            StringBuilder builder_German;
            StringBuilder builder_English;
            StringBuilder builder_Spanish;
            StringBuilder builder_French;
            StringBuilder builder_Italian;

            string indent = "    ";
            builder_German = new StringBuilder("---------------------------------------------------------------------------\r\n");
            builder_English = new StringBuilder("---------------------------------------------------------------------------\r\n");
            builder_Spanish = new StringBuilder("---------------------------------------------------------------------------\r\n");
            builder_French = new StringBuilder("---------------------------------------------------------------------------\r\n");
            builder_Italian = new StringBuilder("---------------------------------------------------------------------------\r\n");

            for (int i = 17; i <= 20; i++)
            {
                string decoded = "";
                string cellBorder;

                if (i == 17) decoded = indent + "WDG_ARM :  ";
                else if (i == 18) decoded = indent + "PSO_ARM :  ";
                else if (i == 19) decoded = indent + "WDG_DIS :  ";
                else if (i == 20) decoded = indent + "PSO_DIS :  ";

                // Concatenating a byte to a string prints its decimal value, so 0x0A appears as
                // 10.
                cellBorder = indent + decoded + dataLog[0][i] + " \r\n---------------------------------------------------------------------------\r\n";

                builder_German.Append(cellBorder);
                builder_English.Append(cellBorder);
                builder_Spanish.Append(cellBorder);
                builder_French.Append(cellBorder);
                builder_Italian.Append(cellBorder);
            }

            _retDecoded.Add(GuiManager.Languages.LANG_GERMAN, builder_German);
            _retDecoded.Add(GuiManager.Languages.LANG_ENGLISH, builder_English);
            _retDecoded.Add(GuiManager.Languages.LANG_SPANISH, builder_Spanish);
            _retDecoded.Add(GuiManager.Languages.LANG_FRENCH, builder_French);
            _retDecoded.Add(GuiManager.Languages.LANG_ITALIAN, builder_Italian);

            return _retDecoded;
        }
        #endregion
    }
}
