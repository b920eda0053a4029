/*
 * Adapts one device model to the generic device framework. It decides which parameters appear on
 * which GUI page, converts values between the device's byte order and the form the GUI shows, and
 * turns the raw log record into text in five languages. The constructor reads byte 2 of the device
 * info to pick a mode, fills the page map through hasFunction, and then builds the parameter,
 * EEprom and test pages from that map. ReadParameters post-processes freshly read pages, and
 * WriteParameters converts one edited value back before it is sent. _CycleCounter links them:
 * writes and update calls set it to 0, so the passkey and warning-time reversals run only on the
 * first read after that.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// Implements InterfaceDevice on top of DeviceBase and relies on its inherited Init,
    /// CreateEEpages, CreateParametersPages, CreateTestPages, AssembleDBData, UpdateHiddenValues
    /// and page list properties.
    /// </summary>
    class DEFCOM : DeviceBase,
        InterfaceDevice
    {
        /// <summary>
        /// Raised only through MessageToGui, one message per raise; with no subscriber the message
        /// is dropped.
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;
        #region private members

        /// <summary>
        /// Bound in CreateEEpages; GetPages attaches it to every EEprom page and enables buttons
        /// according to which of its commands are set.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Set by CreateParametersPages from its first argument, which the constructor fills with
        /// the EEprom block read and write pair.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        /// <summary>
        /// Set by CreateParametersPages from its second argument, the log read and clear commands,
        /// and used by GetPages for log pages.
        /// </summary>
        private DeviceCommands _Command_Log;

        /// <summary>
        /// Tracks the override code sizing across several reads (see OverrideManager). It must stay
        /// a mutable, non-readonly field, because Reset and the ref arguments change the struct in
        /// place, and on a readonly field C# would work on a copy.
        /// </summary>
        private OverrideData _OverrideManager;
        /// <summary>
        /// Holds the passkey parameter ID and its last read info; it follows the same in-place
        /// mutation rule as _OverrideManager.
        /// </summary>
        private AppPassKey _AppPassKey;

        /// <summary>
        /// Returned by GetWriteDelay; GetRetryDelay returns _RetryPeriod and GetCanRetryDelay a
        /// literal 0.
        /// </summary>
        private int _DelayBetweenEachWrite = 100;
        private readonly int _RetryPeriod = 0;
        /// <summary>
        /// The starting value is replaced in the constructor by the highest page number found in
        /// _AssignParameterToPages.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;
        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// Controls whether CreateParametersPages adds a log page and whether ReadParameters
        /// decodes logs on pages[2].
        /// </summary>
        private bool _HasLogPage = false;
        /// <summary>
        /// Device info bytes from the constructor. hasFunction reads byte 2 as the mode, so this
        /// field must be set before the first hasFunction call.
        /// </summary>
        private byte[] _version;
        /// <summary>
        /// The last SpecialCanManager passed to ReadParameters.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Connected in the constructor to the log label database; LogEventsDecode queries it for
        /// the per-language texts.
        /// </summary>
        private SqlLiteManager _SQL;

        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Maps parameter ID to a 1-based page number. Only IDs that pass hasFunction at
        /// construction are entered, and the largest page number sets the number of parameter
        /// pages.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;
        private Dictionary<int, List<GuiManager.DeviceParameterInfo>> _HiddenParameters;

        private int _MacAddrB32_IDX = 284; //(ID=284)	32 bit MAC address

        /// <summary>
        /// Used by GetPages as both the log capacity and the register capacity of each log page.
        /// </summary>
        private byte _MaxLogNumber = 16;

        /// <summary>
        /// Read-cycle counter: 0 after a write or update call, 1 during the first ReadParameters
        /// after that, and higher afterwards.
        /// </summary>
        private int _CycleCounter = 0;
        /// <summary>
        /// Treated as an action rather than a stored value. ReadParameters forces its checkbox
        /// unchecked on every read, and WriteParameters runs DeleteHCSManager when its value is 1
        /// instead of writing it.
        /// </summary>
        private readonly int _deleteHCS_id = 307;

        /// <summary>
        /// Readonly, so it can only be assigned in the constructor; it gets a suffix only when byte
        /// 2 of the device info is 0x2a.
        /// </summary>
        private readonly string _appendDeviceName = "";

        #endregion private members

        /// <summary>
        /// Decides whether a parameter ID exists for the connected device. The five
        /// FUNCTIONn_ACTIVATION_OPTIONS IDs are rejected in every mode. When _version[2] is 0x2a,
        /// the EEPROM version and app passkey IDs are rejected too, while 0x2b and every other mode
        /// add nothing. All other IDs are accepted; for example, in mode 0x2a, P_APP_PASSKEY_301
        /// gives false and 311 gives true.
        /// </summary>
        private bool hasFunction(int id)
        {
            bool toReturn = true;
            switch (id)
            {
                case ParameterConfiguration.Parameters.P_FUNCTION1_ACTIVATION_OPTIONS_286:
                case ParameterConfiguration.Parameters.P_FUNCTION2_ACTIVATION_OPTIONS_288:
                case ParameterConfiguration.Parameters.P_FUNCTION3_ACTIVATION_OPTIONS_290:
                case ParameterConfiguration.Parameters.P_FUNCTION4_ACTIVATION_OPTIONS_292:
                case ParameterConfiguration.Parameters.P_FUNCTION5_ACTIVATION_OPTIONS_294:
                    toReturn = false;
                    break;
            }
            // _version must hold at least three bytes.
            byte mode = _version[2];
            switch (mode)
            {
                case 0x2b:
                    break;
                case 0x2a:
                    switch (id)
                    {
                        case ParameterConfiguration.Parameters.P_EEPROM_VERSION_284:
                        case ParameterConfiguration.Parameters.P_APP_PASSKEY_301:
                            toReturn = false;
                            break;
                    }
                    break;
            }
            return toReturn;
        }

        public string getAppendDeviceName()
        {
            return _appendDeviceName;
        }

        /// <summary>
        /// The order of steps matters. _version is stored before the first hasFunction call. The
        /// page map and _MaxSuportedParameterPages are complete before Init and
        /// CreateParametersPages use the page count. The command sets are built before the page
        /// builders store them.
        /// </summary>
        public DEFCOM(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, byte[] deviceInfos)
        {
            #region 5width layout pages
            _DisabledParameterIDs = new List<int>();

            _AssignParameterToPages = new Dictionary<int, int>();
            _HiddenParameters = new Dictionary<int, List<GuiManager.DeviceParameterInfo>>();
            _version = deviceInfos;
            // Only mode 0x2a gets a name suffix.
            if (_version[2] == 0x2a)
                _appendDeviceName = "3 1.B";
            _SQL = new SqlLiteManager(true);
            // The label database is opened once and stays connected so that each log decode can
            // query it.
            _SQL.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\LOG_Labels.db", false);

            // Page numbers here are 1-based, while the page lists used later are 0-based, so page
            // 1 here is pages[0] in ReadParameters.
            int page = 1;
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_KEY_ACQUISITION_COUNTER_276, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_WAKING_UP_CAUSE_277, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_RESET_FLAGS_278, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_DOOR_CONFIGURATIONS_279, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_BONNET_CONFIGURATION_280, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_TRUNK_CONFIGURATION_281, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_ACTIVATION_OPTIONS_282, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_KEY_ACTIVATION_OPTIONS_283, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_SECT_PAIR_MODE_306, page);
            // Added only when hasFunction allows it, so in mode 0x2a the EEPROM version and,
            // below, the passkey have no slot on page 1.
            if (hasFunction(ParameterConfiguration.Parameters.P_EEPROM_VERSION_284))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EEPROM_VERSION_284, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_BAT_NOMINAL_VOL_296, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_BAT_MIN_VOL_297, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_DEFCOM_TYPE_299, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_CLIENT_CODE_298, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_CLIENT_NAME_300, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_APP_PASSKEY_301))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_APP_PASSKEY_301, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_SLEEPING_TIME_302, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_WARNING_TIME_303, page);
            // Entered through the field instead of a ParameterConfiguration constant;
            // WriteParameters and ReadParameters match the same field.
            _AssignParameterToPages.Add(_deleteHCS_id, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_WARNING_TYPE_304, page);
            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_VALET_MODE_ACTIVATION_OPTIONS_305, page);

            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_AUX_INSTALLED_309, page);


            _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EXT_1_PINCODE_310, page);

            // Page 2 holds five groups, each with a blocked-flag entry (311–315) followed by its
            // primary and secondary entries, which MACManage colors and enables together.
            page = 2;

            if (hasFunction(311))
                _AssignParameterToPages.Add(311, page);
            // hasFunction rejects every FUNCTIONn_ACTIVATION_OPTIONS ID in every mode, so these
            // five checks never add an entry.
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION1_ACTIVATION_OPTIONS_286))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION1_ACTIVATION_OPTIONS_286, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION1_CAN_ID_MAST_REQ_287))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION1_CAN_ID_MAST_REQ_287, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_EXT_2_PINCODE_312))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EXT_2_PINCODE_312, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION2_ACTIVATION_OPTIONS_288))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION2_ACTIVATION_OPTIONS_288, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION2_CAN_ID_MAST_REQ_289))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION2_CAN_ID_MAST_REQ_289, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_EXT_3_PINCODE_313))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EXT_3_PINCODE_313, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION3_ACTIVATION_OPTIONS_290))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION3_ACTIVATION_OPTIONS_290, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION3_CAN_ID_MAST_REQ_291))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION3_CAN_ID_MAST_REQ_291, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_EXT_4_PINCODE_314))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EXT_4_PINCODE_314, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION4_ACTIVATION_OPTIONS_292))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION4_ACTIVATION_OPTIONS_292, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION4_CAN_ID_MAST_REQ_293))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION4_CAN_ID_MAST_REQ_293, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_EXT_5_PINCODE_315 ))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_EXT_5_PINCODE_315, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION5_ACTIVATION_OPTIONS_294))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION5_ACTIVATION_OPTIONS_294, page);
            if (hasFunction(ParameterConfiguration.Parameters.P_FUNCTION5_CAN_ID_MAST_REQ_295))
                _AssignParameterToPages.Add(ParameterConfiguration.Parameters.P_FUNCTION5_CAN_ID_MAST_REQ_295, page);

            // Takes the highest page number over all entries. For example, page-1 entries plus at
            // least one page-2 entry give 2, and CreateParametersPages later requires exactly that
            // many built pages.
            int max = 0;
            foreach (var item in _AssignParameterToPages)
            {
                max = item.Value > max ? item.Value : max;
            }
            _MaxSuportedParameterPages = max;
            #endregion 5width layout pages

            // The override code (299) is sized by the override length (298): OverrideManager makes
            // it 3 characters when the length value is 3 and 5 otherwise. The page index fields
            // stay at their default 0 until Reset runs.
            _OverrideManager = new OverrideData
                {
                    OverrideCode_Id = ParameterConfiguration.Parameters.P_DEFCOM_TYPE_299,
                    OverrideLenght_Id =  ParameterConfiguration.Parameters.P_CLIENT_CODE_298,
                    OverrideDefaultSize = 5,
                    OverrideShortSize = 3
                };

            // Only the ID is set here; Password_Info is filled by ManageAppPassKey on the first
            // read of a cycle.
            _AppPassKey = new AppPassKey
            {
                Password_Id = ParameterConfiguration.Parameters.P_APP_PASSKEY_301
            };

            // Hands DeviceBase the per-panel limit and the page count computed above.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            // EEprom block read and write with no reset. It serves the EEprom pages and, through
            // CreateParametersPages, the parameter pages as well.
            var eepromCommand = new DeviceCommands
                {
                    ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13,
                    WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14,
                    ResetPage = MtBusCmd.MtBusCommands.No_Command
                };

            // Log read plus two clear variants and no write, so GetPages leaves Store off on a log
            // page.
            var parameterCommand = new DeviceCommands
                {
                    ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121,
                    WritePage = MtBusCmd.MtBusCommands.No_Command,
                    ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121,
                    ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121
                };
            // The page builders run last because they consume the page map, the page count and the
            // command sets prepared above.
            CreateEEpages(eepromCommand);
            CreateParametersPages(eepromCommand, parameterCommand);
            CreateTestPages();
        }

        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Returns a new empty array each call, so callers never get password bytes from this
        /// device.
        /// </summary>
        public byte[] GetPassword()
        {
            var password = new byte[0];
            return password;
        }

        public bool IsFwUpdateSupported
        {
            get
            {
                return _IsFwUpdateSupported;
            }
        }

        public bool ExistModule
        {
            get
            {
                return _ExistModule;
            }
        }

        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }

        /// <summary>
        /// Fixed at 0, independent of _RetryPeriod.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 0;
        }

        public int GetRetryDelay()
        {
            return _RetryPeriod;
        }

        public void LoadParameters(ref List<DevicePage> pages)
        {
        }

        /// <summary>
        /// Post-processes the pages just read from the device and returns the same list. It expects
        /// the GetPages order: pages[0] is the doubled first parameter page, pages[1] is the second
        /// page used by MACManage, and pages[2] is the log page when _HasLogPage is set. Steps that
        /// must happen once per cycle depend on _CycleCounter.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            var par = new GuiManager.DeviceParameterInfo();
            // These five page-1 IDs are moved to the second column of the doubled layout.
            OrderPageManager(ref pages, 0, new int[]
                {
                    _deleteHCS_id,
                    ParameterConfiguration.Parameters.P_WARNING_TYPE_304,
                    ParameterConfiguration.Parameters.P_VALET_MODE_ACTIVATION_OPTIONS_305,
                    ParameterConfiguration.Parameters.P_AUX_INSTALLED_309,
                    ParameterConfiguration.Parameters.P_EXT_1_PINCODE_310
                });
            // On the first read after a counter reset, the override and passkey state is cleared
            // so that it is rebuilt from the new values.
            if (_CycleCounter == 0)
            {
                if (hasFunction(_OverrideManager.OverrideCode_Id))
                    _OverrideManager.Reset();
                if (hasFunction(_AppPassKey.Password_Id))
                    _AppPassKey.Reset();
            }
            // Incremented before the steps below, so those steps see 1 on the first read of a
            // cycle.
            _CycleCounter++;
            // The override lookup needs a loaded parameter list on page 0.
            if (pages[0].ParPage.Parameters != null)
            {
                if (hasFunction(_OverrideManager.OverrideCode_Id))
                    OverrideManager(pages[0]);
            }

            // par is reused for every lookup below, so each block checks that Id matches the
            // requested parameter before changing and storing it.
            bool disableOpenings = false;
            if (hasFunction(ParameterConfiguration.Parameters.P_DOOR_CONFIGURATIONS_279))
            {
                pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_DOOR_CONFIGURATIONS_279, ref par);
                // Bit 1 of the door configuration enables the bonnet and trunk fields. For
                // example, 0x02 keeps them editable and 0x00 disables both. If the door entry has
                // no value, disableOpenings stays false and both stay enabled.
                if (par.Value != null)
                    disableOpenings = !IsBitSet(par.Value[0], 1);
                // The door entry is colored whenever it is found, even without a value.
                if (par.Id == ParameterConfiguration.Parameters.P_DOOR_CONFIGURATIONS_279)
                {
                    par.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_3;
                    pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_DOOR_CONFIGURATIONS_279, par);
                }
            }
            if (hasFunction(ParameterConfiguration.Parameters.P_BONNET_CONFIGURATION_280))
            {
                pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_BONNET_CONFIGURATION_280, ref par);
                if (par.Id == ParameterConfiguration.Parameters.P_BONNET_CONFIGURATION_280 && par.Value != null)
                {
                    par.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_3;
                    par.GuiInfo.Disabled = disableOpenings;
                    pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_BONNET_CONFIGURATION_280, par);
                }
            }
            if (hasFunction(ParameterConfiguration.Parameters.P_TRUNK_CONFIGURATION_281))
            {
                pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_TRUNK_CONFIGURATION_281, ref par);
                if (par.Id == ParameterConfiguration.Parameters.P_TRUNK_CONFIGURATION_281 && par.Value != null)
                {
                    par.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_3;
                    par.GuiInfo.Disabled = disableOpenings;
                    pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_TRUNK_CONFIGURATION_281, par);
                }
            }
            // Bit 0 of the nominal voltage enables the minimum voltage field, so 0x01 enables it
            // and 0x00 disables it. disableMinVoltage starts true, so a missing or empty nominal
            // entry leaves the minimum field disabled.
            if (hasFunction(ParameterConfiguration.Parameters.P_BAT_NOMINAL_VOL_296))
            {
                pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_BAT_NOMINAL_VOL_296, ref par);
                par.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_3;
                bool disableMinVoltage = true;
                if (par.Id == ParameterConfiguration.Parameters.P_BAT_NOMINAL_VOL_296 && par.Value != null)
                {
                    disableMinVoltage = !IsBitSet(par.Value[0], 0);
                    pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_BAT_NOMINAL_VOL_296, par);
                }
                // The same par is refilled here, so the Id check guards against acting on the
                // nominal-voltage data.
                pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_BAT_MIN_VOL_297, ref par);
                if (par.Id == ParameterConfiguration.Parameters.P_BAT_MIN_VOL_297 && par.Value != null)
                {
                    par.GuiInfo.Disabled = disableMinVoltage;
                    par.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_3;
                    pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_BAT_MIN_VOL_297, par);
                }
            }

            // Uses its own info object and runs on every read, not just the first of a cycle.
            // Together with the SKIP result in WriteParameters, this makes the delete box behave
            // as a one-shot action rather than a stored setting.
            var deleteHcsInfo = new GuiManager.DeviceParameterInfo();
            pages[0].ParPage.GetParameterInfo(_deleteHCS_id, ref deleteHcsInfo);
            deleteHcsInfo.GuiInfo.ChkBox_ForceUnchecked = true;
            deleteHcsInfo.GuiInfo.DoNotSave = true;
            pages[0].ParPage.SetParameterInfo(_deleteHCS_id, deleteHcsInfo);

            // The first six bytes of the 32-bit MAC parameter are reversed into a new array and
            // shown in hex; for example, [A,B,C,D,E,F] becomes [F,E,D,C,B,A]. Value must hold at
            // least six bytes. WriteParameters packs the edited digits and reverses them back.
            if (hasFunction(_MacAddrB32_IDX))
            {
                pages[0].ParPage.GetParameterInfo(_MacAddrB32_IDX, ref par);
                if (par.Id == _MacAddrB32_IDX && par.Value != null)
                {
                    var macValue = new byte[6];
                    macValue[5] = par.Value[0];
                    macValue[4] = par.Value[1];
                    macValue[3] = par.Value[2];
                    macValue[2] = par.Value[3];
                    macValue[1] = par.Value[4];
                    macValue[0] = par.Value[5];
                    par.Value = macValue;
                    par.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                    pages[0].ParPage.SetParameterInfo(_MacAddrB32_IDX, par);
                }
            }

            // The passkey stays editable (false is passed); the reversal inside happens only when
            // _CycleCounter is 1.
            if (hasFunction(_AppPassKey.Password_Id))
                ManageAppPassKey(false, pages[0]);

            // Applies the per-group enabling, coloring and byte order to page 1.
            MACManage(ref pages);

            // Once OverrideManager has sized the override code, its info is written back to the
            // page it came from. This repeats on every read until the next reset.
            if (_OverrideManager.IsOperationEnd)
                pages[_OverrideManager.OverrideCode_Info.Page].ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id,
                    _OverrideManager.OverrideCode_Info);

            pages[0].ParPage.GetParameterInfo(ParameterConfiguration.Parameters.P_WARNING_TIME_303, ref par);
            if (par.Id != 0 && par.Value != null)
            {
                // Stored low byte first (see WriteParameters), shown most significant first; once
                // per cycle, like the passkey.
                if (_CycleCounter == 1) Array.Reverse(par.Value);
                // Shows the value as five decimal digits, the same five that WriteParameters folds
                // back into a number. The 0–65534 range keeps that number within the two bytes it
                // is written as.
                par.Size = 5;
                par.GuiInfo.TxtBox_MaxVal = 65534;
                par.GuiInfo.TxtBox_MinVal = 0;
                par.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
                pages[0].ParPage.SetParameterInfo(ParameterConfiguration.Parameters.P_WARNING_TIME_303, par);
            }

            // The log text is rebuilt from the raw record on each read that has log data. Key 0
            // holds the decoded events and key 1 the register values, each keyed by language.
            if (_HasLogPage && pages[2].ParPage.Logs.RowLogData.Count > 0)
            {
                var logPage = pages[2];
                logPage.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<GuiManager.Languages, StringBuilder>>();
                logPage.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(logPage.ParPage.Logs.RowLogData));
                logPage.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(logPage.ParPage.Logs.RowLogData));
                pages[2] = logPage;
            }
            // Keeps the most recent CAN data passed in.
            _CanData = canData;
            return pages;
        }

        #region LOG DECODE
        /// <summary>
        /// Event codes as stored in the log bytes. LogEventsDecode casts each byte to this enum, so
        /// the numbers must match the device's encoding.
        /// </summary>
        enum LOG_HPA_2017
        {
            /// Event with invalid value
            LOG_HPA17_EMPTY = 0,
            /// Wake-up from unknown event
            LOG_HPA17_UNKNOW = 1,
            /// Wake-up from Power On Reset or External Pin Reset
            LOG_HPA17_POR = 2,
            /// Wake-up from backup battery (alarm)
            LOG_HPA17_BAU = 3,
            /// Wake-up from rf interface
            LOG_HPA17_COF = 4,
            /// Wake-up from ultrasensor module
            LOG_HPA17_US = 5,
            /// Wake-up from auxiliary interface
            LOG_HPA17_AUX = 6,
            /// Wake-up from backup battery (Thut-off)"
            LOG_HPA17_TOFF = 7,
            /// Wake-up from watchdog within Boot
            LOG_HPA17_BOOT = 8,
            /// Wake-up from software reset
            LOG_HPA17_RESET = 9,
            /// Low battery at reset 
            LOG_HPA17_LOWBAT = 10,
            /// battery failed at reset, battery low disabled from eeprom
            LOG_HPA17_BATFAIL = 11,
            /// Wake-up from wire cut
            LOG_HPA17_WCUT = 12,
            /// paired keys found
            LOG_HPA17_PAIRED = 13,
            /// Pairing started by wire
            LOG_HPA17_PAIRING = 14,
            /// Pairing ended by first time fw
            LOG_HPA17_ENDPAIRING = 15,
            /// jamming detected 
            LOG_HPA17_JAMING = 16,
            /// <summary>
            /// Values 17–19 have no description here; LogEventsDecode maps them to the
            /// jamming-disabled, accelerometer and key labels.
            /// </summary>
            LOG_HPA17_JAMMING_DISABLED = 17,
            LOG_HPA17_ACCELEROMETER = 18,
            LOG_HPA17_KEY = 19
        }
        /// <summary>
        /// Formats bytes 17 to 20 of the first log record as four labeled decimal lines, with the
        /// same text for every language. dataLog must contain at least one record, and dataLog[0]
        /// must hold at least 21 bytes.
        /// </summary>
        Dictionary<GuiManager.Languages, StringBuilder> LogRegistersDecode(
            List<byte[]> dataLog)
        {
            var tobeReturned = new Dictionary<GuiManager.Languages, StringBuilder>();
            StringBuilder de;
            StringBuilder en;
            StringBuilder es;
            StringBuilder fr;
            StringBuilder it;
            var pointer = "    ";
            de = new StringBuilder("---------------------------------------------------------------------------\r\n");
            en = new StringBuilder("---------------------------------------------------------------------------\r\n");
            es = new StringBuilder("---------------------------------------------------------------------------\r\n");
            fr = new StringBuilder("---------------------------------------------------------------------------\r\n");
            it = new StringBuilder("---------------------------------------------------------------------------\r\n");

            for (int i = 17; i <= 20; i++)
            {

                string parameter = "";
                string completeText;

                if (i == 17)
                    parameter = pointer + "WDG_ARM :  ";
                else if (i == 18)
                    parameter = pointer + "PSO_ARM :  ";
                else if (i == 19)
                    parameter = pointer + "WDG_DIS :  ";
                else if (i == 20)
                    parameter = pointer + "PSO_DIS :  ";

                // pointer appears both in parameter and again here, so each line is indented by
                // eight spaces. For example, if byte 18 is 3, the second line reads "PSO_ARM :  3"
                // followed by a separator line.
                completeText = pointer + parameter + dataLog[0][i] 
                    + " \r\n---------------------------------------------------------------------------\r\n";
                de.Append(completeText);
                en.Append(completeText);
                es.Append(completeText);
                fr.Append(completeText);
                it.Append(completeText);
            }


            tobeReturned.Add(GuiManager.Languages.LANG_GERMAN, de);
            tobeReturned.Add(GuiManager.Languages.LANG_ENGLISH, en);
            tobeReturned.Add(GuiManager.Languages.LANG_SPANISH, es);
            tobeReturned.Add(GuiManager.Languages.LANG_FRENCH, fr);
            tobeReturned.Add(GuiManager.Languages.LANG_ITALIAN, it);

            return tobeReturned;
        }
        /// <summary>
        /// Turns the first six bytes of the first log record into a numbered list of event texts in
        /// five languages. Bytes are read from index 5 down to 0, zero bytes are skipped, and every
        /// other value goes through the switch; values outside 1–19 become LOG_NOT_DECODED. For
        /// example, bytes [0,2,0,0,0,13] give entry 1 for LOG_DEV_PAIRED (from 13) and entry 2 for
        /// LOG_DOORS (from 2).
        /// </summary>
        Dictionary<GuiManager.Languages, StringBuilder> LogEventsDecode(
            List<byte[]> dataLog)
        {
            var pointer = "    ";
            var iterator = 1;
            //pos riservate
            var NR_LOG_BYTE_USED = 6;// logCounter è formato da 6 elementi
            var logEvents = new List<SqlLiteManager.LogDecoded>();
            var tobeReturned =
                new Dictionary<GuiManager.Languages, StringBuilder>();
            // Label tables per language, read from the log label database on every call; each
            // decoded value is looked up in all five tables.
            var allStrings = _SQL.Query_GetLogInfo();
            for (int ev = NR_LOG_BYTE_USED - 1; ev >= 0; ev--)
            {
                LOG_HPA_2017 eventCode = (LOG_HPA_2017)dataLog[0][ev];
                if (eventCode != LOG_HPA_2017.LOG_HPA17_EMPTY)
                {
                    switch (eventCode)
                    {
                        case LOG_HPA_2017.LOG_HPA17_EMPTY:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_EMPTY);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_UNKNOW:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW);
                            break;
                        // Codes map to LogDecoded members through this table, not by matching
                        // names; for example, LOG_HPA17_POR (2) is shown with the LOG_DOORS text.
                        case LOG_HPA_2017.LOG_HPA17_POR:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_DOORS);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BAU:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_TRUNK);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_COF:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_BONNET);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_US:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_US);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_AUX:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_AUX);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_TOFF:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_TOFF);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BOOT:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_BOOT);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_RESET:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_RESET);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_LOWBAT:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BATFAIL:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_WCUT:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_WCUT);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_PAIRED:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_PAIRING:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_ENDPAIRING:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_JAMING:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_JAMMING_DISABLED:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_ACCELEROMETER:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_KEY:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_KEY);
                            break;
                        default:
                            logEvents.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED);
                            break;
                    }
                }
            }
            StringBuilder de;
            StringBuilder en;
            StringBuilder es;
            StringBuilder fr;
            StringBuilder it;
            // When no event is listed, each language text is just the single empty-log label,
            // without separator lines.
            if (logEvents.Count > 0)
            {
                de = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                en = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                es = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                fr = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                it = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");

                // Entries are numbered from 1 in the order collected, so the byte at index 5, if
                // non-zero, is always entry 1.
                foreach (var item in logEvents)
                {
                    de.Append(pointer + iterator +
                              "\t\t   " + allStrings.German[item] +
                              "\r\n------------------------------------------------------------------------------------------------\r\n");
                    en.Append(pointer + iterator +
                              "\t\t   " + allStrings.English[item] +
                              "\r\n------------------------------------------------------------------------------------------------\r\n");
                    es.Append(pointer + iterator +
                               "\t\t   " + allStrings.Spanish[item] +
                               "\r\n------------------------------------------------------------------------------------------------\r\n");
                    fr.Append(pointer + iterator +
                              "\t\t   " + allStrings.French[item] +
                              "\r\n------------------------------------------------------------------------------------------------\r\n");
                    it.Append(pointer + iterator +
                              "\t\t   " + allStrings.Italian[item] +
                              "\r\n------------------------------------------------------------------------------------------------\r\n");

                    iterator++;
                }
            }
            else
            {
                de = new StringBuilder(allStrings.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                en = new StringBuilder(allStrings.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                es = new StringBuilder(allStrings.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                fr = new StringBuilder(allStrings.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                it = new StringBuilder(allStrings.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
            tobeReturned.Add(GuiManager.Languages.LANG_GERMAN, de);
            tobeReturned.Add(GuiManager.Languages.LANG_ENGLISH, en);
            tobeReturned.Add(GuiManager.Languages.LANG_SPANISH, es);
            tobeReturned.Add(GuiManager.Languages.LANG_FRENCH, fr);
            tobeReturned.Add(GuiManager.Languages.LANG_ITALIAN, it);

            return tobeReturned;
        }
        #endregion LOG DECODE

        /// <summary>
        /// Bit 0 is the least significant bit: IsBitSet(0x05, 2) is true and IsBitSet(0x05, 1) is
        /// false.
        /// </summary>
        bool IsBitSet(byte b, int pos)
        {
            return (b & (1 << pos)) != 0;
        }
        /// <summary>
        /// Reverses the byte order into a new array and replaces the caller's reference; for
        /// example, [0x11,0x22,0x33] becomes [0x33,0x22,0x11]. MACManage uses it for the secondary
        /// entries.
        /// </summary>
        void MAC_fromEE2Gui(ref byte[] macValue)
        {
            var tmpMac = new byte[macValue.Length];
            int c = macValue.Length - 1;
            for (int i = 0; i < macValue.Length; i++, c--)
            {
                tmpMac[c] = macValue[i];
            }
            macValue = tmpMac;
        }
        /// <summary>
        /// Treats each element of the edited value as one hex digit and packs digit pairs into
        /// bytes, starting from the last pair, so the output is half as long. For example,
        /// [1,2,3,4] gives [0x34, 0x12]. The number of digits is expected to be even.
        /// </summary>
        static byte[] MAC_fromGui2EE(WriteData writeParameter)
        {
            var tmp = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];
            int c = 0;
            for (int i = writeParameter.ModifiedparameterData.Value.Length - 1; i >= 0; i = i - 2, c++)
            {
                tmp[c] = (byte)(writeParameter.ModifiedparameterData.Value[i - 1] << 4);
                tmp[c] |= writeParameter.ModifiedparameterData.Value[i];
            }
            return tmp;
        }
        /// <summary>
        /// Links each group on the second parameter page. Bit i of blocked-flag parameter 311+i
        /// disables both the primary and secondary entry of group i, and colors alternate between
        /// groups 2 and 4. For example, if 313 holds 0x04, bit 2 is set, so 290 and 291 are
        /// disabled.
        /// </summary>
        void MACManage(ref List<DevicePage> pages)
        {
            var parPage = pages[1];
            int[] bitPosBlocked = new int[] { 0, 1, 2, 3, 4 };
            int[] macBlockedIds = new int[] { 311, 312, 313, 314, 315 };
            int[] priRadioIds = new int[] 
            { 286, 288, 290, 292, 294 };//PRIMARY MAC
            int[] seconRadioIds = new int[] 
            { 287, 289, 291, 293, 295 };//SECONDARY MAC
            GuiManager.ColorGorup[] colors = new GuiManager.ColorGorup[]
            {
                GuiManager.ColorGorup.COLOR_GROUP_2, 
                GuiManager.ColorGorup.COLOR_GROUP_4
            };
            int curColor = 0;
            for (int i = 0; i < priRadioIds.Length; i++)
            {
                var bitPsetPar = new GuiManager.DeviceParameterInfo();
                parPage.ParPage.GetParameterInfo(macBlockedIds[i], ref bitPsetPar);
                // A group whose flag parameter has no value is skipped entirely, and the color
                // does not toggle for it, so the next group takes its color.
                if (bitPsetPar.Value == null)
                    continue;
                var isBlocked = IsBitSet(bitPsetPar.Value[0], bitPosBlocked[i]);

                bitPsetPar.GuiInfo.Color = (GuiManager.ColorGorup)colors.GetValue(curColor);
                parPage.ParPage.SetParameterInfo(macBlockedIds[i], bitPsetPar);

                //priMac
                var priParInfo = new GuiManager.DeviceParameterInfo();
                var secParInfo = new GuiManager.DeviceParameterInfo();
                parPage.ParPage.GetParameterInfo(priRadioIds[i], ref priParInfo);
                priParInfo.GuiInfo.Disabled = isBlocked;
                priParInfo.GuiInfo.Color = (GuiManager.ColorGorup)colors.GetValue(curColor);
                parPage.ParPage.SetParameterInfo(priRadioIds[i], priParInfo);
                //secMAC

                parPage.ParPage.GetParameterInfo(seconRadioIds[i], ref secParInfo);
                secParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                secParInfo.GuiInfo.Color = (GuiManager.ColorGorup)colors.GetValue(curColor);
                secParInfo.GuiInfo.Disabled = isBlocked;
                // Secondary values are shown with reversed bytes; WriteParameters turns the edited
                // hex digits back through MAC_fromGui2EE.
                if (secParInfo.Value != null)
                    MAC_fromEE2Gui(ref secParInfo.Value);
                parPage.ParPage.SetParameterInfo(seconRadioIds[i], secParInfo);
                curColor = curColor == 0 ? 1 : 0;
            }
        }

        /// <summary>
        /// Runs only on the first read of a cycle, so reversing the passkey bytes happens once and
        /// is not undone on a later refresh. A passkey not loaded (no value) is not reversed.
        /// </summary>
        private DevicePage ManageAppPassKey(bool isReadOnlyForced, DevicePage page)
        {
            if (_CycleCounter == 1 && hasFunction(_AppPassKey.Password_Id))
            {
                page.ParPage.GetParameterInfo(_AppPassKey.Password_Id,
                    ref _AppPassKey.Password_Info);
                if (_AppPassKey.Password_Info.Value != null)
                    Array.Reverse(_AppPassKey.Password_Info.Value);
                // Shown as decimal text; ReadOnly follows the argument, which ReadParameters
                // passes as false.
                _AppPassKey.Password_Info.GuiInfo.TxtBox_Mode =
                    GuiManager.TextBoxMode.TXTBX_MODE_dec;
                _AppPassKey.Password_Info.GuiInfo.ReadOnly =
                    isReadOnlyForced;
                page.ParPage.SetParameterInfo(_AppPassKey.Password_Id,
                    _AppPassKey.Password_Info);
            }
            return page;
        }

        /// <summary>
        /// gestisce il DELETE button presente nella pagina di parametri configurazione HCS
        /// </summary>
        /// <param name="hiddenParameters"></param>
        private void DeleteHCSManager(ref List<GuiManager.ParameterRowDescriptor> hiddenParameters)
        {
            // Queues zeroing writes: eight 4-byte rows at startAddress + 4*i (0x62C, 0x630, …
            // 0x648), then one byte each at 0x61C and 0x62B, all under ID 308. The rows are
            // appended to the caller's hiddenParameters list, and nothing is sent from here.
            int startAddress = 0x62C;
            int step = 4;
            int channels = 8;
            int[] manageCounters = new int[] { 0x61C, 0x62B };
            for (int i = 0; i < channels; i++)
            {
                var row = new GuiManager.ParameterRowDescriptor()
                {
                    Address = startAddress + (step * i),
                    Id = 308,
                    Size = 4,
                    TableIdx = 0,
                    Value = new byte[]{ 0x00,0x00,0x00,0x00}
                };
                hiddenParameters.Add(row);
            }

            for (int i = 0; i < manageCounters.Length; i++)
            {
                var row = new GuiManager.ParameterRowDescriptor()
                {
                    Address = manageCounters[i],
                    Id = 308,
                    Size = 1,
                    TableIdx = 0,
                    Value = new byte[] { 0x00 }
                };
                hiddenParameters.Add(row);
            }
        }

        /// <summary>
        /// Works over several reads until IsOperationEnd is set. It looks up the override code and
        /// length on the given page and records each one's page once it has a value. When both are
        /// found, it sizes the code and switches it to 0–9 entry. A PageIdx_* value of int.MaxValue
        /// means not found yet, which only holds after Reset has run.
        /// </summary>
        void OverrideManager(DevicePage parameterPages)
        {
            if (!_OverrideManager.IsOperationEnd)
            {
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id,
                                    ref _OverrideManager.OverrideCode_Info);
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id,
                                    ref _OverrideManager.OverrideLenght_Info);

                if (_OverrideManager.OverrideCode_Info.Id != 0
                    && _OverrideManager.OverrideCode_Info.Value != null)
                    _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;

                if (_OverrideManager.OverrideLenght_Info.Id != 0
                    && _OverrideManager.OverrideLenght_Info.Value != null)
                    _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;

                if (_OverrideManager.PageIdx_Code != int.MaxValue
                    && _OverrideManager.PageIdx_Option != int.MaxValue)
                {
                    // For example, a length value of 3 gives a 3-character code field, while 5 or
                    // any other value gives 5. Reaching this line requires both page markers to be
                    // set, which happens only when both values are present.
                    if (_OverrideManager.OverrideLenght_Info.Value[0] == 3)
                        _OverrideManager.OverrideCode_Info.Size
                                                =
                            _OverrideManager.OverrideShortSize;
                    else
                        _OverrideManager.OverrideCode_Info.Size
                                                =
                            _OverrideManager.OverrideDefaultSize;
                    _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode
                                        =
                        GuiManager.TextBoxMode.TXTBX_MODE_0_9;

                    _OverrideManager.IsOperationEnd = true;

                }
            }

        }
        /// <summary>
        /// Handles no parameter in real time and always returns false. It does restart the read
        /// cycle and the override sizing, so the next ReadParameters redoes both.
        /// </summary>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor parInfos, List<DevicePage> pages, ref List<GuiManager.DeviceParameterInfo> parToModify)
        {
            var realTimeManaged = false;
            _CycleCounter = 0;
            _OverrideManager.Reset();
            return realTimeManaged;
        }
        /// <summary>
        /// Converts one edited parameter into the bytes placed in writeParameter.MsgToSend. The
        /// branches cover hex digit pairs for the MAC and CAN ID entries, a 16-bit number for the
        /// warning time, an action for the delete box, raw text for text boxes, and byte reversal
        /// for everything else. Resetting _CycleCounter makes the next read redo the once-per-cycle
        /// reversals.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<GuiManager.ParameterRowDescriptor> hiddenParameters)
        {
            var writeOp = WriteOpType.WRITE_TYPE_NONE;
            // Sized to the edited value; branches that produce a different length replace this
            // array.
            byte[] writeData = new byte[writeParameter.ModifiedparameterData.Value.Length];
            _CycleCounter = 0;
            UpdateHiddenValues(writeParameter.ModifiedparameterData);
            // Each element holds one hex digit. Each pair becomes a byte, and the result is
            // reversed to undo the display order set in ReadParameters. For example, digits
            // [1,2,3,4] give 0x12 and 0x34, sent as [0x34, 0x12]. An even digit count is expected.
            if (writeParameter.ModifiedparameterData.Id == _MacAddrB32_IDX)
            {
                byte idx = 0;
                writeData = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];
                for (int i = 0; i < writeParameter.ModifiedparameterData.Value.Length; i++)
                {
                    // i advances twice per byte: once here and once in the loop header.
                    writeData[idx] = (byte)(writeParameter.ModifiedparameterData.Value[i++] * 16);
                    writeData[idx] += writeParameter.ModifiedparameterData.Value[i];
                    idx++;
                }
                Array.Reverse(writeData);
            }
            else if ((writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_FUNCTION1_CAN_ID_MAST_REQ_287) ||
                (writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_FUNCTION2_CAN_ID_MAST_REQ_289) ||
                (writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_FUNCTION3_CAN_ID_MAST_REQ_291) ||
                (writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_FUNCTION4_CAN_ID_MAST_REQ_293) ||
                (writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_FUNCTION5_CAN_ID_MAST_REQ_295))
            {
                // The secondary entries use the same packing as MAC_fromGui2EE, which takes pairs
                // from the end so the reversed display order is undone.
                writeData = MAC_fromGui2EE(writeParameter);
            }
            else if (writeParameter.ModifiedparameterData.Id == ParameterConfiguration.Parameters.P_WARNING_TIME_303)
            {
                // The five displayed digits, most significant first, become one number, which is
                // stored low byte first. For example, [0,1,2,3,4] gives 1234 = 0x04D2, sent as
                // [0xD2, 0x04].
                writeParameter.ModifiedparameterData.Size = 2;
                writeData = new byte[2];
                int warningValue = writeParameter.ModifiedparameterData.Value[0] * 10000;
                warningValue += writeParameter.ModifiedparameterData.Value[1] * 1000;
                warningValue += writeParameter.ModifiedparameterData.Value[2] * 100;
                warningValue += writeParameter.ModifiedparameterData.Value[3] * 10;
                warningValue += writeParameter.ModifiedparameterData.Value[4];
                writeData[1] = (byte)((warningValue & 0xff00) >> 8);
                writeData[0] = (byte)((warningValue & 0x00ff));
            }
            else if (writeParameter.ModifiedparameterData.Id == _deleteHCS_id)
            {
                // A value of 1 queues the zeroing rows. The box itself is never written, so the
                // method returns WRITE_TYPE_SKIP before MsgToSend is set.
                writeData[0] = writeParameter.ModifiedparameterData.Value[0];
                if (writeData[0] == 1)//azione alla pressione di DELETE button
                    DeleteHCSManager(ref hiddenParameters);
                return WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Type ==
                GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Text box values are sent unchanged, in the order entered.
                writeData = writeParameter.ModifiedparameterData.Value;
            }
            else
            {
                // Default case: the first Size bytes are sent in reverse order. For example, Size
                // 2 with [0x12,0x34] sends [0x34,0x12]. Size must not exceed the value length.
                int i = writeParameter.ModifiedparameterData.Size - 1;
                for (int j = 0; j < writeParameter.ModifiedparameterData.Size;
                     j++)
                    writeData[j] = writeParameter.ModifiedparameterData.Value[i--];
            }
            writeParameter.MsgToSend = writeData;
            return writeOp;
        }
        /// <summary>
        /// Sets DisplayOnSecondColumn on each parameter of the given page whose ID is in
        /// secondColonIds; other entries are left as they are, and an empty page is left untouched.
        /// </summary>
        void OrderPageManager(ref List<DevicePage> pages, int pageIdx,
                                        int[] secondColonIds)
        {
            GuiManager.DeviceParameterInfo par;
            bool isId;
            if (pages[pageIdx].ParPage.Parameters.Count > 0)
            {
                for (int i = 0; i < pages[pageIdx].ParPage.Parameters.Count; i++)
                {
                    par = pages[pageIdx].ParPage.Parameters[i];
                    isId = false;
                    foreach (var item in secondColonIds)
                    {
                        if (par.Id == item) isId = true;
                    }
                    if (isId)
                    {
                        par.GuiInfo.DisplayOnSecondColumn = true;
                        pages[pageIdx].ParPage.Parameters[i] = par;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the flat page list that the other methods index into: parameter pages first
        /// (pages[0], pages[1] and, when present, the log page at pages[2]), then EEprom pages,
        /// then test pages. The Load, Store, Reset and special Reset buttons are enabled only for
        /// commands other than No_Command.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            var devData = new List<DevicePage>();
            var parametersPages = ParameterPages;
            var eepromPage = EEpromPages;
            var testModePage = TestPages;

            for (int i = 0; i < parametersPages.Count; i++)
            {
                var toAdd = new DevicePage();
                toAdd.ParPage = parametersPages[i];

                // Log pages get empty raw buffers, a capacity of _MaxLogNumber and the log
                // commands; every other parameter page gets the parameter commands.
                if (toAdd.ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                {
                    toAdd.ParPage.Logs.RowLogData = new List<byte[]>();
                    toAdd.ParPage.Logs.RowRegData = new List<byte[]>();
                    toAdd.ParPage.Logs.MaxLog = _MaxLogNumber;
                    toAdd.ParPage.Logs.MaxReg = _MaxLogNumber;
                    toAdd.Commands = _Command_Log;
                }
                else
                    toAdd.Commands = _Command_Parameter;

                // With the constructor's commands, a parameter page gets Load and Store, and a log
                // page gets Load and Reset but not Store.
                if (toAdd.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.ParPage.EnableLoad =
                        true;
                if (toAdd.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.ParPage.EnableStore =
                        true;
                if (toAdd.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.ParPage.EnableReset =
                        true;
                if (toAdd.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.ParPage.EnableReset_Special = true;
                devData.Add(toAdd);
            }
            for (int i = 0; i < eepromPage.Count; i++)
            {
                var eeRow = eepromPage[i];
                var toAdd = new DevicePage();
                toAdd.EePage = eeRow;
                toAdd.Commands = _Command_EEprom;

                // The EEprom command set has read and write, but its ResetPage is No_Command, so
                // Reset stays off on EEprom pages.
                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.EePage.GuiButtonsState.EnableLoad =
                        true;
                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.EePage.GuiButtonsState.EnableStore =
                        true;
                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    toAdd.EePage.GuiButtonsState.EnableReset =
                        true;
                devData.Add(toAdd);
            }

            // Test pages are added without commands, so no button flags are set for them here.
            for (int i = 0; i < testModePage.Count; i++)
            {
                var toAdd = new DevicePage();
                toAdd.TestPage = testModePage[i];
                devData.Add(toAdd);
            }
            return devData;
        }

        #region private functions

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call cannot cause a null reference.
        /// </summary>
        private void MessageToGui(string textToPrint,
                                    interfMessageType type)
        {
            var toSend = new List<interfMessage>();
            var interfMessage = new interfMessage
                        {
                            Text = new StringBuilder(textToPrint),
                            Type =
                                type
                        };
            toSend.Add(interfMessage);
            var handler = MsgToGui;
            if (handler != null)
                handler(this, new MessageFromDevice(toSend));
        }

        /// <summary>
        /// Passes the arguments straight to DeviceBase.Init; the constructor supplies the per-panel
        /// limit first and the page count second.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Hands the database metadata to the inherited AssembleDBData together with a new, empty
        /// dictionary.
        /// </summary>
        private void ParseMetaData(Dictionary<int,
                                    SqlLiteManager.DeviceRowMetaData> metaData)
        {
            var parameters = new
                    Dictionary<int, GuiManager.DeviceParameterInfo>();

            AssembleDBData(metaData, parameters);

        }

        /// <summary>
        /// istanzia pagine e valori iniziali delle pagine EEprom
        /// </summary>
        /// <param name="command_EEprom"></param>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            // A single EEprom view of 8 pages × 16 rows × 16 bytes from address 0, which is 2048
            // bytes covering 0x000 to 0x7FF.
            var pagesToBuild = new List<EEpgToBuild>();
            var pageToBuild = new EEpgToBuild
                    {
                        Name = "EEprom",
                        IsEditable = true,
                        RowByteSize = 16,
                        RowsPerPage = 16,
                        TotPage = 8,
                        StartAddress = 0
                    };
            pagesToBuild.Add(pageToBuild);
            CreateEEpages(pagesToBuild);
            // Stored after the pages are built; GetPages reads it to enable the EEprom buttons.
            _Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// istanzia i valori e le proprietà di ogni parametro nell'interfaccia
        /// </summary>
        /// <param name="command_Param"></param>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            // The first page uses the doubled layout, where OrderPageManager's second-column flags
            // apply; the second page uses the plain layout.
            var pagesToBuild = new List<ParameterPgToBuild>();
            var pageToBuild = new ParameterPgToBuild 
                {
                    Name = "Parametri",
                    Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED
                };
            var pageToBuild2 = new ParameterPgToBuild
                {
                    Name = "Parametri",
                    Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS
                };
            // Pages are added up to the computed page count; for example, 2 adds both layouts.
            if (_MaxSuportedParameterPages >= 1)
                pagesToBuild.Add(pageToBuild);
            if (_MaxSuportedParameterPages >= 2)
                pagesToBuild.Add(pageToBuild2);
            if (_HasLogPage)
            {
                var pageToBuild3 = new ParameterPgToBuild
                {
                    Name = "Log",
                    Type = GuiManager.TabPageType.TAB_PAGE_LOG
                };
                pagesToBuild.Add(pageToBuild3);
            }
            // The number of built pages must equal _MaxSuportedParameterPages; any mismatch throws
            // instead of building pages.
            if (pagesToBuild.Count == _MaxSuportedParameterPages)
            {
                CreateParametersPages(pagesToBuild,
                  _AssignParameterToPages);
            }
            else
                throw new System.Exception
                    ("template CreateParametersPages : " +
                    "Istantiated parameter pages are " +
                    "much more than expected!!");
            // The commands are stored only after the pages were built without an exception;
            // GetPages reads them.
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        #endregion private functions

        /// <summary>
        /// Only restarts the read cycle, so the next ReadParameters redoes its first-read steps.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            _CycleCounter = 0;
        }

        /// <summary>
        /// Shrinks every parameter on the given page, except P_LOG_INDEX_121 and 122, to one byte
        /// holding the second byte of its value. For example, [0x00,0x05] becomes [0x05]. Values
        /// with one byte or none are left as they are.
        /// </summary>
        private void _ManagePage(List<DevicePage> pages, int pageToManage)
        {
            GuiManager.DeviceParameterInfo par;
            for (int i = 0; i < pages[pageToManage].ParPage.Parameters.Count; i++)
            {
                par = pages[pageToManage].ParPage.Parameters[i];
                if (par.Id != ParameterConfiguration.Parameters.P_LOG_INDEX_121
                    && par.Id != 122)
                {
                    if (par.Value != null && par.Value.Length > 1)
                    {
                        var value = new byte[1];
                        value[0] = par.Value[1];
                        par.Value = value;
                        pages[pageToManage].ParPage.SetParameterInfo(par.Id, par);
                    }
                }
            }
        }

        #region Struct, Enum

        /// <summary>
        /// Override sizing state that persists across reads. The *_Id and size fields are set once
        /// in the constructor and kept by Reset, while Reset clears the two infos, the page markers
        /// and the done flag.
        /// </summary>
        private struct OverrideData
        {
            /// <summary>
            /// Set once both parameters are found and the code is sized; from then on,
            /// ReadParameters writes OverrideCode_Info back on each read.
            /// </summary>
            public bool IsOperationEnd;

            public int OverrideCode_Id;
            public int OverrideLenght_Id;
            public int OverrideShortSize;
            public int OverrideDefaultSize;

            public GuiManager.DeviceParameterInfo OverrideCode_Info;
            public GuiManager.DeviceParameterInfo OverrideLenght_Info;

            /// <summary>
            /// int.MaxValue after Reset means not found yet; OverrideManager sets these to the page
            /// of the matching info once it has a value.
            /// </summary>
            public int PageIdx_Code;
            public int PageIdx_Option;

            public void Reset()
            {
                OverrideCode_Info = new GuiManager.DeviceParameterInfo();
                OverrideLenght_Info = new GuiManager.DeviceParameterInfo();

                PageIdx_Code = int.MaxValue;
                PageIdx_Option = int.MaxValue;

                IsOperationEnd = false;
            }
        }

        /// <summary>
        /// Passkey parameter ID plus the info captured on the first read of a cycle; Reset clears
        /// the info but keeps the ID.
        /// </summary>
        private struct AppPassKey
        {
            public bool IsOperationEnd;
            public int Password_Id;
            public GuiManager.DeviceParameterInfo Password_Info;

            public void Reset()
            {
                Password_Info = new GuiManager.DeviceParameterInfo();
                IsOperationEnd = false;
            }
        }

        #endregion Struct, Enum

    }
}
