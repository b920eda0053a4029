/*
 * Describes one device model for the configuration tool. It builds two parameter pages, one EEPROM
 * page and the test pages. It then adapts the parameters read from the device for display, and
 * turns edited values back into the bytes sent to the device. The constructor fills the id-to-page
 * table before creating the pages, because page creation receives that table. ReadParameters first
 * moves late rows to a second column, then sets sizes, limits and decimal mode for fields edited
 * as digits. WriteParameters reverses that digit split for each parameter id and may queue extra
 * hidden rows, while GetPages pairs each built page with the command set that decides which load,
 * store and reset buttons are enabled.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Collections.Generic;

using static PRG007_V3.MtBusCmd;
using static PRG007_V3.GuiManager;
using static PRG007_V3.SqlLiteManager;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// Device type whose pages, commands and value encodings are all fixed in this class, on top of
    /// the shared page handling of DeviceBase.
    /// </summary>
    class ActiveParkPlus : DeviceBase, InterfaceDevice
    {
        public event EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Returned by GetWriteDelay; 0 asks for no pause between successive writes.
        /// </summary>
        private int _DelayBetweenEachWrite = 0;
        /// <summary>
        /// Number of parameter pages. It is passed to Init, and CreateParametersPages throws unless
        /// exactly this many page configurations are built.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;

        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;

        

        /// <summary>
        /// Used as both the log capacity and the register capacity of every log page in GetPages.
        /// </summary>
        private byte _MaxLogNumber = 16;



        //QUESTI SONO ID
        private byte _SensSys_IDX = 227;
            
        /// <summary>
        /// Channel offsets A to D sit three ids apart (0xaf, 0xb2, 0xb5, 0xb8). ReadParameters
        /// walks the same ids with a step of 3, and WriteParameters routes all four to
        /// Manage_ChannelsOffset.
        /// </summary>
        private byte _OffA_IDX = 0xaf;
        private byte _OffB_IDX = 0xb2;
        private byte _OffC_IDX = 0xb5;
        private byte _OffD_IDX = 0xb8;

        /// <summary>
        /// The row whose own bit decides whether Manage_DynamicSpkr sets or clears the bits of its
        /// hidden row.
        /// </summary>
        private byte _EnableSpkDynamic_IDX = 0xca;
        /// <summary>
        /// 0xe5, limited to 1..7 by ReadParameters and encoded by Manage_VolBuzzer.
        /// </summary>
        private byte _VolBuzzer_IDX = 0xe5;

        /// <summary>
        /// Command sets kept for GetPages. They are assigned by CreateEEpages and
        /// CreateParametersPages during construction, so GetPages relies on the constructor having
        /// run to its end.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;

        /// <summary>
        /// Replaced at the end of each ReadParameters call with the CAN data passed in.
        /// </summary>
        private SpecialCanManager _CanData;

        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Maps a parameter id to the page number it belongs to. It must be complete before
        /// CreateParametersPages receives it.
        /// </summary>
        private Dictionary<int,int> _AssignParameterToPages;

        /// <summary>
        /// Order matters here: the id table is filled first, then Init and ParseMetaData run, and
        /// only then are pages built from the table and the command sets. A duplicate id in the
        /// table would make Dictionary.Add throw.
        /// </summary>
        public ActiveParkPlus(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            //Parameters commands
            _DisabledParameterIDs = new List<int>();

            _AssignParameterToPages = new Dictionary<int, int>();

            // Ids in this first group are the ones ReadParameters and OrderPageManager look up in
            // pages[0]; ids in group 0x2 are looked up in pages[1].
            int pageId = 0x1;

            //ACTIVE PARK PLUS
            _AssignParameterToPages.Add(225, pageId);
            // 227 is _SensSys_IDX (0xe3), so the sensitivity row is placed with the first group.
            _AssignParameterToPages.Add(227, pageId);
            _AssignParameterToPages.Add(228, pageId);
            _AssignParameterToPages.Add(173, pageId);
            _AssignParameterToPages.Add(260, pageId);
            _AssignParameterToPages.Add(175, pageId);
            _AssignParameterToPages.Add(176, pageId);
            _AssignParameterToPages.Add(261, pageId);
            _AssignParameterToPages.Add(178, pageId);
            _AssignParameterToPages.Add(179, pageId);
            _AssignParameterToPages.Add(262, pageId);
            _AssignParameterToPages.Add(181, pageId);
            _AssignParameterToPages.Add(182, pageId);
            _AssignParameterToPages.Add(263, pageId);
            _AssignParameterToPages.Add(184, pageId);
            _AssignParameterToPages.Add(230, pageId);
            _AssignParameterToPages.Add(229, pageId);
            _AssignParameterToPages.Add(187, pageId);
            _AssignParameterToPages.Add(188, pageId);
            _AssignParameterToPages.Add(189, pageId);
            _AssignParameterToPages.Add(222, pageId);
            _AssignParameterToPages.Add(190, pageId);
            _AssignParameterToPages.Add(191, pageId);
            _AssignParameterToPages.Add(192, pageId);
            _AssignParameterToPages.Add(193, pageId);
            _AssignParameterToPages.Add(194, pageId);
            _AssignParameterToPages.Add(195, pageId);
            _AssignParameterToPages.Add(196, pageId);
            _AssignParameterToPages.Add(197, pageId);
            _AssignParameterToPages.Add(198, pageId);
            _AssignParameterToPages.Add(199, pageId);
            _AssignParameterToPages.Add(200, pageId);
            _AssignParameterToPages.Add(201, pageId);
            _AssignParameterToPages.Add(202, pageId);
            _AssignParameterToPages.Add(203, pageId);

            ///ACTIVE PARK PLUS DGT
            pageId = 0x2;
            // The second group holds ids 0xd2..0xd9 (210..217), 0xdf, 0xe0 and 0xeb (235), which
            // ReadParameters and OrderPageManager handle through pages[1].
            _AssignParameterToPages.Add(231, pageId);
            _AssignParameterToPages.Add(232, pageId);
            _AssignParameterToPages.Add(208, pageId);
            _AssignParameterToPages.Add(209, pageId);
			_AssignParameterToPages.Add(210, pageId);
			_AssignParameterToPages.Add(211, pageId);
			_AssignParameterToPages.Add(212, pageId);
			_AssignParameterToPages.Add(213, pageId);
			_AssignParameterToPages.Add(214, pageId);
			_AssignParameterToPages.Add(215, pageId);
			_AssignParameterToPages.Add(216, pageId);
			_AssignParameterToPages.Add(217, pageId);
			_AssignParameterToPages.Add(218, pageId);
            _AssignParameterToPages.Add(219, pageId);
            _AssignParameterToPages.Add(223, pageId);
            _AssignParameterToPages.Add(224, pageId);
            _AssignParameterToPages.Add(233, pageId);
            _AssignParameterToPages.Add(234, pageId);
            _AssignParameterToPages.Add(235, pageId);

            // Passes the panel size and the page count of 2 to the base setup before any metadata
            // or page exists.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            ParseMetaData(parametersMetaData);

            // The EEPROM block read and write also act as load and store for the ordinary
            // parameter pages, because this same object is handed to CreateParametersPages below.
            // With ResetPage set to No_Command, those pages get no reset button.
            DeviceCommands commands_EEprom = new DeviceCommands
            {
                ReadPage = MtBusCommands.Device_EEpromBlockRead_ID_13,
                WritePage = MtBusCommands.Device_EEpromBlockWrite_ID_14,
                ResetPage = MtBusCommands.No_Command,
                CanReadCfg_ActualSlotCfg = MtBusCommands.Device_Can_ActualSlot_Cfg_9,
                CanReadCfg_AllSlotCfg = MtBusCommands.No_Command,
                CanSlotInfo = MtBusCommands.Device_Can_SlotId_Info_12,
                CanSlotSetup = MtBusCommands.Device_Can_NewSlotSetup_15,
                ExistExternModule = _ExistModule
            };

            // Log pages can be read and cleared, and have a separate protected clear, but are
            // never written because WritePage is No_Command.
            DeviceCommands commands_Param_Logs = new DeviceCommands
            {
                ReadPage = MtBusCommands.Device_EEreadLog_ID_121,
                WritePage = MtBusCommands.No_Command,
                ResetPage = MtBusCommands.Device_EEclearLog_ID_121,
                ResetPage_protected = MtBusCommands.Device_EEclearReg_ID_121
            };

         

            CreateEEpages(commands_EEprom);

            // The first argument becomes the command set of the ordinary parameter pages; the
            // second becomes that of the log pages.
            CreateParametersPages(commands_EEprom, commands_Param_Logs);

            CreateTestPages();
        }

        /// <summary>
        /// Reports false, so callers get no password request for this device.
        /// </summary>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Returns an empty array, consistent with IsPasswordActive reporting false.
        /// </summary>
        public byte[] GetPassword()
        {
            byte[] pwd = new byte[] { };
          
            return pwd;
        }

        public bool IsFwUpdateSupported => _IsFwUpdateSupported;

        public bool ExistModule => _ExistModule;

        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }

        public int GetCanRetryDelay()
        {
            return 0;
        }

        /// <summary>
        /// Leaves the pages exactly as passed in.
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
        }

        /// <summary>
        /// Runs on the pages after they are read. It reorders columns, then sets size, limits and
        /// decimal mode of the rows edited as digits, so that they match the splitting done in
        /// WriteParameters. pages[0] and pages[1] must exist. The list passed in is changed in
        /// place and is also returned.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages,SpecialCanManager canData)
        {
            // One buffer is reused for every lookup. Each GetParameterInfo overwrites it through
            // ref, and each SetParameterInfo stores the adjusted copy back under the same id.
            GuiManager.DeviceParameterInfo ParInfo = new DeviceParameterInfo();
            int parId;

            // Column flags are set before the limits below are applied.
            OrderPageManager(ref pages);

            #region Page 1 : parameterPage_1
            int firstIndex;
            int page = 1;

            //TEST SOFTWARE
            DevicePage pg = pages[page];
            pg.ParPage.GetParameterInfo(0xe0, ref ParInfo);

            firstIndex = 0xd2;
            // Ids 0xd2..0xd9 become two-digit decimal boxes limited to 0..80 (0x50), matching the
            // tens-and-units rebuild in WriteParameters; for example 7,5 is sent as 75.
            for (int i = 0; i < 8; i++)
            {
                parId = firstIndex + i;
                pg = pages[page];
                pg.ParPage.GetParameterInfo(parId, ref ParInfo);
                ParInfo.Size = 2;
                ParInfo.GuiInfo.TxtBox_MaxVal = 0x50;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x00;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[page];
                pg.ParPage.SetParameterInfo(parId, ParInfo);
            }

            pg = pages[page];
            pg.ParPage.GetParameterInfo(0xeb, ref ParInfo);
            // This row is skipped when the lookup leaves Id at 0 or returns no value bytes.
            if (ParInfo.Id != 0 && ParInfo.Value != null)
            {
                // Five digits with a maximum of 65534, so the number fits the two bytes that
                // WriteParameters builds.
                ParInfo.Size = 5;
                ParInfo.GuiInfo.TxtBox_MaxVal = 65534;
                ParInfo.GuiInfo.TxtBox_MinVal = 0;
                //next swap operation is needed because value is in little endian format
                byte tmp = ParInfo.Value[0];
                ParInfo.Value[0] = ParInfo.Value[1];
                ParInfo.Value[1] = tmp;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[page];
                pg.ParPage.SetParameterInfo(0xeb, ParInfo);
            }

            parId = 0xaf;
            // i takes the values 0, 3, 6 and 9, so the ids are 0xaf, 0xb2, 0xb5 and 0xb8. Each
            // becomes a two-digit box limited to 20..90 (0x14..0x5A).
            for (int i = 0; i < 11; i += 3)
            {
                int tmpId = parId + i;
                pg = pages[0];
                pg.ParPage.GetParameterInfo(tmpId, ref ParInfo);
                ParInfo.Size = 2;
                ParInfo.GuiInfo.TxtBox_MaxVal = 0x5A;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x14;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[0];
                pg.ParPage.SetParameterInfo(tmpId, ParInfo);
            }

            //FR
            firstIndex = 0xbe;
            // Ids 0xbe..0xc5 become three-digit boxes with a maximum of 170 (0xAA).
            // WriteParameters packs the digits into one byte (1,2,5 gives 125), and the limit
            // keeps the result below 256.
            for (int i = 0; i < 8; i++)
            {
                parId = firstIndex + i;
                pg = pages[0];
                pg.ParPage.GetParameterInfo(parId, ref ParInfo);
                ParInfo.Size = 3;
                ParInfo.GuiInfo.TxtBox_MaxVal = 0xAA;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x00;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[0];
                pg.ParPage.SetParameterInfo(parId, ParInfo);
            }

            //OUTPUT
            pg = pages[0];
            pg.ParPage.GetParameterInfo(0xc9, ref ParInfo);
            // Limited to 5..50 (0x05..0x32) as two digits, which WriteParameters packs as tens and
            // units.
            if (ParInfo.Id != 0)
            {
                ParInfo.Size = 2;
                ParInfo.GuiInfo.TxtBox_MaxVal = 0x32;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x05;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[0];
                pg.ParPage.SetParameterInfo(0xc9, ParInfo);
            }

            //// LIGTH
            pg = pages[0];
            pg.ParPage.GetParameterInfo(0xe3, ref ParInfo);
            if (ParInfo.Id != 0)
            {
                // 0xe3 is the sensitivity id. The 0..10 range is what Manage_SystemSensibility
                // expects when it packs two digits.
                ParInfo.Size = 2;
                ParInfo.GuiInfo.TxtBox_MaxVal = 0x0A;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x00;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[0];
                pg.ParPage.SetParameterInfo(0xe3, ParInfo);
            }

            /// BUZZER
            pg = pages[0];
            // Looked up through _VolBuzzer_IDX, so the limit follows that field.
            pg.ParPage.GetParameterInfo(_VolBuzzer_IDX, ref ParInfo);
            if (ParInfo.Id != 0)
            {
                // Size is kept as read; only the 1..7 limits and decimal mode are set.
                ParInfo.GuiInfo.TxtBox_MaxVal = 0x07;
                ParInfo.GuiInfo.TxtBox_MinVal = 0x01;
                ParInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
                pg = pages[0];
                pg.ParPage.SetParameterInfo(_VolBuzzer_IDX, ParInfo);
            }
            #endregion

            _CanData = canData;

            return pages;
        }

        /// <summary>
        /// Never asks for an update: it returns false and leaves parToModify untouched.
        /// </summary>
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool isUpdatedNeeded = false;
           
            return isUpdatedNeeded;
        }

        /// <summary>
        /// Picks an encoding by parameter id, testing the ids in this order, and stores the
        /// resulting bytes in MsgToSend. Some ids also add rows to hiddenParameters. Every branch
        /// returns WRITE_TYPE_NONE.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType opType = WriteOpType.WRITE_TYPE_NONE;
            // The default buffer has the length of the edited value, so the byte-reversal branch
            // and the digit branches that write only data[0] can index it directly.
            byte[] data = new byte[writeParameter.ModifiedparameterData.Value.Length];
            
            // 227 (0xe3) goes to the sensitivity handling, which also queues a hidden row.
            if (writeParameter.ModifiedparameterData.Id == _SensSys_IDX)
            {
                data = Manage_SystemSensibility(ref writeParameter, hiddenParameters);
            }
            else if (writeParameter.ModifiedparameterData.Id == _OffA_IDX || writeParameter.ModifiedparameterData.Id == _OffB_IDX || writeParameter.ModifiedparameterData.Id == _OffC_IDX || writeParameter.ModifiedparameterData.Id == _OffD_IDX)
            {
              
                data = Manage_ChannelsOffset(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if (writeParameter.ModifiedparameterData.Id == _VolBuzzer_IDX)
            {
              
                data = Manage_VolBuzzer(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if ((writeParameter.ModifiedparameterData.Id >= 0xbe) && (writeParameter.ModifiedparameterData.Id <= 0xc5))
            {
                //calc frequency based on 3 ascii parameter aaa, bbb, ccc => aaa * 100 + bbb * 10 + ccc
                writeParameter.ModifiedparameterData.Size = 1;
                data[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 100 + writeParameter.ModifiedparameterData.Value[1] * 10 + writeParameter.ModifiedparameterData.Value[2]);

            }
            else if (writeParameter.ModifiedparameterData.Id == _EnableSpkDynamic_IDX)
            {               
                data = Manage_DynamicSpkr(ref writeParameter, hiddenParameters, writeParameter.ModifiedparameterData.Id);
            }
            else if(writeParameter.ModifiedparameterData.Id == 0xc9 || writeParameter.ModifiedparameterData.Id == 0xd2 || writeParameter.ModifiedparameterData.Id == 0xd3 ||
                    writeParameter.ModifiedparameterData.Id == 0xd4 || writeParameter.ModifiedparameterData.Id == 0xd5 || writeParameter.ModifiedparameterData.Id == 0xd6 ||
                    writeParameter.ModifiedparameterData.Id == 0xd7 || writeParameter.ModifiedparameterData.Id == 0xd8 || writeParameter.ModifiedparameterData.Id == 0xd9)
            {
                writeParameter.ModifiedparameterData.Size = 1;
                // Two digits become one byte: 4,5 gives 45. ReadParameters limits these ids to at
                // most 80 (0x50) for 0xd2..0xd9 and 50 for 0xc9, so the byte cannot overflow.
                data[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 + writeParameter.ModifiedparameterData.Value[1]);
            }
            else if(writeParameter.ModifiedparameterData.Id == 0xeb)
            {
                // The five-digit value is sent as two bytes, low byte first as the device stores
                // it (ReadParameters swaps it back). For example 1,2,3,4,5 gives 12345 = 0x3039,
                // so data becomes {0x39, 0x30}. The GUI maximum of 65534 keeps the value within 16
                // bits, so nothing is lost to the masks.
                writeParameter.ModifiedparameterData.Size = 2;
                data = new byte[2];
                Int32 holdTmp = writeParameter.ModifiedparameterData.Value[0] * 10000;
                holdTmp += writeParameter.ModifiedparameterData.Value[1] * 1000;
                holdTmp += writeParameter.ModifiedparameterData.Value[2] * 100;
                holdTmp += writeParameter.ModifiedparameterData.Value[3] * 10;
                holdTmp += writeParameter.ModifiedparameterData.Value[4];
              
                data[1] = (byte)((holdTmp & 0xff00) >> 8);
                data[0] = (byte)((holdTmp & 0xff));
            }
            else if(writeParameter.ModifiedparameterData.Id == 0xdf || writeParameter.ModifiedparameterData.Id == 0xe0)
            {
                // 0xdf and 0xe0 are sent exactly as held, with no reordering.
                data = writeParameter.ModifiedparameterData.Value;
            }
            else if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // Other non-text rows are sent with their byte order reversed: a Size 2 value
                // {0x12, 0x34} goes out as {0x34, 0x12}. Size must not exceed the value length.
                int index = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    data[i] = writeParameter.ModifiedparameterData.Value[index--];
            }
            else
                data = writeParameter.ModifiedparameterData.Value;
            
            writeParameter.MsgToSend = data;
            return opType;
        }


        /// <summary>
        /// Builds the list in a fixed order: parameter pages, then EEPROM pages, then test pages.
        /// Each base dictionary is read by keys 0..Count-1, so its keys must run from 0 without
        /// gaps. A load, store or reset button is enabled only when the matching command is not
        /// No_Command.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> list = new List<DevicePage>();

            //Create Pages
            Dictionary<int, ParametersPage> pageParam = base.ParameterPages;
            Dictionary<int, EEpromPage> pageEEprom = base.EEpromPages;
            Dictionary<int, TestModePage> pageTest = base.TestPages;

            for (int i = 0; i < pageParam.Count; i++)
            {
                DevicePage pg = new DevicePage
                {
                    ParPage = pageParam[i]

                };

                if (pg.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    // Each call starts every log page with fresh, empty log and register lists.
                    pg.ParPage.Logs.RowLogData = new List<byte[]>();
                    pg.ParPage.Logs.RowRegData = new List<byte[]>();
                    pg.ParPage.Logs.MaxLog = _MaxLogNumber;
                    pg.ParPage.Logs.MaxReg = _MaxLogNumber;
                    pg.Commands = _Command_Log;
                }
                else //Standard parameter read/write/reset are availabìle
                    pg.Commands = _Command_Parameter;

                // Ordinary parameter pages get load and store through the EEPROM block commands;
                // log pages get load, reset and the protected reset.
                if (pg.Commands.ReadPage != MtBusCommands.No_Command)
                    pg.ParPage.EnableLoad = true;

                if (pg.Commands.WritePage != MtBusCommands.No_Command)
                    pg.ParPage.EnableStore = true;

                if (pg.Commands.ResetPage != MtBusCommands.No_Command)
                    pg.ParPage.EnableReset = true;

                if (pg.Commands.ResetPage_protected != MtBusCommands.No_Command)
                    pg.ParPage.EnableReset_Special = true;


                list.Add(pg);

            }

            for (int i = 0; i < pageEEprom.Count; i++)
            {
                EEpromPage eepage = pageEEprom[i];
                DevicePage pg = new DevicePage
                {
                    EePage = eepage,
                    Commands = _Command_EEprom
                };

                if (_Command_EEprom.ReadPage != MtBusCommands.No_Command)
                    pg.EePage.GuiButtonsState.EnableLoad = true;

                if (_Command_EEprom.WritePage != MtBusCommands.No_Command)
                    pg.EePage.GuiButtonsState.EnableStore = true;

                if (_Command_EEprom.ResetPage != MtBusCommands.No_Command)
                    pg.EePage.GuiButtonsState.EnableReset = true;

                list.Add(pg);
            }

            for (int i = 0; i < pageTest.Count; i++)
            {
                TestModePage testModePage = pageTest[i];
                // Test pages get no command set, so no button flags are set here.
                DevicePage pg = new DevicePage
                {
                    TestPage = testModePage,
                };

                list.Add(pg);
            }

            return list;
        }

        /// <summary>
        /// Forwards both values unchanged to the base Init.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Hands the metadata to AssembleDBData along with a new, empty dictionary.
        /// </summary>
        private void ParseMetaData(Dictionary<int,DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> dictParMetaData = new Dictionary<int, DeviceParameterInfo>();

            AssembleDBData(metaData, dictParMetaData);
        }

        /// <summary>
        /// Marks rows for the second column of the two doubled pages. On page 0 the scan starts at
        /// row 16 (0x10) and moves id 0xc1 and every row after it. On page 1 the scan starts at row
        /// 0 and moves id 0xdf and every later row. If the trigger id is absent, no row moves.
        /// </summary>
        private void OrderPageManager(ref List<DevicePage> pages)
        {
            DeviceParameterInfo ParInfo;

            #region Page 1 : parameterPage_1
            bool setNextGroup = false;
            if (pages[0].ParPage.Parameters.Count > 0)
            {
                // Order of record in Params panel must to be modified
                for (int i = 0x10; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    ParInfo = pages[0].ParPage.Parameters[i];

                    if (ParInfo.Id == 0xc1)
                        setNextGroup = true;

                    if (setNextGroup)
                    {
                        ParInfo.GuiInfo.DisplayOnSecondColumn = true;
                        // Written back so that the list holds the flagged entry.
                        pages[0].ParPage.Parameters[i] = ParInfo;
                    }
                }
            }

            setNextGroup = false;
            if (pages[1].ParPage.Parameters.Count > 0)
            {
                for (int i = 0x0; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    ParInfo = pages[1].ParPage.Parameters[i];

                    if (ParInfo.Id == 0xdf)
                        setNextGroup = true;

                    if (setNextGroup)
                    {
                        ParInfo.GuiInfo.DisplayOnSecondColumn = true;
                        pages[1].ParPage.Parameters[i] = ParInfo;
                    }
                }
            }


            #endregion
        }

        /// <summary>
        /// Builds one editable page of 16 rows of 16 bytes (256 bytes starting at address 0)
        /// through the base overload that takes a list. It then keeps the command set for GetPages.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> EEpgToBuild = new List<EEpgToBuild>();
            EEpgToBuild eePg = new EEpgToBuild
            {
                Name = "EEprom",
                IsEditable = true,
              
                RowByteSize = 16,
                RowsPerPage = 16,
                TotPage = 1,
                StartAddress = 0
            };
            EEpgToBuild.Add(eePg);

            CreateEEpages(EEpgToBuild);

            _Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// Both pages use the doubled layout, so OrderPageManager can split them into two columns.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> parPageCfg = new List<ParameterPgToBuild>();

            ParameterPgToBuild paramPg = new ParameterPgToBuild
            {
                Name = "Parametri",
                Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED
            };

            ParameterPgToBuild paramPg1 = new ParameterPgToBuild
            {
                Name = "Parametri",
                Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED
            };


            parPageCfg.Add(paramPg);
            parPageCfg.Add(paramPg1);

            // Checks the page count against _MaxSuportedParameterPages (2) before the id table is
            // applied.
            if (parPageCfg.Count == _MaxSuportedParameterPages)
            {
                CreateParametersPages(parPageCfg, _AssignParameterToPages);
            }
            else
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        /// <summary>
        /// The sensitivity value is edited as two digits, limited to 0..10 in ReadParameters, and
        /// sent as a single byte. For example 1,0 gives 10. The bits of HiddenParameters[0] under
        /// its BitMask are cleared and queued as a hidden write.
        /// </summary>
        private byte[] Manage_SystemSensibility(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters)
        {
            byte[] data = new byte[1];
            writeParameter.ModifiedparameterData.Size = 1;
            data[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 + writeParameter.ModifiedparameterData.Value[1]);

            ParameterRowDescriptor hParameter = new ParameterRowDescriptor();

            // Requires at least one hidden row.
            HiddenRowParameter hbHidden = writeParameter.ModifiedparameterData.HiddenParameters[0];
            hParameter.Address = hbHidden.Address;
            hParameter.Id = hbHidden.Id;
            hParameter.Size = hbHidden.Size;
            hParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
            //We want to preserve all other bits
            hParameter.Value = hbHidden.Value;
            // Example: BitMask 0x0C on the value 0x5F gives the mask 0xF3 and the result 0x53;
            // only the masked bits are cleared.
            byte mask = (byte)~hbHidden.BitMask;
            hParameter.Value[0] &= mask;
            hiddenParameters.Add(hParameter);

            return data;
        }

        /// <summary>
        /// Two digits become one byte, e.g. 4,5 gives 45, inside the 20..90 limits set by
        /// ReadParameters. The masked bits of the first hidden row are cleared. When the first byte
        /// of the second hidden row is not already 20, that row is queued set to 20 with its other
        /// bytes zero. So at least two hidden rows are required.
        /// </summary>
        private byte[] Manage_ChannelsOffset(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)
        {
            writeParameter.ModifiedparameterData.Size = 1;
            byte[] data = new byte[1];
            data[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 + writeParameter.ModifiedparameterData.Value[1]);

            ParameterRowDescriptor hParameter = new ParameterRowDescriptor();
            ParameterRowDescriptor hParameter1 = new ParameterRowDescriptor();
            HiddenRowParameter hbHidden = writeParameter.ModifiedparameterData.HiddenParameters[0];
            hParameter.Address = hbHidden.Address;
            hParameter.Id = hbHidden.Id;
            hParameter.Size = hbHidden.Size;
            hParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
            hParameter.Value = new byte[hbHidden.Size];
            //We want to preserve all other bits
            hParameter.Value = hbHidden.Value;
            byte mask = (byte)~hbHidden.BitMask;
            hParameter.Value[0] &= mask;

            hiddenParameters.Add(hParameter);

            HiddenRowParameter hbHidden1 = writeParameter.ModifiedparameterData.HiddenParameters[1];
            // An unchanged value is skipped, so no row is queued that would change nothing.
            if (hbHidden1.Value[0] != 20)
            {
                hParameter1.Address = hbHidden1.Address;
                hParameter1.Id = hbHidden1.Id;
                hParameter1.Size = hbHidden1.Size;
                hParameter1.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                hParameter1.Value = new byte[hbHidden1.Size];
                hParameter1.Value[0] = 20;
                hiddenParameters.Add(hParameter1);
            }

            return data;
        }

        /// <summary>
        /// The 1..7 level is sent as one unchanged byte, and the masked bits of the first hidden
        /// row are cleared as in Manage_SystemSensibility.
        /// </summary>
        private byte[] Manage_VolBuzzer(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)
        {
            writeParameter.ModifiedparameterData.Size = 1;
            byte[] data = new byte[1];
            data[0] = writeParameter.ModifiedparameterData.Value[0];

            ParameterRowDescriptor hParameter = new ParameterRowDescriptor();

            HiddenRowParameter hbHidden = writeParameter.ModifiedparameterData.HiddenParameters[0];
            hParameter.Address = hbHidden.Address;
            hParameter.Id = hbHidden.Id;
            hParameter.Size = hbHidden.Size;
            hParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
            //We want to preserve all other bits
            hParameter.Value = hbHidden.Value;
            byte mask = (byte)~hbHidden.BitMask;
            hParameter.Value[0] &= mask;
            hiddenParameters.Add(hParameter);

            return data;
        }

        /// <summary>
        /// Sends the value byte as is. If the value has any bit under the row's own BitMask, the
        /// masked bits of the first hidden row are cleared; otherwise they are set. For example,
        /// with a row mask of 0x01 and a hidden mask of 0x04, value 1 clears bit 2 and value 0 sets
        /// it.
        /// </summary>
        private byte[] Manage_DynamicSpkr(ref WriteData writeParameter, List<ParameterRowDescriptor> hiddenParameters, int parToManage)
        {
            writeParameter.ModifiedparameterData.Size = 1;
            byte[] data = new byte[1];
            data[0] = writeParameter.ModifiedparameterData.Value[0];

            if (parToManage == _EnableSpkDynamic_IDX)
            {
                ParameterRowDescriptor hParameter = new ParameterRowDescriptor();
                HiddenRowParameter hbHidden = writeParameter.ModifiedparameterData.HiddenParameters[0];
                hParameter.Address = hbHidden.Address;
                hParameter.Id = hbHidden.Id;
                hParameter.Size = hbHidden.Size;
                hParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                hParameter.Value = new byte[hbHidden.Size];
                hParameter.Value = hbHidden.Value;

                if ((data[0] & writeParameter.ModifiedparameterData.BitMask) > 0)
                {
                    byte mask = (byte)~hbHidden.BitMask;
                    hParameter.Value[0] &= mask;
                }
                else
                {
                    hParameter.Value[0] |= (byte)hbHidden.BitMask;
                }

                hiddenParameters.Add(hParameter);
            }

            return data;
        }
        }
}
