/*
 * Adapts one CAN device model to the program's generic parameter, EEPROM, log and test pages. The
 * constructor maps parameter ids to four parameter tabs, records the ids of rows that need special
 * handling, and builds command sets and pages through the base class. ReadParameters is called
 * again and again after a load and rewrites GUI state (enabled, read-only, colour, column, derived
 * values) from the values just read, using _CycleCounter as a page index. UpdateParameters,
 * UpdateRealTimeParameters and WriteParameters all reset that counter to zero.
 * UpdateRealTimeParameters reacts to single GUI edits and returns the rows to redraw, while
 * WriteParameters turns an edited row into the bytes and operation type to send, sometimes queuing
 * extra rows. The polling flag, the CAN slot data captured on the last read and the MAC read-only
 * lock are shared across these calls, and stored event and register logs are decoded into text in
 * five languages using labels read from a SQLite database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using PRG007_V3.Devices;
using static PRG007_V3.GuiManager;


namespace PRG007_V3.Device
{
    class EasyCan_EVO_CAN : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// Returned by GetWriteDelay as the pause the caller leaves between consecutive writes; the
        /// unit is whatever the caller uses for that delay.
        /// </summary>
        private int _DelayBetweenEachWrite = 300;
        /// <summary>
        /// Upper bound on the number of parameter tabs. Both page builders throw when their list is
        /// longer than this, and the constructor passes it as the second argument of base Init.
        /// </summary>
        private int _MaxSuportedParameterPages = 5;
        /// <summary>
        /// needs to be enabled here, to enable/disable in Device_Init function
        /// </summary>
        private bool _IsPasswordActive = false;
        /// <summary>
        /// Copied into the EEPROM and parameter command sets as ExistExternModule when the
        /// constructor builds them, and exposed through the ExistModule property.
        /// </summary>
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// When true, RssiSetLevelManager shows the RSSI threshold as three decimal digits instead
        /// of converting it to the 0 to 10 scale.
        /// </summary>
        private bool _EnableRSSI_byTextBox = false;// DEBUG PURPOSE
        /// <summary>
        /// Raised by MessageToGui with a one-item message list; both the message boxes and the log
        /// lines of the polling status branch go through it.
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;
        /// <summary>
        /// Filled from bytes 2 and 3 of the raw device info block in the constructor, so that block
        /// must be at least four bytes long.
        /// </summary>
        private byte _DeviceMajorVersion = 0;
        private byte _DeviceMinorVersion = 0;
        /// <summary>
        /// Given to the log page as both MaxLog and MaxReg in GetPages, so events and registers
        /// share the same limit of 16.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// Decides whether CreateParametersPagesObrerex adds the log tab and whether ReadParameters
        /// decodes raw log rows; while false only the four parameter tabs are built.
        /// </summary>
        private bool hasPageLog = false;
        /// <summary>
        /// Cleared by each reset point (UpdateParameters, UpdateRealTimeParameters,
        /// WriteParameters) and set once ReadParameters has processed the MAC tab in the current
        /// cycle.
        /// </summary>
        private bool _maManagerPrinted = false;
        /// <summary>
        /// Counts ReadParameters calls since the last reset and is used directly as the index of
        /// the page ReadParameters reorders, so it must stay below the page count. Values 0, 1 and
        /// 2 also select the first-, second- and third-tab steps of a read cycle.
        /// </summary>
        private int _CycleCounter = 0;
        /// <summary>
        /// 1 while a polling test command is running, 0 otherwise. ReadParameters turns it into the
        /// disabled state of the MAC rows and the RSSI threshold row, and UpdateRealTimeParameters
        /// clears it on every call.
        /// </summary>
        private byte _IsPollingActive = 0;
        /// <summary>
        /// Marker id that the MAC configuration writes queue in multySendParameters; when a row
        /// with this id reaches WriteParameters it becomes test command 41 with value 3 and
        /// switches polling on.
        /// </summary>
        private int _B9Config_PollingID = Int32.MaxValue;
        /// <summary>
        /// Zero-based positions of the tabs in the page list; the constructor adds one to each to
        /// get the tab numbers stored in _AssignParameterToPages. iPageLog and iPageParam_4 hold
        /// the same index, 3.
        /// </summary>
        private int iPageParam_1 = 0;
        private int iPageParam_2 = 1;
        private int iPageParam_3 = 2;
        private int iPageLog = 3;
        private int iPageEEProm_Micro = 4;
        private int iPageEEProm_BT = 5;
        private int iPageParam_4 = 3;
        /// <summary>
        /// Custom command id used by WriteParameters when row 257 switches polling on or off.
        /// </summary>
        private byte _RssiReadingID = 23;
        /// <summary>
        /// Holds the cached password row between reads; ReadParameters resets it on the first call
        /// of each cycle.
        /// </summary>
        private struct PasswordData
        {
            public bool IsOperationEnd;
            public int Password_Id;
            public DeviceParameterInfo Password_Info;
            /// <summary>
            /// Only the cached row and the completion flag are cleared; Password_Id keeps its value
            /// across resets.
            /// </summary>
            public void Reset()
            {
                Password_Info = new DeviceParameterInfo();

                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// State for the override code row, whose shown length follows a bit in the override option
        /// row. The two PageIdx fields stay at Int32.MaxValue until a read finds each row, and
        /// OverrideManager resizes the code only when both are found.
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
            /// PageIdx values return to Int32.MaxValue, meaning the row has not been found, so
            /// after a reset OverrideManager must read both rows again before it acts.
            /// </summary>
            public void Reset()
            {
                OverrideCode_Info = new DeviceParameterInfo();
                OverrideLenght_Info = new DeviceParameterInfo();
                PageIdx_Code = Int32.MaxValue;
                PageIdx_Option = Int32.MaxValue;
                IsOperationEnd = false;
            }
        };

        /// <summary>
        /// State for the anti car jacking option row, which AntiCarJackingManager greys out while
        /// the starter lock bit is set.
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
            /// The ids are kept; only the cached rows, the flag and the page indexes go back to
            /// their starting state.
            /// </summary>
            public void Reset()
            {
                AcjOption_Info = new DeviceParameterInfo();
                StarterLock_Info = new DeviceParameterInfo();
                PageIdx_StarterCfg = Int32.MaxValue;
                PageIdx_Option = Int32.MaxValue;
                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// Cached RSSI threshold row (id 347); RssiSetLevelManager converts its raw byte to the 0
        /// to 10 scale shown in the GUI, and WriteParameters converts it back.
        /// </summary>
        private struct RssiLevelData
        {
            public bool IsOperationEnd;
            public int RssiLevelValue_Id;
            public DeviceParameterInfo RssiValue_info;
            /// <summary>
            /// Called on the second read call of each cycle, so the threshold row is taken fresh
            /// from that read.
            /// </summary>
            public void Reset()
            {
                RssiValue_info = new DeviceParameterInfo();
                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// Cached row of current RSSI readings, one byte per MAC slot (five in all), filled and
        /// converted by RssiCurrentLevelManager.
        /// </summary>
        private struct RssiCurrentData
        {
            public bool IsOperationEnd;
            public int RssiCurrente_Id;
            public DeviceParameterInfo RssiCurent_info;
            public void Reset()
            {
                RssiCurent_info = new DeviceParameterInfo();
                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// Ids of one accessory MAC address row and its disabled flag; the constructor fills two of
        /// these, _MacM07 and _MacB3, and gives both an empty address array.
        /// </summary>
        private struct MacAccessory
        {
            public bool IsOperationEnd;
            public int MacDisabled_id;
            public int MacAddr_id;
            public int MacCfg_id;
            public DeviceParameterInfo MAC_PRM;
            /// <summary>
            /// Replaces only the cached MAC row and the flag; the ids stay.
            /// </summary>
            public void Reset()
            {
                MAC_PRM = new DeviceParameterInfo();
                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// Ids and cached rows for the five MAC slots of the third parameter tab. For slot n the
        /// constructor sets the disabled flag id, the configuration id one above it and the address
        /// id three above it (327/328/330, 331/332/334 and so on), and the row after each
        /// configuration id holds its bit.
        /// </summary>
        private struct MacData
        {
            public bool IsOperationEnd;
            public int MAC_1_Id;
            public int MACdisabledInfo_1_Id;
            public int MAC_1_Cfg_Id;
            public int MAC_2_Id;
            public int MACdisabledInfo_2_Id;
            public int MAC_2_Cfg_Id;
            public int MAC_3_Id;
            public int MACdisabledInfo_3_Id;
            public int MAC_3_Cfg_Id;
            public int MAC_4_Id;
            public int MACdisabledInfo_4_Id;
            public int MAC_4_Cfg_Id;
            public int MAC_5_Id;
            public int MACdisabledInfo_5_Id;
            public int MAC_5_Cfg_Id;
            public bool IsMac1_Deactive;
            public bool IsMac2_Deactive;
            public bool IsMac3_Deactive;
            public bool IsMac4_Deactive;
            public bool IsMac5_Deactive;
            public DeviceParameterInfo MAC_1_MAC;
            public DeviceParameterInfo MAC_2_MAC;
            public DeviceParameterInfo MAC_3_MAC;
            public DeviceParameterInfo MAC_4_MAC;
            public DeviceParameterInfo MAC_5_MAC;
            public DeviceParameterInfo MAC_1_CFG;
            public DeviceParameterInfo MAC_2_CFG;
            public DeviceParameterInfo MAC_3_CFG;
            public DeviceParameterInfo MAC_4_CFG;
            public DeviceParameterInfo MAC_5_CFG;
            /// <summary>
            /// Replaces only the five cached address rows and the flag; ids, the deactive flags and
            /// the five configuration rows keep their values.
            /// </summary>
            public void Reset()
            {
                MAC_1_MAC = new DeviceParameterInfo();
                MAC_2_MAC = new DeviceParameterInfo();
                MAC_3_MAC = new DeviceParameterInfo();
                MAC_4_MAC = new DeviceParameterInfo();
                MAC_5_MAC = new DeviceParameterInfo();

                IsOperationEnd = false;
            }
        };
        /// <summary>
        /// Wraps the text in a single interfMessage and raises MsgToGui with it, so every call
        /// produces exactly one message of the given type.
        /// </summary>
        private void MessageToGui(string textToPrint, interfMessageType type)
        {
            List<interfMessage> MsgListTemp = new List<interfMessage>();

            interfMessage msgTemp = new interfMessage();
            msgTemp.Text = new StringBuilder(textToPrint);
            msgTemp.Type = type;
            MsgListTemp.Add(msgTemp);
            // The null-conditional call skips raising the event when no handler is attached.
            MsgToGui?.Invoke(this, new MessageFromDevice(MsgListTemp));
        }
        //**************************GENERIC VARIABLES
        /// <summary>
        /// class that manages Can Status
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// class that handles SQL data
        /// </summary>
        private SqlLiteManager _SQL;

        /// <summary>
        /// Command sets that GetPages attaches to pages: _Command_Parameter_BT to the third
        /// parameter tab, _Command_Parameter to the other parameter tabs, and _Command_EEprom and
        /// _Command_EEpromBT to the first and second EEPROM pages.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_EEpromBT;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Parameter_BT;
        private DeviceCommands _Command_Log;

        /// <summary>
        /// struct to manage Override
        /// </summary>
        private OverrideData _OverrideManager;
        /// <summary>
        /// struct container ExternalModuleCode
        /// </summary>
        private ExternalModuleCode _ExternalModuleCode;
        /// <summary>
        /// struct to manage Anti Car Jacking
        /// </summary>
        private AntiCarJackingData _AntiCarJackingManager;

        /// <summary>
        /// Ids of the seven disabled-flag rows handled on the MAC tab: the five slot flags, then
        /// the ones of _MacM07 (348) and _MacB3 (350). ReadParameters walks them in this order, and
        /// the position decides the row colour.
        /// </summary>
        private int[] _ArrayMACsDisabledInfo = new int[] {327, 331, 335,339,343, 348, 350 };

        /// <summary>
        /// struct used by DAL to manage RSSI threshold level
        /// </summary>
        private RssiLevelData _RssiLevelManager;
        /// <summary>
        /// struct used by DAL to manage RSSI current level
        /// </summary>
        private RssiCurrentData _RssiCurrentManager;

        /// <summary>
        /// struct containing old Mac data
        /// </summary>
        private MacData _MacManager;

        /// <summary>
        /// struct containing old Mac for M07
        /// </summary>
        private MacAccessory _MacM07;
        /// <summary>
        /// struct containing old Mac for B3
        /// </summary>
        private MacAccessory _MacB3;


        /// <summary>
        /// struct container Password
        /// </summary>
        private PasswordData _PasswordManager;

        /// <summary>
        /// Lock set by UpdateRealTimeParameters when a MAC configuration choice changes; while true
        /// the other MAC configuration rows are read-only. _OpModeCurrValue keeps the value that
        /// set the lock, so only a different later value releases it.
        /// </summary>
        private bool _ReadOnlyOpMode = false;
        private byte _OpModeCurrValue = 0;

        /// <summary>
        /// Set when a MAC configuration is edited or written and cleared when the polling status
        /// branch ends polling; while set, RssiCurrentLevelManager only disables row 257.
        /// </summary>
        private bool _DisabledRSSIMonitor = false;

        /// <summary>
        /// Maps each parameter id to its 1-based tab number. It must be fully filled before
        /// CreateParametersPagesObrerex passes it to the base page builder.
        /// </summary>
        private List<int> _DisabledParameterIDs;
        private Dictionary<int, int> _AssignParameterToPages;

        #region EEPROM_MAP_INIT
        //**************************EEPROM_MAP_INIT
        private struct EnableNegativeAUX
        {
            /// <summary>
            /// Heater option row id; while its bit is set the negative AUX row is greyed out.
            /// </summary>
            public int Heater_ID;
            /// <summary>
            /// Negative AUX row id, and the bit of its first byte that is cleared when the heater
            /// is switched on.
            /// </summary>
            public int EnableNegativeAUX_ID;
            public byte BitOff;
        }
        private struct ExternalModuleCode
        {
            /// <summary>
            /// Row shown in hex on the fourth tab and packed back into three bytes by
            /// WriteParameters.
            /// </summary>
            public int ExternalModuleCode_Id;
            public int ExternalModuleCodeSize;
        }
        /// <summary>
        /// Filled in the constructor with rows 357 and 364 and bit 4.
        /// </summary>
        private EnableNegativeAUX _EnableNegativeAUX;
        /// <summary>
        /// One row per usSensLevels value, each holding the values of rows 274, 273 and 367 in that
        /// order; row 0 is all zero and stands for no level. Reading finds the level whose row
        /// matches the three stored values, and writing spreads a chosen level back over them.
        /// </summary>
        private byte[,] _UsCfg = { { 0x00, 0x00, 0x00 }, { 3, 26, 75 }, { 3, 25, 75 }, { 3, 23, 75 }, { 4, 22, 75 }, { 5, 20, 80 }, { 6, 16, 85 }, { 6, 16, 88 }, { 6, 14, 92 } };
        /// <summary>
        /// Indexes into _UsCfg; the numeric value of a level is also what row 12 holds for it.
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
            US_LVL_8
        };
        /// <summary>
        /// Event codes found in byte 5 of a log row. LOG_M8299_HIGHER_LIMIT is the first code
        /// LogEventsDecode rejects, so only 0x00 to 0x13 pass its filter.
        /// </summary>
        enum LOG_ECE_2019
        {
            LOG_ECE19_EMPTY = 0x00,
            LOG_ECE19_UNKNOW = 0x01,
            LOG_ECE19_POR = 0x02,
            LOG_ECE19_BAU = 0x03,
            LOG_ECE19_COF = 0x04,
            LOG_ECE19_US = 0x05,
            LOG_ECE19_AUX = 0x06,
            LOG_ECE19_TOFF = 0x07,
            LOG_ECE19_BOOT = 0x08,
            LOG_ECE19_RESET = 0x09,
            LOG_ECE19_LOWBAT = 0x0A,
            LOG_ECE19_BATFAIL = 0x0B,
            LOG_ECE19_WCUT = 0x0C,
            LOG_ECE19_PAIRED = 0x0D,
            LOG_ECE19_PAIRING = 0x0E,
            LOG_ECE19_ENDPAIRING = 0x0F,
            LOG_ECE19_JAMING = 0x10,
            LOG_ECE19_JAMMING_DISABLED = 0x11,
            LOG_ECE19_ACCELEROMETER = 0x12,
            LOG_ECE19_KEY = 0x13,
            LOG_M8299_HIGHER_LIMIT = 0x14
        };

        /// <summary>
        /// Reset register codes found in byte 5 of a register row. RESET_ECE19_HIGHER_LIMIT is the
        /// first code LogRegistersDecode rejects, leaving 0 to 4.
        /// </summary>
        enum REG_ECE19
        {
            RESET_ECE19_EMPTY = 0x00,
            RESET_ECE19_WATCHDOG_ARMED,
            RESET_ECE19_WATCHDOG_DISARMED,
            RESET_ECE19_PRESTACKOVERFLOW_ARMED,
            RESET_ECE19_PRESTACKOVERFLOW_DISARMED,
            RESET_ECE19_HIGHER_LIMIT
        };
        #endregion
        /// <summary>
        /// Describes one editable EEPROM page group to the base builder and then stores the command
        /// set the page will use.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> pagesToBuild = new List<EEpgToBuild>();
            EEpgToBuild temp = new EEpgToBuild();
            //**********************************************
            //**********************EEprom******************
            temp.Name = "EEprom";
            // 16-byte rows, 16 rows per page and 8 pages give 16 × 16 × 8 = 2048 bytes starting at
            // address 0.
            temp.IsEditable = true;
            temp.RowByteSize = 16;
            temp.RowsPerPage = 16;
            temp.TotPage = 8;
            temp.StartAddress = 0;
            pagesToBuild.Add(temp);
            CreateEEpages(pagesToBuild);
            _Command_EEprom = command_EEprom;
        }
        /// <summary>
        /// Same EEPROM group as CreateEEpages plus a one-page FlashBT group. In GetPages the first
        /// EEPROM page gets command_EEprom and the second gets command_EEpromBT.
        /// </summary>
        private void CreateEEpagesObrerex(DeviceCommands command_EEprom, DeviceCommands command_EEpromBT)
        {
            List<EEpgToBuild> pagesToBuild = new List<EEpgToBuild>();
            EEpgToBuild temp = new EEpgToBuild();
            //**********************************************
            //**********************EEprom******************
            temp.Name = "EEprom";
            temp.IsEditable = true;
            temp.RowByteSize = 16;
            temp.RowsPerPage = 16;
            temp.TotPage = 8;
            temp.StartAddress = 0;
            pagesToBuild.Add(temp);
            EEpgToBuild tempBT = new EEpgToBuild();
            tempBT.Name = "FlashBT";
            tempBT.IsEditable = true;
            tempBT.RowByteSize = 16;
            tempBT.RowsPerPage = 16;
            // The FlashBT group is a single page of 16 × 16 = 256 bytes.
            tempBT.TotPage = 1;
            tempBT.StartAddress = 0;
            pagesToBuild.Add(tempBT);
            CreateEEpages(pagesToBuild);
            _Command_EEprom = command_EEprom;
            _Command_EEpromBT = command_EEpromBT;
        }
        /// <summary>
        /// Builds one parameter-and-CAN tab, three parameter tabs and a log tab, then stores the
        /// commands. The count is checked against _MaxSuportedParameterPages before the base
        /// builder runs, so a list of six would throw.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> pagesToBuild = new List<ParameterPgToBuild>();
            ParameterPgToBuild temp = new ParameterPgToBuild();
            ParameterPgToBuild temp1 = new ParameterPgToBuild();
            ParameterPgToBuild temp2 = new ParameterPgToBuild();
            ParameterPgToBuild temp3 = new ParameterPgToBuild();
            ParameterPgToBuild temp5 = new ParameterPgToBuild();

            temp.Name = "Parametri";
            temp.Type = TabPageType.TAB_PAGE_PARAM_AND_CAN;
            temp1.Name = "Parametri";
            temp1.Type = TabPageType.TAB_PAGE_PARAMETERS;
            temp2.Name = "Parametri";
            temp2.Type = TabPageType.TAB_PAGE_PARAMETERS;
            temp3.Name = "Parametri";
            temp3.Type = TabPageType.TAB_PAGE_PARAMETERS;
            temp5.Name = "Log";
            temp5.Type = TabPageType.TAB_PAGE_LOG;
            pagesToBuild.Add(temp);
            pagesToBuild.Add(temp1);
            pagesToBuild.Add(temp2);
            pagesToBuild.Add(temp3);
            pagesToBuild.Add(temp5);
            //******************************
            // ASSIGN parameters with the START ADDRESS to the relative TAB
            if (pagesToBuild.Count <= _MaxSuportedParameterPages) CreateParametersPages(pagesToBuild, _AssignParameterToPages);
            else throw new Exception("EasyCan Evo CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            // The command sets are stored only after the pages exist; GetPages reads them from
            // these fields.
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
        /// <summary>
        /// Variant used by the constructor: one parameter-and-CAN tab, three doubled parameter tabs
        /// and, only when hasPageLog is true, a log tab, which gives four or five pages. The first
        /// argument becomes _Command_Parameter and the second _Command_Parameter_BT.
        /// </summary>
        private void CreateParametersPagesObrerex(DeviceCommands command_Param, DeviceCommands command_ParamBT, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> pagesToBuild = new List<ParameterPgToBuild>();
            ParameterPgToBuild temp = new ParameterPgToBuild();
            ParameterPgToBuild temp1 = new ParameterPgToBuild();
            ParameterPgToBuild temp2 = new ParameterPgToBuild();
            ParameterPgToBuild temp3 = new ParameterPgToBuild();
            ParameterPgToBuild temp5 = new ParameterPgToBuild();

            temp.Name = "Parametri";
            temp.Type = TabPageType.TAB_PAGE_PARAM_AND_CAN;
            temp1.Name = "Parametri";
            temp1.Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            temp2.Name = "Parametri";
            temp2.Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            temp3.Name = "Parametri";
            temp3.Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            temp5.Name = "Log";
            temp5.Type = TabPageType.TAB_PAGE_LOG;
            pagesToBuild.Add(temp);
            pagesToBuild.Add(temp1);
            pagesToBuild.Add(temp2);
            pagesToBuild.Add(temp3);
            // With hasPageLog false the list holds four entries, well under the limit of five.
            if (hasPageLog) pagesToBuild.Add(temp5);
            //******************************
            // ASSIGN parameters with the START ADDRESS to the relative TAB
            if (pagesToBuild.Count <= _MaxSuportedParameterPages) CreateParametersPages(pagesToBuild, _AssignParameterToPages);
            else throw new Exception("EasyCan Evo CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            _Command_Parameter_BT = command_ParamBT;
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        /// <summary>
        /// Reads the version bytes, opens the log label database, fills the id-to-tab map and the
        /// records of special ids, runs base Init and ParseMetaData, and only then builds the
        /// command sets and pages. That order is required, because the page builders pass the
        /// finished map to the base class.
        /// </summary>
        public EasyCan_EVO_CAN(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, byte[] DevInfo_Raw)
        {
            // Indexes 2 and 3 must exist, so DevInfo_Raw needs at least four bytes.
            _DeviceMajorVersion = DevInfo_Raw[2];
            _DeviceMinorVersion = DevInfo_Raw[3];
            _DisabledParameterIDs = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();
            _SQL = new SqlLiteManager(true);
            // Label database under the application root; LogEventsDecode and LogRegistersDecode
            // query it for the text of each log entry.
            _SQL.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\LOG_Labels.db", false);
            //******************************************
            //***************ADD BUTTON GUI*************
            //*****************************************

            /*************Page 1*************/
            int TempPage = iPageParam_1 + 1;
            // TempPage is the 1-based number of the first tab, and each id added below lands on
            // it. Dictionary.Add throws on a repeated key, so an id may appear only once across
            // all tabs.
            _AssignParameterToPages.Add(1, TempPage);
            _AssignParameterToPages.Add(16, TempPage);
            _AssignParameterToPages.Add(17, TempPage);
            _AssignParameterToPages.Add(9, TempPage);
            _AssignParameterToPages.Add(4, TempPage);
            _AssignParameterToPages.Add(2, TempPage);
            _AssignParameterToPages.Add(12, TempPage);
            _AssignParameterToPages.Add(273, TempPage);
            _AssignParameterToPages.Add(274, TempPage);
            _AssignParameterToPages.Add(367, TempPage);
            _AssignParameterToPages.Add(353, TempPage);
            _AssignParameterToPages.Add(15, TempPage);
            _AssignParameterToPages.Add(8, TempPage);
            _AssignParameterToPages.Add(22, TempPage);
            _AssignParameterToPages.Add(5, TempPage);
            _AssignParameterToPages.Add(19, TempPage);
            _AssignParameterToPages.Add(3, TempPage);
            _AssignParameterToPages.Add(54, TempPage);
            _AssignParameterToPages.Add(55, TempPage);

            /*************Page 2*************/
            TempPage = iPageParam_2 + 1;
            // Second tab (number 2): general options, the rows 316 to 326 read by
            // AutoinsertParManager and ResetParametersManager, and the RSSI threshold 347.
            _AssignParameterToPages.Add(25, TempPage);
            _AssignParameterToPages.Add(26, TempPage);
            _AssignParameterToPages.Add(18, TempPage);
            _AssignParameterToPages.Add(355, TempPage);
            _AssignParameterToPages.Add(20, TempPage);
            _AssignParameterToPages.Add(21, TempPage);
            _AssignParameterToPages.Add(27, TempPage);
            _AssignParameterToPages.Add(29, TempPage);
            _AssignParameterToPages.Add(316, TempPage);
            _AssignParameterToPages.Add(317, TempPage);
            _AssignParameterToPages.Add(318, TempPage);
            _AssignParameterToPages.Add(319, TempPage);
            _AssignParameterToPages.Add(320, TempPage);
            _AssignParameterToPages.Add(321, TempPage);
            _AssignParameterToPages.Add(322, TempPage);
            _AssignParameterToPages.Add(323, TempPage);
            _AssignParameterToPages.Add(324, TempPage);
            _AssignParameterToPages.Add(325, TempPage);
            _AssignParameterToPages.Add(326, TempPage);
            _AssignParameterToPages.Add(354, TempPage);
            _AssignParameterToPages.Add(347, TempPage);

            /*************Page 3*************/
            TempPage = iPageParam_3 + 1;
            // Third tab (number 3), the MAC tab: the five slot groups of disabled flag,
            // configuration, bit and address, plus the two accessory MAC groups.
            _AssignParameterToPages.Add(327, TempPage);
            _AssignParameterToPages.Add(328, TempPage);
            _AssignParameterToPages.Add(329, TempPage);
            _AssignParameterToPages.Add(330, TempPage);
            _AssignParameterToPages.Add(331, TempPage);
            _AssignParameterToPages.Add(332, TempPage);
            _AssignParameterToPages.Add(333, TempPage);
            _AssignParameterToPages.Add(334, TempPage);
            _AssignParameterToPages.Add(335, TempPage);
            _AssignParameterToPages.Add(336, TempPage);
            _AssignParameterToPages.Add(337, TempPage);
            _AssignParameterToPages.Add(338, TempPage);
            _AssignParameterToPages.Add(339, TempPage);
            _AssignParameterToPages.Add(340, TempPage);
            _AssignParameterToPages.Add(341, TempPage);
            _AssignParameterToPages.Add(342, TempPage);
            _AssignParameterToPages.Add(343, TempPage);
            _AssignParameterToPages.Add(344, TempPage);
            _AssignParameterToPages.Add(345, TempPage);
            _AssignParameterToPages.Add(346, TempPage);
            _AssignParameterToPages.Add(348, TempPage);
            _AssignParameterToPages.Add(349, TempPage);
            // The accessory record for _MacM07 uses rows 348 (flag) and 349 (address); the empty
            // address array makes MacIsVoid report it as blank until a read replaces it.
            _MacM07 = new MacAccessory();
            _MacM07.MacAddr_id = 349; _MacM07.MacDisabled_id = 348; _MacM07.MAC_PRM.Value = new byte[0];
            _AssignParameterToPages.Add(350, TempPage);
            _AssignParameterToPages.Add(351, TempPage);

            _MacB3 = new MacAccessory();
            // _MacB3 also gets configuration id 352, which the tab map does not list.
            _MacB3.MacAddr_id = 351; _MacB3.MacDisabled_id = 350; _MacB3.MacCfg_id = 352; _MacB3.MAC_PRM.Value = new byte[0];

            /*****MAC_FORPAGE******/
            _MacManager = new MacData();
            // Each slot starts with IsMacN_Deactive true and an empty address.
            // RssiCurrentLevelManager shows a slot's reading only when that flag is true and the
            // address is not all zero.
            _MacManager.MAC_1_Id = 330;
            _MacManager.MACdisabledInfo_1_Id = 327;
            _MacManager.MAC_1_Cfg_Id = 328;
            _MacManager.IsMac1_Deactive = true;
            _MacManager.MAC_1_MAC.Value = new byte[0];

            _MacManager.MAC_2_Id = 334;
            _MacManager.MACdisabledInfo_2_Id = 331;
            _MacManager.MAC_2_Cfg_Id = 332;
            _MacManager.IsMac2_Deactive = true;
            _MacManager.MAC_2_MAC.Value = new byte[0];

            _MacManager.MAC_3_Id = 338;
            _MacManager.MACdisabledInfo_3_Id = 335;
            _MacManager.MAC_3_Cfg_Id = 336;
            _MacManager.IsMac3_Deactive = true;
            _MacManager.MAC_3_MAC.Value = new byte[0];

            _MacManager.MAC_4_Id = 342;
            _MacManager.MACdisabledInfo_4_Id = 339;
            _MacManager.MAC_4_Cfg_Id = 340;
            _MacManager.IsMac4_Deactive = true;
            _MacManager.MAC_4_MAC.Value = new byte[0];

            _MacManager.MAC_5_Id = 346;
            _MacManager.MACdisabledInfo_5_Id = 343;
            _MacManager.MAC_5_Cfg_Id = 344;
            _MacManager.IsMac5_Deactive = true;
            _MacManager.MAC_5_MAC.Value = new byte[0];

            // The threshold row 347 sits on the second tab, where RssiSetLevelManager and
            // UpdateParameters read it.
            _RssiLevelManager = new RssiLevelData();
            _RssiLevelManager.RssiLevelValue_Id = 347;
            /*************************Page 4**************************/
            TempPage = iPageParam_4 + 1;
            _AssignParameterToPages.Add(356, TempPage);
            _AssignParameterToPages.Add(357, TempPage);
            _AssignParameterToPages.Add(358, TempPage);
            _AssignParameterToPages.Add(359, TempPage);
            _AssignParameterToPages.Add(360, TempPage);
            _AssignParameterToPages.Add(361, TempPage);
            _AssignParameterToPages.Add(362, TempPage);
            _AssignParameterToPages.Add(363, TempPage);
            _AssignParameterToPages.Add(364, TempPage);
            _AssignParameterToPages.Add(365, TempPage);
            _AssignParameterToPages.Add(366, TempPage);

            // Row 361 is the external module code, shown in hex by ReadParameters and packed in
            // WriteParameters.
            _ExternalModuleCode = new ExternalModuleCode();
            _ExternalModuleCode.ExternalModuleCode_Id = 361;

            // Heater row 357 and negative AUX row 364; bit 4 of row 364 is cleared when the heater
            // is turned on in UpdateRealTimeParameters.
            _EnableNegativeAUX = new EnableNegativeAUX();
            _EnableNegativeAUX.Heater_ID = 357;
            _EnableNegativeAUX.EnableNegativeAUX_ID = 364;
            _EnableNegativeAUX.BitOff = 4;

            // Override code is row 5 and its option row 19; the code is shown with 3 digits when
            // the option bit is set and with 5 otherwise.
            _OverrideManager = new OverrideData();
            _OverrideManager.OverrideCode_Id = 5;
            _OverrideManager.OverrideLenght_Id = 19;

            _OverrideManager.OverrideShortSize = 3;
            _OverrideManager.OverrideDefaultSize = 5;
            // The anti car jacking option is row 3 and the starter lock row 23.
            _AntiCarJackingManager = new AntiCarJackingData();
            _AntiCarJackingManager.AcjOption_Id = 3;
            _AntiCarJackingManager.StarterLock_Id = 23;
            // Base setup runs before the metadata is parsed, and both run before any page is
            // built.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            #region POST_INIT_BUILD_PAGES
            // EEPROM command set: block read 13 and block write 14 with the CAN slot and firmware
            // commands, and no reset command, so its pages get no reset button.
            DeviceCommands command_EEprom = new DeviceCommands();
            command_EEprom.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            command_EEprom.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            command_EEprom.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            command_EEprom.CanReadCfg_ActualSlotCfg = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            command_EEprom.CanReadCfg_AllSlotCfg = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            command_EEprom.CanSlotInfo = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_12;
            command_EEprom.CanSlotSetup = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            // The bool is copied at this point, so later changes to _ExistModule do not reach the
            // command sets built here.
            command_EEprom.ExistExternModule = _ExistModule;
            command_EEprom.CanSendDataSlot = MtBusCmd.MtBusCommands.Device_Fw_SendDataSlot_124;
            command_EEprom.VerifyFwCrc = MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127;
            // Log command set: read, clear, and the protected clear of registers, with no write
            // command.
            DeviceCommands command_Log = new DeviceCommands();
            command_Log.ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            command_Log.WritePage = MtBusCmd.MtBusCommands.No_Command;
            command_Log.ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121;
            command_Log.ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121;
            // Test pages are created by the base class here and carry no command set of their own.
            CreateTestPages();
            //*************
            DeviceCommands command_Param = new DeviceCommands();
            // Parameter command set: block read 47 and block write 43 with the same CAN slot and
            // firmware commands.
            command_Param.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_47;
            command_Param.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_43;
            command_Param.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            command_Param.CanReadCfg_ActualSlotCfg = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            command_Param.CanReadCfg_AllSlotCfg = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            command_Param.CanSlotInfo = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_12;
            command_Param.CanSlotSetup = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            command_Param.ExistExternModule = _ExistModule;
            command_Param.CanSendDataSlot = MtBusCmd.MtBusCommands.Device_Fw_SendDataSlot_124;
            command_Param.VerifyFwCrc = MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127;
            // By argument position, the EEPROM page and _Command_Parameter use command_EEprom,
            // while the FlashBT page and _Command_Parameter_BT (third parameter tab) use
            // command_Param.
            CreateEEpagesObrerex(command_EEprom, command_Param);
            CreateParametersPagesObrerex(command_EEprom, command_Param, command_Log);
            #endregion

        }
        /// <summary>
        ///  I use this flag to avoid hide Login Window when user sendRead 1) Everything 2) ParameterPages ONLY
        /// </summary>
        /// <returns></returns>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }
        /// <summary>
        /// Always returns an empty array, whatever IsPasswordActive reports.
        /// </summary>
        public byte[] GetPassword()
        {
            return new byte[0];
        }
        /// <summary>
        /// Both properties only expose the fields set at construction.
        /// </summary>
        public bool IsFwUpdateSupported { get { return _IsFwUpdateSupported; } }
        public bool ExistModule { get { return _ExistModule; } }
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }
        /// <summary>
        /// Fixed retry delay for CAN operations, in the unit the caller uses.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 100;
        }
        /// <summary>
        /// Prepares a new read: it restarts the read cycle and the MAC handling, caches the RSSI
        /// threshold row from the second tab, and, when the page at iPageLog is a log tab, clears
        /// its buffers and counters and sets it to log reading.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            _CycleCounter = 0;
            _maManagerPrinted = false;
            DevicePage pageTemp = pages[iPageParam_2];
            // Reads row 347 straight into the cached threshold record through the ref argument.
            pageTemp.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref (_RssiLevelManager.RssiValue_info));
            if (pages[iPageLog].ParPage.Type == TabPageType.TAB_PAGE_LOG)
            {
                DevicePage logPage = pages[iPageLog];
                ParametersPage parPage = logPage.ParPage;
                LogData logs = parPage.Logs;
                logs.IsReadingLog = true;
                logs.IsReadingReg = false;
                // ParsedData is created only after a decode, so it may still be null on the first
                // read.
                if (logs.ParsedData != null) logs.ParsedData.Clear();
                logs.RowLogData.Clear();
                logs.RowRegData.Clear();
                logs.TotLogCnt = 0;
                logs.TotRegCnt = 0;
                // The changed log data is stored back through page and list in turn, so the list
                // passed by ref ends up with the cleared state.
                parPage.Logs = logs;
                logPage.ParPage = parPage;
                pages[iPageLog] = logPage;
            }
        }
        /// <summary>
        /// Post-processes the pages after each read call while _CycleCounter advances: it moves
        /// chosen rows to the second column of one page, derives GUI state for tabs 1, 2 and 4
        /// whenever they hold parameters, handles the MAC tab only on the third call, decodes logs,
        /// keeps canData for later writes and advances the counter.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            // On each pass row 23 is forced to protected level, and rows 20 and 21 are forced to
            // unprotected.
            int protectedLevelParId = 23;
            int unprotectedParId_1 = 20;
            int unprotectedParId_2 = 21;
            bool existUpdatedReceived = false;

            Console.WriteLine(_OpModeCurrValue);
            // Only the page whose index equals _CycleCounter is reordered on this call, so
            // covering every tab takes one call per tab.
            OrderPageManager(ref pages, _CycleCounter, new int[] { 323, 324, 325, 326, _MacM07.MacDisabled_id, _MacM07.MacAddr_id, _MacB3.MacDisabled_id, _MacB3.MacAddr_id, 354, _RssiLevelManager.RssiLevelValue_Id });

            // First call of a cycle: drop the cached override and password rows.
            if (_CycleCounter == iPageParam_1)
            {
                _OverrideManager.Reset();
                _PasswordManager.Reset();

            }
            // Second call of a cycle: drop the cached RSSI threshold and current-reading rows
            // before RssiSetLevelManager reads them again.
            if (_CycleCounter == iPageParam_2)
            {
                _RssiLevelManager.Reset();
                _RssiCurrentManager.Reset();
            }


            // While polling runs, the MAC rows and the RSSI threshold are disabled further down
            // through existUpdatedReceived.
            if (_IsPollingActive == 1)
            {
                existUpdatedReceived = true;
            }
            // Reset on every call, so the override and anti car jacking data are always rebuilt
            // from the current pages and never carried over from a previous pass.
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();

            // Scratch row reused by the tab steps below; ManageCanData receives it as a value and
            // does not change this variable.
            DeviceParameterInfo tempPar = new DeviceParameterInfo();

            // Tab 1 steps: override code length, the accelerometer lock on row 14, the ultrasound
            // level row 12 derived from its three source rows, and the CAN rows 54 and 55.
            if (pages[iPageParam_1].ParPage.Parameters != null)
            {
                OverrideManager(pages[iPageParam_1]);
                AccelerometerParManager(pages[iPageParam_1]);
                ManageUSData_Reading(pages[iPageParam_1]);
                ManageCanData(pages, tempPar, ref canData);

                // after TestCommand do
                if (_OverrideManager.IsOperationEnd)
                {
                    // The resized override code row is written back only when OverrideManager
                    // found both of its rows on this pass.
                    DevicePage pageTemp = pages[iPageParam_1];
                    pageTemp.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);

                }
            }
            // Tab 2 steps: anti car jacking lock, autoinsert lock, the third-button lock on row 2
            // of tab 1, forced-unchecked reset boxes, protection levels and the RSSI threshold
            // display.
            if (pages[iPageParam_2].ParPage.Parameters != null)
            {
                AntiCarJackingManager(pages[iPageParam_2]);
                AutoinsertParManager(pages[iPageParam_2]);
                ThirdButtonManager(pages);
                ResetParametersManager(pages);
                // Each protection change reads the row into a fresh record, sets Protected_Level
                // and writes it back to the same tab.
                tempPar = new DeviceParameterInfo();
                DevicePage tempPage = pages[iPageParam_2];
                tempPage.ParPage.GetParameterInfo(protectedLevelParId, ref tempPar);
                tempPar.GuiInfo.Protected_Level = true;
                tempPage = pages[iPageParam_2];
                tempPage.ParPage.SetParameterInfo(protectedLevelParId, tempPar);
                tempPar = new DeviceParameterInfo();
                tempPage = pages[iPageParam_2];
                tempPage.ParPage.GetParameterInfo(unprotectedParId_1, ref tempPar);
                tempPar.GuiInfo.Protected_Level = false;
                tempPage = pages[iPageParam_2];
                tempPage.ParPage.SetParameterInfo(unprotectedParId_1, tempPar);

                tempPar = new DeviceParameterInfo();
                tempPage = pages[iPageParam_2];
                tempPage.ParPage.GetParameterInfo(unprotectedParId_2, ref tempPar);
                tempPar.GuiInfo.Protected_Level = false;
                tempPage = pages[iPageParam_2];
                tempPage.ParPage.SetParameterInfo(unprotectedParId_2, tempPar);

                DevicePage pageTemp = pages[iPageParam_2];
                // The polling state becomes the Disabled flag of the threshold row, so it cannot
                // be edited while polling runs.
                RssiSetLevelManager(ref pageTemp, existUpdatedReceived);
            }
            // Tab 4 steps: forced-unchecked row 360, the cut-off dependency, hex display of the
            // external module code and the heater lock on negative AUX.
            if (pages[iPageParam_4].ParPage.Parameters != null)
            {
                ResetParametersManagerPage4(pages);

                // Special Management for Cut-Off Cfg graphical componet
                tempPar = new DeviceParameterInfo();
                // Row 360 follows the masked bit of row 359 and is greyed out while that bit is
                // clear. Example: BitMask 0x02 and value 0x05 give 0x00, so row 360 is disabled.
                pages[iPageParam_4].ParPage.GetParameterInfo(359, ref tempPar);
                if (tempPar.Value != null && (tempPar.Value[0] & tempPar.BitMask) == 0)
                {
                    tempPar = new DeviceParameterInfo();
                    pages[iPageParam_4].ParPage.GetParameterInfo(360, ref tempPar);
                    tempPar.GuiInfo.Disabled = true;
                    pages[iPageParam_4].ParPage.SetParameterInfo(360, tempPar);
                }
                else
                {
                    tempPar = new DeviceParameterInfo();
                    pages[iPageParam_4].ParPage.GetParameterInfo(360, ref tempPar);
                    tempPar.GuiInfo.Disabled = false;
                    pages[iPageParam_4].ParPage.SetParameterInfo(360, tempPar);
                }

                // Once row 361 has a value it is shown as hex digits, which WriteParameters later
                // packs back into bytes.
                tempPar = new DeviceParameterInfo();
                pages[iPageParam_4].ParPage.GetParameterInfo(_ExternalModuleCode.ExternalModuleCode_Id, ref tempPar);
                if (tempPar.Id != 0 && tempPar.Value != null)
                {
                    tempPar.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                    pages[iPageParam_4].ParPage.SetParameterInfo(_ExternalModuleCode.ExternalModuleCode_Id, tempPar);
                }

                tempPar = new DeviceParameterInfo();
                pages[iPageParam_4].ParPage.GetParameterInfo(_EnableNegativeAUX.Heater_ID, ref tempPar);

                if (tempPar.Id != 0 && tempPar.Value != null)
                {
                    // Same rule as the edit path in UpdateRealTimeParameters: a set heater bit
                    // greys out negative AUX.
                    bool isHeater = (tempPar.Value[0] & tempPar.BitMask) != 0;

                    tempPar = new DeviceParameterInfo();
                    pages[iPageParam_4].ParPage.GetParameterInfo(_EnableNegativeAUX.EnableNegativeAUX_ID, ref tempPar);
                    tempPar.GuiInfo.Disabled = isHeater;
                    pages[iPageParam_4].ParPage.SetParameterInfo(_EnableNegativeAUX.EnableNegativeAUX_ID, tempPar);
                }
            }

            // MAC tab: handled only on the third call of a cycle and only once its first row holds
            // a value.
            DevicePage tempPag = pages[iPageParam_3];

            DeviceParameterInfo tempparDisabled = new DeviceParameterInfo();

            if (tempPag.ParPage.Parameters.Count > 0
                && tempPag.ParPage.Parameters[0].Value != null
                && _CycleCounter == iPageParam_3)
            {
                ColorGorup groupColor;
                // Each disabled-flag row drives its own MAC rows through ManageMAC, with
                // existUpdatedReceived making them read-only while polling runs.
                for (int i = 0; i < _ArrayMACsDisabledInfo.Length; i++)
                {
                    tempPag.ParPage.GetParameterInfo(_ArrayMACsDisabledInfo[i], ref tempparDisabled);

                    // Colours alternate by position: index 0 (327) gets COLOR_GROUP_4, index 1
                    // (331) gets COLOR_GROUP_2, and so on up to index 6 (350), which gets
                    // COLOR_GROUP_4.
                    if (i % 2 != 0)
                        groupColor = ColorGorup.COLOR_GROUP_2;
                    else
                        groupColor = ColorGorup.COLOR_GROUP_4;
                    ManageMAC(existUpdatedReceived, groupColor, tempparDisabled, ref pages);
                    Console.WriteLine("cycleCounter=" + _CycleCounter);
                }
                // Mark the MAC tab as handled for this cycle.
                _maManagerPrinted = true;
                _MacManager.IsOperationEnd = true;
            }
            // Nothing is decoded while no raw log rows exist, so ParsedData keeps whatever it held
            // before.
            if (hasPageLog)
            {
                if (pages[iPageLog].ParPage.Logs.RowLogData.Count > 0)
                {
                    DevicePage tempPage = pages[iPageLog];
                    // Key 0 holds the decoded events and key 1 the decoded registers, each as a
                    // text per language.
                    tempPage.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<Languages, StringBuilder>>();
                    tempPage.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(tempPage.ParPage.Logs.RowLogData));
                    tempPage.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(tempPage.ParPage.Logs.RowRegData));
                    pages[iPageLog] = tempPage;
                }
            }

            // Keep the CAN slot data; UpdateRealTimeParameters and WriteParameters read
            // CurrentSlot_Cfg and the slot lists from it.
            _CanData = canData;
            // The next call handles the next page index.
            _CycleCounter++;

            return pages;
        }
        /// <summary>
        /// Clears one bit and keeps the rest. Example: b = 0x1F and bitIndex 4 give mask ~0x10 =
        /// 0xEF, so the result is 0x0F.
        /// </summary>
        private static byte TurnOffBit(byte b, int bitIndex)
        {
            byte mask = (byte)(~(1 << bitIndex));
            return (byte)(b & mask);
        }
        // RealTime Changes, comes from pressing a GUI button

        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {

            // Handles one GUI edit. Rows whose state changes are added to parToModify, and the
            // return value is true when rows were changed or a polling step continues. The read
            // cycle, override, anti car jacking and MAC state are reset first, so the next read
            // pass starts from the first tab.
            bool async = false;

            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();
            _CycleCounter = 0;
            _MacManager.Reset();
            _maManagerPrinted = false;

            // When the third-button lock on row 2 changes state, row 2 is returned for redraw.
            if (ThirdButtonManager(pages))
            {
                // wantedToBeDisabledInCurrCase
                DeviceParameterInfo par = new DeviceParameterInfo();
                DevicePage parPage = pages[iPageParam_1];
                parPage.ParPage.GetParameterInfo(2, ref par);
                parToModify.Add(par);

                async = true;
            }
            /********************FU_Page0*****************************/
            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {
                // The edit is saved into the pages first, so OverrideManager sees the new option
                // bit; the resized code row is then returned and stored back on the page it came
                // from.
                SaveEditedValue(modifiedParInfos, pages);
                OverrideManager(pages[iPageParam_1]);
                parToModify.Add(_OverrideManager.OverrideCode_Info);
                DevicePage tempPage = pages[_OverrideManager.OverrideCode_Info.Page];
                tempPage.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
                async = true;
            }
            else if (modifiedParInfos.Id == 55)
            {
                // Row 55 only updates the cached slot configuration; WriteParameters uses that
                // byte as the second payload byte when row 54 is written.
                _CanData.CurrentSlot_Cfg.Enabled_Parameter_B = modifiedParInfos.Value[0];

                /*
                 * I do not need also to setup async=true, because the packet will sended by
                 * WRITE single Parameter (the one about to modify)
                */
            }
            else if (modifiedParInfos.Id == _AntiCarJackingManager.StarterLock_Id)
            {
                // The new starter lock value is saved first, the lock is recomputed from tabs 1
                // and 2, and the option row goes back to its own page with its new enabled state.
                SaveEditedValue(modifiedParInfos, pages);
                // Getting
                AntiCarJackingManager(pages[iPageParam_1]);
                AntiCarJackingManager(pages[iPageParam_2]);

                parToModify.Add(_AntiCarJackingManager.AcjOption_Info);
                DevicePage tempPage = pages[_AntiCarJackingManager.AcjOption_Info.Page];
                tempPage.ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);

                async = true;
            }
            // manageCanSignal is the second part of the return value and stays true only for a MAC
            // configuration change or a polling step that is still running.
            bool manageCanSignal = false;
            int indexCurPagRssi = iPageParam_3;
            // Any edit ends the polling flag here; only the status branch for command 41 below can
            // keep signalling.
            if (_IsPollingActive == 1)
            {
                _IsPollingActive = 0;
                manageCanSignal = false;
            }



            if (modifiedParInfos.Id == _EnableNegativeAUX.Heater_ID)
            {
                // 4 corrisponds to 16
                if (modifiedParInfos.Id != 0 && modifiedParInfos.Value != null)
                {
                    // The heater is checked when its bit 4 (16) is set, as on the read path:
                    // negative AUX is then greyed out and its bit 4 is cleared.
                    bool isChecked = (modifiedParInfos.Value[0] & modifiedParInfos.BitMask) != 0;
                    // The negative AUX row is changed in place and added to parToModify, so its
                    // cleared bit is sent along with the redraw. Unchecking the heater only
                    // re-enables the row and leaves its value as it is.
                    DeviceParameterInfo tempPar = new DeviceParameterInfo();
                    pages[iPageParam_4].ParPage.GetParameterInfo(_EnableNegativeAUX.EnableNegativeAUX_ID, ref tempPar);
                    tempPar.GuiInfo.Disabled = isChecked;

                    if (isChecked)
                        tempPar.Value[0] = TurnOffBit(tempPar.Value[0], _EnableNegativeAUX.BitOff);

                    pages[iPageParam_4].ParPage.SetParameterInfo(_EnableNegativeAUX.EnableNegativeAUX_ID, tempPar);
                    async = true;
                    parToModify.Add(tempPar);
                }

            }
            else if (modifiedParInfos.Id == 328 || modifiedParInfos.Id == 332 || modifiedParInfos.Id == 336 || modifiedParInfos.Id == 340 || modifiedParInfos.Id == 341 || modifiedParInfos.Id == 344)
            {
                // One scratch record per other slot plus one for the changed row. The switch fills
                // them from the MAC tab so that the five rows not being edited can be locked
                // together.
                DeviceParameterInfo tempmac1Disabled = new DeviceParameterInfo();
                DeviceParameterInfo tempmac2Disabled = new DeviceParameterInfo();
                DeviceParameterInfo tempmac3Disabled = new DeviceParameterInfo();
                DeviceParameterInfo tempmac4Disabled = new DeviceParameterInfo();
                DeviceParameterInfo tempmac5Disabled = new DeviceParameterInfo();
                DeviceParameterInfo tempCurrentCfg = new DeviceParameterInfo();

                // Each case reads the five rows other than the edited one and the edited row
                // itself. All cases except 341 also set _DisabledRSSIMonitor.
                switch (modifiedParInfos.Id)
                {
                    case 328:
                        _DisabledRSSIMonitor = true;
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempCurrentCfg);
                        break;
                    case 332:
                        _DisabledRSSIMonitor = true;
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempCurrentCfg);
                        break;
                    case 336:
                        _DisabledRSSIMonitor = true;
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempCurrentCfg);
                        break;
                    case 340:
                        _DisabledRSSIMonitor = true;
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempCurrentCfg);
                        break;
                    case 341:
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempCurrentCfg);
                        break;
                    case 344:
                        _DisabledRSSIMonitor = true;
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(328, ref tempmac1Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(332, ref tempmac2Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(336, ref tempmac3Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(340, ref tempmac4Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(341, ref tempmac5Disabled);
                        pages[indexCurPagRssi].ParPage.GetParameterInfo(344, ref tempCurrentCfg);
                        break;
                }
                // First changed choice locks the other rows and remembers the value; a later edit
                // with a different value unlocks them. Example: stored 0, the user picks 1, so the
                // lock turns on with 1 remembered; picking 1 again keeps it; picking 0 clears it.
                if (!_ReadOnlyOpMode && modifiedParInfos.Value[0] != tempCurrentCfg.Value[0])
                {
                    _ReadOnlyOpMode = true;
                    _OpModeCurrValue = modifiedParInfos.Value[0];
                }
                else if (_OpModeCurrValue != modifiedParInfos.Value[0])
                    _ReadOnlyOpMode = false;

                // The five other rows take the lock as read-only with events disabled and are
                // returned for redraw.
                tempmac1Disabled.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempmac1Disabled.GuiInfo.EventsDisabled = true;
                tempmac2Disabled.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempmac2Disabled.GuiInfo.EventsDisabled = true;
                tempmac3Disabled.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempmac3Disabled.GuiInfo.EventsDisabled = true;
                tempmac4Disabled.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempmac4Disabled.GuiInfo.EventsDisabled = true;
                tempmac5Disabled.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempmac5Disabled.GuiInfo.EventsDisabled = true;
                parToModify.Add(tempmac1Disabled);
                parToModify.Add(tempmac2Disabled);
                parToModify.Add(tempmac3Disabled);
                parToModify.Add(tempmac4Disabled);
                parToModify.Add(tempmac5Disabled);
                manageCanSignal = true;
            }
            else if (modifiedParInfos.Id == 41 && modifiedParInfos.Value[0] == 3)
            {
                // Status of test command 41 with value 3, the command WriteParameters builds from
                // the marker id: byte 1 is the step code. Codes 0x00, 0x01 and 0x0B to 0x12 keep
                // polling going, the latter with a log line; 0x02, 0x13, 0x15 and any other code
                // end it with a message box.
                manageCanSignal = true;

                switch (modifiedParInfos.Value[1])
                {
                    case 0x00:
                        break;
                    case 0x01:
                        break;
                    case 0x02:
                        MessageToGui("Device B9 not found", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        manageCanSignal = false;
                        break;

                    case 0x0B:
                        MessageToGui("CONNESSIONE B9 AVVENUTA E PASSAGGIO DELL'HANDLE AL BLE42 PER LE SUCCESSIVE COMUNICAZIONI", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x0C:
                        MessageToGui("AVVISO B9 CONNESSO E INVIO DI ACCESS_REQUEST AL B9 ", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x0D:
                        MessageToGui("CONFERMO INVIO ACCESS_REQUEST E RICHIESTA LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x0E:
                        MessageToGui("CONFERMO LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9 E INVIO DEL CHALLENGE_DECRIPTATO AL B9 ", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x0F:
                        MessageToGui("CONFERMA INVIO DEL CHALLENGE_DECRIPTATO AL B9 E RICHIESTA LETTURA DELLO STATO DI ACCETTAZIONE DEL BLE42 DA PARTE DEL B9", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x10:
                        MessageToGui("CONFERMA LETTURA RESPONSE B9, CONFERMA DEL SUO ACCESSO DA PARTE DEL BLE42*** E INVIO DEL SETTING TAG SCELTO" +
                            "", interfMessageType.MSG_TYPE_LOG);

                        break;
                    case 0x11:
                        MessageToGui(" CONFERMA SCRITTURA DEL SETTING TAG SCELTO E INVIO DEL SETTING B9 ACTIVE " +
                            "", interfMessageType.MSG_TYPE_LOG);
                        break;
                    case 0x12:
                        MessageToGui(" COMANDO ATTIVAZIONE B9 AVVENUTA CON SUCCESSO " +
                            "", interfMessageType.MSG_TYPE_LOG);
                        break;
                    case 0x13:
                        MessageToGui("Operation Done.", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        manageCanSignal = false;
                        break;
                    case 0x15:
                        MessageToGui("Operation Done.", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        manageCanSignal = false;
                        break;

                    default:
                        MessageToGui("Error #" + modifiedParInfos.Value[1], interfMessageType.MSG_TYPE_MESSAGE_BOX);
                        manageCanSignal = false;
                        break;
                }
                // When polling ends, both the polling flag and the RSSI monitor lock are cleared.
                if (!manageCanSignal)
                {
                    _IsPollingActive = 0;
                    _DisabledRSSIMonitor = false;
                }
            }
            return async || manageCanSignal;
        }
        /// <summary>
        /// Turns the edited row into writeParameter.MsgToSend and returns how to send it, adding
        /// extra rows to multySendParameters. Two separate branch chains run: the first handles row
        /// 365, the marker polling id and the ultrasound level, and the second always picks the
        /// payload, so every row ends with MsgToSend set. WRITE_TYPE_NONE means a plain write.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> multySendParameters)
        {
            WriteOpType writeOperation = WriteOpType.WRITE_TYPE_NONE;
            // Default payload buffer sized from the incoming value; the branches below may replace
            // it.
            byte[] data = new byte[writeParameter.ModifiedparameterData.Value.Length];

            // A write restarts the read cycle and the MAC handling, as UpdateRealTimeParameters
            // does.
            _CycleCounter = 0;
            _MacManager.Reset();
            _maManagerPrinted = false;
            ParameterRowDescriptor commandToSend = new ParameterRowDescriptor();

            // The first byte of row 365 is copied into row 366 (address 107, one byte, full mask)
            // and sent with it.
            if (writeParameter.ModifiedparameterData.Id == 365)
            {

                // This descriptor is built from scratch, so every field it needs is set by hand,
                // including TableIdx taken from the edited row.
                ParameterRowDescriptor tmpPar = new ParameterRowDescriptor();
                tmpPar.Address = 107;
                tmpPar.Id = 366;
                tmpPar.Size = 1;
                tmpPar.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                tmpPar.Value = new byte[1];
                tmpPar.BitMask = 0xFF;
                tmpPar.Value[0] = writeParameter.ModifiedparameterData.Value[0];
                multySendParameters.Add(tmpPar);
            }
            // The marker row queued by the MAC configuration writes becomes test command 41 with
            // value 3 and switches polling on; the step codes that follow are handled in
            // UpdateRealTimeParameters.
            if (writeParameter.ModifiedparameterData.Id == _B9Config_PollingID)
            {
                _IsPollingActive = 1;
                if (_IsPollingActive == 1) writeParameter.IsPollingRequest = true;
                else writeParameter.IsPollingRequest = false;
                writeParameter.CustomId = 41;
                writeParameter.ModifiedparameterData.Value = new byte[1];
                writeParameter.ModifiedparameterData.Value[0] = 3;
                writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }

            else if (writeParameter.ModifiedparameterData.Id == 12)
            {
                // Row 12 itself is never written (WRITE_TYPE_SKIP); its level picks a _UsCfg row
                // whose three values are sent as the three hidden rows. Example: level 5 sends 20,
                // 5 and 80 as hidden rows 0, 1 and 2.
                List<HiddenRowParameter> uspcfgList = ManageUSData_Writing(writeParameter);
                ParameterRowDescriptor tempPar = new ParameterRowDescriptor();
                tempPar.Address = uspcfgList[0].Address;
                tempPar.Id = uspcfgList[0].Id;
                tempPar.Size = uspcfgList[0].Size;
                tempPar.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                tempPar.Value = new byte[uspcfgList[0].Size];
                tempPar.BitMask = uspcfgList[0].BitMask;
                tempPar.Value[0] = uspcfgList[0].Value[0];
                multySendParameters.Add(tempPar);


                // The same descriptor struct is reused. Because List.Add copies a struct, each
                // entry keeps its own fields, but the TableIdx set earlier carries over, as it is
                // not reassigned.
                tempPar.Address = uspcfgList[1].Address;
                tempPar.Id = uspcfgList[1].Id;
                tempPar.Size = uspcfgList[1].Size;
                tempPar.Value = new byte[uspcfgList[1].Size];
                tempPar.BitMask = uspcfgList[1].BitMask;
                tempPar.Value[0] = uspcfgList[1].Value[0];
                multySendParameters.Add(tempPar);


                tempPar.Address = uspcfgList[2].Address;
                tempPar.Id = uspcfgList[2].Id;
                tempPar.Size = uspcfgList[2].Size;

                tempPar.Value = new byte[uspcfgList[2].Size];
                tempPar.BitMask = uspcfgList[2].BitMask;
                tempPar.Value[0] = uspcfgList[2].Value[0];
                multySendParameters.Add(tempPar);

                // The payload built by the second chain is still stored in MsgToSend, but the
                // operation type tells the caller to skip this row.
                writeOperation = WriteOpType.WRITE_TYPE_SKIP;
            }
            // The GUI holds hex digits; digits 2 to 5 are paired into two bytes after a leading
            // 0x02, and Size is forced to 3. Example: digits 1, A, 3, C at positions 2 to 5 give
            // 02 1A 3C.
            if (writeParameter.ModifiedparameterData.Id == _ExternalModuleCode.ExternalModuleCode_Id)
            {
                writeParameter.ModifiedparameterData.Size = 3;
                data = new byte[3];
                data[0] = 0x02;
                data[1] = (byte)(writeParameter.ModifiedparameterData.Value[2] * 16 + writeParameter.ModifiedparameterData.Value[3]);
                data[2] = (byte)(writeParameter.ModifiedparameterData.Value[4] * 16 + writeParameter.ModifiedparameterData.Value[5]);
            }
            else if (writeParameter.ModifiedparameterData.Id == 55 || writeParameter.ModifiedparameterData.Id == 54)
            {
                // CAN protocol rows send [slot, enabled byte]. Writing 55 keeps the current slot
                // and sends the new value, while writing 54 sends the chosen slot with the cached
                // enabled byte.
                writeOperation = WriteOpType.WRITE_TYPE_CAN_PROTSETUP;
                data = new byte[writeParameter.ModifiedparameterData.Value.Length + 1];
                if (writeParameter.ModifiedparameterData.Id == 55)
                {
                    data[0] = _CanData.CurrentSlot_Cfg.Selected_Slot;
                    data[1] = writeParameter.ModifiedparameterData.Value[0];
                    _CanData.CurrentSlot_Cfg.Enabled_Parameter_B = writeParameter.ModifiedparameterData.Value[0];
                }
                else
                {
                    data[0] = writeParameter.ModifiedparameterData.Value[0];
                    data[1] = _CanData.CurrentSlot_Cfg.Enabled_Parameter_B;
                    // A slot listed in NonResidentSlotInfoList is sent as a protocol update, with
                    // its external file path passed in SpecialOperationData; any other slot is a
                    // plain setup. Both paths record the slot as selected.
                    if (!_CanData.NonResidentSlotInfoList.ContainsKey(data[0]))
                        _CanData.CurrentSlot_Cfg.Selected_Slot = writeParameter.ModifiedparameterData.Value[0];
                    else
                    {
                        _CanData.CurrentSlot_Cfg.Selected_Slot = writeParameter.ModifiedparameterData.Value[0];
                        writeOperation = WriteOpType.WRITE_TYPE_CAN_PROTUPDATE;
                        GuiManager.CanSlotInfo selectedSlot = (GuiManager.CanSlotInfo)_CanData.NonResidentSlotInfoList[data[0]];
                        writeParameter.SpecialOperationData = selectedSlot.ExternFilePath;
                    }
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Cfg_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Cfg_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Cfg_Id
                  || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Cfg_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Cfg_Id || writeParameter.ModifiedparameterData.Id == 257)
            {
                // MAC configuration rows become test command 49 with [chosen value, slot number 1
                // to 5]. A marker row is queued to start polling next, and the RSSI monitor is
                // locked. Row 257 instead switches polling with command _RssiReadingID.
                if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Cfg_Id)
                {
                    byte[] dataTemp = writeParameter.ModifiedparameterData.Value;

                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 49;
                    writeParameter.ModifiedparameterData.Value[0] = dataTemp[0];
                    writeParameter.ModifiedparameterData.Value[1] = 0x01;
                    // Init clears the queued descriptor, after which only its id is set to the
                    // marker.
                    commandToSend.Init();
                    commandToSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(commandToSend);
                    _DisabledRSSIMonitor = true;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Cfg_Id)
                {
                    byte[] dataTemp = writeParameter.ModifiedparameterData.Value;

                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 49;
                    writeParameter.ModifiedparameterData.Value[0] = dataTemp[0];
                    writeParameter.ModifiedparameterData.Value[1] = 0x02;
                    commandToSend.Init();
                    commandToSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(commandToSend);
                    _DisabledRSSIMonitor = true;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Cfg_Id)
                {
                    byte[] dataTemp = writeParameter.ModifiedparameterData.Value;

                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 49;
                    writeParameter.ModifiedparameterData.Value[0] = dataTemp[0];
                    writeParameter.ModifiedparameterData.Value[1] = 0x03;
                    commandToSend.Init();
                    commandToSend.Id = _B9Config_PollingID;

                    multySendParameters.Add(commandToSend);
                    _DisabledRSSIMonitor = true;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Cfg_Id)
                {
                    byte[] dataTemp = writeParameter.ModifiedparameterData.Value;

                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 49;
                    writeParameter.ModifiedparameterData.Value[0] = dataTemp[0];
                    writeParameter.ModifiedparameterData.Value[1] = 0x04;
                    commandToSend.Init();
                    commandToSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(commandToSend);
                    _DisabledRSSIMonitor = true;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Cfg_Id)
                {
                    byte[] dataTemp = writeParameter.ModifiedparameterData.Value;

                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 49;
                    writeParameter.ModifiedparameterData.Value[0] = dataTemp[0];
                    writeParameter.ModifiedparameterData.Value[1] = 0x05;
                    commandToSend.Init();
                    commandToSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(commandToSend);
                    _DisabledRSSIMonitor = true;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == 257)
                {
                    // The first byte is the on or off request; IsPollingRequest and the single
                    // payload byte follow it.
                    _IsPollingActive = writeParameter.ModifiedparameterData.Value[0];
                    if (_IsPollingActive == 1) writeParameter.IsPollingRequest = true;
                    else writeParameter.IsPollingRequest = false;
                    writeParameter.CustomId = _RssiReadingID;
                    writeParameter.ModifiedparameterData.Value = new byte[1];
                    writeParameter.ModifiedparameterData.Value[0] = _IsPollingActive;
                    writeOperation = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Id
                || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Id || writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Id
                || writeParameter.ModifiedparameterData.Id == _MacM07.MacAddr_id
                || writeParameter.ModifiedparameterData.Id == _MacB3.MacAddr_id)
            {
                // MAC address rows: GUI hex digits are packed two per byte in reverse order by
                // MAC_fromGui2EE.
                data = MAC_fromGui2EE(writeParameter);
            }
            else if (writeParameter.ModifiedparameterData.Id == _RssiLevelManager.RssiLevelValue_Id)
            {
                // The threshold goes back from the 0 to 10 scale to the raw byte.
                data = SensToRssi(writeParameter.ModifiedparameterData.Value, 0);
            }
            else if (writeParameter.ModifiedparameterData.Type != GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Other non-text rows are sent with their bytes reversed. Example: Size 2 and
                // Value {0x12, 0x34} give data {0x34, 0x12}. Size must not exceed the value
                // length.
                int i = writeParameter.ModifiedparameterData.Size - 1;
                for (int counter = 0; counter < writeParameter.ModifiedparameterData.Size; counter++)
                    data[counter] = writeParameter.ModifiedparameterData.Value[i--];
            }
            else
            {
                // Text box rows are sent exactly as typed.
                data = writeParameter.ModifiedparameterData.Value;
            }
            writeParameter.MsgToSend = data;

            return writeOperation;
        }
        /// <summary>
        /// Builds the page list the GUI works on: parameter tabs first, then EEPROM pages, then
        /// test pages, each with its command set. Load, store and reset buttons are switched on
        /// only where a command is set.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> devPages = new List<DevicePage>();
            Dictionary<int, ParametersPage> parModel = ParameterPages;

            Dictionary<int, EEpromPage> eepgModel = EEpromPages;
            Dictionary<int, TestModePage> testPages = TestPages;
            for (int i = 0; i < parModel.Count; i++)
            {
                DevicePage temp = new DevicePage();
                temp.ParPage = parModel[i];
                if (temp.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    temp.ParPage.Logs.RowLogData = new List<byte[]>();
                    temp.ParPage.Logs.RowRegData = new List<byte[]>();
                    temp.ParPage.Logs.MaxLog = _MaxLogNumber;
                    temp.ParPage.Logs.MaxReg = _MaxLogNumber;
                    temp.Commands = _Command_Log;
                }
                // The third parameter tab, the MAC tab, gets the BT parameter commands; every
                // other tab gets the plain parameter commands.
                if (i == iPageParam_3)
                    temp.Commands = _Command_Parameter_BT;
                else
                    temp.Commands = _Command_Parameter;


                // A No_Command entry leaves the matching button off.
                if (temp.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command) temp.ParPage.EnableLoad = true;
                if (temp.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command) temp.ParPage.EnableStore = true;
                if (temp.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command) temp.ParPage.EnableReset = true;
                if (temp.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command) temp.ParPage.EnableReset_Special = true;
                devPages.Add(temp);
            }
            for (int i = 0; i < eepgModel.Count; i++)
            {
                EEpromPage eePgModel = eepgModel[i];
                DevicePage temp = new DevicePage();
                temp.EePage = eePgModel;
                // The first EEPROM page uses the EEPROM commands and the second the FlashBT ones.
                if (i == 0)
                    temp.Commands = _Command_EEprom;
                if (i == 1)
                    temp.Commands = _Command_EEpromBT;

                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command) temp.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command) temp.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command) temp.EePage.GuiButtonsState.EnableReset = true;
                devPages.Add(temp);
            }
            // Test pages come last and carry no command set.
            for (int i = 0; i < testPages.Count; i++)
            {

                DevicePage temp = new DevicePage();
                temp.TestPage = testPages[i];
                devPages.Add(temp);
            }
            return devPages;

        }
        //*****************************************
        //*************** MANAGER DATA ************
        private void OverrideManager(DevicePage page)
        {
            // Reads the override code and option rows straight into _OverrideManager and records
            // the page of each once it holds a value. When both are known, it sets the code length
            // from the option bit (3 when set, 5 when clear) and digits-only input, and marks the
            // operation done so ReadParameters writes the code row back.
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id, ref (_OverrideManager.OverrideCode_Info));
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id, ref (_OverrideManager.OverrideLenght_Info));
            // Getting PageIdx , do it only at the first call
            if (_OverrideManager.OverrideCode_Info.Id != 0 && _OverrideManager.OverrideCode_Info.Value != null)
                _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;
            if (_OverrideManager.OverrideLenght_Info.Id != 0 && _OverrideManager.OverrideLenght_Info.Value != null)
                _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;
            // Perfom Operation if data is valid (2 are enough)
            if (!(_OverrideManager.PageIdx_Code == Int32.MaxValue || _OverrideManager.PageIdx_Option == Int32.MaxValue))
            {
                // Example: BitMask 0x04 and value 0x06 give 0x04, which is above 0, so Size
                // becomes 3.
                if ((_OverrideManager.OverrideLenght_Info.Value[0] & _OverrideManager.OverrideLenght_Info.BitMask) > 0)
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideShortSize;
                else
                    _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideDefaultSize;

                _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                _OverrideManager.IsOperationEnd = true;
            }
        }

        /// <summary>
        /// Updates CAN rows 54 and 55 on tab 1 from the slot data and returns the final row 55; the
        /// temp argument serves only as a scratch row.
        /// </summary>
        private DeviceParameterInfo ManageCanData(List<DevicePage> pages, DeviceParameterInfo temp, ref SpecialCanManager canData)
        {
            string forceCanSetup;
            DevicePage pageTemp = pages[iPageParam_1];
            pageTemp.ParPage.GetParameterInfo(54, ref (temp));
            // Warns when a resident slot has the same decode type as row 54 but a higher decode
            // version than the current slot. Each such slot gives its own message box and marks
            // row 54 as touched.
            foreach (KeyValuePair<int, object> slotInfo in canData.ResidentSlotInfoList)
            {
                GuiManager.CanSlotInfo tempSlot = (GuiManager.CanSlotInfo)slotInfo.Value;
                // Parameter 54 without a value yet matches no slot.
                if (temp.Value != null && tempSlot.DecodeType == temp.Value[0] && tempSlot.DecodeVersion > canData.CurrentSlot_Cfg.DecodeVersion)
                {
                    // The suffix letter counts from 'A' at version 10. Example: version 11 gives
                    // (11 − 10) + 0x41 = 'B'.
                    char postFix = (char)((byte)(canData.CurrentSlot_Cfg.DecodeVersion - 10) + 0x41);
                    string decoderID = new string(tempSlot.Name);
                    forceCanSetup = "Identified obsolete CAN protocol: " + tempSlot.DecodeType.ToString("D") + " " + postFix.ToString() + " " + decoderID + " " + canData.CurrentSlot_Cfg.DecodeVersion.ToString("D");
                    temp.GuiInfo.Touch = true;
                    MessageToGui(forceCanSetup, interfMessageType.MSG_TYPE_MESSAGE_BOX);
                }
            }
            // With no value yet, row 54 is greyed out; otherwise the selector index is searched in
            // its option list.
            if (temp.Value == null)
                temp.GuiInfo.Disabled = true;
            else
            {
                temp.GuiInfo.Disabled = false;
                // When several options share the decode type, the last one found sets the index.
                foreach (KeyValuePair<int, object> slotInfo in temp.Values)
                {
                    if (((GuiManager.CanSlotInfo)slotInfo.Value).DecodeType == temp.Value[0])
                    {
                        temp.GuiInfo.Idx = slotInfo.Key;
                    }
                }
            }
            temp.GuiInfo.DisplayOnSecondColumn = true;
            pageTemp = pages[iPageParam_1];
            pageTemp.ParPage.SetParameterInfo(54, temp);

            pageTemp = pages[iPageParam_1];
            pageTemp.ParPage.GetParameterInfo(55, ref (temp));
            // Row 55 is usable only when bit 0 of Selected_MaxParameter_B is set, and then shows
            // the cached enabled byte; otherwise it is disabled and shows 0.
            if ((canData.CurrentSlot_Cfg.Selected_MaxParameter_B & 0x01) == 0x01)
            {
                temp.Value = new byte[1];
                temp.Value[0] = canData.CurrentSlot_Cfg.Enabled_Parameter_B;
                temp.GuiInfo.Disabled = false;
                temp.Enabled = true;
            }
            else
            {
                temp.GuiInfo.Disabled = true;
                temp.Enabled = false;
                temp.Value = new byte[1];
                temp.Value[0] = 0x00;
            }

            // Both CAN rows sit on the second column, and row 55 takes the CAN colour group.
            temp.GuiInfo.Color = ColorGorup.COLOR_CAN_GROUP;
            temp.GuiInfo.DisplayOnSecondColumn = true;
            pageTemp = pages[iPageParam_1];
            pageTemp.ParPage.SetParameterInfo(55, temp);
            return temp;
        }
        private void ResetParametersManager(List<DevicePage> pages)
        {

            // Rows 27, 28 and 29 on tab 2 are always shown unchecked after a read; each is read,
            // flagged and written back.
            DeviceParameterInfo parTemp = default(DeviceParameterInfo);

            DevicePage pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.GetParameterInfo(27, ref (parTemp));
            parTemp.GuiInfo.ChkBox_ForceUnchecked = true;
            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.SetParameterInfo(27, parTemp);
            parTemp = default(DeviceParameterInfo);

            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.GetParameterInfo(28, ref (parTemp));
            parTemp.GuiInfo.ChkBox_ForceUnchecked = true;
            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.SetParameterInfo(28, parTemp);
            parTemp = default(DeviceParameterInfo);

            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.GetParameterInfo(29, ref (parTemp));
            parTemp.GuiInfo.ChkBox_ForceUnchecked = true;
            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.SetParameterInfo(29, parTemp);
        }

        /// <summary>
        /// Shows row 360 on tab 4 unchecked after every read.
        /// </summary>
        private void ResetParametersManagerPage4(List<DevicePage> pages)
        {

            DeviceParameterInfo parTemp = default(DeviceParameterInfo);


            DevicePage pageTemp = pages[iPageParam_4];
            pageTemp.ParPage.GetParameterInfo(360, ref (parTemp));
            parTemp.GuiInfo.ChkBox_ForceUnchecked = true;
            pageTemp = pages[iPageParam_4];
            pageTemp.ParPage.SetParameterInfo(360, parTemp);

        }

        /// <summary>
        /// logic of management for 3^ button
        /// </summary>
        /// <param name="pages"></param>
        private bool ThirdButtonManager(List<DevicePage> pages)
        {
            // Row 2 on tab 1 is greyed out while the masked value of row 275 on tab 2 is above 1,
            // and enabled otherwise. Returns true only when that state actually changes, so
            // callers can tell whether row 2 needs a redraw. Example: BitMask 0x06 and value 0x04
            // give 4, so row 2 is disabled.
            bool retVal = false;
            DeviceParameterInfo wanntedToBeDisabed_par = new DeviceParameterInfo();
            DeviceParameterInfo curParActualState_par = new DeviceParameterInfo();

            DevicePage pageTemp = pages[iPageParam_1];
            pageTemp.ParPage.GetParameterInfo(2, ref (wanntedToBeDisabed_par));

            pageTemp = pages[iPageParam_2];
            pageTemp.ParPage.GetParameterInfo(275, ref (curParActualState_par));

            if (curParActualState_par.Value != null
                && (curParActualState_par.Value[0] & curParActualState_par.BitMask) > 1)
            {
                if (!wanntedToBeDisabed_par.GuiInfo.Disabled)
                {
                    wanntedToBeDisabed_par.GuiInfo.Disabled = true;
                    pageTemp = pages[iPageParam_1];
                    pageTemp.ParPage.SetParameterInfo(2, wanntedToBeDisabed_par);
                    retVal = true;
                }
            }
            else if (wanntedToBeDisabed_par.GuiInfo.Disabled)
            {
                wanntedToBeDisabed_par.GuiInfo.Disabled = false;
                pageTemp = pages[iPageParam_1];
                pageTemp.ParPage.SetParameterInfo(2, wanntedToBeDisabed_par);
                retVal = true;
            }
            return retVal;
        }
        /// <summary>
        /// Reads both rows from the given page into _AntiCarJackingManager and greys out the option
        /// row while the starter lock bit is set.
        /// </summary>
        private void AntiCarJackingManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.AcjOption_Id, ref (_AntiCarJackingManager.AcjOption_Info));
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.StarterLock_Id, ref (_AntiCarJackingManager.StarterLock_Info));

            // Getting PageIdx , do it only at the first call
            if (_AntiCarJackingManager.AcjOption_Id != 0 && _AntiCarJackingManager.AcjOption_Info.Value != null)
                _AntiCarJackingManager.PageIdx_Option = _AntiCarJackingManager.AcjOption_Info.Page;
            if (_AntiCarJackingManager.StarterLock_Id != 0 && _AntiCarJackingManager.StarterLock_Info.Value != null)
                _AntiCarJackingManager.PageIdx_StarterCfg = _AntiCarJackingManager.StarterLock_Info.Page;
            // Perfom Operation if data is valid (2 are enough)
            if (!(_AntiCarJackingManager.AcjOption_Id == Int32.MaxValue || _AntiCarJackingManager.StarterLock_Id == Int32.MaxValue))
            {
                // With the constructor ids (3 and 23) the guard above passes, so the result
                // depends only on the starter lock row having a value.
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
        /// Row 317 on the given page is greyed out while row 316 has no value or its masked bit is
        /// clear.
        /// </summary>
        private void AutoinsertParManager(DevicePage page)
        {
            DeviceParameterInfo autoInsAllow = new DeviceParameterInfo();
            page.ParPage.GetParameterInfo(316, ref (autoInsAllow));
            if (autoInsAllow.Value == null || (autoInsAllow.Value[0] & autoInsAllow.BitMask) == 0)
            {
                page.ParPage.GetParameterInfo(317, ref (autoInsAllow));

                autoInsAllow.GuiInfo.Disabled = true;
            }
            else
            {
                page.ParPage.GetParameterInfo(317, ref (autoInsAllow));

                autoInsAllow.GuiInfo.Disabled = false;
            }
            page.ParPage.SetParameterInfo(317, autoInsAllow);
        }
        /// <summary>
        /// Row 14 is greyed out while bit 6 or bit 7 of row 353 is set; row 353 must already hold a
        /// value. Example: 0x40 sets bit 6, so row 14 is disabled.
        /// </summary>
        private void AccelerometerParManager(DevicePage page)
        {
            DeviceParameterInfo accelerometerStatus = new DeviceParameterInfo();
            int targetParID = 353;
            page.ParPage.GetParameterInfo(targetParID, ref (accelerometerStatus));
            byte byteVal = accelerometerStatus.Value[0];

            // Check for accelerometer faults requiring speed as autoinsert inhibition criteria
            if (GetBit(byteVal, 7) || GetBit(byteVal, 6))
            {
                // The same record is reused: it is refilled with row 14 before its Disabled flag
                // is set.
                page.ParPage.GetParameterInfo(14, ref (accelerometerStatus));
                accelerometerStatus.GuiInfo.Disabled = true;

            }
            else
            {
                page.ParPage.GetParameterInfo(14, ref (accelerometerStatus));
                accelerometerStatus.GuiInfo.Disabled = false;
            }
            page.ParPage.SetParameterInfo(14, accelerometerStatus);
        }
        /// <summary>
        /// True when bit bitNumber of b is set. Example: b = 0x80 and bitNumber 7 give true.
        /// </summary>
        private bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }
        /// <summary>
        /// Derives the ultrasound level on row 12 from rows 274, 273 and 367: the first level from
        /// 1 to 8 whose _UsCfg row matches all three wins, otherwise 0. Example: 274 = 3, 273 = 25
        /// and 367 = 75 match level 2. Row 12 must already have a value buffer.
        /// </summary>
        private void ManageUSData_Reading(DevicePage page)
        {
            DeviceParameterInfo par274 = new DeviceParameterInfo();
            DeviceParameterInfo par273 = new DeviceParameterInfo();
            DeviceParameterInfo par367 = new DeviceParameterInfo();
            DeviceParameterInfo usSescn_cfg_level = new DeviceParameterInfo();

            page.ParPage.GetParameterInfo(273, ref (par273));
            page.ParPage.GetParameterInfo(274, ref (par274));
            page.ParPage.GetParameterInfo(367, ref (par367));
            page.ParPage.GetParameterInfo(12, ref (usSescn_cfg_level));

            bool isFound = false;
            usSensLevels i = usSensLevels.US_LVL_NONE;

            // Any of the three rows without a value leaves isFound false, so row 12 shows 0.
            if (par274.Value != null && par273.Value != null && par367.Value != null)
            {
                for (i = usSensLevels.US_LVL_1; i <= usSensLevels.US_LVL_8; i++)
                {
                    if (par274.Value[0] == _UsCfg[(int)i, 0]
                        && par273.Value[0] == _UsCfg[(int)i, 1]
                        && par367.Value[0] == _UsCfg[(int)i, 2])
                    {
                        isFound = true;
                        break;
                    }
                }
            }
            if (isFound)
                usSescn_cfg_level.Value[0] = (byte)i;
            else
                usSescn_cfg_level.Value[0] = 0x00; //NONE
            page.ParPage.SetParameterInfo(12, usSescn_cfg_level);
        }
        /// <summary>
        /// Picks the _UsCfg row for the chosen level and writes its values into the row's hidden
        /// list. The level must be 0 to 8, since it indexes the table directly.
        /// </summary>
        private List<HiddenRowParameter> ManageUSData_Writing(WriteData writeParameter)
        {
            int index = writeParameter.ModifiedparameterData.Value[0];
            byte value274 = _UsCfg[index, 0];
            byte value273 = _UsCfg[index, 1];
            byte value367 = _UsCfg[index, 2];
            List<HiddenRowParameter> retVal = writeParameter.ModifiedparameterData.HiddenParameters;
            /********************CFG AUDIBLE US/DO SENSIBILITY*********/
            retVal[0].Value[0] = value273;
            // The hidden rows are filled in the order 273, 274, 367, while the table columns run
            // 274, 273, 367.
            retVal[1].Value[0] = value274;
            retVal[2].Value[0] = value367;
            return retVal;

        }
        // ord the parameter in the second column

        private void _OrderPageManager(ref List<DevicePage> pages)
        {

            // Moves every row from position 16 onward to the second column on pages 0 to 3.
            // Example: a page with 20 rows puts positions 16 to 19 on the second column.
            DeviceParameterInfo devPar;
            if (pages[0].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    devPar = pages[0].ParPage.Parameters[i];
                    devPar.GuiInfo.DisplayOnSecondColumn = true;
                    pages[0].ParPage.Parameters[i] = devPar;
                }
            }
            if (pages[1].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    devPar = pages[1].ParPage.Parameters[i];
                    devPar.GuiInfo.DisplayOnSecondColumn = true;
                    pages[1].ParPage.Parameters[i] = devPar;
                }
            }
            if (pages[2].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[2].ParPage.Parameters.Count; i++)
                {
                    devPar = pages[2].ParPage.Parameters[i];
                    devPar.GuiInfo.DisplayOnSecondColumn = true;
                    pages[2].ParPage.Parameters[i] = devPar;
                }
            }
            if (pages[3].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[3].ParPage.Parameters.Count; i++)
                {
                    devPar = pages[3].ParPage.Parameters[i];
                    devPar.GuiInfo.DisplayOnSecondColumn = true;
                    pages[3].ParPage.Parameters[i] = devPar;
                }
            }

        }

        /// <summary>
        /// move the listed parameters of a page to the second column
        /// </summary>
        /// <param name="pageIdx"> index to the concerning page</param>
        /// <param name="secondColonIds">ids of the parameters that need to be displayed in the second column</param>
        private void OrderPageManager(ref List<DevicePage> pages, int pageIdx, int[] secondColonIds)
        {

            // Marks the rows whose id is in secondColonIds for the second column on page pageIdx
            // only. Other rows keep their column, and an id not found on the page has no effect.
            DeviceParameterInfo devPar;

            bool IsOrderedParameter;
            if (pages[pageIdx].ParPage.Parameters != null && pages[pageIdx].ParPage.Parameters.Count > 0)
            {
                for (int i = 0; i < pages[pageIdx].ParPage.Parameters.Count; i++)
                {
                    devPar = pages[pageIdx].ParPage.Parameters[i];
                    IsOrderedParameter = false;
                    // Each row is checked against every listed id.
                    foreach (int id in secondColonIds)
                    {
                        if (devPar.Id == id) IsOrderedParameter = true;
                    }

                    if (IsOrderedParameter)
                    {
                        devPar.GuiInfo.DisplayOnSecondColumn = true;
                        pages[pageIdx].ParPage.Parameters[i] = devPar;
                    }
                }
            }
        }

        /// <summary>
        /// Parse the dictionary to init 
        /// </summary>
        /// <param name="metaData">parsed from database </param>
        private void ParseMetaData(Dictionary<int, PRG007_V3.SqlLiteManager.DeviceRowMetaData> metaData)
        {
            // The result dictionary is local and is not kept after the call.
            Dictionary<int, DeviceParameterInfo> buildedMetadata = new Dictionary<int, DeviceParameterInfo>();
            AssembleDBData(metaData, buildedMetadata);
        }


        /// <summary>
        /// Forwards both values unchanged to the base Init; the constructor passes the panel size
        /// and _MaxSuportedParameterPages.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Converts the cached threshold row 347 for display. Only a one-byte value above 10 is
        /// converted, and the result is at most 10, so a later pass leaves an already converted
        /// value alone. isRssiEnabled carries the polling state and disables the row while polling
        /// runs.
        /// </summary>
        private void RssiSetLevelManager(ref DevicePage page, bool isRssiEnabled)
        {
            page.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref (_RssiLevelManager.RssiValue_info));

            if (_RssiLevelManager.RssiValue_info.Size == 1 && _RssiLevelManager.RssiValue_info.Value != null && _RssiLevelManager.RssiValue_info.Value[0] > 10)
            {
                // Debug layout: the raw byte split into three decimal digits instead of the 0 to
                // 10 scale.
                if (_EnableRSSI_byTextBox)
                {
                    _RssiLevelManager.RssiValue_info.Size = 3;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_MaxVal = 255;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
                    byte[] value = new byte[_RssiLevelManager.RssiValue_info.Size];
                    // Digits are taken least significant first and then reversed. Example: 137
                    // gives [7, 3, 1], which becomes [1, 3, 7].
                    value[0] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] % 10);
                    value[1] = (byte)((_RssiLevelManager.RssiValue_info.Value[0] % 100) / 10);
                    value[2] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] / 100);
                    Array.Reverse(value);
                    _RssiLevelManager.RssiValue_info.Value = value;
                    _RssiLevelManager.IsOperationEnd = true;
                }
                else
                {
                    _RssiLevelManager.RssiValue_info.Size = 1;
                    // Normal layout: the raw byte goes through RssiToSens. Example: 130 becomes 5.
                    _RssiLevelManager.RssiValue_info.Value = RssiToSens(_RssiLevelManager.RssiValue_info.Value, 0);
                    _RssiLevelManager.IsOperationEnd = true;
                }
                _RssiLevelManager.RssiValue_info.GuiInfo.Color = ColorGorup.COLOR_GROUP_1;
                _RssiLevelManager.RssiValue_info.GuiInfo.Disabled = isRssiEnabled;
                page.ParPage.SetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, _RssiLevelManager.RssiValue_info);

            }
        }
        /// <summary>
        /// Decoded value are 0-250 -> 11 possible values
        /// </summary>
        /// <param name="readVal"></param>
        /// <param name="idx"></param>
        /// <returns></returns>
        private byte[] RssiToSens(byte[] readVal, int idx)
        {
            // Copies the array and maps only byte idx to 0 to 10: 0 stays 0, 1 to 250 become value
            // / 25, and anything above 250 becomes 10. Example: 130 gives 5, 24 gives 0 and 251
            // gives 10.
            byte[] ret = new byte[readVal.Length];
            Array.Copy(readVal, ret, readVal.Length);
            byte val = readVal[idx];
            if (val > 250)
                ret[idx] = 10;
            else if (val > 0)
            {
                ret[idx] = (byte)((val / 25));
            }
            else ret[idx] = 0;

            return ret;
        }
        /// <summary>
        /// Inverse of RssiToSens for byte idx: a level n above 0 becomes n × 25, and 0 becomes 25,
        /// the same as level 1. Example: 4 gives 100. The product is cast to byte, so levels above
        /// 10 wrap.
        /// </summary>
        private byte[] SensToRssi(byte[] readVal, int idx)
        {
            byte[] ret = new byte[readVal.Length];
            Array.Copy(readVal, ret, readVal.Length);
            if (readVal[idx] > 0)
                ret[idx] = (byte)(readVal[idx] * 25);
            else ret[idx] = 25;

            return ret;
        }
        /// <summary>
        /// Intercetta i comandi del gruppo 
        /// </summary>
        /// <param name="page"></param>
        /// <param name="isRssiEnabled"></param>
        private void RssiCurrentLevelManager(ref DevicePage page, bool isRssiEnabled)
        {
            // Fills the current-reading row with five levels, one per MAC slot. Unless the RSSI
            // monitor is locked, row 257 is enabled, its first byte shows the polling flag and the
            // bytes after it are copied into the reading row; when locked, row 257 is only
            // disabled.
            DeviceParameterInfo RssiLevelThreshold = new DeviceParameterInfo();

            page.ParPage.GetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, ref (_RssiCurrentManager.RssiCurent_info));
            if (_RssiCurrentManager.RssiCurent_info.Size > 0)
            {
                //if the polling is request by some read request do not activate->polling have to be activated by button on the second page
                if (!_DisabledRSSIMonitor)
                {
                    // Polling row 257 holds the on or off flag in byte 0 followed by the readings.
                    page.ParPage.GetParameterInfo(257, ref RssiLevelThreshold);
                    RssiLevelThreshold.GuiInfo.Disabled = false;
                    RssiLevelThreshold.GuiInfo.Color = ColorGorup.COLOR_GROUP_2;
                    if (RssiLevelThreshold.Value == null)
                    {
                        RssiLevelThreshold.Value = new byte[RssiLevelThreshold.Size];
                        _RssiCurrentManager.RssiCurent_info.Value = new byte[_RssiCurrentManager.RssiCurent_info.Size];
                    }
                    else if (RssiLevelThreshold.Value.Length == RssiLevelThreshold.Size)
                    {
                        Array.Copy(RssiLevelThreshold.Value, 1, _RssiCurrentManager.RssiCurent_info.Value, 0, _RssiCurrentManager.RssiCurent_info.Size);
                    }

                    RssiLevelThreshold.Value[0] = _IsPollingActive;
                    _RssiCurrentManager.RssiCurent_info.GuiInfo.EventsDisabled = true;
                    page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
                    page.ParPage.SetParameterInfo(257, RssiLevelThreshold);
                }
                else
                {
                    page.ParPage.GetParameterInfo(257, ref RssiLevelThreshold);
                    RssiLevelThreshold.GuiInfo.Disabled = true;
                    page.ParPage.SetParameterInfo(257, RssiLevelThreshold);
                }
                // A slot shows its reading only while its deactive flag is true and its stored MAC
                // is not all zero; otherwise its byte is 0.
                if (_RssiCurrentManager.RssiCurent_info.Value != null)
                {
                    //MAC_1
                    if (_MacManager.IsMac1_Deactive && !MacIsVoid(_MacManager.MAC_1_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                    else _RssiCurrentManager.RssiCurent_info.Value[0] = 0;


                    //MAC_2
                    if (_MacManager.IsMac2_Deactive && !MacIsVoid(_MacManager.MAC_2_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                    else _RssiCurrentManager.RssiCurent_info.Value[1] = 0;

                    //MAC_3
                    if (_MacManager.IsMac3_Deactive && !MacIsVoid(_MacManager.MAC_3_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                    else _RssiCurrentManager.RssiCurent_info.Value[2] = 0;

                    //MAC_4
                    if (_MacManager.IsMac4_Deactive && !MacIsVoid(_MacManager.MAC_4_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                    else _RssiCurrentManager.RssiCurent_info.Value[3] = 0;

                    //MAC_5
                    if (_MacManager.IsMac5_Deactive && !MacIsVoid(_MacManager.MAC_5_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                    else _RssiCurrentManager.RssiCurent_info.Value[4] = 0;

                    _RssiCurrentManager.IsOperationEnd = true;
                }
                else
                    _RssiCurrentManager.RssiCurent_info.Value = new byte[5]; //to remember if I insert a 6^ RSSI
                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_ShowWithSeparators = true;
                // The reading row is always read-only and shown with separators, and it is enabled
                // only when isRssiEnabled is true.
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Disabled = !isRssiEnabled;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.ReadOnly = true;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Color = ColorGorup.COLOR_GROUP_1;

                _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
            }
        }

        /// <summary>
        /// True when no byte is above 0. That includes an empty array, like the one the constructor
        /// sets before any read.
        /// </summary>
        private bool MacIsVoid(byte[] macVal)
        {
            bool retVal = true;
            for (int i = 0; i < macVal.Length; i++)
            {
                if (macVal[i] > 0)
                {
                    retVal = false;
                    break;
                }
            }
            return retVal;
        }

        /// <summary>
        /// Sets Disabled on rows 43, 44 and 45 of the page, using tempPar as the scratch row; the
        /// caller's tempPar ends up holding row 45.
        /// </summary>
        private static void ManageOutPutCfg(bool isReadOnlyForced, ref DevicePage page, ref DeviceParameterInfo tempPar)
        {

            page.ParPage.GetParameterInfo(43, ref (tempPar));
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(43, tempPar);

            page.ParPage.GetParameterInfo(44, ref (tempPar));
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(44, tempPar);

            page.ParPage.GetParameterInfo(45, ref (tempPar));
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(45, tempPar);
        }

        /// <summary>
        /// Row 237 is always shown unchecked, and it is disabled when isReadOnlyForced is true.
        /// </summary>
        private static void ManageTestCommandAUX(bool isReadOnlyForced, ref DevicePage page, ref DeviceParameterInfo tempPar)
        {
            page.ParPage.GetParameterInfo(237, ref (tempPar));
            tempPar.GuiInfo.ChkBox_ForceUnchecked = true;
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(237, tempPar);
        }

        /// <summary>
        /// The password row takes digits only, is disabled while the password feature is off, and
        /// is read-only when forced; the page is returned to the caller.
        /// </summary>
        private DevicePage ManagePassowrd(bool isReadOnlyForced, DevicePage page)
        {
            page.ParPage.GetParameterInfo(_PasswordManager.Password_Id, ref (_PasswordManager.Password_Info));
            _PasswordManager.Password_Info.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
            if (!_IsPasswordActive) _PasswordManager.Password_Info.GuiInfo.Disabled = true;
            _PasswordManager.Password_Info.GuiInfo.ReadOnly = isReadOnlyForced;
            page.ParPage.SetParameterInfo(_PasswordManager.Password_Id, _PasswordManager.Password_Info);
            return page;
        }

        /// <summary>
        /// For one disabled-flag row, finds its address row and, for the five slots, its
        /// configuration row. The flag greys them out, the address bytes are reversed for display,
        /// and the configuration takes 0 or 1 from the bit row after it. Polling then disables rows
        /// still enabled; all three rows get the colour and DoNotSave and are written back to the
        /// MAC tab.
        /// </summary>
        private void ManageMAC(bool isReadOnly, ColorGorup colorToSet, DeviceParameterInfo parInfo, ref List<DevicePage> pages)
        {

            bool isDisabled_par;
            DeviceParameterInfo macInfo = default(DeviceParameterInfo);
            DeviceParameterInfo macInfoCfg = new DeviceParameterInfo();
            DeviceParameterInfo macInfoCfgBit2 = new DeviceParameterInfo();
            DevicePage pageTemp = pages[iPageParam_3];
            // Only one branch matches, so a single call handles exactly one slot or accessory.
            if (parInfo.Id == _MacManager.MACdisabledInfo_1_Id)
            {
                // Slot 1: any nonzero masked value disables the address and configuration rows.
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) >= 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_1_Id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                Console.WriteLine(macInfo.Value.ToString());
                MAC_fromEE2Gui(ref macInfo.Value);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_1_Cfg_Id, ref (macInfoCfg));
                // The row after the configuration id holds the bit that sets the shown
                // configuration: 1 when set, 0 when clear.
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_1_Cfg_Id + 1, ref (macInfoCfgBit2));
                macInfoCfg.GuiInfo.Color = colorToSet;
                macInfoCfg.GuiInfo.Disabled = isDisabled_par;
                macInfoCfg.Value = new byte[1];
                if ((macInfoCfgBit2.Value[0] & macInfoCfgBit2.BitMask) >= 0x01)
                    macInfoCfg.Value[0] = 0x01;
                else
                    macInfoCfg.Value[0] = 0x00;

                _MacManager.MAC_1_CFG = macInfoCfg;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_2_Id)
            {
                // Slots 2 to 5 are disabled only when the masked flag value is above 1.
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) > 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_2_Id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref macInfo.Value);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_2_Cfg_Id, ref (macInfoCfg));
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_2_Cfg_Id + 1, ref (macInfoCfgBit2));
                macInfoCfg.GuiInfo.Color = colorToSet;
                macInfoCfg.GuiInfo.Disabled = isDisabled_par;
                macInfoCfg.Value = new byte[1];
                if ((macInfoCfgBit2.Value[0] & macInfoCfgBit2.BitMask) >= 0x01)
                    macInfoCfg.Value[0] = 0x01;
                else
                    macInfoCfg.Value[0] = 0x00;
                _MacManager.MAC_2_CFG = macInfoCfg;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_3_Id)
            {
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) > 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_3_Id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref macInfo.Value);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_3_Cfg_Id, ref (macInfoCfg));
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_3_Cfg_Id + 1, ref (macInfoCfgBit2));
                macInfoCfg.GuiInfo.Color = colorToSet;
                macInfoCfg.GuiInfo.Disabled = isDisabled_par;
                macInfoCfg.Value = new byte[1];
                if ((macInfoCfgBit2.Value[0] & macInfoCfgBit2.BitMask) >= 0x01)
                    macInfoCfg.Value[0] = 0x01;
                else
                    macInfoCfg.Value[0] = 0x00;
                _MacManager.MAC_3_CFG = macInfoCfg;
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_4_Id)
            {
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) > 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_4_Id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref macInfo.Value);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_4_Cfg_Id, ref (macInfoCfg));
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_4_Cfg_Id + 1, ref (macInfoCfgBit2));
                macInfoCfg.GuiInfo.Color = colorToSet;
                macInfoCfg.GuiInfo.Disabled = isDisabled_par;
                macInfoCfg.Value = new byte[1];
                if ((macInfoCfgBit2.Value[0] & macInfoCfgBit2.BitMask) >= 0x01)
                    macInfoCfg.Value[0] = 0x01;
                else
                    macInfoCfg.Value[0] = 0x00;
                _MacManager.MAC_4_CFG = macInfoCfg;
            }

            else if (parInfo.Id == _MacManager.MACdisabledInfo_5_Id)
            {
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) > 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_5_Id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                MAC_fromEE2Gui(ref macInfo.Value);

                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_5_Cfg_Id, ref (macInfoCfg));
                pageTemp.ParPage.GetParameterInfo(_MacManager.MAC_5_Cfg_Id + 1, ref (macInfoCfgBit2));
                macInfoCfg.GuiInfo.Color = colorToSet;
                macInfoCfg.GuiInfo.Disabled = isDisabled_par;
                macInfoCfg.Value = new byte[1];
                if ((macInfoCfgBit2.Value[0] & macInfoCfgBit2.BitMask) >= 0x01)
                    macInfoCfg.Value[0] = 0x01;
                else
                    macInfoCfg.Value[0] = 0x00;
                _MacManager.MAC_5_CFG = macInfoCfg;

            }
            else if (parInfo.Id == _MacM07.MacDisabled_id)
            {
                // Accessory rows have no configuration row, so macInfoCfg stays a fresh record;
                // M07 is disabled when the masked value is above 1.
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) > 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacM07.MacAddr_id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;

                MAC_fromEE2Gui(ref macInfo.Value);
            }
            else if (parInfo.Id == _MacB3.MacDisabled_id)
            {
                // B3 is disabled by any nonzero masked value.
                isDisabled_par = ((parInfo.Value[0] & parInfo.BitMask) >= 0x01);
                pageTemp.ParPage.GetParameterInfo(_MacB3.MacAddr_id, ref (macInfo));
                macInfo.GuiInfo.Disabled = isDisabled_par;
                macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;

                MAC_fromEE2Gui(ref macInfo.Value);
            }
            // The colour always follows the position given by ReadParameters.
            macInfo.GuiInfo.Color = colorToSet;
            // Polling only affects rows their own flag left enabled: such a row takes Disabled =
            // isReadOnly.
            if (!macInfo.GuiInfo.Disabled)
            {
                macInfo.GuiInfo.Disabled = isReadOnly;
                macInfoCfg.GuiInfo.Disabled = isReadOnly;
            }
            macInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
            parInfo.GuiInfo.Color = colorToSet;
            // The flag row itself is disabled whenever polling runs.
            parInfo.GuiInfo.Disabled = isReadOnly;
            // Prevent: they should be updated by good read/write
            parInfo.GuiInfo.DoNotSave = true;
            // DoNotSave on all three rows keeps these display changes from being stored as edits.
            macInfo.GuiInfo.DoNotSave = true;
            macInfoCfg.GuiInfo.DoNotSave = true;

            // The flag, address and configuration rows are written back in that order.
            pageTemp.ParPage.SetParameterInfo(parInfo.Id, parInfo);
            pageTemp.ParPage.SetParameterInfo(macInfo.Id, macInfo);
            pageTemp.ParPage.SetParameterInfo(macInfoCfg.Id, macInfoCfg);
            Console.WriteLine("manageMac paramId=" + macInfo.Id);

        }

        /// <summary>
        /// Derives display values for rows 238, 240, 242, 244 and 246 from the bit rows that follow
        /// each (239 to 247): 1 when the bit is set, else 0, since ShiftMask is 0. Each takes its
        /// read-only state from the matching cached MAC address row, is disabled by isRssIEnabled
        /// and is cached as that slot's configuration.
        /// </summary>
        private void ManageTestCommands(ref DevicePage page, bool isRssIEnabled, ColorGorup colorToSet)
        {
            int ShiftMask = 0;
            DeviceParameterInfo parTemp = new DeviceParameterInfo();
            DeviceParameterInfo parTemp1 = new DeviceParameterInfo();
            page.ParPage.GetParameterInfo(238, ref (parTemp));
            page.ParPage.GetParameterInfo(239, ref (parTemp1));
            // Only row 239 is checked for a value; the other four bit rows are read without a
            // check.
            if (parTemp1.Value != null)
            {
                parTemp.GuiInfo.Color = colorToSet;
                parTemp.GuiInfo.ReadOnly = _MacManager.MAC_1_MAC.GuiInfo.ReadOnly;
                parTemp.GuiInfo.Disabled = isRssIEnabled;
                parTemp.Value = new byte[1];
                if ((parTemp1.Value[0] & parTemp1.BitMask) >= 0x01)
                    parTemp.Value[0] = (byte)(0x01 + ShiftMask);
                else
                    parTemp.Value[0] = (byte)ShiftMask;
                page.ParPage.SetParameterInfo(238, parTemp);
                _MacManager.MAC_1_CFG = parTemp;

                page.ParPage.GetParameterInfo(240, ref (parTemp));
                page.ParPage.GetParameterInfo(241, ref (parTemp1));
                parTemp.GuiInfo.Color = colorToSet;
                parTemp.GuiInfo.ReadOnly = _MacManager.MAC_2_MAC.GuiInfo.ReadOnly;
                parTemp.GuiInfo.Disabled = isRssIEnabled;
                parTemp.Value = new byte[1];
                if ((parTemp1.Value[0] & parTemp1.BitMask) >= 0x01)
                    parTemp.Value[0] = (byte)(0x01 + ShiftMask);
                else
                    parTemp.Value[0] = (byte)ShiftMask;
                page.ParPage.SetParameterInfo(240, parTemp);
                _MacManager.MAC_2_CFG = parTemp;

                page.ParPage.GetParameterInfo(242, ref (parTemp));
                page.ParPage.GetParameterInfo(243, ref (parTemp1));
                parTemp.GuiInfo.Color = colorToSet;
                parTemp.GuiInfo.ReadOnly = _MacManager.MAC_3_MAC.GuiInfo.ReadOnly;
                parTemp.GuiInfo.Disabled = isRssIEnabled;
                parTemp.Value = new byte[1];
                if ((parTemp1.Value[0] & parTemp1.BitMask) >= 0x01)
                    parTemp.Value[0] = (byte)(0x01 + ShiftMask);
                else
                    parTemp.Value[0] = (byte)ShiftMask;
                page.ParPage.SetParameterInfo(242, parTemp);
                _MacManager.MAC_3_CFG = parTemp;

                page.ParPage.GetParameterInfo(244, ref (parTemp));
                page.ParPage.GetParameterInfo(245, ref (parTemp1));
                parTemp.GuiInfo.Color = colorToSet;
                parTemp.GuiInfo.ReadOnly = _MacManager.MAC_4_MAC.GuiInfo.ReadOnly;
                parTemp.GuiInfo.Disabled = isRssIEnabled;
                parTemp.Value = new byte[1];
                if ((parTemp1.Value[0] & parTemp1.BitMask) >= 0x01)
                    parTemp.Value[0] = (byte)(0x01 + ShiftMask);
                else
                    parTemp.Value[0] = (byte)ShiftMask;
                page.ParPage.SetParameterInfo(244, parTemp);
                _MacManager.MAC_4_CFG = parTemp;

                page.ParPage.GetParameterInfo(246, ref (parTemp));
                page.ParPage.GetParameterInfo(247, ref (parTemp1));
                parTemp.GuiInfo.Color = colorToSet;
                parTemp.GuiInfo.ReadOnly = _MacManager.MAC_5_MAC.GuiInfo.ReadOnly;
                parTemp.GuiInfo.Disabled = isRssIEnabled;
                parTemp.Value = new byte[1];
                if ((parTemp1.Value[0] & parTemp1.BitMask) >= 0x01)
                    parTemp.Value[0] = (byte)(0x01 + ShiftMask);
                else
                    parTemp.Value[0] = (byte)ShiftMask;
                page.ParPage.SetParameterInfo(246, parTemp);
                _MacManager.MAC_5_CFG = parTemp;
            }
        }
        /// <summary>
        /// Reverses the bytes into a new array and replaces the caller's reference, leaving the old
        /// array untouched. Example: {0x11, 0x22, 0x33} becomes {0x33, 0x22, 0x11}.
        /// </summary>
        private void MAC_fromEE2Gui(ref byte[] macValue)
        {
            byte[] data = new byte[macValue.Length];
            int j = macValue.Length - 1;
            for (int i = 0; i < macValue.Length; i++)
            {
                data[j] = macValue[i];
                j--;
            }
            macValue = data;
        }
        /// <summary>
        /// Packs GUI hex digits two per byte, walking from the last digit pair so the byte order
        /// comes out reversed. Example: digits {A, B, 1, 2} give {0x12, 0xAB}. The digit count must
        /// be even; an odd count reaches index −1.
        /// </summary>
        private static byte[] MAC_fromGui2EE(WriteData writeParameter)
        {
            byte[] temp = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];
            int index = 0;

            // Each step takes the high nibble from i − 1 and the low nibble from i.
            for (int i = writeParameter.ModifiedparameterData.Value.Length - 1; i >= 0; i = i - 2)
            {
                temp[index] = (byte)(writeParameter.ModifiedparameterData.Value[i - 1] << 4);
                temp[index] |= writeParameter.ModifiedparameterData.Value[i];
                index++;

            }
            return temp;
        }
        #region EEPROM_MAP_INIT
        /// <summary>
        /// Decodes raw event rows into numbered, timestamped text in German, English, Spanish,
        /// French and Italian.
        /// </summary>
        private Dictionary<GuiManager.Languages, StringBuilder> LogEventsDecode(List<byte[]> dataLog)
        {
            List<SqlLiteManager.LogDecoded> rowData = new List<SqlLiteManager.LogDecoded>();
            Dictionary<GuiManager.Languages, StringBuilder> logBook = new Dictionary<GuiManager.Languages, StringBuilder>();

            Dictionary<int, byte[]> timeStampLookUp = new Dictionary<int, byte[]>();
            Dictionary<int, string> dateTimeLogBook = new Dictionary<int, string>();
            int itime = 4;
            int iLogType = 5;
            string spaceLeft = "    ";
            // Only 6-byte rows are used: byte 4 is the ordering key and must be nonzero, and byte
            // 5 is the event code, which must be below LOG_M8299_HIGHER_LIMIT.
            for (int i = 0; i < dataLog.Count; i++)
            {
                byte[] currRow = dataLog[i];
                if (currRow.Length == 6)
                {
                    int timeStamp = currRow[itime];
                    // manage special 255 LOG ID, for now, do not save
                    if (timeStamp != 0x00 && currRow[iLogType] < (int)LOG_ECE_2019.LOG_M8299_HIGHER_LIMIT)
                    {
                        // The first row for a given key wins. Example: keys 3, 7, 3 keep two rows.
                        if (!timeStampLookUp.ContainsKey(timeStamp)) timeStampLookUp.Add(timeStamp, currRow);
                    }
                }
            }
            int counterX = 1;
            // All labels come from the database in one query, one dictionary per language keyed by
            // the decoded event.
            SqlLiteManager.LogStrings logStrings = _SQL.Query_GetLogInfo();
            // The dictionary is rebuilt from a sequence sorted by key, highest first, and the walk
            // below takes its keys in that order. Example: keys 3, 7 and 5 are numbered 7 → 1, 5 →
            // 2, 3 → 3.
            timeStampLookUp = timeStampLookUp.OrderByDescending(u => u.Key).ToDictionary(z => z.Key, y => y.Value);
            List<int> keyLog = timeStampLookUp.Keys.ToList();
            foreach (int readKey in keyLog)
            {
                byte[] currRow = timeStampLookUp[readKey];
                string timeStamp = ExtractTimeStamp(currRow);
                LOG_ECE_2019 logType = (LOG_ECE_2019)currRow[iLogType];
                // Code 0 rows get no number, so the numbers stay contiguous and match the keys of
                // dateTimeLogBook.
                if (logType != LOG_ECE_2019.LOG_ECE19_EMPTY)
                {
                    dateTimeLogBook.Add(counterX, timeStamp);
                    switch (logType)
                    {
                        case LOG_ECE_2019.LOG_ECE19_EMPTY:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_EMPTY); break;
                        case LOG_ECE_2019.LOG_ECE19_UNKNOW:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW); break;
                        case LOG_ECE_2019.LOG_ECE19_POR:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_DOORS); break;
                        case LOG_ECE_2019.LOG_ECE19_BAU:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_TRUNK); break;
                        case LOG_ECE_2019.LOG_ECE19_COF:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_BONNET); break;
                        case LOG_ECE_2019.LOG_ECE19_US:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_US); break;
                        case LOG_ECE_2019.LOG_ECE19_AUX:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_AUX); break;
                        case LOG_ECE_2019.LOG_ECE19_TOFF:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_TOFF); break;
                        case LOG_ECE_2019.LOG_ECE19_BOOT:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_BOOT); break;
                        case LOG_ECE_2019.LOG_ECE19_RESET:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_RESET); break;
                        case LOG_ECE_2019.LOG_ECE19_LOWBAT:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING); break;
                        case LOG_ECE_2019.LOG_ECE19_BATFAIL:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL); break;
                        case LOG_ECE_2019.LOG_ECE19_WCUT:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_WCUT); break;
                        case LOG_ECE_2019.LOG_ECE19_PAIRED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED); break;
                        case LOG_ECE_2019.LOG_ECE19_PAIRING:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START); break;
                        case LOG_ECE_2019.LOG_ECE19_ENDPAIRING:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END); break;
                        case LOG_ECE_2019.LOG_ECE19_JAMING:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED); break;
                        case LOG_ECE_2019.LOG_ECE19_JAMMING_DISABLED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED); break;
                        case LOG_ECE_2019.LOG_ECE19_ACCELEROMETER:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER); break;
                        case LOG_ECE_2019.LOG_ECE19_KEY:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_KEY); break;
                        default: rowData.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED); break;
                    }
                    counterX++;
                }
            }
            counterX = 1;
            StringBuilder GermanTempSB = new StringBuilder();
            StringBuilder EnglishTempSB = new StringBuilder();
            StringBuilder SpanishTempSB = new StringBuilder();
            StringBuilder FrenchTempSB = new StringBuilder();
            StringBuilder ItalianTempSB = new StringBuilder();
            // Each line holds the number, the time and the label, followed by a dashed rule. With
            // no entries, each language gets only its empty-memory label.
            if (rowData.Count > 0)
            {
                GermanTempSB = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                EnglishTempSB = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                SpanishTempSB = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                FrenchTempSB = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                ItalianTempSB = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                foreach (SqlLiteManager.LogDecoded temp in rowData)
                {
                    GermanTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t\t   " + logStrings.German[temp] + "\r\n" + "------------------------------------------------------------------------------------------------\r\n");
                    EnglishTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t\t   " + logStrings.English[temp] + "\r\n" + "------------------------------------------------------------------------------------------------\r\n");
                    SpanishTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t\t   " + logStrings.Spanish[temp] + "\r\n" + "------------------------------------------------------------------------------------------------\r\n");
                    FrenchTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t\t   " + logStrings.French[temp] + "\r\n" + "------------------------------------------------------------------------------------------------\r\n");
                    ItalianTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t\t   " + logStrings.Italian[temp] + "\r\n" + "------------------------------------------------------------------------------------------------\r\n");
                    counterX++;
                }
            }
            else
            {
                GermanTempSB = new StringBuilder(logStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                EnglishTempSB = new StringBuilder(logStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                SpanishTempSB = new StringBuilder(logStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                FrenchTempSB = new StringBuilder(logStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                ItalianTempSB = new StringBuilder(logStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            logBook.Add(Languages.LANG_GERMAN, GermanTempSB);
            logBook.Add(Languages.LANG_ENGLISH, EnglishTempSB);
            logBook.Add(Languages.LANG_SPANISH, SpanishTempSB);
            logBook.Add(Languages.LANG_FRENCH, FrenchTempSB);
            logBook.Add(Languages.LANG_ITALIAN, ItalianTempSB);
            return logBook;

        }
        /// <summary>
        /// Decodes reset register rows the same way as LogEventsDecode, with codes below
        /// RESET_ECE19_HIGHER_LIMIT. All four nonzero codes have a label, so the switch needs no
        /// default.
        /// </summary>
        private Dictionary<GuiManager.Languages, StringBuilder> LogRegistersDecode(List<byte[]> dataLog)
        {
            Dictionary<GuiManager.Languages, StringBuilder> registerBook = new Dictionary<GuiManager.Languages, StringBuilder>();

            Dictionary<int, string> dateTimeLogBook = new Dictionary<int, string>();
            List<SqlLiteManager.LogDecoded> rowData = new List<SqlLiteManager.LogDecoded>();
            StringBuilder GermanTempSB = new StringBuilder();
            StringBuilder EnglishTempSB = new StringBuilder();
            StringBuilder SpanishTempSB = new StringBuilder();
            StringBuilder FrenchTempSB = new StringBuilder();
            StringBuilder ItalianTempSB = new StringBuilder();
            string spaceLeft = "    ";
            Dictionary<int, byte[]> timeStampLookUp = new Dictionary<int, byte[]>();
            int itime = 4;
            int iReg_Type = 5;

            SqlLiteManager.LogStrings logStrings = _SQL.Query_GetLogInfo();
            for (int i = 0; i < dataLog.Count; i++)
            {
                byte[] currRow = dataLog[i];
                if (currRow.Length == 6)
                {
                    int timeStamp = currRow[itime];
                    // Same filter as for events: a 6-byte row with a nonzero key and a valid code,
                    // and the first row for each key wins.
                    if (timeStamp != 0x00 && currRow[iReg_Type] < (int)REG_ECE19.RESET_ECE19_HIGHER_LIMIT && !timeStampLookUp.ContainsKey(timeStamp)) timeStampLookUp.Add(timeStamp, currRow);
                }
            }
            int counterX = 1;
            // Sorted by key, highest first, so the newest entries get the smallest numbers, as in
            // the event log.
            timeStampLookUp = timeStampLookUp.OrderByDescending(u => u.Key).ToDictionary(z => z.Key, y => y.Value);
            List<int> keyLog = timeStampLookUp.Keys.ToList();
            foreach (int readkey in keyLog)
            {
                byte[] currRow = timeStampLookUp[readkey];
                string timeStamp = ExtractTimeStamp(currRow);
                REG_ECE19 registryType = (REG_ECE19)currRow[iReg_Type];
                if (registryType != REG_ECE19.RESET_ECE19_EMPTY)
                {
                    dateTimeLogBook.Add(counterX, timeStamp);
                    switch (registryType)
                    {
                        case REG_ECE19.RESET_ECE19_EMPTY:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_EMPTY); break;
                        case REG_ECE19.RESET_ECE19_WATCHDOG_ARMED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_WD_ARMED); break;
                        case REG_ECE19.RESET_ECE19_WATCHDOG_DISARMED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_WD_DISARMED); break;
                        case REG_ECE19.RESET_ECE19_PRESTACKOVERFLOW_ARMED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_PSO_ARMED); break;
                        case REG_ECE19.RESET_ECE19_PRESTACKOVERFLOW_DISARMED:
                            rowData.Add(SqlLiteManager.LogDecoded.LOG_PSO_DISARMED); break;
                    }
                    counterX++;
                }
            }
            if (rowData.Count > 0)
            {
                counterX = 1;
                GermanTempSB = new StringBuilder("---------------------------------------------------------------------------\r\n");
                EnglishTempSB = new StringBuilder("---------------------------------------------------------------------------\r\n");
                SpanishTempSB = new StringBuilder("---------------------------------------------------------------------------\r\n");
                FrenchTempSB = new StringBuilder("---------------------------------------------------------------------------\r\n");
                ItalianTempSB = new StringBuilder("---------------------------------------------------------------------------\r\n");
                foreach (SqlLiteManager.LogDecoded temp in rowData)
                {
                    GermanTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t " + logStrings.German[temp] + "\r\n" + "---------------------------------------------------------------------------\r\n");
                    EnglishTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t " + logStrings.English[temp] + "\r\n" + "---------------------------------------------------------------------------\r\n");
                    SpanishTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t " + logStrings.Spanish[temp] + "\r\n" + "---------------------------------------------------------------------------\r\n");
                    FrenchTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t " + logStrings.French[temp] + "\r\n" + "---------------------------------------------------------------------------\r\n");
                    ItalianTempSB.Append(spaceLeft + (counterX) + "  " + dateTimeLogBook[counterX] + "\t " + logStrings.Italian[temp] + "\r\n" + "---------------------------------------------------------------------------\r\n");
                    counterX++;
                }
            }
            else
            {
                GermanTempSB = new StringBuilder(logStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                EnglishTempSB = new StringBuilder(logStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                SpanishTempSB = new StringBuilder(logStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                FrenchTempSB = new StringBuilder(logStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                ItalianTempSB = new StringBuilder(logStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            registerBook.Add(Languages.LANG_GERMAN, GermanTempSB);
            registerBook.Add(Languages.LANG_ENGLISH, EnglishTempSB);
            registerBook.Add(Languages.LANG_SPANISH, SpanishTempSB);
            registerBook.Add(Languages.LANG_FRENCH, FrenchTempSB);
            registerBook.Add(Languages.LANG_ITALIAN, ItalianTempSB);
            return registerBook;
        }
        /// <summary>
        /// Bytes 0 to 3 form a little-endian count treated as tenths of a second, split into
        /// tenths, seconds, minutes, hours, days and a year field. Example: 36610 gives tenths 0,
        /// then 3661 gives seconds 01, 61 gives minutes 01 and 1 gives hours 01, with day 00 and
        /// year 0, printed as 0\00  01:01.01,0.
        /// </summary>
        private static string ExtractTimeStamp(byte[] rowLog)
        {
            UInt32 temp = (rowLog[0]);
            temp += ((UInt32)rowLog[1]) * 256;
            temp += ((UInt32)rowLog[2]) * 65536;
            temp += ((UInt32)rowLog[3]) * (16777216);
            // Each step keeps the remainder for one field and divides the rest down to the next
            // unit.
            string msDec = (temp % 10).ToString("D1");
            temp = temp / 10;
            string secDec = (temp % 60).ToString("D2");
            temp = temp / 60;
            string minVal = ((temp) % 60).ToString("D2");
            temp = temp / 60;
            string hourVal = (temp % 24).ToString("D2");
            temp = temp / 24;
            string dayVal = (temp % 365).ToString("D2");
            temp = temp / 365;
            string yearVal = (temp % 365).ToString();
            return yearVal + @"\" + dayVal + "  " + hourVal + ":" + minVal + "." + secDec + "," + msDec;
        }
        #endregion
    }
}
