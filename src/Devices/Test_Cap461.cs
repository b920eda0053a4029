/*
 * Defines one device model for the GUI. The constructor assigns parameters 238 to 240 to page 1,
 * runs base initialisation and metadata parsing, builds command sets for the EEPROM and log pages,
 * and then creates the EEPROM, parameter and test pages. GetPages wraps every page in a
 * DevicePage, attaches its command set and enables Load, Store and Reset buttons only for commands
 * other than No_Command. ReadParameters widens parameter 239 to three digits in the GUI, and
 * WriteParameters packs those three digits back into one byte. The constructor must finish before
 * GetPages, because GetPages reads the command fields that the Create methods set.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using static PRG007_V3.GuiManager;
using System.Drawing;
using static PRG007_V3.MtBusCmd;

#pragma warning disable 0169

namespace PRG007_V3.Devices
{
    class Test_Cap461 : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// EEpromPage entries use this command set, assigned by CreateEEpages.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Parameter pages use this set. It holds the same object as the EEPROM set, because the
        /// constructor passes eepromCmd to both.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;

        private int _DelayBetweenEachWrite = 0; //0  ms
        private int _RetryPeriod = 0; //0  ms
        private int _MaxSuportedParameterPages = 1;

        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;

        /// <summary>
        /// Used in GetPages as the limit for both log entries and register entries.
        /// </summary>
        private byte _MaxLogNumber = 16;
        private SpecialCanManager _CanData;

        private List<int> _DisabledParameterIDs;
        private Dictionary<int, int> _AssignParameterToPages;
        private Dictionary<int, List<DeviceParameterInfo>> _HiddenParameters;

        #region Public constructor and function

        public event EventHandler<MessageFromDevice> MsgToGui;

        public Test_Cap461(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            _DisabledParameterIDs   = new List<int>();
            _AssignParameterToPages = new Dictionary<int, int>();
            _HiddenParameters       = new Dictionary<int, List<DeviceParameterInfo>>();

            int parPage = 1;
            // Parameters 238, 239 and 240 are all mapped to parameter page 1, the only page this
            // device supports.
            _AssignParameterToPages.Add(238, parPage);
            _AssignParameterToPages.Add(239, parPage);
            _AssignParameterToPages.Add(240, parPage);

            // Passes maxParametersPerPanel and a page limit of 1 to the base Init, before the
            // metadata is parsed.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            DeviceCommands eepromCmd = new DeviceCommands();
            eepromCmd.ReadPage              = MtBusCommands.Device_EEpromBlockRead_ID_13;
            eepromCmd.WritePage             = MtBusCommands.Device_EEpromBlockWrite_ID_14;
            eepromCmd.ResetPage             = MtBusCommands.No_Command;  
            eepromCmd.CanReadCfg_ActualSlotCfg  = MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            eepromCmd.CanReadCfg_AllSlotCfg     = MtBusCommands.No_Command;
            eepromCmd.CanSlotInfo           = MtBusCommands.Device_Can_SlotId_Info_12;
            eepromCmd.CanSlotSetup          = MtBusCommands.Device_Can_NewSlotSetup_15;
            // Copies the current bool value, which is false at this point, so later changes to
            // _ExistModule do not reach this command set.
            eepromCmd.ExistExternModule     = _ExistModule;

            // The log set has no write command, so log pages get Reset and the protected special
            // Reset but no Store button.
            DeviceCommands logCmd = new DeviceCommands();
            logCmd.ReadPage             = MtBusCommands.Device_EEreadLog_ID_121;
            logCmd.WritePage            = MtBusCommands.No_Command;
            logCmd.ResetPage            = MtBusCommands.Device_EEclearLog_ID_121;
            logCmd.ResetPage_protected  = MtBusCommands.Device_EEclearReg_ID_121;

            // Order matters here: each Create call stores its command set in a field, and GetPages
            // reads those fields.
            CreateEEpages(eepromCmd);
            CreateParametersPages(eepromCmd, logCmd);
            CreateTestPages();
        }

        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        public byte[] GetPassword()
        {
            // Returns a zero-length array rather than null.
            byte[] pass = new byte[0];
            return pass;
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

        public int GetCanRetryDelay()
        {
            return 0;
        }
        public int GetRetryDelay()
        {
            return _RetryPeriod;
        }

        public void UpdateParameters(ref List<DevicePage> pages)
        {}

        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            DeviceParameterInfo parInfo = new DeviceParameterInfo();

            // Relies on pages[0] being the parameter page, which holds because GetPages adds
            // parameter pages first. Parameter 239 is shown as three digits limited to 82..255,
            // which WriteParameters later packs into one byte.
            pages[0].ParPage.GetParameterInfo(239, ref parInfo);
            parInfo.Size = 3;
            parInfo.GuiInfo.TxtBox_MaxVal = 255;
            parInfo.GuiInfo.TxtBox_MinVal = 82;
            pages[0].ParPage.SetParameterInfo(239, parInfo);

            pages[0].ParPage.GetParameterInfo(240, ref parInfo);
            // Forces the checkbox of parameter 240 to display as unchecked.
            parInfo.GuiInfo.ChkBox_ForceUnchecked = true;
            pages[0].ParPage.SetParameterInfo(240, parInfo);

            _CanData = canData;

            return pages;
        }

        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool modified = false;
            return modified;
        }

        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hiddenParameters)
        {
            // The result is always WRITE_TYPE_NONE. The output is the byte array placed in
            // writeParameter.MsgToSend.
            WriteOpType ret = WriteOpType.WRITE_TYPE_NONE;

            // rawVal matches the value length, so unused trailing bytes stay zero.
            byte[] rawVal = new byte[writeParameter.ModifiedparameterData.Value.Length];
            if(writeParameter.ModifiedparameterData.Id == 239)
            {
                // Combines the three decimal digits, so {1,2,8} becomes 128. The 255 maximum set
                // in ReadParameters keeps the sum within a byte.
                rawVal[0] = (byte)(writeParameter.ModifiedparameterData.Value[0]*100 + writeParameter.ModifiedparameterData.Value[1]*10 + writeParameter.ModifiedparameterData.Value[2]);
                // One byte on the device, whatever the 3 digits shown.
                writeParameter.ModifiedparameterData.Size = 1;
            }
            else
            {
                if(writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
                {
                    // Reverses the byte order of the first Size bytes. For example, with Size 2
                    // the value {0x12,0x34} is sent as {0x34,0x12}.
                    int valueIdx = writeParameter.ModifiedparameterData.Size-1;
                    for(int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                        rawVal[i] = writeParameter.ModifiedparameterData.Value[valueIdx--];
                }
                else
                    rawVal = writeParameter.ModifiedparameterData.Value;
            }

            writeParameter.MsgToSend = rawVal;

            return ret;
        }

        public List<DevicePage> GetPages()
        {
            List<DevicePage>         list  = new List<DevicePage>();
            Dictionary<int, ParametersPage> paramPages = ParameterPages;
            Dictionary<int, EEpromPage> eepromPages = EEpromPages;
            Dictionary<int, TestModePage> testPages = TestPages;

            // Indexes the dictionary by 0..Count-1, so page keys must be consecutive from 0.
            for (int i = 0; i < paramPages.Count; i++)
            {
                DevicePage dvp = new DevicePage();
                dvp.ParPage = paramPages[i];
                
                //check if page is a log
                if(dvp.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    // Each call gives log pages fresh, empty log and register lists.
                    dvp.ParPage.Logs.RowLogData = new List<byte[]>();
                    dvp.ParPage.Logs.RowRegData = new List<byte[]>();
                    dvp.ParPage.Logs.MaxLog = _MaxLogNumber;
                    dvp.ParPage.Logs.MaxReg = _MaxLogNumber;
                    dvp.Commands = _Command_Log;
                }
                else
                {
                    dvp.Commands = _Command_Parameter;
                }
                // Buttons are only switched on here, never off, so a flag that is already true
                // stays true.
                if(dvp.Commands.ReadPage != MtBusCommands.No_Command)
                    dvp.ParPage.EnableLoad = true;

                if(dvp.Commands.WritePage != MtBusCommands.No_Command)
                    dvp.ParPage.EnableStore = true;

                if(dvp.Commands.ResetPage != MtBusCommands.No_Command)
                    dvp.ParPage.EnableReset = true;

                if(dvp.Commands.ResetPage_protected != MtBusCommands.No_Command)
                    dvp.ParPage.EnableReset_Special = true;


                list.Add(dvp);
            }

            for (int i = 0; i < eepromPages.Count; i++)
            {
                EEpromPage         page = eepromPages[i];

                DevicePage dvp = new DevicePage();
                dvp.EePage = page;
                dvp.Commands = _Command_EEprom;

                // All EEPROM pages share one command set, so they all get the same buttons.
                if(_Command_EEprom.ReadPage != MtBusCommands.No_Command)
                    dvp.EePage.GuiButtonsState.EnableLoad = true;

                if(_Command_EEprom.WritePage != MtBusCommands.No_Command)
                    dvp.EePage.GuiButtonsState.EnableStore = true;

                if(_Command_EEprom.ResetPage != MtBusCommands.No_Command)
                    dvp.EePage.GuiButtonsState.EnableReset = true;

                list.Add(dvp);
            }

            // Test pages get no command set and no button flags.
            for (int i = 0; i < testPages.Count; i++)
            {
                DevicePage dvp = new DevicePage();
                dvp.TestPage = testPages[i];
                list.Add(dvp);
            }

            return list;
        }
        #endregion

        #region private functions

        /// <summary>
        /// Hides the base Init and simply forwards to it.
        /// </summary>
        new private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        private void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            // The dictionary starts empty and is discarded after AssembleDBData returns, so only
            // that call's side effects on the base remain.
            Dictionary<int, DeviceParameterInfo>     guiInfos = new Dictionary<int, DeviceParameterInfo>();

            AssembleDBData(metaData, guiInfos);
            return;
        }

        /// <summary>
        /// Describes one EEPROM page definition starting at address 0, with 16 rows of 16 bytes
        /// (256 bytes per view) and TotPage 8. The base overload builds the pages from it.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> pages = new List<EEpgToBuild>();
            EEpgToBuild eePageToBuild = new EEpgToBuild();
            eePageToBuild.Name       = "EEprom";
            eePageToBuild.IsEditable = true;
            eePageToBuild.RowByteSize = 16;
            eePageToBuild.RowsPerPage = 16;
            eePageToBuild.TotPage = 8;
            eePageToBuild.StartAddress = 0;

            pages.Add(eePageToBuild);
            CreateEEpages(pages);
            _Command_EEprom = command_EEprom;
        }

        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> pages = new List<ParameterPgToBuild>();

            ParameterPgToBuild par = new ParameterPgToBuild();
            par.Name = "Parametri";
            par.Type = TabPageType.TAB_PAGE_PARAMETERS;
            pages.Add(par);
            

            // Exactly one page is built here, which matches _MaxSuportedParameterPages = 1. If the
            // two ever differ, construction fails with an exception.
            if (pages.Count == _MaxSuportedParameterPages)
                CreateParametersPages(pages, _AssignParameterToPages);
            else
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            // The command fields are set only after the pages are created successfully.
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
        #endregion
    }
}
