/*
 * Defines the M325 device: it describes one parameter page, one EEprom page and the test pages,
 * and gives each its bus command set. The constructor builds everything in a fixed order: it maps
 * parameter ids to pages, sets up the base class, loads the metadata, then creates the pages and
 * stores the command sets that GetPages later hands out. After values are loaded, ReadParameters
 * reshapes them for display: it trims multi-byte values and assembles the code key.
 * WriteParameters goes the other way and turns one edited row into the bytes to send, possibly
 * adding a hidden row that must also be written.
 */
using System;
using System.Collections.Generic;
using static PRG007_V3.GuiManager;
using static PRG007_V3.MtBusCmd;
using static PRG007_V3.SqlLiteManager;

namespace PRG007_V3.Devices
{
    class M325 : DeviceBase, InterfaceDevice
    {
        #region "Attributes"
        public event System.EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Returned unchanged by GetWriteDelay; the caller decides how this value is applied
        /// between writes.
        /// </summary>
        private int _DelayBetweenEachWrite = 100;
        /// <summary>
        /// Limit checked by CreateParametersPages, where declaring more parameter pages than this
        /// throws; it is also passed to Init as its second argument.
        /// </summary>
        private int _MaxSuportedParameterPages = 1;
        private bool _IsPasswordActive = false;
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// Applied by GetPages to every log page, as both the log limit and the register limit.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// These three command sets are null until the constructor has run CreateEEpages and
        /// CreateParametersPages; GetPages reads them.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;
        private SpecialCanManager _CanData;
        /// <summary>
        /// Parameter id whose write is treated as a learning trigger in WriteParameters rather than
        /// a plain value write.
        /// </summary>
        private byte _Learning_IDX = 170;
        /// <summary>
        /// Parameter id that ReadParameters fills with an eight-byte key built from ids 123 to 130,
        /// and that WriteParameters packs back into bytes.
        /// </summary>
        private byte _CodeKey_IDX = 140;
        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Maps each parameter id to its page number; it is passed to the base
        /// CreateParametersPages to place the rows.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;
        #endregion

        public M325(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            this._DisabledParameterIDs = new List<int>();
            this._AssignParameterToPages = new Dictionary<int, int>();

            #region Istanzio la hash mappando i parametri con le pagine
            // Every id below goes to page 1, the only parameter page this device declares.
            // Dictionary.Add throws ArgumentException on a repeated key, so each id may be listed
            // only once.
            int pgNum = 1;
            this._AssignParameterToPages.Add(163, pgNum);
            this._AssignParameterToPages.Add(164, pgNum);
            this._AssignParameterToPages.Add(165, pgNum);
            this._AssignParameterToPages.Add(166, pgNum);
            this._AssignParameterToPages.Add(167, pgNum);
            this._AssignParameterToPages.Add(264, pgNum);
            this._AssignParameterToPages.Add(168, pgNum);
            this._AssignParameterToPages.Add(265, pgNum);
            this._AssignParameterToPages.Add(266, pgNum);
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
            this._AssignParameterToPages.Add(267, pgNum);
            #endregion

            // Runs before metadata parsing and page creation. It forwards maxParametersPerPanel
            // and the one-page limit to the base Init.
            this.Init(maxParametersPerPanel, this._MaxSuportedParameterPages);
            this.ParseMetaData(parametersMetaData);
            
            #region Istanzio la struttura dei comandi per l'EEprom
            // EEprom command set: block read and block write exist but reset does not, so GetPages
            // enables Load and Store on the EEprom page but not Reset. The CAN slot commands
            // travel in the same structure.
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
            // Log-style set with a read command and both reset commands, but no write command.
            DeviceCommands p_commands = new DeviceCommands();
            p_commands.ReadPage = MtBusCommands.Device_EEreadLog_ID_121;
            p_commands.WritePage = MtBusCommands.No_Command;
            p_commands.ResetPage = MtBusCommands.Device_EEclearLog_ID_121;
            p_commands.ResetPage_protected = MtBusCommands.Device_EEclearReg_ID_121;
            #endregion
            // The EEprom set is passed as the first argument of CreateParametersPages, which
            // stores it as _Command_Parameter; p_commands is stored as _Command_Log.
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
        /// Returns a new empty array, never null.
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
        /// Reshapes freshly loaded values on pages[0], which is the single parameter page that
        /// GetPages places first. The order matters: _ManagePage trims multi-byte values first, so
        /// the Value[0] read below for ids 123 to 130 is the byte the trimming kept. The list
        /// passed in is modified in place and returned.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            DeviceParameterInfo par = new DeviceParameterInfo();

            _ManagePage(pages, 0);

            #region Abilitazione del checkbox
            // Id 267 is changed without checking its Value: its box always starts unticked and its
            // row is moved to the second column.
            pages[0].ParPage.GetParameterInfo(267, ref par);
            par.GuiInfo.ChkBox_ForceUnchecked = true;
            par.GuiInfo.DisplayOnSecondColumn = true;
            pages[0].ParPage.SetParameterInfo(267, par);
            #endregion

            #region Chiave di codice
            // The same par object is reused; GetParameterInfo overwrites it through ref with the
            // code key row.
            pages[0].ParPage.GetParameterInfo(this._CodeKey_IDX, ref par);
            if (par.Value != null)
            {
                // Bytes are placed in reverse id order, so id 123 goes to res[7] and id 130 to
                // res[0]. Example: ids 123 to 130 holding 0x01 to 0x08 give res =
                // {08,07,06,05,04,03,02,01}.
                byte[] res = new byte[8];

                DeviceParameterInfo par1 = new DeviceParameterInfo();
                pages[0].ParPage.GetParameterInfo(123, ref par1);
                // The key is assembled only when id 123 has at least one byte. Otherwise the code
                // key keeps its loaded value but still switches to hex display.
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

                // Hex mode applies in both cases; WriteParameters later packs the edited value
                // pairwise back into bytes.
                par.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_hex;
                pages[0].ParPage.SetParameterInfo(this._CodeKey_IDX, par);
            }
            #endregion

            // Stores the CAN manager given by the caller once the page has been reshaped.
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
        /// Fills writeParameter.MsgToSend for one edited row. It returns NONE in every case except
        /// an unticked learning box, which returns SKIP. A ticked learning box also appends one row
        /// to hiddenParameters.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType res = WriteOpType.WRITE_TYPE_NONE;
            // The default buffer matches the value length and starts all zero; each branch either
            // fills it or replaces it.
            byte[] toSend = new byte[writeParameter.ModifiedparameterData.Value.Length];
            // Learning parameter: a write happens only when the box is ticked (masked bit set).
            // Otherwise it returns SKIP and sends the zero-filled buffer.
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
                    // Only the first byte is taken from ModifiedParameterInfo. The rest of the
                    // buffer stays zero.
                    toSend[0] = writeParameter.ModifiedParameterInfo.Value[0];
                    ParameterRowDescriptor par = new ParameterRowDescriptor();
                    // Only the first hidden parameter of the learning row is used, so the row must
                    // carry at least one.
                    HiddenRowParameter hiddenInfo = writeParameter.ModifiedparameterData.HiddenParameters[0];
                    par.Address = hiddenInfo.Address;
                    par.Id = hiddenInfo.Id;
                    par.Size = hiddenInfo.Size;
                    // TableIdx comes from the learning row itself, not from the hidden entry.
                    par.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    // The buffer has the hidden parameter's size, with the first byte 0xFF and the
                    // rest zero. Example: size 2 gives {0xFF, 0x00}.
                    par.Value = new byte[hiddenInfo.Size];
                    par.Value[0] = 0xFF;
                    // Appended to the caller's list, which is passed by ref.
                    hiddenParameters.Add(par);
                    #endregion
                }
                else
                    res = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == this._CodeKey_IDX)
            {
                int j = 0;
                // Entries are taken in pairs, the first as the high nibble and the second as the
                // low nibble, so the output is half as long. Example: {1,2,3,4} packs to
                // {0x12,0x34}, and Array.Reverse then gives {0x34,0x12}.
                toSend = new byte[writeParameter.ModifiedparameterData.Value.Length/2];
                for(int i=0; i<writeParameter.ModifiedparameterData.Value.Length; i++)
                {
                    // i is also advanced inside the body, so each pass of the loop consumes two
                    // entries.
                    toSend[j] = (byte)(writeParameter.ModifiedparameterData.Value[i++] * 0x10);
                    toSend[j] += writeParameter.ModifiedparameterData.Value[i];
                    j++;
                }

                Array.Reverse(toSend);
            }
            else if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // For non-text controls, the first Size bytes are sent in reverse order. Example:
                // Size 2 and Value {0x01,0x02} give {0x02,0x01}. If Value is longer than Size, the
                // tail of toSend stays zero.
                int j = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    toSend[i] = writeParameter.ModifiedparameterData.Value[j--];
            }
            else
            {
                // Text boxes send the value array itself, in its stored order; it is the same
                // array reference, not a copy.
                toSend = writeParameter.ModifiedparameterData.Value;
            }

            writeParameter.MsgToSend = toSend;
            return res;
        }
        #endregion

        /// <summary>
        /// Builds the list for the GUI: parameter pages first, then EEprom pages, then test pages.
        /// ReadParameters relies on the parameter page being at index 0. Each dictionary is read by
        /// index from 0 to Count-1, so its keys must run consecutively from 0.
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
                // Log pages get fresh, empty data lists on every call and use the log command set;
                // all other parameter pages use the parameter set.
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
                // A button is enabled only when its command is not No_Command. These flags are
                // only ever set to true here, never cleared.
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
            // All EEprom pages share the single EEprom command set, so they all get the same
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
            // Test pages get no command set and no button flags.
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
        /// Private forwarder to the base Init; both arguments pass through unchanged.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Passes the metadata to AssembleDBData with an empty default dictionary, so this device
        /// supplies no default parameter info of its own.
        /// </summary>
        private void ParseMetaData(Dictionary<int, DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> _defaultParameterInfo = new Dictionary<int, DeviceParameterInfo>();

            this.AssembleDBData(metaData, _defaultParameterInfo);
        }

        /// <summary>
        /// Describes one editable EEprom page of 16 rows of 16 bytes, 256 bytes from address
        /// 0x0000. The list overload builds it, and the command set is stored afterwards for
        /// GetPages.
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
        /// Declares a single parameter page in the doubled layout, checks the count against the
        /// limit, builds it with the id-to-page map, then stores both command sets.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> par_pages = new List<ParameterPgToBuild>();

            #region Istanzio la tabella evento
            ParameterPgToBuild row = new ParameterPgToBuild();
            row.Name = "Parametri";
            row.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
            par_pages.Add(row);
            #endregion

            // One declared page against a limit of 1 passes; declaring a second page without
            // raising _MaxSuportedParameterPages throws.
            if (par_pages.Count <= this._MaxSuportedParameterPages)
            {
                this.CreateParametersPages(par_pages, this._AssignParameterToPages);
            }
            else
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            this._Command_Parameter = command_Param;
            this._Command_Log = command_Log;
        }

        /// <summary>
        /// Cuts every stored multi-byte value down to the single byte at index 1, except ids 121
        /// and 122, which keep their full length. Example: Value {0x00,0x2A,0x00,0x00} becomes
        /// {0x2A}. Null and single-byte values are left as they are.
        /// </summary>
        private void _ManagePage(List<DevicePage> pages, int pageToManage)
        {
            DeviceParameterInfo parInfo;

            #region Mostro solo l'ultimo byte dei parametri salvati a 32bit
            for (int i = 0; i < pages[pageToManage].ParPage.Parameters.Count; i++)
            {
                parInfo = pages[pageToManage].ParPage.Parameters[i];
                if (parInfo.Id != 121 && parInfo.Id != 122)
                {
                    if (parInfo.Value != null && parInfo.Value.Length > 1)
                    {
                        //-----------------------------------------------------------------------------------
                        // Per non assumere nessuna particolarità su come il DB viene passato, ovvero in
                        // Big o Little Endian, copio il byte che mi interessa in un vettore temp e poi lo
                        // sovrascrivo. E' un po macchinoso però vuoi mettere la sicurezza...
                        //-----------------------------------------------------------------------------------
                        byte[] temp = new byte[1];
                        temp[0] = parInfo.Value[1];

                        parInfo.Value = temp;
                        // Writes the trimmed row back into the page by its id.
                        pages[pageToManage].ParPage.SetParameterInfo(parInfo.Id, parInfo);
                    }
                }
            }
            #endregion
        }
        #endregion
    }
}
