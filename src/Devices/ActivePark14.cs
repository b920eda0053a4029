/*
 * Configures one kind of device for the parameter tool. The constructor assigns each parameter ID
 * to one of two parameter pages and hands the database metadata to the DeviceBase helpers. It then
 * builds the parameter, log, EEprom and test pages along with the bus command sets they use.
 * GetPages turns those pages into a DevicePage list, enabling load, store and reset buttons from
 * the command sets, and ReadParameters adjusts sizes, ranges and column placement on the first two
 * entries of such a list. WriteParameters converts each edited value into the bytes sent to the
 * device by reversing, digit-combining or passing them through, and for some IDs queues extra
 * hidden-parameter writes with bits cleared or set. Password, firmware update, write delay and CAN
 * retry queries return fixed values.
 */
using static PRG007_V3.GuiManager;
using static PRG007_V3.MtBusCmd;
using static PRG007_V3.SqlLiteManager;
using System;
using System.Collections.Generic;
using System.Linq;
using static PRG007_V3.MtBusCmd.MtBusCommands;


namespace PRG007_V3.Devices
{
    /// <summary>
    /// Holds this device's ID tables, value corrections and write conversions; page storage and
    /// page building come from DeviceBase members such as Init, AssembleDBData, CreateEEpages and
    /// CreateParametersPages.
    /// </summary>
    class ActivePark14 : DeviceBase, InterfaceDevice
    {
        #region Device commands strucure

        /// <summary>
        /// GetPages picks the command set by page kind: _Command_EEprom for EEprom pages,
        /// _Command_Log for log pages and _Command_Parameter for every other parameter page. All
        /// three are assigned while the constructor builds the pages.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;
        #endregion

        #region Local data


        /// <summary>
        /// GetWriteDelay returns this value unchanged, so callers get 0 ms between consecutive
        /// writes.
        /// </summary>
        private int _DelayBetweenEachWrite = 0;
        /// <summary>
        /// Passed to base.Init as the page count. CreateParametersPages must build exactly this
        /// many page templates or it throws, so it has to change together with the templates and
        /// the pg values in the constructor.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;
        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// GetPages sets both MaxLog and MaxReg of every log page to this value.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// Replaced with the canData argument each time ReadParameters runs.
        /// </summary>
        private SpecialCanManager _CanData;

        /// <summary>
        /// ID of the sensitivity row. ReadParameters limits it to one digit in 0–9, and
        /// WriteParameters sends it through Manage_SystemSensibility.
        /// </summary>
        private byte _SensSys_IDX = 172;
        private byte _HiddenVal_SensSys_opt1_IDX = 221;

        /// <summary>
        /// The four offset IDs _OffA_IDX to _OffD_IDX are 175, 178, 181 and 184, three apart. The
        /// offset loop in ReadParameters reaches exactly these by stepping from 175 by 3 while i
        /// &lt;= 10, so changing one ID here means changing that loop too.
        /// </summary>
        private byte _HiddenVal_OffA_opt1_IDX = 173;
        private byte _OffA_IDX = 175;
        private byte _HiddenVal_OffB_opt1_IDX = 176;
        private byte _OffB_IDX = 178;
        private byte _HiddenVal_OffC_opt1_IDX = 179;
        private byte _OffC_IDX = 181;
        private byte _HiddenVal_OffD_opt1_IDX = 182;
        private byte _OffD_IDX = 184;
        /// <summary>
        /// _EnableSpkDynamic_IDX (202) is the one dynamic-speaker ID that WriteParameters sends to
        /// Manage_DynamicSpkr, where its first hidden parameter receives the inverse of the visible
        /// bit.
        /// </summary>
        private byte _HiddenVal_EnableSpkDynamic_opt1_IDX = 203;
        private byte _EnableSpkDynamic_IDX = 202;
        private byte _HiddenVal_DisableSpkDynamic_opt1_IDX = 205;
        private byte _DisableSpkDynamic_IDX = 204;
        /// <summary>
        /// _VolBuzzer_IDX (186) is limited to 1–7 by ReadParameters and written through
        /// Manage_VolBuzzer.
        /// </summary>
        private byte _HiddenVal_VolBuzzer_opt1_IDX = 185;
        private byte _VolBuzzer_IDX = 186;

        #endregion

        private List<int> _DisabledParameterIDs;

        #region Specified pages management
        /// <summary>
        /// Maps a parameter ID to page 1 or 2 and is handed to the base builder by
        /// CreateParametersPages. The numbers are 1-based while ReadParameters indexes the page
        /// list from 0: IDs 190–197 are on page 1 and corrected in pages[0], and IDs 210–217 are on
        /// page 2 and corrected in pages[1].
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;
        /// <summary>
        /// Looked up by parameter ID in the non-202 branch of Manage_DynamicSpkr, which uses the
        /// first entry of the stored list.
        /// </summary>
        private Dictionary<int, List<DeviceParameterInfo>> _HiddenParameters;
        #endregion

        public event EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Costructor of the class
        /// </summary>
        public ActivePark14(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            _DisabledParameterIDs = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();
            _HiddenParameters = new Dictionary<int, List<DeviceParameterInfo>>();

            // Each ID may be listed only once, because Dictionary.Add throws ArgumentException on
            // a duplicate key and that would fail the constructor.
            int pg = 1;
            _AssignParameterToPages.Add(171, pg);
            _AssignParameterToPages.Add(172, pg);
            _AssignParameterToPages.Add(221, pg);
            _AssignParameterToPages.Add(173, pg);
            _AssignParameterToPages.Add(260, pg);
            _AssignParameterToPages.Add(175, pg);
            _AssignParameterToPages.Add(176, pg);
            _AssignParameterToPages.Add(261, pg);
            _AssignParameterToPages.Add(178, pg);
            _AssignParameterToPages.Add(179, pg);
            _AssignParameterToPages.Add(262, pg);
            _AssignParameterToPages.Add(181, pg);
            _AssignParameterToPages.Add(182, pg);
            _AssignParameterToPages.Add(263, pg);
            _AssignParameterToPages.Add(184, pg);
            _AssignParameterToPages.Add(185, pg);
            _AssignParameterToPages.Add(186, pg);
            _AssignParameterToPages.Add(187, pg);
            _AssignParameterToPages.Add(188, pg);
            _AssignParameterToPages.Add(189, pg);
            _AssignParameterToPages.Add(222, pg);
            _AssignParameterToPages.Add(190, pg);
            _AssignParameterToPages.Add(191, pg);
            _AssignParameterToPages.Add(192, pg);
            _AssignParameterToPages.Add(193, pg);
            _AssignParameterToPages.Add(194, pg);
            _AssignParameterToPages.Add(195, pg);
            _AssignParameterToPages.Add(196, pg);
            _AssignParameterToPages.Add(197, pg);

            // IDs from here on go to the second parameter page, which ReadParameters reaches as
            // pages[1].
            pg = 2;
            _AssignParameterToPages.Add(198, pg);
            _AssignParameterToPages.Add(199, pg);
            _AssignParameterToPages.Add(200, pg);
            _AssignParameterToPages.Add(201, pg);
            _AssignParameterToPages.Add(202, pg);
            _AssignParameterToPages.Add(203, pg);
            _AssignParameterToPages.Add(206, pg);
            _AssignParameterToPages.Add(207, pg);
            _AssignParameterToPages.Add(208, pg);
            _AssignParameterToPages.Add(209, pg);
            _AssignParameterToPages.Add(210, pg);
            _AssignParameterToPages.Add(211, pg);
            _AssignParameterToPages.Add(212, pg);
            _AssignParameterToPages.Add(213, pg);
            _AssignParameterToPages.Add(214, pg);
            _AssignParameterToPages.Add(215, pg);
            _AssignParameterToPages.Add(216, pg);
            _AssignParameterToPages.Add(217, pg);
            _AssignParameterToPages.Add(218, pg);
            _AssignParameterToPages.Add(219, pg);
            _AssignParameterToPages.Add(223, pg);
            _AssignParameterToPages.Add(224, pg);
            _AssignParameterToPages.Add(220, pg);

            // The base receives the per-panel limit and the two-page count before the metadata is
            // parsed and the pages are built.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            // ExistExternModule receives a by-value copy of the bool _ExistModule, which is false
            // here.
            DeviceCommands command_EEprom = new DeviceCommands
            {
                ReadPage = Device_EEpromBlockRead_ID_13,
                WritePage = Device_EEpromBlockWrite_ID_14,
                ResetPage = No_Command,
                CanReadCfg_ActualSlotCfg = Device_Can_ActualSlot_Cfg_9,
                CanReadCfg_AllSlotCfg = No_Command,
                CanSlotInfo = Device_Can_SlotId_Info_12,
                CanSlotSetup = Device_Can_NewSlotSetup_15,
                ExistExternModule = _ExistModule
            };
            // WritePage is No_Command in this set, so GetPages leaves the Store button disabled on
            // pages that use it.
            DeviceCommands command_Param = new DeviceCommands
            {
                ReadPage = Device_EEreadLog_ID_121,
                WritePage = No_Command,
                ResetPage = Device_EEclearLog_ID_121,
                ResetPage_protected = Device_EEclearReg_ID_121
            };

            CreateEEpages(command_EEprom);
            // Argument order matters: the first argument becomes _Command_Parameter and the second
            // _Command_Log. Here ordinary parameter pages therefore receive the EEprom command
            // set, and log pages receive command_Param.
            CreateParametersPages(command_EEprom, command_Param);
            CreateTestPages();
        }

        /// <summary>
        /// Method to check is device is password protected
        /// </summary>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Method to get the unlock device password
        /// </summary>
        public byte[] GetPassword()
        {
            // A zero-length array rather than null, so callers can read Length directly.
            byte[] password = new byte[0];
            return password;
        }

        /// <summary>
        /// Flag to check if device has update firmware enabled
        /// </summary>
        public bool IsFwUpdateSupported
        {
            get { return _IsFwUpdateSupported; }
        }

        public bool ExistModule
        {
            get { return _ExistModule; }
        }

        /// <summary>
        /// method to get the write delay in ms time between consecutive writes
        /// 
        /// </summary>
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;

        }
        public int GetCanRetryDelay()
        {
            return 0;
        }


        /// <summary>
        /// Leaves the pages untouched.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            // cannot be done for this device, data stored to file is not ordered
        }

        /// <summary>
        /// Method to parse the parameters read from device in background to create parametr description
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages,
            SpecialCanManager canData)
        {
            // One parInfo is reused for every Get/Set pair below. Each correction reads an entry
            // by ID, overwrites Size and the text-box limits and mode, and stores it back with
            // SetParameterInfo.
            DeviceParameterInfo parInfo = new DeviceParameterInfo();
            int idx;
            int pagIdx;

            // This call and the rest of the method index pages[0] and pages[1] directly, so the
            // list must start with the two parameter pages, as it does when built by GetPages.
            OrderPageManager(ref pages);

            // correzione ottavo canale CAN
            pagIdx = 0;
            // IDs 190–197 become three-byte decimal fields limited to 0–170. WriteParameters later
            // folds Value[0..2] into one byte as hundreds, tens and units, e.g. 1, 7, 0 give 170.
            idx = 190;
            for (int i = 0; i < 8; i++)
            {
                int par = idx + i;
                pages[pagIdx].ParPage.GetParameterInfo(par, ref parInfo);
                parInfo.Size = 3;
                parInfo.GuiInfo.TxtBox_MaxVal = 170;
                parInfo.GuiInfo.TxtBox_MinVal = 0;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(par, parInfo);
            }

            // correzione sensibilità
            pages[pagIdx].ParPage.GetParameterInfo(_SensSys_IDX, ref parInfo);
            // Applied only when the lookup yields an entry with a nonzero Id. The 190–197 loop
            // above updates its IDs without this check.
            if (parInfo.Id != 0)
            {
                parInfo.Size = 1;
                parInfo.GuiInfo.TxtBox_MaxVal = 9;
                parInfo.GuiInfo.TxtBox_MinVal = 0;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(_SensSys_IDX, parInfo);
            }

            // correzione volume buzzer
            pages[pagIdx].ParPage.GetParameterInfo(_VolBuzzer_IDX, ref parInfo);
            if (parInfo.Id != 0)
            {
                parInfo.Size = 1;
                parInfo.GuiInfo.TxtBox_MaxVal = 7;
                parInfo.GuiInfo.TxtBox_MinVal = 1;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(_VolBuzzer_IDX, parInfo);
            }

            // offset first page
            idx = 175;
            // i takes 0, 3, 6 and 9, giving IDs 175, 178, 181 and 184. Each becomes a two-byte
            // field limited to 20–90, which Manage_ChannelsOffset later folds into one byte as
            // tens and units.
            for (int i = 0; i <= 10; i = i + 3)
            {
                int par = idx + i;
                pages[pagIdx].ParPage.GetParameterInfo(par, ref parInfo);
                parInfo.Size = 2;
                parInfo.GuiInfo.TxtBox_MaxVal = 90;
                parInfo.GuiInfo.TxtBox_MinVal = 20;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(par, parInfo);
            }


            // The remaining corrections target the second parameter page.
            pagIdx = 1;
            // correzione canali can
            idx = 210;
            // IDs 210–217 become two-byte fields limited to 0–80. WriteParameters folds them into
            // one byte, e.g. 8, 0 give 80.
            for (int i = 0; i < 8; i++)
            {
                int par = idx + i;
                pages[pagIdx].ParPage.GetParameterInfo(par, ref parInfo);
                parInfo.Size = 2;
                parInfo.GuiInfo.TxtBox_MaxVal = 80;
                parInfo.GuiInfo.TxtBox_MinVal = 0;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(par, parInfo);
            }

            // correzione tempo anti-collisione
            pages[pagIdx].ParPage.GetParameterInfo(201, ref parInfo);
            // ID 201 becomes a two-byte field limited to 5–50, also written as Value[0] * 10 +
            // Value[1].
            if (parInfo.Id != 0)
            {
                parInfo.Size = 2;
                parInfo.GuiInfo.TxtBox_MaxVal = 50;
                parInfo.GuiInfo.TxtBox_MinVal = 5;
                parInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pages[pagIdx].ParPage.SetParameterInfo(201, parInfo);
            }


            _CanData = canData;
            // Returns the same list reference it received.
            return pages;
        }

        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos,
            List<DevicePage> pages,
            ref List<DeviceParameterInfo> parToModify)
        {
            // No real-time updates for this device: parToModify is left as is and false is
            // returned.
            bool retVal = false;

            return retVal;
        }


        public WriteOpType WriteParameters(ref WriteData writeParameter,
             ref List<ParameterRowDescriptor> hiddenParameters)
        {
            // Stays WRITE_TYPE_NONE in every branch. The real output of this method is
            // writeParameter.MsgToSend plus any entries appended to hiddenParameters.
            WriteOpType writeOp = WriteOpType.WRITE_TYPE_NONE;

            // Sized to the full edited value. The one-byte branches either replace this array or
            // fill only index 0, leaving any further bytes zero.
            byte[] parToWrite = new byte[writeParameter.ModifiedparameterData.Value.Length];
            // IDs are checked in this order before the control type is. An ID matched here never
            // reaches the text-box or byte-reversal branches.
            if (writeParameter.ModifiedparameterData.Id == _SensSys_IDX)
            {
                parToWrite = Manage_SystemSensibility(writeParameter, hiddenParameters);
            }
            else if (writeParameter.ModifiedparameterData.Id == _OffA_IDX ||
                    writeParameter.ModifiedparameterData.Id == _OffB_IDX ||
                    writeParameter.ModifiedparameterData.Id == _OffC_IDX ||
                    writeParameter.ModifiedparameterData.Id == _OffD_IDX)
            {
                parToWrite = Manage_ChannelsOffset(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if (writeParameter.ModifiedparameterData.Id == _VolBuzzer_IDX)
            {
                parToWrite = Manage_VolBuzzer(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if (writeParameter.ModifiedparameterData.Id >= 190 && writeParameter.ModifiedparameterData.Id <= 197)
            {
                // correzione canali can
                writeParameter.ModifiedparameterData.Size = 1;
                // Treats Value[0..2] as hundreds, tens and units, e.g. 1, 2, 5 give 125.
                // ReadParameters caps these rows at 170, which keeps the sum within a byte.
                parToWrite[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 100 +
                    writeParameter.ModifiedparameterData.Value[1] * 10 +
                    writeParameter.ModifiedparameterData.Value[2]);
            }
            else if (writeParameter.ModifiedparameterData.Id == _EnableSpkDynamic_IDX)
            {
                parToWrite = Manage_DynamicSpkr(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if (writeParameter.ModifiedparameterData.Id == 201 ||
                writeParameter.ModifiedparameterData.Id == 210 ||
                writeParameter.ModifiedparameterData.Id == 211 ||
                writeParameter.ModifiedparameterData.Id == 212 ||
                writeParameter.ModifiedparameterData.Id == 213 ||
                writeParameter.ModifiedparameterData.Id == 214 ||
                writeParameter.ModifiedparameterData.Id == 215 ||
                writeParameter.ModifiedparameterData.Id == 216 ||
                writeParameter.ModifiedparameterData.Id == 217)
            {
                // correzione offset e t.max. anti-collisione
                writeParameter.ModifiedparameterData.Size = 1;
                // Tens and units, e.g. 4, 5 give 45. Size has just been set to 1 through the ref
                // parameter, so the caller sees a one-byte value.
                parToWrite[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 +
                   writeParameter.ModifiedparameterData.Value[1]);
            }
            else if (writeParameter.ModifiedparameterData.Id == 223 || writeParameter.ModifiedparameterData.Id == 224)
            {
                // priorità canali per i castori
                parToWrite = writeParameter.ModifiedparameterData.Value;
            }
            else if (writeParameter.ModifiedparameterData.Type == ControlType.ROW_TEXT_BOX)
            {
                // Text-box values are sent in the order they were entered, without reversal.
                parToWrite = writeParameter.ModifiedparameterData.Value;

            }
            else
            {
                // reversing for device
                int j = writeParameter.ModifiedparameterData.Size - 1;
                // Copies the first Size bytes of Value in reverse order, e.g. Size 2 with Value
                // {0x12, 0x34} gives {0x34, 0x12}. Size must not exceed Value.Length, or the index
                // goes out of range.
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    parToWrite[i] = writeParameter.ModifiedparameterData.Value[j--];
            }
            // Every branch ends here, so the converted bytes always replace MsgToSend.
            writeParameter.MsgToSend = parToWrite;
            return writeOp;

        }




        /// <summary>
        /// Builds the list in a fixed order: all parameter pages, then EEprom pages, then test
        /// pages. ReadParameters depends on the first two entries being parameter pages.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> Pages = new List<DevicePage>();
            Dictionary<int, ParametersPage> parameterPages = ParameterPages;
            Dictionary<int, EEpromPage> eePages = EEpromPages;
            Dictionary<int, TestModePage> testPages = TestPages;

            // Each dictionary is read by key 0 to Count-1, so the base must store each kind of
            // page under contiguous keys starting at 0. A gap would throw KeyNotFoundException.
            for (int i = 0; i < parameterPages.Count; i++)
            {
                DevicePage tmp = new DevicePage();
                tmp.ParPage = parameterPages[i];
                
                if (tmp.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    // Log pages start with empty log and register buffers, with MaxLog and MaxReg
                    // both set to _MaxLogNumber (16).
                    tmp.ParPage.Logs.RowLogData = new List<byte[]>();
                    tmp.ParPage.Logs.RowRegData = new List<byte[]>();
                    tmp.ParPage.Logs.MaxLog = _MaxLogNumber;
                    tmp.ParPage.Logs.MaxReg = _MaxLogNumber;
                    tmp.Commands = _Command_Log;
                }
                else tmp.Commands = _Command_Parameter;

                // A button is enabled only when the page's command set has a real command for it.
                // Flags are never cleared here, so a flag that is already true stays true.
                if (tmp.Commands.ReadPage != No_Command) tmp.ParPage.EnableLoad = true;
                if (tmp.Commands.WritePage != No_Command) tmp.ParPage.EnableStore = true;
                if (tmp.Commands.ResetPage != No_Command) tmp.ParPage.EnableReset = true;
                if (tmp.Commands.ResetPage_protected != No_Command) tmp.ParPage.EnableReset_Special = true;

                Pages.Add(tmp);
            }
            for (int i = 0; i < eePages.Count; i++)
            {
                EEpromPage page = eePages[i];
                DevicePage tmp = new DevicePage();
                tmp.EePage = page;
                tmp.Commands = _Command_EEprom;

                // EEprom button flags follow _Command_EEprom. Its ResetPage is No_Command as built
                // by the constructor, so EnableReset is left untouched.
                if (_Command_EEprom.ReadPage != No_Command) tmp.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != No_Command) tmp.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != No_Command) tmp.EePage.GuiButtonsState.EnableReset = true;
                Pages.Add(tmp);
            }

            for (int i = 0; i < testPages.Count; i++)
            {
                DevicePage tmp = new DevicePage();
                // Test pages carry no command set.
                tmp.TestPage = testPages[i];
                Pages.Add(tmp);
            }
            return Pages;
        }

        #region Private methods
        /// <summary>
        /// Method to Initialize device
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            // Receives maxParametersPerPanel and _MaxSuportedParameterPages from the constructor,
            // in that order.
            base.Init(maxParameter, maxparameterPerPg);

        }

        /// <summary>
        /// Private method used to store in busines logic layer the DB params descriptions
        /// </summary>
        private void ParseMetaData(Dictionary<int, DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> parameters = new Dictionary<int, DeviceParameterInfo>();

            // AssembleDBData receives the metadata together with an empty dictionary that exists
            // only for this call.
            AssembleDBData(metaData, parameters);

        }
        /// <summary>
        /// Set column for parameter display
        /// </summary>
        private void OrderPageManager(ref List<DevicePage> pages)
        {
            DeviceParameterInfo parInfo;
            // Col2 switches on at a marker ID and is never reset, so it carries over from page 0
            // to page 1.
            bool Col2 = false;

            if (pages[0].ParPage.Parameters.Count > 0)
            {
                for (int i = 0; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    parInfo = pages[0].ParPage.Parameters[i];
                    // Every parameter from Id 194 onward in list order, 194 included, moves to the
                    // second column; entries before it stay in the first.
                    if (parInfo.Id == 194) Col2 = true;
                    if (Col2)
                    {
                        parInfo.GuiInfo.DisplayOnSecondColumn = true;
                        // The modified item is stored back at index i so the list holds the
                        // change.
                        pages[0].ParPage.Parameters[i] = parInfo;
                    }
                }
            }
            // pages[1] is read without checking the length of pages, so the list must hold at
            // least two entries.
            if (pages[1].ParPage.Parameters.Count > 0)
            {
                // Starts at index 16, so the first 16 parameters of page 1 always stay in the
                // first column. If Id 194 was found on page 0, Col2 is already true and every
                // entry from index 16 moves; otherwise the switch happens at Id 213.
                for (int i = 16; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    parInfo = pages[1].ParPage.Parameters[i];
                    if (parInfo.Id == 213) Col2 = true;
                    if (Col2)
                    {
                        parInfo.GuiInfo.DisplayOnSecondColumn = true;
                        pages[1].ParPage.Parameters[i] = parInfo;
                    }
                }
            }
        }

        /// <summary>
        /// Method that creates EEprom page
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            // Create EEprom pages
            List<EEpgToBuild> eePgToBuild = new List<EEpgToBuild>();
            EEpgToBuild ee = new EEpgToBuild();

            ee.Name = "EEprom";
            ee.IsEditable = true;
            ee.RowByteSize = 16; // 8x16 bit for easier configuration
            ee.RowsPerPage = 16; // number of user cfg parameters in 4021 1k 32k
            // One page of 16 rows of 16 bytes, 256 bytes in total, starting at address 0.
            ee.TotPage = 1;
            ee.StartAddress = 0;
            eePgToBuild.Add(ee);

            // The List argument selects the base overload; this method is the DeviceCommands
            // overload.
            CreateEEpages(eePgToBuild);

            // Stored once the pages exist; GetPages attaches it to each EEprom page.
            _Command_EEprom = command_EEprom;
        }
        /// <summary>
        /// Method that creates parameters pages
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            // Create Parameters pages
            List<ParameterPgToBuild> parPgToBuild = new List<ParameterPgToBuild>();
            // The same template is added twice, giving two identical "Parametri" entries. Which
            // page each parameter goes to comes from _AssignParameterToPages, passed along with
            // them.
            ParameterPgToBuild par = new ParameterPgToBuild();

            par.Name = "Parametri";
            par.Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            parPgToBuild.Add(par);
            par.Name = "Parametri";
            par.Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            parPgToBuild.Add(par);
            // With two Add calls and _MaxSuportedParameterPages = 2, this check passes. Adding a
            // template without raising that field, or the reverse, makes the constructor throw.
            if (parPgToBuild.Count == _MaxSuportedParameterPages)
            {
                CreateParametersPages(parPgToBuild, _AssignParameterToPages);
            }
            else throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            // Assigned in parameter order: _Command_Parameter from the first argument and
            // _Command_Log from the second.
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        private byte[] Manage_SystemSensibility(WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters)
        {
            // Always one byte: the first edited byte is sent unchanged, and Size is not changed
            // here.
            byte[] parToWrite = new byte[1];

            parToWrite[0] = writeParameter.ModifiedparameterData.Value[0];

            // When the row has hidden parameters, the first one is queued with its BitMask bits
            // cleared in its first byte, e.g. value 0xFF with mask 0x04 gives 0xFB. A hidden entry
            // with an empty value is skipped.
            if (writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
            {
                // Manage 4029 cutoff type
                ParameterRowDescriptor parInfo = new ParameterRowDescriptor();

                HiddenRowParameter hiddenPar4029 = writeParameter.ModifiedparameterData.HiddenParameters[0];
                if (hiddenPar4029.Value.Length > 0)
                {
                    parInfo.Address = hiddenPar4029.Address;
                    parInfo.Id = hiddenPar4029.Id;
                    parInfo.Size = hiddenPar4029.Size;
                    parInfo.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    // Assigning the array shares it, so the &= below also changes
                    // hiddenPar4029.Value itself.
                    parInfo.Value = hiddenPar4029.Value;
                    var negMask = (byte)(~hiddenPar4029.BitMask);
                    parInfo.Value[0] &= negMask;

                    // The list reference belongs to the caller, so the queued hidden write reaches
                    // WriteParameters' caller even though the list is not passed by ref here.
                    hiddenParameters.Add(parInfo);
                }

            }
            return parToWrite;
        }

        private byte[] Manage_ChannelsOffset(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)

        {
            // correzione offset delle varie velocità
            writeParameter.ModifiedparameterData.Size = 1;
            byte[] parToWrite = new byte[1];

            // Tens and units from Value[0] and Value[1], e.g. 3, 5 give 35. ReadParameters limits
            // these rows to 20–90.
            parToWrite[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 +
                writeParameter.ModifiedparameterData.Value[1]);
            // If any hidden parameters are present there must be at least two: index 0 is queued
            // with its BitMask bits cleared, and index 1 is read unconditionally.
            if (writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
            {
                // correzione selettore mono bi
                ParameterRowDescriptor parInfo = new ParameterRowDescriptor();
                ParameterRowDescriptor parInfo2 = new ParameterRowDescriptor();
                HiddenRowParameter hiddenPar290 = writeParameter.ModifiedparameterData.HiddenParameters[0];

                parInfo.Address = hiddenPar290.Address;
                parInfo.Id = hiddenPar290.Id;
                parInfo.Size = hiddenPar290.Size;
                parInfo.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                // Shares the array, so clearing the bits also changes hiddenPar290.Value.
                parInfo.Value = hiddenPar290.Value;
                var negMask = (byte)(~hiddenPar290.BitMask);
                parInfo.Value[0] &= negMask;

                hiddenParameters.Add(parInfo);
                HiddenRowParameter hiddenPar20 = writeParameter.ModifiedparameterData.HiddenParameters[1];
                // The second hidden entry is queued only when its first byte differs from 20. The
                // queued value is a fresh zero-filled array of its Size with 20 in byte 0, e.g.
                // Size 2 gives {20, 0}.
                if (hiddenPar20.Value[0] != 20)
                {
                    parInfo2.Address = hiddenPar20.Address;
                    parInfo2.Id = hiddenPar20.Id;
                    parInfo2.Size = hiddenPar20.Size;
                    parInfo2.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    parInfo2.Value = new byte[hiddenPar20.Size];
                    parInfo2.Value[0] = 20;    // Offset d2 ed OffsetD3 predefiniti è 20.

                    hiddenParameters.Add(parInfo2);
                }


            }
            return parToWrite;
        }
        private byte[] Manage_VolBuzzer(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)
        {

            // Size is forced to 1, and only the first edited byte is sent.
            writeParameter.ModifiedparameterData.Size = 1;
            byte[] parToWrite = new byte[1];

            parToWrite[0] = writeParameter.ModifiedparameterData.Value[0];
            // The first hidden entry, if it has data, is queued with its BitMask bits cleared,
            // e.g. 0x0F with mask 0x08 gives 0x07. Its array is shared, so hiddenPar292.Value
            // changes too.
            if (writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
            {
                // correzione mute 
                ParameterRowDescriptor parInfo = new ParameterRowDescriptor();

                HiddenRowParameter hiddenPar292 = writeParameter.ModifiedparameterData.HiddenParameters[0];

                if (hiddenPar292.Value.Length > 0)
                {
                    parInfo.Address = hiddenPar292.Address;
                    parInfo.Id = hiddenPar292.Id;
                    parInfo.Size = hiddenPar292.Size;
                    parInfo.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    parInfo.Value = hiddenPar292.Value;
                    var negMask = (byte)(~hiddenPar292.BitMask);
                    parInfo.Value[0] &= negMask;

                    hiddenParameters.Add(parInfo);
                }
            }

            return parToWrite;
        }

        private byte[] Manage_DynamicSpkr(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)
        {

            writeParameter.ModifiedparameterData.Size = 1;
            byte[] parToWrite = new byte[1];

            parToWrite[0] = writeParameter.ModifiedparameterData.Value[0];
            // For ID 202 the hidden bits become the inverse of the visible bit. If the sent byte
            // has any of the row's BitMask bits set, the hidden mask bits are cleared; otherwise
            // they are set. For example, with a visible mask of 0x01, byte 0x01 clears the hidden
            // bits and byte 0x00 sets them.
            if (parToManage == _EnableSpkDynamic_IDX)
            {
                if (writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
                {
                    // correzione mute 
                    ParameterRowDescriptor parInfo = new ParameterRowDescriptor();

                    HiddenRowParameter hiddenPar293 = writeParameter.ModifiedparameterData.HiddenParameters[0];

                    if (hiddenPar293.Value.Length > 0)
                    {
                        parInfo.Address = hiddenPar293.Address;
                        parInfo.Id = hiddenPar293.Id;
                        parInfo.Size = hiddenPar293.Size;
                        parInfo.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                        // Shared array: the &= or |= below also changes hiddenPar293.Value.
                        parInfo.Value = hiddenPar293.Value;


                        if ((parToWrite[0] & writeParameter.ModifiedparameterData.BitMask) > 0)
                        {
                            var negMask = (byte)(~hiddenPar293.BitMask);
                            parInfo.Value[0] &= negMask;
                        }
                        else
                        {
                            parInfo.Value[0] |= (byte)hiddenPar293.BitMask;
                        }

                        hiddenParameters.Add(parInfo);
                    }
                }
            }
            else
            {
                // For any other ID the hidden parameter comes from _HiddenParameters, whose list
                // must hold at least one entry. It is queued as a zero-filled array of its Size
                // with only its BitMask bits set in byte 0, e.g. mask 0x02 with Size 1 gives
                // {0x02}.
                if (_HiddenParameters.ContainsKey(parToManage))
                {
                    // Hidden parameters present
                    ParameterRowDescriptor parInfo = new ParameterRowDescriptor();

                    DeviceParameterInfo hiddenPar293 = _HiddenParameters[parToManage][0];

                    parInfo.Address = hiddenPar293.Address;
                    parInfo.Id = hiddenPar293.Id;
                    parInfo.Size = hiddenPar293.Size;
                    parInfo.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    parInfo.Value = new byte[hiddenPar293.Size];
                    parInfo.Value[0] |= (byte)hiddenPar293.BitMask;


                    hiddenParameters.Add(parInfo);
                }

            }
            // Both branches return the visible byte unchanged; only the queued hidden entries
            // differ.
            return parToWrite;
        }
        #endregion
    }
}
