/*
 * Adapts one board type to the program's generic device interface. The constructor reads the
 * firmware version from the raw device info, builds a map from parameter id to page, and parses
 * database metadata into parameter descriptors. It then creates one EEprom page, three parameter
 * pages (two parameter tabs and a log tab) and the test pages. After a read, ReadParameters
 * adjusts GUI flags on dependent parameters and decodes the raw log block into text per language;
 * UpdateRealTimeParameters reruns the same rules after a user edit, and WriteParameters builds the
 * outgoing bytes. The helper structs _OverrideManager and _AntiCarJackingManager carry state
 * between the manager methods within one call and are reset at the start of each entry point that
 * uses them.
 */
using PRG007_V3.Devices;
using System.Collections.Generic;
using System.Windows.Forms;
using static PRG007_V3.GuiManager;
using System.Security.Cryptography;
using System;
using System.Linq;
using System.Text;
using static PRG007_V3.MtBusCmd;

namespace PRG007_V3.Device
{
    /// <summary>
    /// Extends DeviceBase, whose Init, CreateEEpages, CreateParametersPages, SaveEditedValue, page
    /// dictionaries and parametersToManage it uses, and implements InterfaceDevice for the rest of
    /// the program; all page tables are built once in the constructor and later methods address
    /// parameter pages by fixed list positions 0, 1 and 2.
    /// </summary>
    internal class HPA_Evo_NoUS : PRG007_V3.Devices.DeviceBase, PRG007_V3.Devices.InterfaceDevice
    {
        #region "vars"
        //Delay HPA
        private int _DelayBetweenEachWrite = 50;
        /*
         *  Qui si Possono impostare le diverse tipologie di comandi
        */
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Set by CreateParametersPages; GetPages gives it to every parameter page except the log
        /// page, which gets _Command_Log.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;

        /// <summary>
        /// Holds the CAN data passed to the latest ReadParameters call.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Connection to the log label database opened in the constructor; LogEventsDecode queries
        /// it for the event texts in each language.
        /// </summary>
        private SqlLiteManager _SQL;     

        // DEVICE INFO, serve per poter identificare e attivare alcune
        // caratteristiche dipendenti dalla versione del programma
        // SW e dalla versione della scheda
        private byte _DeviceMajorVersion = 0;
        /// <summary>
        /// Filled from byte 3 of the raw device info; a value of 26 or more adds parameter 275 to
        /// the second page, which ThirdButtonManager reads.
        /// </summary>
        private byte _DeviceMinorVersion = 0;

        //Max code page supported
        private int _MaxSuportedParameterPages = 3;

        /// <summary>
        /// The ids and sizes are fixed in the constructor; the descriptors, page indices and
        /// IsOperationEnd are cleared by Reset and refilled by OverrideManager.
        /// </summary>
        private OverrideData _OverrideManager;
        /// <summary>
        /// Ids are fixed in the constructor; the rest is cleared by Reset and refilled by
        /// AntiCarJackingManager.
        /// </summary>
        private AntiCarJackingData _AntiCarJackingManager;
        //Set true to enable the EEprom pass
        private bool _IsPasswordActive = false;
        /// <summary>
        /// Fixed values exposed read-only through the ExistModule and IsFwUpdateSupported
        /// properties.
        /// </summary>
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = true;

        // Parameter that need to be rejected
        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Maps each parameter id to its 1-based page and is handed to the base
        /// CreateParametersPages; Dictionary.Add throws on a repeated id, so each id may appear
        /// only once.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;
        /// <summary>
        /// Copied into the log page's MaxLog by GetPages.
        /// </summary>
        private byte _MaxLogNumber = 16;
        #endregion
        #region "Costruttore"
        /// <summary>
        /// Metodo Costruttore.
        /// </summary>
        /// <param name="parametersMetaData">Metadati dei parametri</param>
        /// <param name="maxParametersPerPanel">Numero massimo di parametri per pannello</param>
        /// <param name="DevInfo_Raw">Informazioni grezze della scheda</param>
        public HPA_Evo_NoUS(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, byte[] DevInfo_Raw)
        {  
            // Retrive FW version info                 
            _DeviceMajorVersion = DevInfo_Raw[2];
            // DevInfo_Raw must hold at least four bytes: byte 2 is read as the major and byte 3 as
            // the minor firmware version.
            _DeviceMinorVersion = DevInfo_Raw[3];

            _DisabledParameterIDs = new List<int>();

            _AssignParameterToPages = new Dictionary<int, int>();

            // The label database is opened here, before any log can be decoded, because
            // LogEventsDecode queries this connection.
            _SQL = new SqlLiteManager(true);
            _SQL.Connect(SystemCfg.ApplicationRootPath + "\\DataBase\\LOG_Labels.db", false);

            #region "Genera associazione Parametri/Pagine"
            //PAGINA
            // PROGRAMMI DI ALLARME
            int Page_idx = 1;
            // Page 1 (index 0 once ParseMetaData subtracts one) gets fifteen ids, among them
            // override code 5, override length 19, ids 13 and 14 used by AccelerometerParManager
            // and id 2 toggled by ThirdButtonManager.
            _AssignParameterToPages.Add(1, Page_idx);
            _AssignParameterToPages.Add(16, Page_idx);
            _AssignParameterToPages.Add(17, Page_idx);
            _AssignParameterToPages.Add(6, Page_idx);
            _AssignParameterToPages.Add(9, Page_idx);
            _AssignParameterToPages.Add(4, Page_idx);
            _AssignParameterToPages.Add(2, Page_idx);
            _AssignParameterToPages.Add(13, Page_idx);
            _AssignParameterToPages.Add(14, Page_idx);
            _AssignParameterToPages.Add(15, Page_idx);
            _AssignParameterToPages.Add(7, Page_idx);
            _AssignParameterToPages.Add(8, Page_idx);
            _AssignParameterToPages.Add(22, Page_idx);
            _AssignParameterToPages.Add(5, Page_idx);
            _AssignParameterToPages.Add(19, Page_idx);
            

            // PARAMETRI DI SISTEMA
            Page_idx = 2;
            // Page 2 holds AcjOption 3, starter lock 23, ids 20 and 21 marked protected by
            // ReadParameters, and ids 27 to 29 handled by ResetParametersManager.
            _AssignParameterToPages.Add(3, Page_idx);
            _AssignParameterToPages.Add(23, Page_idx);
            _AssignParameterToPages.Add(24, Page_idx);
            _AssignParameterToPages.Add(25, Page_idx);
            _AssignParameterToPages.Add(26, Page_idx);
            _AssignParameterToPages.Add(259, Page_idx);
            _AssignParameterToPages.Add(10, Page_idx);
            _AssignParameterToPages.Add(11, Page_idx);
            _AssignParameterToPages.Add(18, Page_idx);
            _AssignParameterToPages.Add(20, Page_idx);
            _AssignParameterToPages.Add(21, Page_idx);
            _AssignParameterToPages.Add(27, Page_idx);
            _AssignParameterToPages.Add(28, Page_idx);
            _AssignParameterToPages.Add(29, Page_idx);
            // Parameter 275 is mapped only when the minor version is 26 or more; on older firmware
            // the page map simply lacks it.
            if(_DeviceMinorVersion >= 26)
            _AssignParameterToPages.Add(275, Page_idx);

            #endregion
                      
            // DEFAULT VALUES
            _OverrideManager = new OverrideData();
            // Only ids and sizes are set here; Reset leaves them untouched when it clears the rest
            // at each entry point.
            _OverrideManager.OverrideCode_Id = 5;
            _OverrideManager.OverrideLenght_Id = 19;
            _OverrideManager.OverrideDefaultSize = 5;
            _OverrideManager.OverrideShortSize = 3;

            
            _AntiCarJackingManager = new AntiCarJackingData();
            // Both ids are mapped to page 2; id 23 is also one of the ids ReadParameters marks
            // Protected_Level.
            _AntiCarJackingManager.AcjOption_Id = 3;
            _AntiCarJackingManager.StarterLock_Id = 23;
            
            // The order matters: base Init runs first with the panel size and the three-page
            // limit, ParseMetaData then fills parametersToManage, and only then are the pages
            // created.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            // ORA SI CREANO I COMANDI
            DeviceCommands cmdEE = new DeviceCommands();
            // The same EEprom block read and write pair serves both the raw EEprom page and the
            // parameter pages, with no reset command for either.
            cmdEE.ReadPage = MtBusCommands.Device_EEpromBlockRead_ID_13;
            cmdEE.WritePage = MtBusCommands.Device_EEpromBlockWrite_ID_14;
            cmdEE.ResetPage = MtBusCommands.No_Command;
            DeviceCommands cmdLog = new DeviceCommands();
            // The log page can be read and cleared, with a separate protected clear command, but
            // not written; GetPages turns these into EnableLoad, EnableReset and
            // EnableReset_Special.
            cmdLog.ReadPage = MtBusCommands.Device_EEreadLog_ID_121;
            cmdLog.WritePage = MtBusCommands.No_Command;
            cmdLog.ResetPage = MtBusCommands.Device_EEclearLog_ID_121;
            cmdLog.ResetPage_protected = MtBusCommands.Device_EEclearReg_ID_121;
            
            // Each Create call also stores its command set in a field, so GetPages works only
            // after these calls.
            CreateEEpages(cmdEE);
            CreateParametersPages(cmdEE, cmdLog);
            CreateTestPages();

        }
        #endregion

        #region "Public Methoth's"

        /// <summary>
        /// Event per invio messaggi alla gui la Result
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;

      
        /// <summary>
        /// Password handling is off here: IsPasswordActive returns false and GetPassword an empty
        /// array.
        /// </summary>
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        public byte[] GetPassword()
        {
            return new byte[0];
        }
        public bool IsFwUpdateSupported
        { get { return _IsFwUpdateSupported; } }
        public bool ExistModule
        { get { return _ExistModule; } }

        /// <summary>
        /// Legge il ritardo presente tra l'invio di comandi successivi.
        /// </summary>
        /// <returns>//Ritardo</returns>        
        public int GetWriteDelay()
        {
            // Returns the fixed 50 from _DelayBetweenEachWrite.
            return _DelayBetweenEachWrite;
        }

        /// <summary>
        /// No delay is requested between CAN retries.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 0;
        }

        /// <summary>
        /// Prepara la pagina dei log per una nuova lettura.
        /// </summary>
        /// <param name="pages">Pagine gestite dalla device</param>
        public void UpdateParameters(ref List<DevicePage> pages)
        {
            // Acts only when index 2 is the log page; clearing the raw blocks matters because
            // ReadParameters decodes whenever RowLogData is non-empty, so stale blocks would be
            // decoded again.
            if(pages[2].ParPage.Type == TabPageType.TAB_PAGE_LOG)
            {
                DevicePage tmpDevPage = pages[2];
                ParametersPage parPage = tmpDevPage.ParPage;
                LogData LogInfo = parPage.Logs;
                LogInfo.IsReadingLog = true;
                LogInfo.IsReadingReg = false;
                LogInfo.ParsedData.Clear();
                LogInfo.RowLogData.Clear();
                LogInfo.TotLogCnt = 0;
                LogInfo.TotRegCnt = 0;
                // Each level is assigned back in turn so the edits reach the entry stored in the
                // list.
                parPage.Logs = LogInfo;
                tmpDevPage.ParPage = parPage;
                pages[2] = tmpDevPage;
            }               
        }
        /// <summary>
        /// Elabora le pagine lette dalla scheda
        /// </summary>
        /// <param name="pages">Pagine gestite dalla device</param>
        /// <param name="canData">Dati CAN</param>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            // These three ids sit on the second page in the constructor's map and are flagged
            // Protected_Level below.
            int AcjReconnect_Id = 23;
            int AcjTowTime_Id = 20;
            int AcjTowActivationTime_Id = 21;

            DeviceParameterInfo parameterInfo;
            // Marks descriptors from index 16 onward for the second column before the dependency
            // rules run.
            OrderPageManager(ref pages);

            //INIT INTERNAL VARIABLE
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();

            if (pages[0].ParPage.Parameters != null)
            {
                // Page 0 carries override ids 5 and 19 and ids 13 and 14; AntiCarJackingManager is
                // called on both pages because its ids 3 and 23 are mapped to the second page.
                OverrideManager(pages[0]);
                AntiCarJackingManager(pages[0]);
                AccelerometerParManager(pages[0]);
            }

            DevicePage tmpDevPage;
            if (pages[1].ParPage.Parameters != null)
            {                
                AntiCarJackingManager(pages[1]);

                // ThirdButtonManager reads pages 0 and 1, so it runs only inside this branch; its
                // return value is not used here.
                ThirdButtonManager(pages);
                ResetParametersManager(pages);

                parameterInfo = new DeviceParameterInfo();
                tmpDevPage = pages[1];
                // Each id is read into a fresh descriptor, flagged, and written back to the second
                // page.
                tmpDevPage.ParPage.GetParameterInfo(AcjReconnect_Id, ref parameterInfo);
                parameterInfo.GuiInfo.Protected_Level = true;
                tmpDevPage = pages[1];
                tmpDevPage.ParPage.SetParameterInfo(AcjReconnect_Id, parameterInfo);

                parameterInfo = new DeviceParameterInfo();
                tmpDevPage = pages[1];
                tmpDevPage.ParPage.GetParameterInfo(AcjTowTime_Id, ref parameterInfo);
                parameterInfo.GuiInfo.Protected_Level = true;
                tmpDevPage = pages[1];
                tmpDevPage.ParPage.SetParameterInfo(AcjTowTime_Id, parameterInfo);

                parameterInfo = new DeviceParameterInfo();
                tmpDevPage = pages[1];
                tmpDevPage.ParPage.GetParameterInfo(AcjTowActivationTime_Id, ref parameterInfo);
                parameterInfo.GuiInfo.Protected_Level = true;
                tmpDevPage = pages[1];
                tmpDevPage.ParPage.SetParameterInfo(AcjTowActivationTime_Id, parameterInfo);

            }

            // Decoding happens only once raw blocks are present; key 0 holds the event list and
            // key 1 the register dump, each as text per language.
            if (pages[2].ParPage.Logs.RowLogData.Count > 0)
            {
                //Log arrived, can proceed to decode it
                DevicePage logPage = pages[2];
                logPage.ParPage.Logs.ParsedData = new Dictionary<int, Dictionary<Languages, StringBuilder>>();
                logPage.ParPage.Logs.ParsedData.Add(0, LogEventsDecode(logPage.ParPage.Logs.RowLogData));
                logPage.ParPage.Logs.ParsedData.Add(1, LogRegistersDecode(logPage.ParPage.Logs.RowLogData));
                pages[2] = logPage;
            }

            // Writes the AcjOption descriptor, with the Disabled flag set by
            // AntiCarJackingManager, back to the page named by its own Page field.
            if (_AntiCarJackingManager.IsOperationEnd == true)
            {
                tmpDevPage = pages[_AntiCarJackingManager.AcjOption_Info.Page];
                tmpDevPage.ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);
            }

            // Same for the override code descriptor, whose Size and text-box mode OverrideManager
            // set.
            if (_OverrideManager.IsOperationEnd == true)
            {
                tmpDevPage = pages[_OverrideManager.OverrideCode_Info.Page];
                tmpDevPage.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
            }

            _CanData = canData;
            return pages;
        }

        /// <summary>
        /// Aggiorna i parametri che dipendono dal parametro modificato.
        /// </summary>        
        /// <param name="modifiedParInfos">Parametro modificato</param>
        /// <param name="pages">Pagine gestite dalla device</param>
        /// <param name="parToModify">Parametri da aggiornare nella gui</param>
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos,
                                                List<DevicePage> pages,
                                                ref List<DeviceParameterInfo> parToModify)
        {
            bool fieldsModified = false;
            DeviceParameterInfo info;
            DevicePage tmpDevPage;            
            
            // Init internal variables
            _OverrideManager.Reset();
            _AntiCarJackingManager.Reset();

            // A change to parameter 275 can flip whether parameter 2 is disabled; the updated
            // descriptor is then returned for the GUI.
            if (ThirdButtonManager(pages) == true)
            {
                info = new DeviceParameterInfo();
                tmpDevPage = pages[0];
                tmpDevPage.ParPage.GetParameterInfo(2, ref info);
                parToModify.Add(info);
                fieldsModified = true;
            }

            // OVERRIDE SPECIAL PARAMETERS PLAY
            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {
                // SaveEditedValue runs first so OverrideManager reads the new length bit: setting
                // it makes the code 3 digits, clearing it 5.
                SaveEditedValue(modifiedParInfos, pages);
                OverrideManager(pages[0]);
                parToModify.Add(_OverrideManager.OverrideCode_Info);   
                tmpDevPage = pages[_OverrideManager.OverrideCode_Info.Page]; 
                tmpDevPage.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
                fieldsModified = true;
            }// ANTICARJACKING SPECIAL PARAMETERS PLAY
            else if (modifiedParInfos.Id == _AntiCarJackingManager.StarterLock_Id)
            {
                // The edit is stored first, then both pages are scanned so the AcjOption Disabled
                // flag follows the new starter lock bit.
                SaveEditedValue(modifiedParInfos, pages);
                AntiCarJackingManager(pages[0]);
                AntiCarJackingManager(pages[1]);
                parToModify.Add(_AntiCarJackingManager.AcjOption_Info);
                tmpDevPage = pages[_AntiCarJackingManager.AcjOption_Info.Page];
                tmpDevPage.ParPage.SetParameterInfo(_AntiCarJackingManager.AcjOption_Info.Id, _AntiCarJackingManager.AcjOption_Info);
                fieldsModified = true;
            }                        
            // True when at least one descriptor was added to parToModify.
            return fieldsModified;                        
        }

        /// <summary>
        /// Prepara il messaggio con il parametro modificato da scrivere nella scheda elettronica.
        /// </summary>
        /// <param name="writeParameter">Dato da scrivere in scheda</param>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> multySendParameters)
        {
            // data has the full length of Value; when Size is smaller, the trailing bytes stay
            // zero.
            byte[] data = new byte[writeParameter.ModifiedparameterData.Value.Length];            
            // HPA ARM AND RING CFG TIMES NEED TO BE SWAPED..
            if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // Every control type except ROW_TEXT_BOX has its first Size bytes reversed: Size 2
                // with Value {0x12, 0x34} gives {0x34, 0x12}.
                int counter = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                {
                    data[i] = writeParameter.ModifiedparameterData.Value[counter--];
                }
            }
            else            
                data = writeParameter.ModifiedparameterData.Value;                        

            writeParameter.MsgToSend = data;
            // Always returns WRITE_TYPE_NONE and leaves multySendParameters unchanged; the bytes
            // are passed back in writeParameter.MsgToSend.
            return WriteOpType.WRITE_TYPE_NONE;
        }

        /// <summary>
        /// Ritorna tutte le pagine gestite da questa device
        /// </summary>
        public List<DevicePage> GetPages()
        {            
            // Parameter pages are listed first, then EEprom pages, then test pages; the fixed
            // indices 0 to 2 used by the other methods depend on this order.
            List<DevicePage> retList = new List<DevicePage>();
            Dictionary<int, ParametersPage> parameterPg = this.ParameterPages;           
            Dictionary<int, EEpromPage> eePg = this.EEpromPages;
            Dictionary<int, TestModePage> testPg = this.TestPages;            

            // The dictionaries are read by keys 0 to Count-1, so their keys must run consecutively
            // from 0.
            for (int i = 0; i < parameterPg.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.ParPage = parameterPg[i];
                // The log page gets a fresh raw-data list, its MaxLog and _Command_Log; every
                // other parameter page gets _Command_Parameter.
                if (page.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    // Create Log dasta container;
                    page.ParPage.Logs.RowLogData = new List<byte[]>();
                    page.ParPage.Logs.MaxLog = _MaxLogNumber;
                    page.Commands = _Command_Log;
                }
                else
                    page.Commands = _Command_Parameter;

                // A GUI button is enabled only when a real command backs it: the log page has no
                // WritePage, so EnableStore stays unset there.
                if (page.Commands.ReadPage != MtBusCommands.No_Command)
                    page.ParPage.EnableLoad = true;
                if (page.Commands.WritePage != MtBusCommands.No_Command)
                    page.ParPage.EnableStore = true;
                if (page.Commands.ResetPage != MtBusCommands.No_Command)
                    page.ParPage.EnableReset = true;
                if (page.Commands.ResetPage_protected != MtBusCommands.No_Command)
                    page.ParPage.EnableReset_Special = true;

                retList.Add(page);
            }

            for (int i = 0; i < eePg.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.EePage = eePg[i];
                page.Commands = _Command_EEprom;
                if (_Command_EEprom.ReadPage != MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableReset = true;
                retList.Add(page);
            }
            // Test pages get no commands and no button flags.
            for (int i = 0; i < testPg.Count; i++)
            {
                DevicePage page = new DevicePage();
                page.TestPage = testPg[i];
                retList.Add(page);
            }

            return retList;
        }
        #endregion

        #region "PrivateMethod's"

        /// <summary>
        /// Reads override code 5 and length 19 from one page and records each page index only when
        /// the descriptor has an id and a value, so an index left at int.MaxValue means not found.
        /// When both are found, the masked length bit picks the code size: Value[0] 0x04 with
        /// BitMask 0x04 gives OverrideShortSize 3, while Value[0] 0 gives OverrideDefaultSize 5.
        /// The code box is then limited to digits and IsOperationEnd tells callers to write the
        /// descriptor back.
        /// </summary>
        void OverrideManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id,
                                                     ref _OverrideManager.OverrideCode_Info);

            page.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id,
                                                     ref _OverrideManager.OverrideLenght_Info);

            

            if (_OverrideManager.OverrideCode_Info.Id != 0 &&
                _OverrideManager.OverrideCode_Info.Value != null)
                _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;

            
            if (_OverrideManager.OverrideLenght_Info.Id != 0 &&
                _OverrideManager.OverrideLenght_Info.Value != null)                
                    _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;


            if (_OverrideManager.PageIdx_Code != int.MaxValue &&
                _OverrideManager.PageIdx_Option != int.MaxValue)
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
        /// Sets ChkBox_ForceUnchecked on ids 27, 28 and 29 of the second page, each read into a
        /// fresh descriptor, flagged and written back.
        /// </summary>
        void ResetParametersManager(List<DevicePage> pages)
        {
            DeviceParameterInfo resetInfo = new DeviceParameterInfo();
                      
            DevicePage tmpDevPage = pages[1];
            tmpDevPage.ParPage.GetParameterInfo(27, ref resetInfo);
            resetInfo.GuiInfo.ChkBox_ForceUnchecked = true;
            tmpDevPage = pages[1];
            tmpDevPage.ParPage.SetParameterInfo(27, resetInfo);

            resetInfo = new DeviceParameterInfo();
            tmpDevPage = pages[1];
            tmpDevPage.ParPage.GetParameterInfo(28, ref resetInfo);
            resetInfo.GuiInfo.ChkBox_ForceUnchecked = true;
            tmpDevPage = pages[1];
            tmpDevPage.ParPage.SetParameterInfo(28, resetInfo);

            resetInfo = new DeviceParameterInfo();
            tmpDevPage = pages[1]; 
            tmpDevPage.ParPage.GetParameterInfo(29, ref resetInfo);
            resetInfo.GuiInfo.ChkBox_ForceUnchecked = true;
            tmpDevPage = pages[1]; 
            tmpDevPage.ParPage.SetParameterInfo(29, resetInfo);

        }
        /// <summary>
        /// Disables parameter 2 on page 0 when the masked value of parameter 275 on page 1 is above
        /// 1, e.g. Value 0x04 with BitMask 0x06 gives 4, and enables it otherwise, including when
        /// 275 has no value. It writes back and returns true only when the Disabled flag actually
        /// changes, so a repeated call with the same state reports nothing.
        /// </summary>
        bool ThirdButtonManager(List<DevicePage> pages)
        {
            bool fieldWasModified = false;
            DeviceParameterInfo ledInfo = new DeviceParameterInfo();
            DeviceParameterInfo keyLedConfigInfo = new DeviceParameterInfo();

            // TOgle comando 3 button o normale
            DevicePage tmpDevPage = pages[0];
            tmpDevPage.ParPage.GetParameterInfo(2, ref ledInfo);

            tmpDevPage = pages[1];
            tmpDevPage.ParPage.GetParameterInfo(275, ref keyLedConfigInfo);
            if (keyLedConfigInfo.Value != null &&
                (keyLedConfigInfo.Value[0] & keyLedConfigInfo.BitMask) > 1)
            {
                if (ledInfo.GuiInfo.Disabled == false)
                {
                    ledInfo.GuiInfo.Disabled = true;
                    tmpDevPage = pages[0];
                    tmpDevPage.ParPage.SetParameterInfo(2, ledInfo);
                    fieldWasModified = true;
                }
            }
            else
            {
                if (ledInfo.GuiInfo.Disabled == true)
                {
                    ledInfo.GuiInfo.Disabled = false;
                    tmpDevPage = pages[0];
                    tmpDevPage.ParPage.SetParameterInfo(2, ledInfo);
                    fieldWasModified = true;
                }
            }
            return fieldWasModified;
        }
        /// <summary>
        /// Reads AcjOption 3 and starter lock 23 from one page into the shared struct and records
        /// their page indices when present. When the starter lock has a value, its masked bit sets
        /// the AcjOption Disabled flag (Value[0] 0x01 with BitMask 0x01 disables it, 0x00 enables
        /// it) and IsOperationEnd is set so callers write AcjOption back.
        /// </summary>
        void AntiCarJackingManager(DevicePage page)
        {
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.AcjOption_Id,
                                          ref _AntiCarJackingManager.AcjOption_Info);
            page.ParPage.GetParameterInfo(_AntiCarJackingManager.StarterLock_Id,
                                                     ref _AntiCarJackingManager.StarterLock_Info);

            if (_AntiCarJackingManager.AcjOption_Id != 0 &&
                 _AntiCarJackingManager.AcjOption_Info.Value != null)
                _AntiCarJackingManager.PageIdx_Option = _AntiCarJackingManager.AcjOption_Info.Page;
            if(_AntiCarJackingManager.StarterLock_Id != 0 &&
                _AntiCarJackingManager.StarterLock_Info.Value != null)
                _AntiCarJackingManager.PageIdx_StarterCfg = _AntiCarJackingManager.StarterLock_Info.Page;
                

            if (_AntiCarJackingManager.AcjOption_Id != int.MaxValue &&
                _AntiCarJackingManager.StarterLock_Id != int.MaxValue)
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
        /// Expects parameter 13 on this page with a value. Bit 7 or bit 6 of its first byte
        /// disables parameter 14: 0x40 disables it, 0x3F enables it. The descriptor for 14 replaces
        /// tmpInfo before it is written back.
        /// </summary>
        void AccelerometerParManager(DevicePage page)
        {
            DeviceParameterInfo tmpInfo = new DeviceParameterInfo();            
            page.ParPage.GetParameterInfo(13, ref tmpInfo);
            byte b = tmpInfo.Value[0];
            if (GetBit(b,7) ||
                GetBit(b, 6))
            {
                page.ParPage.GetParameterInfo(14, ref tmpInfo);
                tmpInfo.GuiInfo.Disabled = true;
            } else
            {
                page.ParPage.GetParameterInfo(14, ref tmpInfo);
                tmpInfo.GuiInfo.Disabled = false;
            }
            page.ParPage.SetParameterInfo(14, tmpInfo);
        }

        /// <summary>
        /// Bit 0 is the least significant: b 0x80 with bitNumber 7 gives 0x80 &amp; 0x80, which is
        /// non-zero, so true.
        /// </summary>
        private bool GetBit(byte b, int bitNumber)
        {
            return (b & (1 << bitNumber)) != 0;
        }
        /// <summary>
        /// Flags every descriptor from index 16 onward on the first two pages for the second
        /// column, e.g. 20 parameters put indices 16 to 19 there; each is copied out, changed and
        /// stored back into the list.
        /// </summary>
        void OrderPageManager(ref List<DevicePage> pages)
        {
            DeviceParameterInfo info;
            //second page start from
            if (pages[0].ParPage.Parameters.Count > 0)
            {

                for (int i = 16; i < pages[0].ParPage.Parameters.Count; i++)
                {
                    info = pages[0].ParPage.Parameters[i];
                    info.GuiInfo.DisplayOnSecondColumn = true;

                    pages[0].ParPage.Parameters[i] = info;
                }
            }

            if (pages[1].ParPage.Parameters.Count > 0)
            {
                for (int i = 16; i < pages[1].ParPage.Parameters.Count; i++)
                {
                    info = pages[1].ParPage.Parameters[i];
                    info.GuiInfo.DisplayOnSecondColumn = true;

                    pages[1].ParPage.Parameters[i] = info;
                }
            }
        }
        /// <summary>
        /// Turns database rows into one descriptor per parameter id, holding one value entry per
        /// language row, and counts the distinct pages seen.
        /// </summary>
        void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> parameterListTmp = new Dictionary<int, DeviceParameterInfo>();


            // Marks pages already counted so totParameterPages grows once per distinct page
            // number.
            byte[,] pageCheckArray = new byte[10,1];
            Array.Clear(pageCheckArray,0, pageCheckArray.Length);

            // metaData is indexed by 0 to Count-1, so its keys must run consecutively from 0.
            for (int i = 0; i < metaData.Count; i++)
            {
                DeviceParameterInfo parInfo = new DeviceParameterInfo();
                parInfo.Values = new Dictionary<int, object>();

                // Check Module Existance
                if (_MaxSuportedParameterPages > metaData[i].Page )
                {
                    if(pageCheckArray[metaData[i].Page, 0] == 0)
                    {
                        pageCheckArray[metaData[i].Page, 0] = 1;
                        totParameterPages++;
                    }
                }
                else
                {
                    break;
                }

                // The first row for an id fills the descriptor; later rows for the same id only
                // add their language value, and a repeated ValLang_id for one id makes
                // Dictionary.Add throw.
                if (parameterListTmp.ContainsKey(metaData[i].Parameter_Id) == false)
                {                    
                    parInfo.Id = metaData[i].Parameter_Id; // Contains The name of the parameter, will be used as identificator of the particular parameter.
                    parInfo.Language_Id = metaData[i].ParLang_id; // A single language shown at this app instance.
                    parInfo.Type = (ControlType)metaData[i].Type; // Bool, Numeric, Enum etc  
                    parInfo.Enabled = metaData[i].Enabled; // Enable\Disable the specified id.
                    // Metadata pages are 1-based and descriptor pages 0-based: page 1 becomes
                    // index 0.
                    parInfo.Page = metaData[i].Page - 1; // Page on which the parameter will be printed.
                    parInfo.Address = metaData[i].Address; // Address of the parameter on the EEPROM
                    parInfo.RealSize = metaData[i].Size; // Physical size in bytes, used by writing operation
                    parInfo.Size = metaData[i].Size; // Visible to user (will be not processed)
                    parInfo.BitMask = metaData[i].BitMask; // Bitmask of the byte, used when printing a single bit parameter.                    
                    // Value starts as a zero-filled buffer of the row's size.
                    parInfo.Value = new byte[metaData[i].Size];
                    parInfo.Values.Add(metaData[i].ValLang_id, metaData[i].Value);
                    parameterListTmp.Add(metaData[i].Parameter_Id, parInfo);
                }
                else
                {
                    parameterListTmp[metaData[i].Parameter_Id].Values.Add(metaData[i].ValLang_id, metaData[i].Value);
                }
            }
            parametersToManage = parameterListTmp;
        }
        /// <summary>
        /// Forwards the panel size and page limit to the base Init.
        /// </summary>
        void Init(int maxNumOfParameters, int maxParameterPages)
        {
            base.Init(maxNumOfParameters, maxParameterPages);         
        }

        /// <summary>
        /// Instanzia le pagine delle Eeprom che si desidera gestire. Solamente leggibili/ Leggibili e riscrivibili.
        /// </summary>
        /// <param name="command_EEprom">Comandi EEprom</param>              
        void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> EEpg = new List<EEpgToBuild>();            

            EEpgToBuild pageInfo = new EEpgToBuild();
            pageInfo.Name = "EEprom";
            pageInfo.IsEditable = true;
            pageInfo.RowByteSize = 16;
            pageInfo.RowsPerPage = 16; // REal data 16
            // With RowByteSize and RowsPerPage both 16, a page of RowByteSize times RowsPerPage
            // bytes holds 256 bytes, so eight pages from address 0 would cover 2048 bytes.
            pageInfo.TotPage = 0x08;
            pageInfo.StartAddress = 0x00;            
            EEpg.Add(pageInfo);
            CreateEEpages(EEpg);

            // Stored after the pages exist; GetPages uses it to enable the EEprom buttons.
            _Command_EEprom = command_EEprom;            
        }

        /// <summary>
        /// Instanzia Le Pagine dei parametri. Fa riferimeto al metadate per creare custom labels.
        /// </summary>
        /// <param name="command_Param">Comandi di Lettura.</param>  
        /// <param name="command_Log">Comandi di Log.</param>  
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            // List order gives page order: general parameters, special parameters, then log,
            // matching the indices 0, 1 and 2 used elsewhere.
            List<ParameterPgToBuild> MetaData = new List<ParameterPgToBuild>();

            // PAGINA 1
            ParameterPgToBuild pageInfo = new ParameterPgToBuild();
            pageInfo.Name = "Parametri";
            pageInfo.Type = TabPageType.TAB_PAGE_PARAMETERS;
            // PAGINA 2
            ParameterPgToBuild pageInfo2 = new ParameterPgToBuild();
            pageInfo2.Name = "Parametri Speciali";
            pageInfo2.Type = TabPageType.TAB_PAGE_PARAMETERS;

            // PAGINA 3
            ParameterPgToBuild pageInfo3 = new ParameterPgToBuild();
            pageInfo3.Name = "Log";
            pageInfo3.Type = TabPageType.TAB_PAGE_LOG;

            MetaData.Add(pageInfo);
            MetaData.Add(pageInfo2);
            MetaData.Add(pageInfo3);

            // More than three pages throws before any page is created; exactly three passes.
            if (MetaData.Count <= _MaxSuportedParameterPages)
                CreateParametersPages(MetaData, _AssignParameterToPages);
            else
                throw new Exception("HPA Evo CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            _Command_Parameter = command_Param;
            _Command_Log = command_Log;

        }

        /// <summary>
        /// Needs a first raw block of at least 17 bytes and label dictionaries for all five
        /// languages from _SQL.
        /// </summary>
        private Dictionary<Languages, StringBuilder> LogEventsDecode(List<byte[]> dataLog)
        {
            string space = "    ";
            int counter = 1;
            // Byte 16 of the first raw block holds the event count; bytes 0 to count-1 hold the
            // event codes.
            int logCnt = dataLog[0][16];
            List<SqlLiteManager.LogDecoded> decodedLog = new List<SqlLiteManager.LogDecoded>();
            Dictionary<Languages, StringBuilder> returnVal = new Dictionary<Languages, StringBuilder>();
            SqlLiteManager.LogStrings labels = _SQL.Query_GetLogInfo();


            // DECODE RAW LOG STREAM
            for (int i = logCnt-1; i >= 0; i--)
            {
                // Codes 1 to 19 map to label keys; any other non-zero code becomes
                // LOG_NOT_DECODED.
                LOG_HPA_2017 eventType = (LOG_HPA_2017)dataLog[0][i];
                if (eventType != LOG_HPA_2017.LOG_HPA17_EMPTY)
                {
                    switch (eventType)
                    {
                        case LOG_HPA_2017.LOG_HPA17_EMPTY:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_EMPTY);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_UNKNOW:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_UNKNOW);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_POR:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_DOORS);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BAU:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_TRUNK);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_COF:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_BONNET);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_US:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_US);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_AUX:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_AUX);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_TOFF:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_TOFF);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BOOT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_BOOT);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_RESET:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_RESET);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_LOWBAT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WIM_WARNING);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_BATFAIL:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WIM_FAIL);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_WCUT:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_WCUT);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_PAIRED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_DEV_PAIRED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_PAIRING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_START);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_ENDPAIRING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_PAIRING_END);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_JAMING:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DETECTED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_JAMMING_DISABLED:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_JAMM_DISABLED);
                            break;
                        case LOG_HPA_2017.LOG_HPA17_ACCELEROMETER:                            
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_ACCELEROMETER);
                            break;                        
                        case LOG_HPA_2017.LOG_HPA17_KEY:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_KEY);
                            break;
                        default:
                            decodedLog.Add(SqlLiteManager.LogDecoded.LOG_NOT_DECODED );
                            break;
                    }
                }
            }
            // DECODE APPLICATION STREAM USING 
            StringBuilder LogGermanDesc;
            StringBuilder LogEnglishDesc;
            StringBuilder LogSpanishDesc;
            StringBuilder LogFrenchDesc;
            StringBuilder LogItalianDesc;

            // Each entry line is indented, numbered with counter and followed by a separator line,
            // in all five languages.
            if (decodedLog.Count > 0)
            {
                LogGermanDesc = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                LogEnglishDesc = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                LogSpanishDesc = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                LogFrenchDesc = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");
                LogItalianDesc = new StringBuilder("------------------------------------------------------------------------------------------------\r\n");

                foreach (SqlLiteManager.LogDecoded el in decodedLog)
                {
                    LogGermanDesc.Append(space + counter + "\t\t   " + labels.German[el] + "\r\n" +
                                                                 "------------------------------------------------------------------------------------------------\r\n");
                    LogEnglishDesc.Append(space + counter + "\t\t   " + labels.English[el] + "\r\n" +
                                                                 "------------------------------------------------------------------------------------------------\r\n");
                    LogSpanishDesc.Append(space + counter + "\t\t   " + labels.Spanish[el] + "\r\n" +
                                                                 "------------------------------------------------------------------------------------------------\r\n");
                    LogFrenchDesc.Append(space + counter + "\t\t   " + labels.French[el] + "\r\n" +
                                                           "------------------------------------------------------------------------------------------------\r\n");
                    LogItalianDesc.Append(space + counter + "\t\t   " + labels.Italian[el] + "\r\n" +
                                                                 "------------------------------------------------------------------------------------------------\r\n");

                    counter++;
                }
            }
            else
            {
                // With no events every language gets the single empty-memory label instead of a
                // numbered list.
                LogGermanDesc = new StringBuilder(labels.German[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                LogEnglishDesc = new StringBuilder(labels.English[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                LogSpanishDesc = new StringBuilder(labels.Spanish[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                LogFrenchDesc = new StringBuilder(labels.French[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
                LogItalianDesc = new StringBuilder(labels.Italian[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }

            returnVal.Add(Languages.LANG_GERMAN, LogGermanDesc);
            returnVal.Add(Languages.LANG_ENGLISH, LogEnglishDesc);
            returnVal.Add(Languages.LANG_SPANISH, LogSpanishDesc);
            returnVal.Add(Languages.LANG_FRENCH, LogFrenchDesc);
            returnVal.Add(Languages.LANG_ITALIAN, LogItalianDesc);

            return returnVal;
        }
        /// <summary>
        /// Prints bytes 17 to 20 of the first raw block, which must hold at least 21 bytes, as
        /// decimal numbers labelled WDG_ARM, PSO_ARM, WDG_DIS and PSO_DIS; the text is identical in
        /// every language.
        /// </summary>
        private Dictionary<Languages, StringBuilder> LogRegistersDecode(List<byte[]> dataLog)
        {
            Dictionary<Languages, StringBuilder> returnVal = new Dictionary<Languages, StringBuilder>();
            StringBuilder LogGermanDesc;
            StringBuilder LogEnglishDesc;
            StringBuilder LogSpanishDesc;
            StringBuilder LogFrenchDesc;
            StringBuilder LogItalianDesc;
            string space = "    ";

            LogGermanDesc = new StringBuilder("---------------------------------------------------------------------------\r\n");
            LogEnglishDesc = new StringBuilder("---------------------------------------------------------------------------\r\n");
            LogSpanishDesc = new StringBuilder("---------------------------------------------------------------------------\r\n");
            LogFrenchDesc = new StringBuilder("---------------------------------------------------------------------------\r\n");
            LogItalianDesc = new StringBuilder("---------------------------------------------------------------------------\r\n");

            for (int i = 17; i <= 20; i++)
            {
                string first = "";
                string towrite;
                if (i == 17)
                    first = space + "WDG_ARM :  ";
                else if (i == 18)
                    first = space + "PSO_ARM :  ";
                else if (i == 19)
                    first = space + "WDG_DIS :  ";
                else if (i == 20)
                    first = space + "PSO_DIS :  ";

                // first already starts with four spaces and space adds four more, so a byte 17 of
                // 3 gives an eight-space indent, "WDG_ARM :  3" and a separator line.
                towrite = space + first + dataLog[0][i] + " \r\n---------------------------------------------------------------------------\r\n";
                LogGermanDesc.Append(towrite);
                LogEnglishDesc.Append(towrite);
                LogSpanishDesc.Append(towrite);
                LogFrenchDesc.Append(towrite);
                LogItalianDesc.Append(towrite);
            }
            returnVal.Add(Languages.LANG_GERMAN, LogGermanDesc);
            returnVal.Add(Languages.LANG_ENGLISH, LogEnglishDesc);
            returnVal.Add(Languages.LANG_SPANISH, LogSpanishDesc);
            returnVal.Add(Languages.LANG_FRENCH, LogFrenchDesc);
            returnVal.Add(Languages.LANG_ITALIAN, LogItalianDesc);
            return returnVal;
        }

        #endregion
        #region "Structs"
        /// <summary>
        /// A mutable struct held in a field; the manager methods change its members in place
        /// through the field and pass them by ref to GetParameterInfo.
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
            /// Clears the descriptors and sets both page indices to int.MaxValue, the not-found
            /// marker OverrideManager tests; the ids and sizes from the constructor survive.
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
        /// <summary>
        /// Holds the AcjOption and starter lock state used by AntiCarJackingManager, ReadParameters
        /// and UpdateRealTimeParameters.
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
            /// Keeps both ids and clears the descriptors, page indices and IsOperationEnd.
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
        #endregion
        #region "GuiEnum"
            /// <summary>
            /// Event codes as stored in the log block bytes; LogEventsDecode maps each to a label
            /// key and skips 0 as an empty slot.
            /// </summary>
            private enum LOG_HPA_2017
            {
                LOG_HPA17_EMPTY = 0,
                LOG_HPA17_UNKNOW = 1,
                LOG_HPA17_POR = 2,
                LOG_HPA17_BAU = 3,
                LOG_HPA17_COF = 4,
                LOG_HPA17_US = 5,
                LOG_HPA17_AUX = 6,
                LOG_HPA17_TOFF = 7,
                LOG_HPA17_BOOT = 8,
                LOG_HPA17_RESET = 9,
                LOG_HPA17_LOWBAT = 10,
                LOG_HPA17_BATFAIL = 11,
                LOG_HPA17_WCUT = 12,
                LOG_HPA17_PAIRED = 13,
                LOG_HPA17_PAIRING = 14,
                LOG_HPA17_ENDPAIRING = 15,
                LOG_HPA17_JAMING = 16,
                LOG_HPA17_JAMMING_DISABLED = 17,
                LOG_HPA17_ACCELEROMETER = 18,
                LOG_HPA17_KEY = 19,
            }
        #endregion
    }
}
