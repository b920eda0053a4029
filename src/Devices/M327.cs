/*
 * Defines the M327 device: it builds one parameter page, one EEprom page and the test pages, and
 * attaches bus command sets that decide which GUI buttons are enabled. The constructor fills the
 * id-to-page map, sets up the base class, loads the metadata, and then builds the pages and stores
 * the commands that GetPages hands out. After a load, ReadParameters forces the learning and
 * tamper boxes unticked and assembles an eight-byte code key from single-byte rows.
 * WriteParameters turns each edited row into bus bytes and, for a ticked learning box, adds a
 * hidden row to be written as well.
 */
using System;
using System.Collections.Generic;
using static PRG007_V3.GuiManager;
using static PRG007_V3.MtBusCmd;
using static PRG007_V3.SqlLiteManager;

namespace PRG007_V3.Devices
{
    class M327 : DeviceBase, InterfaceDevice
    {
        #region "Attributes"
        public event System.EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Returned as it is by GetWriteDelay.
        /// </summary>
        private int _DelayBetweenEachWrite = 100;
        /// <summary>
        /// Upper bound on declared parameter pages, enforced by CreateParametersPages and also
        /// passed to Init.
        /// </summary>
        private int _MaxSuportedParameterPages = 1;
        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// Used by GetPages as both the log limit and the register limit of every log page.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// These three command sets stay null until the constructor's page builders have run;
        /// GetPages reads them to set the button flags.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;
        private SpecialCanManager _CanData;
        /// <summary>
        /// Learning parameter id: ReadParameters forces its box unticked, and WriteParameters sends
        /// it only when the box is ticked.
        /// </summary>
        private byte _Learning_IDX = 170;
        /// <summary>
        /// Code key id: shown as an eight-byte hex value built from ids 123 to 130, and packed back
        /// from pairs when written.
        /// </summary>
        private byte _CodeKey_IDX = 140;
        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Maps each parameter id to its page number for the base page builder.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;
        #endregion

        public M327(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            this._DisabledParameterIDs = new List<int>();
            this._AssignParameterToPages = new Dictionary<int, int>();

            #region Istanzio la hash mappando i parametri con le pagine
            // All ids go to page 1. The learning id 170 and the code key id 140 are included, so
            // both rows are placed on the page that ReadParameters edits. A repeated id would make
            // Dictionary.Add throw.
            int pgNum = 1;
            this._AssignParameterToPages.Add(163, pgNum);
            this._AssignParameterToPages.Add(164, pgNum);
            this._AssignParameterToPages.Add(165, pgNum);
            this._AssignParameterToPages.Add(166, pgNum);
            this._AssignParameterToPages.Add(167, pgNum);
            this._AssignParameterToPages.Add(168, pgNum);
            this._AssignParameterToPages.Add(169, pgNum);
            this._AssignParameterToPages.Add(123, pgNum);
            this._AssignParameterToPages.Add(124, pgNum);
            this._AssignParameterToPages.Add(125, pgNum);
            this._AssignParameterToPages.Add(126, pgNum);
            this._AssignParameterToPages.Add(127, pgNum);
            this._AssignParameterToPages.Add(128, pgNum);
            this._AssignParameterToPages.Add(129, pgNum);
            this._AssignParameterToPages.Add(130, pgNum);
            this._AssignParameterToPages.Add(140, pgNum);
            this._AssignParameterToPages.Add(141, pgNum);
            this._AssignParameterToPages.Add(143, pgNum);
            this._AssignParameterToPages.Add(145, pgNum);
            this._AssignParameterToPages.Add(147, pgNum);
            this._AssignParameterToPages.Add(149, pgNum);
            this._AssignParameterToPages.Add(151, pgNum);
            this._AssignParameterToPages.Add(153, pgNum);
            this._AssignParameterToPages.Add(170, pgNum);
            this._AssignParameterToPages.Add(258, pgNum);
            #endregion

            // Must run before ParseMetaData and the page builders; it forwards the panel size and
            // the one-page limit.
            this.Init(maxParametersPerPanel, this._MaxSuportedParameterPages);
            this.ParseMetaData(parametersMetaData);
            
            #region Istanzio la struttura dei comandi per l'EEprom
            // EEprom set with block read and block write but no reset, so GetPages enables Load
            // and Store, and not Reset, on the EEprom page.
            DeviceCommands ee_commands = new DeviceCommands();
            ee_commands.ReadPage = MtBusCommands.Device_EEpromBlockRead_ID_13;
            ee_commands.WritePage = MtBusCommands.Device_EEpromBlockWrite_ID_14;
            ee_commands.ResetPage = MtBusCommands.No_Command;
            ee_commands.CanReadCfg_ActualSlotCfg = MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            ee_commands.CanReadCfg_AllSlotCfg = MtBusCommands.No_Command;
            ee_commands.CanSlotInfo = MtBusCommands.Device_Can_SlotId_Info_12;
            ee_commands.CanSlotSetup = MtBusCommands.Device_Can_NewSlotSetup_15;
            ee_commands.ExistExternModule = this._ExistModule;
            #endregion

            #region Istanzio la struttura dei comandi per i parametri
            // Log-style set: read plus normal and protected reset, with no write.
            DeviceCommands p_commands = new DeviceCommands();
            p_commands.ReadPage = MtBusCommands.Device_EEreadLog_ID_121;
            p_commands.WritePage = MtBusCommands.No_Command;
            p_commands.ResetPage = MtBusCommands.Device_EEclearLog_ID_121;
            p_commands.ResetPage_protected = MtBusCommands.Device_EEclearReg_ID_121;
            #endregion
            // ee_commands becomes _Command_Parameter and p_commands becomes _Command_Log inside
            // CreateParametersPages.
            this.CreateEEpages(ee_commands);
            this.CreateParametersPages(ee_commands, p_commands);
            this.CreateTestPages();
        }

        #region Virtual Method

        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Always a new zero-length array, never null.
        /// </summary>
        public byte[] GetPassword()
        {
            byte[] res = new byte[0];

            return res;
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

        public int GetCanRetryDelay(){
            return 0;
        }

        #region ReadParameters
        public void UpdateParameters(ref List<DevicePage> pages)
        {

        }

        /// <summary>
        /// Adjusts pages[0], the parameter page that GetPages lists first, after a load. The passed
        /// list is edited in place and returned.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            DeviceParameterInfo par = new DeviceParameterInfo();

            _ManagePage(pages, 0);            

            #region Abilitazione del checkbox
            // The learning box is forced unticked only when the row has a value, so loading never
            // leaves it ticked and a learning write happens only after an explicit tick.
            pages[0].ParPage.GetParameterInfo(this._Learning_IDX, ref par);
            if (par.Value != null)
            {
                par.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[0].ParPage.SetParameterInfo(this._Learning_IDX, par);
            }
            #endregion

            #region Abilitazione del checkbox "rilevatore di manomissione"
            // Id 237 gets the same treatment as the learning box, again only when the row has a
            // value.
            pages[0].ParPage.GetParameterInfo(237, ref par);
            if (par.Value != null)
            {
                par.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[0].ParPage.SetParameterInfo(237, par);
            }
            #endregion
            
            #region Chiave di codice
            // par is reused; this call overwrites it through ref with the code key row.
            pages[0].ParPage.GetParameterInfo(this._CodeKey_IDX, ref par);
            if (par.Value != null)
            {
                // Ids are stored in reverse: id 123 goes to res[7] and id 130 to res[0]. Only
                // Value[0] of each row is taken. Example: ids 123 to 130 holding 0x11 to 0x18 give
                // {18,17,16,15,14,13,12,11}.
                byte[] res = new byte[8];

                DeviceParameterInfo par1 = new DeviceParameterInfo();
                pages[0].ParPage.GetParameterInfo(123, ref par1);
                // Assembly needs at least one byte in id 123. Otherwise the loaded code key value
                // stays, and only the hex mode below is applied.
                if (par1.Value != null && par1.Value.Length > 0)
                {
                    pages[0].ParPage.GetParameterInfo(123, ref par1);
                    res[7] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(124, ref par1);
                    res[6] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(125, ref par1);
                    res[5] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(126, ref par1);
                    res[4] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(127, ref par1);
                    res[3] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(128, ref par1);
                    res[2] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(129, ref par1);
                    res[1] = par1.Value[0];

                    pages[0].ParPage.GetParameterInfo(130, ref par1);
                    res[0] = par1.Value[0];

                    par.Value = res;
                }

                // Hex display applies whether or not the key was assembled.
                par.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                pages[0].ParPage.SetParameterInfo(this._CodeKey_IDX, par);
            }
            #endregion

            // Stores the caller's CAN manager after the page has been adjusted.
            this._CanData = canData;
            
            return pages;
        }
        #endregion

        #region UpdateRealTimeParameters
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            return false;
        }
        #endregion

        #region WriteParamers
        /// <summary>
        /// Builds MsgToSend for one edited parameter. It returns SKIP only when the learning box is
        /// not ticked.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType res = WriteOpType.WRITE_TYPE_NONE;
            // All-zero default buffer of the value's length; the branches below fill it or replace
            // it.
            byte[] toSend = new byte[writeParameter.ModifiedparameterData.Value.Length];
            // Learning parameter: a write happens only when the box is ticked (masked bit set).
            // Otherwise the result is SKIP and the buffer stays all zero.
            if (writeParameter.ModifiedparameterData.Id == this._Learning_IDX)
            {
                if ((writeParameter.ModifiedparameterData.Value[0] & writeParameter.ModifiedparameterData.BitMask) != 0)
                {
                    #region Casi particolari
                    //---------------------------------------------------------------------------
                    // La selezione del checkbox per l'apprendimento delle chiavi ha un effetto  |
                    // che differisce dalla semplice scrittura dello stato. Infatti viene        |
                    // salvato il valore 255 in opportuni registri. Devo quindi effettuare un    |
                    // ulteriore aggiunta nella lista dei parametri nascosti da aggiornare.      |
                    //------------------------------------------------------------------------------
                    // Only the first byte comes from ModifiedParameterInfo. The other bytes stay
                    // zero.
                    toSend[0] = writeParameter.ModifiedParameterInfo.Value[0];
                    ParameterRowDescriptor par = new ParameterRowDescriptor();
                    // Only HiddenParameters[0] is used, so a learning row must define at least one
                    // hidden parameter.
                    HiddenRowParameter hiddenInfo = writeParameter.ModifiedparameterData.HiddenParameters[0];
                    par.Address = hiddenInfo.Address;
                    par.Id = hiddenInfo.Id;
                    par.Size = hiddenInfo.Size;
                    // TableIdx is copied from the learning row, not from the hidden entry.
                    par.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    // New buffer of the hidden entry's size, with the first byte 0xFF and any
                    // further bytes zero. Example: size 1 gives {0xFF}.
                    par.Value = new byte[hiddenInfo.Size];
                    par.Value[0] = 0xFF;
                    hiddenParameters.Add(par);
                    #endregion
                }
                else
                    res = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == this._CodeKey_IDX)
            {
                int j = 0;
                // Output is half the input length: each pair of entries forms one byte, with the
                // first as the high nibble. Example: {0xA,0xB,0x0,0x1} packs to {0xAB,0x01}, and
                // the reverse then sends {0x01,0xAB}.
                toSend = new byte[writeParameter.ModifiedparameterData.Value.Length/2];
                for(int i=0; i<writeParameter.ModifiedparameterData.Value.Length; i++)
                {
                    // The i++ inside the index moves i to the low-nibble entry; the loop header
                    // then moves it to the next pair.
                    toSend[j] = (byte)(writeParameter.ModifiedparameterData.Value[i++] * 0x10);
                    toSend[j] += writeParameter.ModifiedparameterData.Value[i];
                    j++;
                }

                Array.Reverse(toSend);
            }
            else if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // Reverses the first Size bytes for non-text controls. Example: Size 4 and Value
                // {1,2,3,4} give {4,3,2,1}. Any bytes past Size stay zero.
                int j = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    toSend[i] = writeParameter.ModifiedparameterData.Value[j--];
            }
            else
            {
                // Text rows are sent in stored order, using the same array reference as the row's
                // value.
                toSend = writeParameter.ModifiedparameterData.Value;
            }

            writeParameter.MsgToSend = toSend;
            return res;
        }
        #endregion

        /// <summary>
        /// Returns parameter pages, then EEprom pages, then test pages, in that order, with
        /// commands attached and buttons enabled per command. Each source dictionary is read by
        /// keys 0 to Count-1, so those keys must all exist.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> res = new List<DevicePage>();
            Dictionary<int, EEpromPage> eepgs = this.EEpromPages;
            Dictionary<int, ParametersPage> pagesPar = this.ParameterPages;
            Dictionary<int, TestModePage> testPgs = this.TestPages;

            #region Estraggo le pagine dei parametri
            for (int i = 0; i < pagesPar.Count; i++)
            {
                DevicePage dPage = new DevicePage();
                dPage.ParPage = pagesPar[i];

                #region Setto i commandi per le pagine dei LOG
                // Log pages are reset to empty data lists each time this runs and take the log
                // command set; other parameter pages take the parameter set.
                if (dPage.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    dPage.ParPage.Logs.RowLogData = new List<byte[]>();
                    dPage.ParPage.Logs.RowRegData = new List<byte[]>();

                    dPage.ParPage.Logs.MaxLog = this._MaxLogNumber;
                    dPage.ParPage.Logs.MaxReg = this._MaxLogNumber;
                    dPage.Commands = this._Command_Log;
                }
                else
                    dPage.Commands = this._Command_Parameter;
                #endregion

                #region Setto i flag dei bottoni
                // Each button is turned on only when the matching command is defined. Nothing here
                // switches a button off.
                if (dPage.Commands.ReadPage != MtBusCommands.No_Command)
                    dPage.ParPage.EnableLoad = true;
                if (dPage.Commands.WritePage != MtBusCommands.No_Command)
                    dPage.ParPage.EnableStore = true;
                if (dPage.Commands.ResetPage != MtBusCommands.No_Command)
                    dPage.ParPage.EnableReset = true;
                if (dPage.Commands.ResetPage_protected != MtBusCommands.No_Command)
                    dPage.ParPage.EnableReset_Special = true;
                #endregion

                res.Add(dPage);
            }
            #endregion

            #region Estraggo le pagine delle EEprom
            // Every EEprom page uses the same EEprom command set and therefore gets identical
            // button flags.
            for (int i = 0; i < eepgs.Count; i++)
            {
                EEpromPage eePg = eepgs[i];

                DevicePage dPage = new DevicePage();
                dPage.EePage = eePg;
                dPage.Commands = _Command_EEprom;

                if (_Command_EEprom.ReadPage != MtBusCommands.No_Command)
                    dPage.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCommands.No_Command)
                    dPage.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCommands.No_Command)
                    dPage.EePage.GuiButtonsState.EnableReset = true;

                res.Add(dPage);
            }
            #endregion

            #region Estraggo le pagine di test
            // Test pages are added with only the page itself set.
            for (int i = 0; i < testPgs.Count; i++)
            {
                DevicePage dPage = new DevicePage();
                dPage.TestPage = testPgs[i];

                res.Add(dPage);
            }
            #endregion

            return res;
        }
        #endregion

        #region Private Method
        /// <summary>
        /// Forwards both values to the base Init without change.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Gives AssembleDBData the metadata plus an empty defaults dictionary, so no
        /// device-specific default parameter info is added.
        /// </summary>
        private void ParseMetaData(Dictionary<int, DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> _defaultParameterInfo = new Dictionary<int, DeviceParameterInfo>();

            this.AssembleDBData(metaData, _defaultParameterInfo);
        }

        /// <summary>
        /// One editable EEprom page: 16 rows of 16 bytes, 256 bytes starting at 0x0000. The command
        /// set is stored only after the page list is built.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> ee_pages = new List<EEpgToBuild>();

            #region Tabella EEprom
            EEpgToBuild eeInfo = new EEpgToBuild();
            eeInfo.Name = "EEprom";
            eeInfo.IsEditable = true;
            eeInfo.RowByteSize = 0x10;
            eeInfo.RowsPerPage = 0x10;
            eeInfo.TotPage = 0x1;
            eeInfo.StartAddress = 0x0000;

            ee_pages.Add(eeInfo);
            #endregion

            this.CreateEEpages(ee_pages);

            this._Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// Declares one parameter page in the standard layout, builds it with the id-to-page map if
        /// the count is within the limit, then stores both command sets.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> par_pages = new List<ParameterPgToBuild>();

            #region Istanzio la tabella evento
            ParameterPgToBuild row = new ParameterPgToBuild();
            row.Name = "Parametri";
            row.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;
            par_pages.Add(row);
            #endregion

            // With one declared page against a limit of 1 this branch is taken; a second declared
            // page would throw unless the limit is raised.
            if (par_pages.Count <= this._MaxSuportedParameterPages)
            {
                this.CreateParametersPages(par_pages, this._AssignParameterToPages);
            }
            else
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            this._Command_Parameter = command_Param;
            this._Command_Log = command_Log;
        }

        private void _ManagePage(List<DevicePage> pages, int pageToManage)
        {
            bool res = false;
            DeviceParameterInfo parInfo;
            #region Visualizzazione sulla seconda colonna
            for (int i = 0; i < pages[pageToManage].ParPage.Parameters.Count; i++)
            {
                parInfo = pages[pageToManage].ParPage.Parameters[i];
                if (parInfo.Value != null & res)
                {
                    parInfo.GuiInfo.DisplayOnSecondColumn = res;
                    pages[pageToManage].ParPage.SetParameterInfo(parInfo.Id, parInfo);
                }
            }
            #endregion
        }
        #endregion
    }
}
