/*
 * Builds the GUI pages for one device type on top of DeviceBase and translates its parameter
 * values between device and GUI. The constructor assigns parameter IDs to two parameter pages,
 * parses database metadata, then builds one EEPROM page, the two parameter pages and the test
 * pages through the base class. ReadParameters reshapes values read from the device: late rows
 * move to a second column, multi-byte values shrink to one byte, and parameters 121, 122 and 140
 * are assembled from their component parameters. WriteParameters turns one edited value into the
 * bytes to send, and GetPages wraps the built pages with bus commands and button states.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using PRG007_V3;
using static PRG007_V3.MtBusCmd;
using static PRG007_V3.SqlLiteManager;
using static PRG007_V3.GuiManager;

namespace PRG007_V3.Devices
{
    class HPA3 : DeviceBase, InterfaceDevice
    {

        /// <summary>
        /// Pause between successive writes, returned unchanged by GetWriteDelay.
        /// </summary>
        int _DelayBetweenEachWrite = 50;              // [ms]
        /// <summary>
        /// Upper bound on parameter pages: passed to the base Init and checked in
        /// CreateParametersPages, which throws if more page configs are built.
        /// </summary>
        int _MaxSuportedParameterPages = 2;
        bool _IsPasswordActive = false;
        bool _ExistModule = false;
        bool _IsFwUpdateSupported = false;
        /// <summary>
        /// Used as both MaxLog and MaxReg for any log-type page in GetPages.
        /// </summary>
        byte _MaxLogNumber = 16;
        /// <summary>
        /// Parameter ID of the delete-keys flag on page 1; ReadParameters forces its checkbox
        /// unchecked and WriteParameters sends it only when its masked bit is set.
        /// </summary>
        byte _DeleteKeys_ID = 118;
        /// <summary>
        /// Parameter ID of the code key on page 2, whose displayed value is assembled from
        /// parameters 123 to 130 and whose written value is packed from hex digit pairs.
        /// </summary>
        byte _CodeKey_IDX = 140;

        /// <summary>
        /// Command sets attached to pages in GetPages, for EEPROM pages, parameter pages and log
        /// pages in that order; assigned by the page-creation methods called from the constructor.
        /// </summary>
        DeviceCommands _Command_EEprom;
        DeviceCommands _Command_Parameter;
        DeviceCommands _Command_Log;

        List<int> _DisabledParameterIDs;
        Dictionary<int, int> _AssignParameterToPages;
        SpecialCanManager _CanData;

        public event EventHandler<MessageFromDevice> MsgToGui;


        #region PUBLIC FUNCTION

        /// <summary>
        /// The page map is filled before CreateParametersPages passes it to the base class; the
        /// three command fields stay unset until CreateEEpages and CreateParametersPages run.
        /// </summary>
        public HPA3(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            _DisabledParameterIDs = new List<int>();

            _AssignParameterToPages = new Dictionary<int, int>();

            // Page 1 holds IDs 93 to 122 and 154 to 162, 39 in all; page 2 holds 123 to 130, 140
            // and the odd IDs 141 to 153, 16 in all. Dictionary.Add throws on a repeated key, so
            // each ID may be listed only once.
            int pageIDX = 1;
            _AssignParameterToPages.Add(93, pageIDX);
            _AssignParameterToPages.Add(94, pageIDX);
            _AssignParameterToPages.Add(95, pageIDX);
            _AssignParameterToPages.Add(96, pageIDX);
            _AssignParameterToPages.Add(97, pageIDX);
            _AssignParameterToPages.Add(98, pageIDX);
            _AssignParameterToPages.Add(99, pageIDX);
            _AssignParameterToPages.Add(100, pageIDX);
            _AssignParameterToPages.Add(101, pageIDX);
            _AssignParameterToPages.Add(102, pageIDX);
            _AssignParameterToPages.Add(103, pageIDX);
            _AssignParameterToPages.Add(104, pageIDX);
            _AssignParameterToPages.Add(105, pageIDX);
            _AssignParameterToPages.Add(106, pageIDX);
            _AssignParameterToPages.Add(107, pageIDX);
            _AssignParameterToPages.Add(108, pageIDX);
            _AssignParameterToPages.Add(109, pageIDX);
            _AssignParameterToPages.Add(110, pageIDX);
            _AssignParameterToPages.Add(111, pageIDX);
            _AssignParameterToPages.Add(112, pageIDX);
            _AssignParameterToPages.Add(113, pageIDX);
            _AssignParameterToPages.Add(114, pageIDX);
            _AssignParameterToPages.Add(115, pageIDX);
            _AssignParameterToPages.Add(116, pageIDX);
            _AssignParameterToPages.Add(117, pageIDX);
            _AssignParameterToPages.Add(_DeleteKeys_ID, pageIDX);
            _AssignParameterToPages.Add(159, pageIDX);
            _AssignParameterToPages.Add(160, pageIDX);
            _AssignParameterToPages.Add(161, pageIDX);
            _AssignParameterToPages.Add(162, pageIDX);
            _AssignParameterToPages.Add(122, pageIDX);
            _AssignParameterToPages.Add(119, pageIDX);
            _AssignParameterToPages.Add(120, pageIDX);
            _AssignParameterToPages.Add(154, pageIDX);
            _AssignParameterToPages.Add(155, pageIDX);
            _AssignParameterToPages.Add(156, pageIDX);
            _AssignParameterToPages.Add(157, pageIDX);
            _AssignParameterToPages.Add(158, pageIDX);
            _AssignParameterToPages.Add(121, pageIDX);
           
            pageIDX = 2;
            _AssignParameterToPages.Add(123, pageIDX);
            _AssignParameterToPages.Add(124, pageIDX);
            _AssignParameterToPages.Add(125, pageIDX);
            _AssignParameterToPages.Add(126, pageIDX);
            _AssignParameterToPages.Add(127, pageIDX);
            _AssignParameterToPages.Add(128, pageIDX);
            _AssignParameterToPages.Add(129, pageIDX);
            _AssignParameterToPages.Add(130, pageIDX);
            _AssignParameterToPages.Add(_CodeKey_IDX, pageIDX);
            _AssignParameterToPages.Add(141, pageIDX);
            _AssignParameterToPages.Add(143, pageIDX);
            _AssignParameterToPages.Add(145, pageIDX);
            _AssignParameterToPages.Add(147, pageIDX);
            _AssignParameterToPages.Add(149, pageIDX);
            _AssignParameterToPages.Add(151, pageIDX);
            _AssignParameterToPages.Add(153, pageIDX);


            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            //Parse database metaData: need for assign template to parameters
            ParseMetaData(parametersMetaData);

            // EEPROM commands: byte read and block write, with no reset command, so GetPages
            // enables Load and Store but not Reset for pages using this set.
            DeviceCommands eepCommand = new DeviceCommands();
            eepCommand.ReadPage = MtBusCommands.Device_EEpromByteRead_ID_1;
            eepCommand.WritePage = MtBusCommands.Device_EEpromBlockWrite_ID_14;
            eepCommand.ResetPage = MtBusCommands.No_Command;

            // Left with its default field values; it is passed on as the log command set.
            DeviceCommands parameterCommand = new DeviceCommands();

            //Create Pages
            CreateEEpages(eepCommand);
            // Parameter pages receive eepCommand as their command set, so they load and store
            // through the same EEPROM commands; parameterCommand becomes the log command set.
            CreateParametersPages(eepCommand, parameterCommand);
            CreateTestPages();
        }

        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        public byte[] GetPassword()
        {
            return new byte[0];
        }

        public bool IsFwUpdateSupported { get { return _IsFwUpdateSupported; } }

        public bool ExistModule { get { return _ExistModule; } }

        public int GetWriteDelay() { return _DelayBetweenEachWrite; }

        public int GetCanRetryDelay() { return 0; }

        public void UpdateParameters(ref List<DevicePage> pages)
        {
        }

        /// <summary>
        /// Expects pages[0] and pages[1] to be the two parameter pages. Steps run in order: column
        /// placement, reduction of multi-byte values by _ManagePage, then assembly of combined
        /// values, which read Value[0] of component parameters after _ManagePage has already moved
        /// the kept byte there.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData) 
        {
            // Reused for each lookup; every GetParameterInfo call refills it through ref.
            GuiManager.DeviceParameterInfo lParameterInfo = new GuiManager.DeviceParameterInfo();

            OrderPageManager(ref pages);    //fix order page

            _ManagePage(pages, 0);          //manage password
            // Delete-keys is shown unchecked after every read; since WriteParameters skips this ID
            // unless its masked bit is set, the flag goes out only when checked again.
            pages[0].ParPage.GetParameterInfo(_DeleteKeys_ID, ref lParameterInfo);
            if (lParameterInfo.Value != null) 
            {
                lParameterInfo.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[0].ParPage.SetParameterInfo(_DeleteKeys_ID, lParameterInfo);
            }

            // Parameter 121 is rebuilt only when it has a value and 154 has at least one byte: the
            // first bytes of 154 to 158 become its five bytes in that order, e.g. 1,2,3,4,5 gives
            // {1,2,3,4,5}, shown in a 0-9 text box.
            pages[0].ParPage.GetParameterInfo(121, ref lParameterInfo);
            if (lParameterInfo.Value != null)
            {
                byte[] lNewKey = new byte[5];
                GuiManager.DeviceParameterInfo param = new GuiManager.DeviceParameterInfo();

                pages[0].ParPage.GetParameterInfo(154, ref param);
                if (param.Value != null && param.Value.Length > 0)
                {
                    pages[0].ParPage.GetParameterInfo(154, ref param); lNewKey[0] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(155, ref param); lNewKey[1] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(156, ref param); lNewKey[2] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(157, ref param); lNewKey[3] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(158, ref param); lNewKey[4] = param.Value[0];

                    lParameterInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                    lParameterInfo.Value = lNewKey;
                    pages[0].ParPage.SetParameterInfo(121, lParameterInfo);
                }
            }
            // Same scheme for 122: the first bytes of 159 to 162 form a four-byte value; the
            // zero-filled array is only assigned when 159 has a value.
            pages[0].ParPage.GetParameterInfo(122, ref lParameterInfo);
            if (lParameterInfo.Value != null)
            {
                byte[] lNewSRec = new byte[4] { 0, 0, 0, 0 };
                DeviceParameterInfo param = new DeviceParameterInfo();

                pages[0].ParPage.GetParameterInfo(159, ref param);
                if (param.Value != null && param.Value.Length > 0)
                {
                    lNewSRec[0] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(160, ref param); lNewSRec[1] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(161, ref param); lNewSRec[2] = param.Value[0];
                    pages[0].ParPage.GetParameterInfo(162, ref param); lNewSRec[3] = param.Value[0];

                    lParameterInfo.Value = lNewSRec;
                    lParameterInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                    pages[0].ParPage.SetParameterInfo(122, lParameterInfo);
                }
            }
            //------------------------

            _ManagePage(pages, 1);
            //manage code key combination
            pages[1].ParPage.GetParameterInfo(_CodeKey_IDX, ref lParameterInfo);
            // The eight code-key bytes are taken in reverse: 130 fills index 0 and 123 index 7, so
            // 123..130 holding 1..8 gives {8,7,6,5,4,3,2,1}. The hex text box mode is applied even
            // when 123 has no value, leaving the value as _ManagePage left it.
            if (lParameterInfo.Value != null)
            {
                byte[] lNewKey = new byte[8];
                GuiManager.DeviceParameterInfo param = new GuiManager.DeviceParameterInfo();

                pages[1].ParPage.GetParameterInfo(123, ref param);
                if (param.Value != null && param.Value.Length > 0)
                {
                    pages[1].ParPage.GetParameterInfo(123, ref param); lNewKey[7] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(124, ref param); lNewKey[6] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(125, ref param); lNewKey[5] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(126, ref param); lNewKey[4] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(127, ref param); lNewKey[3] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(128, ref param); lNewKey[2] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(129, ref param); lNewKey[1] = param.Value[0];
                    pages[1].ParPage.GetParameterInfo(130, ref param); lNewKey[0] = param.Value[0];
                    lParameterInfo.Value = lNewKey;
                }
                lParameterInfo.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                pages[1].ParPage.SetParameterInfo(_CodeKey_IDX, lParameterInfo);
            }
            //----------------

            _CanData = canData;
            return pages;
        }

        public bool UpdateRealTimeParameters(
            GuiManager.ParameterRowDescriptor modifiedParInfos,
            List<DevicePage> pages,
            ref List<GuiManager.DeviceParameterInfo> parToModify)
        {
            return false;
        }

        /// <summary>
        /// Fills writeParameter.MsgToSend in every branch and returns WRITE_TYPE_SKIP only for a
        /// delete-keys edit whose masked bit is clear; otherwise WRITE_TYPE_NONE.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<GuiManager.ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType lOpType = WriteOpType.WRITE_TYPE_NONE;
            // Zero-filled and sized to the edited value; the delete-keys branch fills only byte 0,
            // and the code-key branch replaces it with a half-size array.
            byte[] lValuesToWrite = new byte[writeParameter.ModifiedparameterData.Value.Length];

            //translate special parameters
            if (writeParameter.ModifiedparameterData.Id == _DeleteKeys_ID)
            {
                // E.g. BitMask 0x01 and Value[0] 0x03: 0x03 & 0x01 = 1, so 0x03 is sent; with
                // Value[0] 0x02 the result is 0 and the write is skipped, while MsgToSend still
                // receives the zero array.
                if ((writeParameter.ModifiedparameterData.Value[0] & writeParameter.ModifiedparameterData.BitMask) > 0)
                    lValuesToWrite[0] = writeParameter.ModifiedparameterData.Value[0];
                else
                    lOpType = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == _CodeKey_IDX)
            {
                // Each input byte is one hex digit; pairs combine as high then low nibble, and the
                // loop advances lByteIDX twice per pass. Example: {1,2,0xA,3} gives {0x12,0xA3}.
                byte lNewValIDX = 0;
                lValuesToWrite = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];
                for (int lByteIDX = 0; lByteIDX < writeParameter.ModifiedparameterData.Value.Length; lByteIDX++)
                {
                    lValuesToWrite[lNewValIDX] = (byte)(writeParameter.ModifiedparameterData.Value[lByteIDX++] * 16);
                    lValuesToWrite[lNewValIDX] += writeParameter.ModifiedparameterData.Value[lByteIDX];
                    lNewValIDX++;
                }
                // Reversal mirrors the read side, where bytes from 123..130 were stored in reverse
                // order; {0x12,0xA3} is sent as {0xA3,0x12}.
                Array.Reverse(lValuesToWrite);
            }
            else
            {
                // Non-text values are byte-reversed over Size bytes, e.g. Size 2 with {0x12,0x34}
                // sends {0x34,0x12}; bytes beyond Size stay zero. Text-box values go out as the
                // same array, unreversed.
                if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
                {
                    int writeByteCount = writeParameter.ModifiedparameterData.Size - 1;
                    for (int writeIDX = 0; writeIDX < writeParameter.ModifiedparameterData.Size; writeIDX++)
                        lValuesToWrite[writeIDX] = writeParameter.ModifiedparameterData.Value[writeByteCount--];
                }
                else
                    lValuesToWrite = writeParameter.ModifiedparameterData.Value;
            }

            //set to write
            writeParameter.MsgToSend = lValuesToWrite;
            
            return lOpType;
        }

        /// <summary>
        /// Parameter pages come first, then EEPROM pages, then test pages. Each loop reads keys 0
        /// to Count-1, so each base dictionary must be keyed from 0 without gaps or the lookup
        /// throws.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> DevicePages = new List<DevicePage>();
            Dictionary<int, GuiManager.EEpromPage> eepPages = EEpromPages;
            Dictionary<int, GuiManager.ParametersPage> parPages = ParameterPages;
            Dictionary<int, GuiManager.TestModePage> testPages = TestPages;

            // Create Parameters Pages
            for (int pageIdx = 0; pageIdx < parPages.Count; pageIdx++)
            {
                DevicePage page = new DevicePage();
                page.ParPage = parPages[pageIdx];

                // Log pages get fresh empty lists and limits of _MaxLogNumber entries, and use the
                // log command set.
                if (page.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    page.ParPage.Logs.RowLogData = new List<byte[]>();
                    page.ParPage.Logs.RowRegData = new List<byte[]>();
                    page.ParPage.Logs.MaxLog = _MaxLogNumber;
                    page.ParPage.Logs.MaxReg = _MaxLogNumber;
                    page.Commands = _Command_Log;
                }
                else
                    page.Commands = _Command_Parameter;

                // Each button is enabled only when the matching command is not No_Command; nothing
                // here sets a flag back to false.
                if (page.Commands.ReadPage != MtBusCommands.No_Command) page.ParPage.EnableLoad = true;
                if (page.Commands.WritePage != MtBusCommands.No_Command) page.ParPage.EnableStore = true;
                if (page.Commands.ResetPage != MtBusCommands.No_Command) page.ParPage.EnableReset = true;
                if (page.Commands.ResetPage_protected != MtBusCommands.No_Command) page.ParPage.EnableReset_Special = true;

                DevicePages.Add(page);
            }

            // Create EEProm Pages
            for (int pageIdx = 0; pageIdx < eepPages.Count; pageIdx++)
            {
                DevicePage page = new DevicePage();
                page.EePage = eepPages[pageIdx];

                // Management Button
                page.Commands = _Command_EEprom;
                // With the constructor's commands, Load and Store are enabled and Reset is not,
                // since ResetPage is No_Command.
                if (_Command_EEprom.ReadPage != MtBusCommands.No_Command) page.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCommands.No_Command) page.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCommands.No_Command) page.EePage.GuiButtonsState.EnableReset = true;

                DevicePages.Add(page);
            }

            //Create Test Pages 
            for (int pageIdx = 0; pageIdx < testPages.Count; pageIdx++)
            {
                // Test pages carry no commands, so no buttons are set for them.
                DevicePage page = new DevicePage();
                page.TestPage = testPages[pageIdx];
                DevicePages.Add(page);
            }

            return DevicePages;
        }

        #endregion  //PUBLIC FUNCTION

        #region PRIVATE FUNCTION

        void Init(int maxNumOfParameters, int maxParameterPages)
        {
            base.Init(maxNumOfParameters, maxParameterPages);
        }

        /// <summary>
        /// Fixed split points: on page 0 parameters from index 14 on, and on page 1 from index 16
        /// on, are flagged for the second column; earlier ones are left as they are.
        /// </summary>
        void OrderPageManager(ref List<DevicePage> pages)
        {
            GuiManager.DeviceParameterInfo lParameterInfo;

            //Reorder first page
            if (pages[0].ParPage.Parameters.Count > 0)
            {
                for (int i = 14; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    lParameterInfo = pages[0].ParPage.Parameters[i];
                    lParameterInfo.GuiInfo.DisplayOnSecondColumn = true;
                    pages[0].ParPage.Parameters[i] = lParameterInfo;
                }
            }
            //Reorder second page
            if (pages[1].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    lParameterInfo = pages[1].ParPage.Parameters[i];
                    lParameterInfo.GuiInfo.DisplayOnSecondColumn = true;
                    pages[1].ParPage.Parameters[i] = lParameterInfo;
                }
            }

        }


        /************************************************************************
        ACTION: Overwrite parsing Database value to interact with Gui and Templates
        DEPENDANCE: None
        PARAM:      1.  metaData    - Actual value stored into Database
        RETURN:     None
        ************************************************************************/
        void ParseMetaData(Dictionary<int, DeviceRowMetaData> metaData)
        {
            // setMetaBit is only cleared here; AssembleDBData fills mapIDs and keeps it as
            // parametersToManage.
            Dictionary<int, GuiManager.DeviceParameterInfo> mapIDs = new Dictionary<int, GuiManager.DeviceParameterInfo>();

            // Clear Bit matrix ----------------------------------------------------------------------------            
            byte[,] setMetaBit = new byte[10, 1];
            Array.Clear(setMetaBit, 0, setMetaBit.Length);

            AssembleDBData(metaData, mapIDs);
        }


        /// <summary>
        /// A single editable page of 16 rows of 16 bytes, i.e. 256 bytes starting at address
        /// 0x0000.
        /// </summary>
        void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<DeviceBase.EEpgToBuild> EEpageConfig = new List<DeviceBase.EEpgToBuild>();
            DeviceBase.EEpgToBuild EEpg = new DeviceBase.EEpgToBuild()
            {
                Name = "EEprom",
                IsEditable = true,
                RowByteSize = 16,
                RowsPerPage = 16,
                TotPage = 1,
                StartAddress = 0x0000,
            };
            EEpageConfig.Add(EEpg);
            CreateEEpages(EEpageConfig);

            _Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// Two configs share the name; the first uses the doubled parameter layout, the second the
        /// plain one.
        /// </summary>
        void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<DeviceBase.ParameterPgToBuild> ParPageConfig = new List<DeviceBase.ParameterPgToBuild>();

            //First page is a special page with to rows... 
            DeviceBase.ParameterPgToBuild ParPage = new DeviceBase.ParameterPgToBuild()
            {
                Name = "Parametri",
                Type = TabPageType.TAB_PAGE_PARAMETERS_DOUBLED,
            };
            DeviceBase.ParameterPgToBuild ParPage2 = new DeviceBase.ParameterPgToBuild()
            {
                Name = "Parametri",
                Type = TabPageType.TAB_PAGE_PARAMETERS,
            };

            ParPageConfig.Add(ParPage);
            ParPageConfig.Add(ParPage2);

            // With _MaxSuportedParameterPages at 2 and two configs this passes; adding a third
            // config makes the constructor throw.
            if (ParPageConfig.Count <= _MaxSuportedParameterPages)
                CreateParametersPages(ParPageConfig, _AssignParameterToPages);
            else
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }

        /// <summary>
        /// Reduces, in place, every parameter of the chosen page except 121 and 122 whose value has
        /// two or more bytes to a one-byte value holding its byte at index 1, e.g. {0x00,0x2A}
        /// becomes {0x2A}. Null and one-byte values are left alone. Code key 140 is reduced too,
        /// and ReadParameters replaces it only when 123 has a value.
        /// </summary>
        void _ManagePage(List<DevicePage> pages, int pageToManage)
        {
            //manage password
            GuiManager.DeviceParameterInfo lParameterInfo;
            for (int i = 0; i < pages[pageToManage].ParPage.Parameters.Count; i++)
            {
                lParameterInfo = pages[pageToManage].ParPage.Parameters[i];
                if (lParameterInfo.Id != 121 && lParameterInfo.Id != 122)
                {
                    if (lParameterInfo.Value != null && lParameterInfo.Value.Length > 1)
                    {
                        byte[] lNewVal = new byte[1];
                        lNewVal[0] = lParameterInfo.Value[1];
                        lParameterInfo.Value = lNewVal;
                        pages[pageToManage].ParPage.SetParameterInfo(lParameterInfo.Id, lParameterInfo);
                    }
                }
            }

        }

        #endregion  //PRIVATE FUNCTION
    }


}
