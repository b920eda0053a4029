/*
 * Adapts one device type to a generic page-based device framework. The constructor maps parameter
 * ids onto two parameter pages, loads metadata through the base class and builds a flash page, the
 * parameter pages and test pages with their bus commands. ReadParameters reshapes freshly read
 * values for display: override code length, threshold digits or scaled levels, tag addresses
 * reversed to hex, the polling switch, and locking while polling runs. WriteParameters turns
 * edited values back into bytes or into test commands, and UpdateRealTimeParameters reacts to
 * values the device pushes. All three share the polling flag, _CycleCounter and the per-feature
 * manager structs, and UpdateParameters must run before parameter 47 is written so that
 * _EnableRSSI_byTextBox is set.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PRG007_V3.Devices {
    /// <summary>
    /// ReadParameters treats pages[0] as the page holding ids such as 41 to 48, 59, 237 and 257,
    /// and pages[1] as the page holding the tag slot ids 36 to 40, 49 to 53 and 238 to 247. The
    /// manager structs below cache entries between calls, so the order of read, write and real-time
    /// calls changes what is shown.
    /// </summary>
    internal class BLE42 : DeviceBase , InterfaceDevice  {
        #region Public 
        /// <summary>
        /// Raised only by MessageToGui, one message per event; nothing is raised when no handler is
        /// attached.
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;
        #endregion

        #region Private
        /// <summary>
        /// Handed out unchanged by GetWriteDelay; this class does not use it itself.
        /// </summary>
        private int _DelayBetweenEachWrite = 100;
        /// <summary>
        /// Checked by CreateParametersPages, which throws when more pages are listed, and passed to
        /// the base Init as its second argument.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;

        //F-M Password manager
        private bool _IsPasswordActive = false;
        /// <summary>
        /// Set from the same mngPwd argument as _IsPasswordActive; when true the constructor puts
        /// parameter 48 on the first parameter page.
        /// </summary>
        private bool _addCommandPwd = false;

        //F-M Rssi manager
        private bool _EnableRSSI_byTextBox;

        // B9 manager (Id parameter)
        private bool _ExistModule = false;
        private bool _IsFwUpdateSupported = false;

        //B9 active test commands
        private int _CycleCounter = 0;
        /// <summary>
        /// Holds 1 while signal polling runs. WriteParameters sets it from the polling request or
        /// from the value written to 257, and UpdateRealTimeParameters clears it. While it is 1,
        /// ReadParameters disables or locks most editable entries, and RssiCurrentLevelManager
        /// copies it into byte 0 of parameter 257.
        /// </summary>
        private byte _IsPollingActive = 0; // test command Id = 6
        /// <summary>
        /// Id carried by the descriptor that each tag-mode write queues in multySendParameters;
        /// when WriteParameters receives that descriptor it sends test command 6 with value 0x28.
        /// </summary>
        private int _B9Config_PollingID = int.MaxValue;
        /// <summary>
        /// Used both as CustomId when parameter 257 is written and as the id of the pushed readout
        /// that UpdateRealTimeParameters decodes into parameter 59.
        /// </summary>
        private byte _RssiReadingID = 23; // test command Id = 23
        /// <summary>
        /// Both command sets are stored by the page builders; GetPages copies them into each page
        /// and enables load, store and reset buttons only for commands that are non-zero.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        /// <summary>
        /// Set when a tag mode is written or pushed, and cleared when the id 6 report ends with a
        /// final code. While it is true, RssiCurrentLevelManager disables parameter 257 instead of
        /// refreshing the readout from it.
        /// </summary>
        private bool _DisabledRSSIMonitor;
        #endregion

        #region Special data managers

        /// <summary>
        /// Caches password entry 48 as last read by ManagePassowrd; GetPassword returns its Value.
        /// </summary>
        private struct PasswordData {
            public bool IsOperationEnd;
            public int Password_Id;
            public GuiManager.DeviceParameterInfo Password_Info;
            /// <summary>
            /// Drops the cached entry so the next read fetches it again; Password_Id is kept.
            /// </summary>
            public void Reset() {
                Password_Info = new GuiManager.DeviceParameterInfo();
                IsOperationEnd = false;
            }
        }
        private PasswordData _PasswordManager;

        /// <summary>
        /// Ties override code 41 to its length option 42. The code takes OverrideShortSize digits
        /// when the option byte is non-zero and OverrideDefaultSize otherwise.
        /// </summary>
        private struct OverrideData {
            public bool IsOperationEnd;
            public int OverrideCode_Id;
            public int OverrideLenght_Id;

            /// <summary>
            /// Digit counts applied to the code entry; the constructor sets 3 and 5.
            /// </summary>
            public int OverrideShortSize;
            public int OverrideDefaultSize;
            public GuiManager.DeviceParameterInfo OverrideCode_Info;
            public GuiManager.DeviceParameterInfo OverrideLenght_Info;
            public int PageIdx_Code;    //Used to re-call the correct DeviceParameterInfo from the prameter page
            public int PageIdx_Option;	//Used to re-call the correct DeviceParameterInfo from the prameter page

            /// <summary>
            /// Both page indexes go back to int.MaxValue, which OverrideManager reads as "not found
            /// yet", so it waits until both entries have values before resizing the code.
            /// </summary>
            public void Reset()
            {
                OverrideCode_Info = new  GuiManager.DeviceParameterInfo();
                OverrideLenght_Info = new GuiManager.DeviceParameterInfo();
                PageIdx_Code = int.MaxValue;
                PageIdx_Option = int.MaxValue;
                IsOperationEnd = false;
            }
        }
        private OverrideData _OverrideManager;

        /// <summary>
        /// Caches threshold entry 47 between RssiSetLevelManager and its write-back to the page.
        /// </summary>
        private struct RssiLevelData{
            public bool IsOperationEnd;
            public int RssiLevelValue_Id;
            public GuiManager.DeviceParameterInfo RssiValue_info;

            /// <summary>
            /// Clearing IsOperationEnd lets RssiSetLevelManager convert the threshold once more.
            /// </summary>
            public void Reset(){
                RssiValue_info = new GuiManager.DeviceParameterInfo();
                IsOperationEnd = false;
            }
        }
        private RssiLevelData _RssiLevelManager;

        /// <summary>
        /// Caches readout entry 59, which holds one level byte per tag slot (five bytes) shown 0 to
        /// 10.
        /// </summary>
        private struct RssiCurrentData{
            public bool IsOperationEnd;
            public int RssiCurrente_Id;
            public GuiManager.DeviceParameterInfo RssiCurent_info;

            /// <summary>
            /// Clearing IsOperationEnd lets RssiCurrentLevelManager scale all five bytes in its
            /// fallback block again.
            /// </summary>
            public void Reset(){
                RssiCurent_info = new GuiManager.DeviceParameterInfo();
                IsOperationEnd = false;
            }
        }
        private RssiCurrentData _RssiCurrentManager;

        /// <summary>
        /// Five tag slots, each with an address id, an enable-info id and a mode id. The MAC_n_MAC
        /// fields hold the address as ManageMAC last shown it (bytes reversed), and the MAC_n_CFG
        /// fields hold mode entries.
        /// </summary>
        private struct MacData{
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

            public GuiManager.DeviceParameterInfo MAC_1_MAC;
            public GuiManager.DeviceParameterInfo MAC_2_MAC;
            public GuiManager.DeviceParameterInfo MAC_3_MAC;
            public GuiManager.DeviceParameterInfo MAC_4_MAC;
            public GuiManager.DeviceParameterInfo MAC_5_MAC;

            public GuiManager.DeviceParameterInfo MAC_1_CFG;
            public GuiManager.DeviceParameterInfo MAC_2_CFG;
            public GuiManager.DeviceParameterInfo MAC_3_CFG;
            public GuiManager.DeviceParameterInfo MAC_4_CFG;
            public GuiManager.DeviceParameterInfo MAC_5_CFG;

            /// <summary>
            /// Only the address caches and the done flag are cleared; ids, deactive flags and mode
            /// caches are kept.
            /// </summary>
            public void Reset(){
                MAC_1_MAC = new GuiManager.DeviceParameterInfo();
                MAC_2_MAC = new GuiManager.DeviceParameterInfo();
                MAC_3_MAC = new GuiManager.DeviceParameterInfo();
                MAC_4_MAC = new GuiManager.DeviceParameterInfo();
                MAC_5_MAC = new GuiManager.DeviceParameterInfo();
                IsOperationEnd = false;
            }
        }
        private MacData _MacManager;

        /// <summary>
        /// Holds the CAN data passed to the latest ReadParameters call.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Keyed by parameter id; holds metadata entries as they stood right after parsing, before
        /// any display reshaping changed their Size.
        /// </summary>
        private Dictionary<int, GuiManager.DeviceParameterInfo> _RestoreInfosOnLoad = null;
        /// <summary>
        /// Parameter id to page number map handed to the base CreateParametersPages; Dictionary.Add
        /// throws on a duplicate key, so each id can be listed only once.
        /// </summary>
        private Dictionary<int,int> _AssignParameterToPages;
        private byte[] _arrayIDX = 
            {48 , 
             41, 42, 43, 44, 45, 237, 49, 238, 239, 
                                      36, 50, 240, 241, 
                                      37, 51, 242, 243, 
                                      38, 52, 244, 245, 
                                      39, 53, 246, 247, 
             40};
        
        /// <summary>
        /// Enable-info ids of the five tag slots in slot order. ReadParameters walks them, and the
        /// loop index picks the slot colour.
        /// </summary>
        private byte[] _ArrayMACsDisabledInfo = { 49, 50, 51, 52, 53 };
        /// <summary>
        /// Toggled by UpdateRealTimeParameters from pushed tag-mode values; while it is true the
        /// other slots' mode entries are sent back as read-only.
        /// </summary>
        private bool _ReadOnlyOpMode = false;
        /// <summary>
        /// First byte of the pushed mode value that turned _ReadOnlyOpMode on; a later push with a
        /// different byte turns it off.
        /// </summary>
        private byte _OpModeCurrValue = 0;
        #endregion

        #region Constructors
        /// <summary>
        /// Order matters here. The page map and manager ids must exist before Init and
        /// ParseMetaData. Parameter 47 can only be cached after ParseMetaData has filled
        /// parametersToManage. The command structs are stored inside the page builders, which run
        /// last.
        /// </summary>
        public BLE42(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel, bool mngPwd, bool mngFunction6 ) {

            _AssignParameterToPages = new Dictionary<int, int>();
            _DisabledRSSIMonitor = false;

            //**Param page**
            _IsPasswordActive = mngPwd;
            _addCommandPwd = mngPwd;
            // Everything up to the tag block goes to page 1.
            int paramPageIdx = 1;
            if(_addCommandPwd)
                _AssignParameterToPages.Add(48, paramPageIdx); //add command Pwd - only is used for sending commands from the B9 devices (SK commands)
            _AssignParameterToPages.Add(41, paramPageIdx);
            _AssignParameterToPages.Add(42, paramPageIdx);
            _AssignParameterToPages.Add(43, paramPageIdx);
            _AssignParameterToPages.Add(44, paramPageIdx);
            // Parameter 45 joins page 1 only when mngFunction6 is set; ManageOutPutCfg still reads
            // and writes 45 on every read.
            if (mngFunction6)
                _AssignParameterToPages.Add(45, paramPageIdx);
            _AssignParameterToPages.Add(237, paramPageIdx);
            _AssignParameterToPages.Add(46, paramPageIdx);
            _AssignParameterToPages.Add(47, paramPageIdx);
            _AssignParameterToPages.Add(257, paramPageIdx);
            _AssignParameterToPages.Add(59, paramPageIdx);

            //**MAC page**
            paramPageIdx = 2;
            // Page 2 lists each slot as enable info, mode, mode flag, address. For example, slot 1
            // is 49, 238, 239, 36 and slot 5 is 53, 246, 247, 40.
            _AssignParameterToPages.Add(49, paramPageIdx);
            _AssignParameterToPages.Add(238, paramPageIdx);
            _AssignParameterToPages.Add(239, paramPageIdx);
            _AssignParameterToPages.Add(36, paramPageIdx);
            _AssignParameterToPages.Add(50, paramPageIdx);
            _AssignParameterToPages.Add(240, paramPageIdx);
            _AssignParameterToPages.Add(241, paramPageIdx);
            _AssignParameterToPages.Add(37, paramPageIdx);
            _AssignParameterToPages.Add(51, paramPageIdx);
            _AssignParameterToPages.Add(242, paramPageIdx);
            _AssignParameterToPages.Add(243, paramPageIdx);
            _AssignParameterToPages.Add(38, paramPageIdx);
            _AssignParameterToPages.Add(52, paramPageIdx);
            _AssignParameterToPages.Add(244, paramPageIdx);
            _AssignParameterToPages.Add(245, paramPageIdx);
            _AssignParameterToPages.Add(39, paramPageIdx);
            _AssignParameterToPages.Add(53, paramPageIdx);
            _AssignParameterToPages.Add(246, paramPageIdx);
            _AssignParameterToPages.Add(247, paramPageIdx);
            _AssignParameterToPages.Add(40, paramPageIdx);

            //**Secial Function for password and Overrride management**
            _PasswordManager = new PasswordData();
            // Parameter 48 is not in the metadata file; ManagePassowrd fetches it by this id.
            _PasswordManager.Password_Id = 48;

            _OverrideManager = new OverrideData();
            _OverrideManager.OverrideCode_Id = 41;
            _OverrideManager.OverrideLenght_Id = 42;
            // Defaults to 5 digits and uses 3 when option 42 is non-zero; see OverrideManager.
            _OverrideManager.OverrideDefaultSize = 5;
            _OverrideManager.OverrideShortSize = 3;

            // Each slot pairs an address id, an enable-info id and a mode id. The matching
            // mode-flag ids 239, 241, 243, 245 and 247 are written as literals in ManageMAC and in
            // the real-time checks.
            _MacManager = new MacData();
            _MacManager.MAC_1_Id = 36;
            _MacManager.MACdisabledInfo_1_Id = 49;
            _MacManager.MAC_1_Cfg_Id = 238;
            _MacManager.IsMac1_Deactive = true;
            // An empty array makes MacIsVoid report the slot as void, so RssiCurrentLevelManager
            // shows level 0 for a slot until ManageMAC has read its address.
            _MacManager.MAC_1_MAC.Value = new byte[0];

            _MacManager.MAC_2_Id = 37;
            _MacManager.MACdisabledInfo_2_Id = 50;
            _MacManager.MAC_2_Cfg_Id = 240;
            _MacManager.IsMac2_Deactive = true;
            _MacManager.MAC_2_MAC.Value = new byte[0];

            _MacManager.MAC_3_Id = 38;
            _MacManager.MACdisabledInfo_3_Id = 51;
            _MacManager.MAC_3_Cfg_Id = 242;
            _MacManager.IsMac3_Deactive = true;
            _MacManager.MAC_3_MAC.Value = new byte[0];

            _MacManager.MAC_4_Id = 39;
            _MacManager.MACdisabledInfo_4_Id = 52;
            _MacManager.MAC_4_Cfg_Id = 244;
            _MacManager.IsMac4_Deactive = true;
            _MacManager.MAC_4_MAC.Value = new byte[0];

            _MacManager.MAC_5_Id = 40;
            _MacManager.MACdisabledInfo_5_Id = 53;
            _MacManager.MAC_5_Cfg_Id = 246;
            _MacManager.IsMac5_Deactive = true;
            _MacManager.MAC_5_MAC.Value = new byte[0];


            _RssiLevelManager = new RssiLevelData();
            // The threshold and the readout both live on the first parameter page.
            _RssiLevelManager.RssiLevelValue_Id = 47;

            _RssiCurrentManager = new RssiCurrentData();
            _RssiCurrentManager.RssiCurrente_Id = 59;

            _RestoreInfosOnLoad = new Dictionary<int, GuiManager.DeviceParameterInfo>();
            // Filled with parameter 47 as loaded once the metadata is parsed. UpdateParameters
            // copies its Size back onto parameter 47, so that the threshold is converted to digits
            // again in text-box mode.
            _RestoreInfosOnLoad.Add(_RssiLevelManager.RssiLevelValue_Id, new  GuiManager.DeviceParameterInfo());

            // ParseMetaData must come after Init. The next line reads entry 47 from
            // parametersToManage, so the metadata has to define parameter 47.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData); //Parse Metadata from SqlLite
            _RestoreInfosOnLoad[_RssiLevelManager.RssiLevelValue_Id] = parametersToManage[_RssiLevelManager.RssiLevelValue_Id];

            // One command struct serves both page kinds. The flash page is built with write and
            // reset set to No_Command, so it can only be read. Then WritePage is set for the
            // parameter pages, which can be read and written.
            DeviceCommands mycommand = new DeviceCommands();
            mycommand.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_22;
            mycommand.WritePage = MtBusCmd.MtBusCommands.No_Command;
            mycommand.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            CreateEEpages(mycommand); //create e-prom page and match commands

            mycommand.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_21;
            CreateParametersPages(mycommand); //Create Parameter pages and match commands

            // The test page is built by the base class and gets no command set; GetPages adds it
            // without commands.
            CreateTestPages(); //Create Test page and match command
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Mirrors the mngPwd constructor argument.
        /// </summary>
        public bool IsPasswordActive() {
            return _IsPasswordActive;
        }

        /// <summary>
        /// Returns the password bytes cached by ManagePassowrd during the last ReadParameters.
        /// </summary>
        public byte[] GetPassword() {
            return _PasswordManager.Password_Info.Value;
        }

        public bool IsFwUpdateSupported {
            get { return _IsFwUpdateSupported; }
        }

        /// <summary>
        /// Check if a module device is connected and add a option into the F0 page.
        /// </summary>
        public bool ExistModule {
            get { return _ExistModule; }
        }

        /// <summary>
        /// Fixed at 100 by the field initialiser.
        /// </summary>
        public int GetWriteDelay() {
            return _DelayBetweenEachWrite;
        }

        public int GetCanRetryDelay()
        {
            return 0;
        }

        /// <summary>
        /// Reads threshold 47 from pages[0]. Its control Type decides text-box mode, which later
        /// picks digit or level conversion both in RssiSetLevelManager (display) and in
        /// WriteParameters (encoding).
        /// </summary>
        public void UpdateParameters(ref List<DevicePage> pages){
            // 'pages variable contains both e-prom and parameters page.
            // You can work on these pages to read parameters and do whatever you want...
            DevicePage tempParPage = pages[0];

            //Manage Overrride Lenght manager for the command (F4' or F1') when RSSI is enabled on the Textbox
            tempParPage.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref _RssiLevelManager.RssiValue_info);
            // With the counter at 0, the next ReadParameters clears the manager structs and redoes
            // the one-shot formatting.
            _CycleCounter = 0;

            // Only the Type decides the mode; a non-text-box control uses the 0 to 10 level scale.
            _EnableRSSI_byTextBox = _RssiLevelManager.RssiValue_info.Type == GuiManager.ControlType.ROW_TEXT_BOX;
            if (_EnableRSSI_byTextBox)
            {
                GuiManager.DeviceParameterInfo savedInfo = _RestoreInfosOnLoad[_RssiLevelManager.RssiLevelValue_Id];
                _RssiLevelManager.RssiValue_info.Size = savedInfo.Size;
                // Writing the entry back with its metadata Size is what lets RssiSetLevelManager,
                // which acts only on Size 1, split the value into digits again.
                tempParPage.ParPage.SetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, _RssiLevelManager.RssiValue_info);
            }
        }


        /// <summary>
        /// Add all info read from device to 'pages' variable in according of address and page type.
        /// IMPORTANT:don't use both GetParameter/GetPage and SetParameter/SetPage functions to manage requests for the same ParameterEEprom/EEpromPage/TestPage!
        /// RETURN: Updated 'pages' variable. Is possible to get desired parameters by using GetParameter/GetPage functions.
        /// </summary>
        /// <param name="pages">Variable to update.</param>
        /// <param name="canData">Additional data read from CAN</param>
        /// <returns>Return updated 'pages' variable.</returns>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData) {

            // Becomes true only while the polling flag is 1. It is then passed to every manager to
            // disable or lock entries during polling.
            bool isRssiEnabled = false;
            DevicePage tempParPage; //aux page to save secondary page

            GuiManager.DeviceParameterInfo tempPar = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo zeroPassTemp = new  GuiManager.DeviceParameterInfo();
            // Only the first call after a counter reset clears these. OverrideManager and
            // RssiSetLevelManager mark themselves done, so they reformat once per reset and not on
            // every read cycle.
            if (_CycleCounter == 0)
            {
                this._OverrideManager.Reset();
                this._RssiLevelManager.Reset();
                this._RssiCurrentManager.Reset();
                this._PasswordManager.Reset();
            }
            _CycleCounter++;
            if (_IsPollingActive == 1)
                isRssiEnabled = true;

            //Get all related with MAC
            tempParPage = pages[1];
            // Only the first entry of page 2 is checked; an empty page or a null first value skips
            // all five slots.
            if (tempParPage.ParPage.Parameters.Count > 0 && tempParPage.ParPage.Parameters[0].Value != null) { //verifico che non siamo ad inizio programma
                
                GuiManager.ColorGorup tempColorToSet = GuiManager.ColorGorup.COLOR_DEFAULT;

                // Slots 1, 3 and 5 (i = 0, 2, 4) get COLOR_GROUP_4 and slots 2 and 4 get
                // COLOR_GROUP_2, so neighbouring slots alternate.
                for (int i = 0; i < _ArrayMACsDisabledInfo.Length; i++){
                    // tempPar is reused; GetParameterInfo overwrites it through ref for each slot.
                    tempParPage.ParPage.GetParameterInfo(_ArrayMACsDisabledInfo[i], ref tempPar);
                    if (i % 2 != 0)
                        tempColorToSet = GuiManager.ColorGorup.COLOR_GROUP_2;
                    else
                        tempColorToSet = GuiManager.ColorGorup.COLOR_GROUP_4;
                    ManageMAC(isRssiEnabled,tempColorToSet, tempPar, ref pages);
                }
            }

            // The tag slots are handled first because RssiCurrentLevelManager below tests the
            // addresses ManageMAC has just cached.
            tempParPage = pages[0];
            OverrideManager(ref tempParPage, isRssiEnabled);
            RssiSetLevelManager(ref tempParPage, isRssiEnabled);
            RssiCurrentLevelManager(ref tempParPage, isRssiEnabled);
            
            //Impongo che lo zonepass sia sempre attivo (dovrebbe partire dal device??)
            tempParPage.ParPage.GetParameterInfo(46, ref tempPar);
            if (tempPar.Value != null){
                tempPar.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                tempPar.GuiInfo.Disabled = isRssiEnabled;
                tempParPage.ParPage.SetParameterInfo(46, tempPar);
            }

            //Password manager (Not included into metadata file)
            tempParPage = ManagePassowrd(isRssiEnabled, tempParPage);

            //test command manager for AUX
            ManageTestCommandAUX(isRssiEnabled,ref tempParPage, ref tempPar);

            //Output cfg manager
            ManageOutPutCfg(isRssiEnabled,ref tempParPage, ref tempPar);

            //manager to fix TM rssi polling bugd
            tempParPage.ParPage.GetParameterInfo( 46, ref zeroPassTemp );
            // Entries 46 and 257 are marked DoNotSave on every read, even when the earlier step
            // skipped 46 because its value was null.
            zeroPassTemp.GuiInfo.DoNotSave = true;
            tempParPage.ParPage.SetParameterInfo(46 , zeroPassTemp);

            //manager to fix TM rssi polling bugd
            tempParPage.ParPage.GetParameterInfo(257, ref zeroPassTemp);
            zeroPassTemp.GuiInfo.DoNotSave = true;
            tempParPage.ParPage.SetParameterInfo(257, zeroPassTemp);

            _CanData = canData;
            // The page edited as tempParPage is stored back into the list before it is returned.
            pages [0] = tempParPage;
            return pages;
        }


        /// <summary>
        //// If 'modifiedParInfos' parameters are managed from device, set del 'pages' variable to manage them in GUI
        ///  than add all read parameters to infoToModify by using 'SpecialFunctionDeviceParameterInfo' class.
        /// </summary>
        /// <param name="modifiedParInfos">Modified parameter received trough RT command.</param>
        /// <param name="pages">Variable to update.</param>
        /// <param name="parToModify">Return updated parameters that have to be update from GUI</param>
        /// <returns>Return if requests a GUI reset.</returns>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<GuiManager.DeviceParameterInfo> parToModify) {

            bool RequestGuiUpdate = false;
            GuiManager.DeviceParameterInfo tempDevicePar = new GuiManager.DeviceParameterInfo();
            DevicePage tempParPage;
            // Resetting the override manager lets the OverrideManager call at the end recompute
            // the code length from the new option value.
            _CycleCounter = 0;
            _OverrideManager.Reset();

            // A 257 push while polling is on only switches polling off; no refresh is asked for.
            if (modifiedParInfos.Id == 257 && this._IsPollingActive == 1)
            {
                this._IsPollingActive = 0;
                RequestGuiUpdate = false;
            }
            
            //checking mac modified from B9
            else if (modifiedParInfos.Id == _MacManager.MAC_1_Cfg_Id ||
                     modifiedParInfos.Id == _MacManager.MAC_2_Cfg_Id ||
                     modifiedParInfos.Id == _MacManager.MAC_3_Cfg_Id ||
                     modifiedParInfos.Id == _MacManager.MAC_4_Cfg_Id ||
                     modifiedParInfos.Id == 245 ||
                     modifiedParInfos.Id == _MacManager.MAC_5_Cfg_Id )
            {
                
                // One info per mode entry that will be redrawn, plus CurrOp for the stored value
                // of the entry that changed.
                GuiManager.DeviceParameterInfo tempDeviceParReadOp =   new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo tempDeviceParReadOp2 =  new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo tempDeviceParReadOp3 =  new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo tempDeviceParReadOp4 =  new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo tempDeviceParReadOp5 =  new GuiManager.DeviceParameterInfo();
                GuiManager.DeviceParameterInfo tempDeviceParCurrOp =  new GuiManager.DeviceParameterInfo();

                // Each case loads the stored entry of the changed id into CurrOp and five other
                // mode ids into the ReadOp infos. Only the 245 case leaves _DisabledRSSIMonitor
                // unchanged.
                switch (modifiedParInfos.Id)
                {
                    case 238:
                        _DisabledRSSIMonitor = true;
                        //OPMODE
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParCurrOp);
                        break;
                    case 240:
                        _DisabledRSSIMonitor = true;
                        //OPMODE
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParCurrOp);
                        break;
                    case 242:
                        _DisabledRSSIMonitor = true;
                        //OPMODE
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParCurrOp);
                        break;
                    case 244:
                        _DisabledRSSIMonitor = true;
                        //OPMODE
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParCurrOp);
                        break;

                    case 245:
                    //OPMODE
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParCurrOp);
                    break;

                    case 246:
                        _DisabledRSSIMonitor = true;
                        //OPMODE
                        pages[1].ParPage.GetParameterInfo(238, ref tempDeviceParReadOp);
                        pages[1].ParPage.GetParameterInfo(240, ref tempDeviceParReadOp2);
                        pages[1].ParPage.GetParameterInfo(242, ref tempDeviceParReadOp3);
                        pages[1].ParPage.GetParameterInfo(244, ref tempDeviceParReadOp4);
                        pages[1].ParPage.GetParameterInfo(245, ref tempDeviceParReadOp5);
                        pages[1].ParPage.GetParameterInfo(246, ref tempDeviceParCurrOp);
                    break;
                }

                // The pushed first byte is compared with the stored one of the same id. Example:
                // stored 0, pushed 1 turns read-only on and remembers 1. Pushing 1 again keeps it
                // on, and pushing 0 (different from 1) turns it off.
                if (!_ReadOnlyOpMode && modifiedParInfos.Value[0] != tempDeviceParCurrOp.Value[0])
                {
                    _ReadOnlyOpMode = true;
                    _OpModeCurrValue = modifiedParInfos.Value[0];
                }
                else if (_OpModeCurrValue != modifiedParInfos.Value[0])
                    _ReadOnlyOpMode = false;

                // The changed entry itself is not sent back; only the five others get the ReadOnly
                // state and EventsDisabled, and all five are queued for the GUI.
                tempDeviceParReadOp.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempDeviceParReadOp.GuiInfo.EventsDisabled = true;
                tempDeviceParReadOp2.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempDeviceParReadOp2.GuiInfo.EventsDisabled = true;
                tempDeviceParReadOp3.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempDeviceParReadOp3.GuiInfo.EventsDisabled = true;
                tempDeviceParReadOp4.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempDeviceParReadOp4.GuiInfo.EventsDisabled = true;
                tempDeviceParReadOp5.GuiInfo.ReadOnly = _ReadOnlyOpMode;
                tempDeviceParReadOp5.GuiInfo.EventsDisabled = true;
                parToModify.Add(tempDeviceParReadOp);
                parToModify.Add(tempDeviceParReadOp2);
                parToModify.Add(tempDeviceParReadOp3);
                parToModify.Add(tempDeviceParReadOp4);
                parToModify.Add(tempDeviceParReadOp5);

                RequestGuiUpdate = true;
            }

            else if (modifiedParInfos.Id == _RssiReadingID)
            {
                // Accepted only when byte 0 is 1 and six bytes arrived: a flag followed by one
                // level per slot. For example, {1, 100, 0, 251, 30, 50} copies the last five bytes
                // into entry 59 and scales them to {4, 0, 10, 1, 2}.
                if (modifiedParInfos.Value[0] == 1 && modifiedParInfos.Value.Length == 6)
                {
                    tempParPage = pages[0];
                    tempParPage.ParPage.GetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, ref tempDevicePar);
                    // Copies Size bytes from index 1 into the stored Value of 59, so that array
                    // must already exist with at least Size bytes.
                    Array.Copy(modifiedParInfos.Value, 1, tempDevicePar.Value, 0, tempDevicePar.Size);
                    
                    tempDevicePar.Value = RssiToSens(tempDevicePar.Value, 0);
                    tempDevicePar.Value = RssiToSens(tempDevicePar.Value, 1);
                    tempDevicePar.Value = RssiToSens(tempDevicePar.Value, 2);
                    tempDevicePar.Value = RssiToSens(tempDevicePar.Value, 3);
                    tempDevicePar.Value = RssiToSens(tempDevicePar.Value, 4);
                    parToModify.Add(tempDevicePar);

                    // Zeroes the flag byte inside the pushed array itself; the caller sees the
                    // change because arrays are shared by reference.
                    modifiedParInfos.Value[0] = 0;
                    tempParPage.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, tempDevicePar);
                    // The readout asks for a refresh only while polling runs.
                    RequestGuiUpdate = _IsPollingActive == 1?true : false;
                }
            }
            else if (modifiedParInfos.Id == 6)
            {
                // 40 equals the 0x28 value WriteParameters sends with test command 6. The second
                // byte selects the outcome: 0 and 1 only refresh, 11 to 18 post a log line, 2 and
                // 19 show a message box and end, and any other value is reported as an error
                // number.
                if (modifiedParInfos.Value[0] == 40)
                {
                    RequestGuiUpdate = true;
                    switch (modifiedParInfos.Value[1])
                    {
                        case 0:
                            break;
                        case 1:
                            break;
                        case 2:
                            MessageToGui("Device B9 not found", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                            RequestGuiUpdate = false;
                            break;
                        case 11:
                            MessageToGui("CONNESSIONE B9 AVVENUTA E PASSAGGIO DELL'HANDLE AL BLE42 PER LE SUCCESSIVE COMUNICAZIONI", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 12:
                            MessageToGui("AVVISO B9 CONNESSO E INVIO DI ACCESS_REQUEST AL B9 ", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 13:
                            MessageToGui("CONFERMO INVIO ACCESS_REQUEST E RICHIESTA LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 14:
                            MessageToGui("CONFERMO LETTURA DEL CHALLENGE_CRIPTATO RESTITUITO DAL B9 E INVIO DEL CHALLENGE_DECRIPTATO AL B9 ", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 15:
                            MessageToGui("CONFERMA INVIO DEL CHALLENGE_DECRIPTATO AL B9 E RICHIESTA LETTURA DELLO STATO DI ACCETTAZIONE DEL BLE42 DA PARTE DEL B9", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 16:
                            MessageToGui("CONFERMA LETTURA RESPONSE B9, CONFERMA DEL SUO ACCESSO DA PARTE DEL BLE42*** E INVIO DEL SETTING TAG SCELTO", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 17:
                            MessageToGui(" CONFERMA SCRITTURA DEL SETTING TAG SCELTO E INVIO DEL SETTING B9 ACTIVE ", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 18:
                            MessageToGui(" COMANDO ATTIVAZIONE B9 AVVENUTA CON SUCCESSO ", interfMessageType.MSG_TYPE_LOG);
                            break;
                        case 19:
                            MessageToGui("Operation Done.", interfMessageType.MSG_TYPE_MESSAGE_BOX);
                            RequestGuiUpdate = false;
                            break;
                        default:
                            MessageToGui("Error #" + modifiedParInfos.Value[1], interfMessageType.MSG_TYPE_MESSAGE_BOX);
                            RequestGuiUpdate = false;
                            break;
                    }

                    // A final code (2, 19 or an unknown one) stops polling and lets
                    // RssiCurrentLevelManager refresh parameter 257 again.
                    if (RequestGuiUpdate == false)
                    {
                        this._IsPollingActive = 0;
                        this._DisabledRSSIMonitor = false;
                    }
                }
            }

            // This is a separate if, not part of the chain above, so an update of option 42 is
            // handled whichever branch ran. Passing false leaves the code and option entries
            // enabled even while polling.
            if (modifiedParInfos.Id == _OverrideManager.OverrideLenght_Id)
            {
                tempParPage = pages[0];
                OverrideManager(ref tempParPage, false);
                parToModify.Add(_OverrideManager.OverrideCode_Info);
                // The resized code entry is written to the list element whose index is the entry's
                // own Page field.
                DevicePage tempParPage2 = pages[_OverrideManager.OverrideCode_Info.Page];
                tempParPage2.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
                RequestGuiUpdate = true;
            }
            return RequestGuiUpdate;
        }


        ///<summary> Execute this function every request before send data into SPI </summary>
        ///<param name="writeParameter">if there are multiple command remember to verify that the current parameter is properly processed!</param>
        ///<param name="multySendParameters">if there are multiple command to send use this variable to trigger them send the desired commands if it is enough to send data related with just 1 Id, create the list and fill it with (count - 1) Ids (they will be newly triggered)</param>
        ///<returns>WriteOpType, specify if it is a normal write or a special function like Device_ActiveTestCommand or B9_Polling</returns>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<GuiManager.ParameterRowDescriptor> multySendParameters){

            // Sized to the incoming value; branches that need another length replace it.
            byte[] msgArray = new byte[writeParameter.ModifiedparameterData.Value.Length];
            byte[] temp;
            WriteOpType retVal = WriteOpType.WRITE_TYPE_NONE;
            GuiManager.ParameterRowDescriptor tempmultipleSend = new GuiManager.ParameterRowDescriptor();
            // Every write resets the counter, so the next read reformats the display from scratch.
            _CycleCounter = 0;

            // Reached for the descriptor that a tag-mode write queues with this id.
            if (writeParameter.ModifiedparameterData.Id == this._B9Config_PollingID) //B9 Module Polling
            {
                this._IsPollingActive = 1;
                if (_IsPollingActive == 1)
                    writeParameter.IsPollingRequest = true;
                else
                    writeParameter.IsPollingRequest = false;

                // Test command 6 carries 0x28 (40); its progress comes back through
                // UpdateRealTimeParameters as id 6 with first byte 40.
                writeParameter.CustomId = 0x06;
                writeParameter.ModifiedparameterData.Value = new byte[1];
                writeParameter.ModifiedparameterData.Value[0] = 0x28; //push the button B9 Module Detection
                retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
            }
            else if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_1_Cfg_Id ||
                     writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_2_Cfg_Id ||
                     writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_3_Cfg_Id ||
                     writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_4_Cfg_Id ||
                     writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_5_Cfg_Id ||
                     writeParameter.ModifiedparameterData.Id == 257) //b9 Polling
            {
                // A tag-mode write becomes test command 0x18 with two bytes, the chosen mode and
                // the slot number. For example, mode 1 on slot 3 (id 242) sends {1, 3}. A polling
                // descriptor is queued so that the detection request is sent next, and the readout
                // refresh is suspended.
                if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_1_Cfg_Id)
                {
                    byte tempData = writeParameter.ModifiedparameterData.Value[0];
                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 0x18; //push the button B9 MAC Mode Detection
                    writeParameter.ModifiedparameterData.Value[0] = tempData;
                    writeParameter.ModifiedparameterData.Value[1] = 0x01;
                    // The queued descriptor is initialised and then given only the polling id,
                    // which routes it to the first branch above on its own write.
                    tempmultipleSend.Init();
                    tempmultipleSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(tempmultipleSend);
                    _DisabledRSSIMonitor = true;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_2_Cfg_Id)
                {
                    byte tempData = writeParameter.ModifiedparameterData.Value[0];
                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 0x18; //push the button B9 MAC Mode Detection
                    writeParameter.ModifiedparameterData.Value[0] = tempData;
                    writeParameter.ModifiedparameterData.Value[1] = 0x02;
                    tempmultipleSend.Init();
                    tempmultipleSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(tempmultipleSend);
                    _DisabledRSSIMonitor = true;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_3_Cfg_Id)
                {
                    byte tempData = writeParameter.ModifiedparameterData.Value[0];
                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 0x18; //push the button B9 MAC Mode Detection
                    writeParameter.ModifiedparameterData.Value[0] = tempData;
                    writeParameter.ModifiedparameterData.Value[1] = 0x03;
                    tempmultipleSend.Init();
                    tempmultipleSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(tempmultipleSend);
                    _DisabledRSSIMonitor = true;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_4_Cfg_Id)
                {
                    byte tempData = writeParameter.ModifiedparameterData.Value[0];
                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 0x18; //push the button B9 MAC Mode Detection
                    writeParameter.ModifiedparameterData.Value[0] = tempData;
                    writeParameter.ModifiedparameterData.Value[1] = 0x04;
                    tempmultipleSend.Init();
                    tempmultipleSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(tempmultipleSend);
                    _DisabledRSSIMonitor = true;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == this._MacManager.MAC_5_Cfg_Id)
                {
                    byte tempData = writeParameter.ModifiedparameterData.Value[0];
                    writeParameter.ModifiedparameterData.Value = new byte[2];
                    writeParameter.CustomId = 0x18; //push the button B9 MAC Mode Detection
                    writeParameter.ModifiedparameterData.Value[0] = tempData;
                    writeParameter.ModifiedparameterData.Value[1] = 0x05;
                    tempmultipleSend.Init();
                    tempmultipleSend.Id = _B9Config_PollingID;
                    multySendParameters.Add(tempmultipleSend);
                    _DisabledRSSIMonitor = true;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
                else if (writeParameter.ModifiedparameterData.Id == 257) //Activate The Polling Id
                {
                    // The written byte becomes the new polling state, and any value other than 1
                    // leaves IsPollingRequest false. The same byte is sent as test command 23, the
                    // id under which readouts later arrive.
                    this._IsPollingActive = writeParameter.ModifiedparameterData.Value[0];
                    if (_IsPollingActive == 1)
                        writeParameter.IsPollingRequest = true;
                    else
                        writeParameter.IsPollingRequest = false;

                    writeParameter.CustomId = _RssiReadingID;
                    writeParameter.ModifiedparameterData.Value = new byte[1];
                    writeParameter.ModifiedparameterData.Value[0] = _IsPollingActive;
                    retVal = WriteOpType.WRITE_TYPE_TESTCOMMAND;
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == 237)
                msgArray = writeParameter.ModifiedparameterData.Value;

            else if (writeParameter.ModifiedparameterData.Id == _RssiCurrentManager.RssiCurrente_Id)//Current rssi
                retVal = WriteOpType.WRITE_TYPE_SKIP;

            else if (writeParameter.ModifiedparameterData.Id == 46) {
                //manage separate bytes
                writeParameter.ModifiedparameterData.Size = 5;
                // Parameter 46 is sent as 5 bytes. Its six 0 to 15 digits are packed two per byte,
                // high digit first, and the last two bytes are 0. For example, digits 1,2,A,B,0,F
                // give 0x12, 0xAB, 0x0F, 0, 0. Six input digits are required.
                msgArray = new byte[writeParameter.ModifiedparameterData.Size];
                    
                msgArray[0] = (byte)((writeParameter.ModifiedparameterData.Value[0] * 16 ) + writeParameter.ModifiedparameterData.Value[1]);
                msgArray[1] = (byte)((writeParameter.ModifiedparameterData.Value[2] * 16) + writeParameter.ModifiedparameterData.Value[3]);
                msgArray[2] = (byte)((writeParameter.ModifiedparameterData.Value[4] * 16) + writeParameter.ModifiedparameterData.Value[5]);
                msgArray[3] = 0;
                msgArray[4] = 0;
            }
            else if (writeParameter.ModifiedparameterData.Id == _RssiLevelManager.RssiLevelValue_Id) {
                // In text-box mode the digits are reversed so that index i is the 10^i place, then
                // summed into one byte. For example, {2, 1, 5} becomes {5, 1, 2}, giving 5 + 10 +
                // 200 = 215. RssiSetLevelManager caps the text box at 255.
                if (_EnableRSSI_byTextBox) {
                    byte[] arrayData = (byte[])writeParameter.ModifiedparameterData.Value.Clone();
                    Array.Reverse(arrayData);
                    temp = new byte[1];
                    for (int i = 0; i < arrayData.Length; i++) {
                        byte tempValTmp;
                        double tempMulti = Math.Pow(10, i);
                        if (i == 0)
                            tempValTmp = arrayData[i];
                        else
                            tempValTmp = (byte)(arrayData[i] * tempMulti);
                        temp[0] += tempValTmp;
                    }
                }
                else
                    temp = SensToRssi(writeParameter.ModifiedparameterData.Value, 0);
                msgArray = temp;
            }
            else if (writeParameter.ModifiedparameterData.Id == _MacManager.MAC_1_Id ||
                     writeParameter.ModifiedparameterData.Id == _MacManager.MAC_2_Id ||
                     writeParameter.ModifiedparameterData.Id == _MacManager.MAC_3_Id ||
                     writeParameter.ModifiedparameterData.Id == _MacManager.MAC_4_Id ||
                     writeParameter.ModifiedparameterData.Id == _MacManager.MAC_5_Id)
            {
                // Address digits are packed into bytes in reversed order; see MAC_fromGui2EE.
                msgArray = MAC_fromGui2EE(writeParameter);
            }
            else if (writeParameter.ModifiedparameterData.Type != GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Other non-text-box entries are copied in reverse over Size bytes into msgArray,
                // which was sized to Value's length above. For example, {0x01, 0x02} with Size 2
                // becomes {0x02, 0x01}.
                int tmpIdx = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    msgArray[i] = writeParameter.ModifiedparameterData.Value[tmpIdx--];
            }
            else
            {
                // Text-box values go out unchanged.
                msgArray = writeParameter.ModifiedparameterData.Value;
            }
            // A test command also gets MsgToSend, here the default-sized buffer, besides its
            // CustomId and Value.
            writeParameter.MsgToSend = msgArray;

            return retVal;
        }


        /// <summary>
        /// DO NOT use this 'GetPages' function to manage Chontrols. It must be used only to set 'listView' variable.
        /// </summary>
        /// <returns>All Device pages.</returns>
        public List<DevicePage> GetPages() {
            List<DevicePage> result = new List<DevicePage>();
            Dictionary<int, GuiManager.ParametersPage> parameterPages = ParameterPages;
            Dictionary<int, GuiManager.EEpromPage> eEpromPages = EEpromPages;
            Dictionary<int, GuiManager.TestModePage> testPages = TestPages;

            //Add Parameters page.
            for (int i = 0; i < parameterPages.Count; i++) {
                DevicePage temp = new DevicePage ();
                temp.ParPage = parameterPages[i];
                temp.Commands = this._Command_Parameter;
                // Flags are only switched on here; a zero command leaves the page's flag as it
                // was.
                if (this._Command_Parameter.ReadPage != 0) temp.ParPage.EnableLoad = true; 
                if (this._Command_Parameter.WritePage != 0) temp.ParPage.EnableStore = true;
                if (this._Command_Parameter.ResetPage != 0) temp.ParPage.EnableReset = true; 
                result.Add(temp);
            }

            //Add EEprom pages.
            for (int i = 0; i < eEpromPages.Count; i++){
                GuiManager.EEpromPage tempPage = eEpromPages[i];
                DevicePage temp = new DevicePage();
                temp.EePage = tempPage;
                //matching Frist row name with commandsCAN
                temp.Commands = this._Command_EEprom;
                // The flash page has only a read command, so with the constructor's commands only
                // its load button is enabled.
                if (this._Command_EEprom.ReadPage != 0) temp.EePage.GuiButtonsState.EnableLoad = true;
                if (this._Command_EEprom.WritePage != 0) temp.EePage.GuiButtonsState.EnableStore = true;
                if (this._Command_EEprom.ResetPage != 0) temp.EePage.GuiButtonsState.EnableReset = true;
                result.Add(temp);
            }

            //Add Test Page.
            for (int i = 0; i < testPages.Count; i++)
            {
                DevicePage temp = new DevicePage();
                temp.TestPage = testPages[i];
                result.Add(temp);
            }
            return result;
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Wraps the text in a one-element list and raises MsgToGui synchronously on the caller's
        /// thread.
        /// </summary>
        private void MessageToGui(String textToPrint, interfMessageType type)
        {
      
            List<interfMessage> messages = new List<interfMessage>();

           
                interfMessage tempMessage = new interfMessage();
                tempMessage.Text = new StringBuilder(textToPrint);
                tempMessage.Type = type;
                messages.Add(tempMessage);
                if (MsgToGui != null)
                    MsgToGui(this, new MessageFromDevice(messages));
            
        }

        /// <summary>
        /// Resizes override code 41 from option 42 once both have values. An option byte greater
        /// than 0 gives 3 digits, otherwise 5; for example, option 1 sets Size 3 and option 0 sets
        /// Size 5. Until both entries are found, the page indexes stay int.MaxValue and the next
        /// call retries. Once done, IsOperationEnd blocks further work until a Reset.
        /// </summary>
        private void OverrideManager(ref DevicePage parameterPages, bool isRssiEnabled)
        {
            if (_OverrideManager.IsOperationEnd == false){
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideCode_Id, ref _OverrideManager.OverrideCode_Info);
                parameterPages.ParPage.GetParameterInfo(_OverrideManager.OverrideLenght_Id, ref _OverrideManager.OverrideLenght_Info);

                // An Id of 0 or a null Value means the entry has not been read yet.
                if (_OverrideManager.OverrideCode_Info.Id != 0 && _OverrideManager.OverrideCode_Info.Value != null)
                    _OverrideManager.PageIdx_Code = _OverrideManager.OverrideCode_Info.Page;
                if (_OverrideManager.OverrideLenght_Info.Id != 0 && _OverrideManager.OverrideLenght_Info.Value != null)
                    _OverrideManager.PageIdx_Option = _OverrideManager.OverrideLenght_Info.Page;

                if (_OverrideManager.PageIdx_Code != int.MaxValue && _OverrideManager.PageIdx_Option != int.MaxValue){
                    //Set lenght size bsperated on option
                    if (_OverrideManager.OverrideLenght_Info.Value[0] > 0)
                        _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideShortSize;
                    else
                        _OverrideManager.OverrideCode_Info.Size = _OverrideManager.OverrideDefaultSize;

                    // The code is shown as 0 to 9 digits, and both entries are disabled while
                    // polling.
                    _OverrideManager.OverrideCode_Info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                    _OverrideManager.OverrideCode_Info.GuiInfo.Disabled = isRssiEnabled;

                    parameterPages.ParPage.SetParameterInfo(_OverrideManager.OverrideCode_Id, _OverrideManager.OverrideCode_Info);
                    //inserted disable context
                    _OverrideManager.OverrideLenght_Info.GuiInfo.Disabled = isRssiEnabled;
                    parameterPages.ParPage.SetParameterInfo(_OverrideManager.OverrideLenght_Id, _OverrideManager.OverrideLenght_Info);
                    _OverrideManager.IsOperationEnd = true;
                }
            }
        }

        /// <summary>
        /// Formats threshold 47 once per reset, and only while its Size is 1. In text-box mode the
        /// byte becomes three decimal digits; otherwise it is scaled to a 0 to 10 level by
        /// RssiToSens.
        /// </summary>
        private void RssiSetLevelManager(ref DevicePage page, bool isRssiEnabled){
            page.ParPage.GetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, ref _RssiLevelManager.RssiValue_info);
            if ( _RssiLevelManager.RssiValue_info.Size == 1 && !_RssiLevelManager.IsOperationEnd){
                if (_EnableRSSI_byTextBox) {
                    _RssiLevelManager.RssiValue_info.Size = 3;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_MaxVal = 255;
                    _RssiLevelManager.RssiValue_info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
                    byte[] buffer = new byte[_RssiLevelManager.RssiValue_info.Size];
                    // Splits the byte into ones, tens and hundreds, then reverses them so the
                    // hundreds come first. For example, 215 gives {5, 1, 2}, which becomes {2, 1,
                    // 5}.
                    buffer[0] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] % 10);
                    buffer[1] = (byte)((_RssiLevelManager.RssiValue_info.Value[0] % 100) / 10);
                    buffer[2] = (byte)(_RssiLevelManager.RssiValue_info.Value[0] / 100);
                    Array.Reverse(buffer);
                    _RssiLevelManager.RssiValue_info.Value = buffer;
                    _RssiLevelManager.IsOperationEnd = true;
                }
                else {
                    _RssiLevelManager.RssiValue_info.Size = 1;
                    // The raw byte becomes a 0 to 10 level; for example, 100 becomes 4.
                    _RssiLevelManager.RssiValue_info.Value = RssiToSens(_RssiLevelManager.RssiValue_info.Value, 0);
                    _RssiLevelManager.IsOperationEnd = true;
                }

                _RssiLevelManager.RssiValue_info.GuiInfo.Disabled = isRssiEnabled;
                page.ParPage.SetParameterInfo(_RssiLevelManager.RssiLevelValue_Id, _RssiLevelManager.RssiValue_info);
            }
        }

        /// <summary>
        /// Returns a copy of readVal with byte idx scaled down by 25 using integer division. Values
        /// above 250 map to 10, 1 to 250 map to 0 to 10, and 0 stays 0. For example, 24 gives 0, 75
        /// gives 3 and 250 gives 10. Other bytes are copied unchanged and readVal is not modified.
        /// </summary>
        private byte[] RssiToSens(byte[] readVal, int idx)
        {
            byte[] retVal = new byte [readVal.Length];
            Array.Copy(readVal, retVal, readVal.Length); //forward RSSI to SENS log
            byte tempt = readVal[idx];
            if (tempt > 250)
                retVal[idx] = 10;
            else if (tempt > 0)
            {
                retVal[idx] = (byte)(tempt / 25);
            }
            else
                retVal[idx] = 0;
            return retVal;
        }

        /// <summary>
        /// Works the other way on a copy: byte idx is multiplied by 25, and 0 is sent as 25, the
        /// same as level 1. For example, 4 gives 100 and 10 gives 250.
        /// </summary>
        private byte[] SensToRssi(byte[] readVal, int idx){
            byte[] retVal = new byte[readVal.Length];
            Array.Copy(readVal, retVal, readVal.Length); //forward RSSI to SENS log
            if (readVal[idx] > 0)
                retVal[idx] = (byte)(readVal[idx] * 25);
            else
                retVal[idx] = 25;
            return retVal;
        }

        /// <summary>
        /// Runs on every read. If the readout is not suspended, 257 is enabled, its byte 0 shows
        /// the polling flag and its remaining bytes are copied into readout 59; otherwise 257 is
        /// disabled. Each of the five levels is then scaled when its slot has a non-zero address
        /// and set to 0 otherwise. Entry 59 is shown read-only and disabled unless polling runs.
        /// </summary>
        private void RssiCurrentLevelManager(ref DevicePage page, bool isRssiEnabled){

            GuiManager.DeviceParameterInfo tempPar = new GuiManager.DeviceParameterInfo();
            //Rssi Value in EE __byte
            page.ParPage.GetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, ref _RssiCurrentManager.RssiCurent_info);

            //Create Current Param for Polling
            if (_RssiCurrentManager.RssiCurent_info.Size > 0){

                if (!_DisabledRSSIMonitor){
                    //Create Current Param for Polling
                    page.ParPage.GetParameterInfo(257, ref tempPar);
                    tempPar.GuiInfo.Disabled = false;
                    tempPar.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_2;
                    // On the first pass, 257 and 59 get zero-filled buffers of their sizes.
                    if (tempPar.Value == null)
                    {
                        tempPar.Value = new byte[tempPar.Size];
                        _RssiCurrentManager.RssiCurent_info.Value = new byte[_RssiCurrentManager.RssiCurent_info.Size];
                    }
                    else if (tempPar.Value.Length == tempPar.Size)
                    {
                       // The copy happens only when 257 holds exactly Size bytes; its bytes after
                       // index 0 are the levels.
                       Array.Copy(tempPar.Value, 1, _RssiCurrentManager.RssiCurent_info.Value, 0, _RssiCurrentManager.RssiCurent_info.Size);
                    }

                    // Byte 0 of 257 mirrors the polling flag, so the switch shows whether polling
                    // is on.
                    tempPar.Value[0] = _IsPollingActive;
                    _RssiCurrentManager.RssiCurent_info.GuiInfo.EventsDisabled = true;
                    page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
                    page.ParPage.SetParameterInfo(257, tempPar);
                }
                else
                {
                    page.ParPage.GetParameterInfo(257, ref tempPar);
                    tempPar.GuiInfo.Disabled = true;
                    page.ParPage.SetParameterInfo(257, tempPar);
                }
                
                if (_RssiCurrentManager.RssiCurent_info.Value != null)
                {
                    // Only slots with an address that is not all zero keep a signal value. This
                    // uses the deactive flags that the constructor set to true and the addresses
                    // ManageMAC keeps from the tag page (empty until it is read).
                    if (_MacManager.IsMac1_Deactive && !MacIsVoid(_MacManager.MAC_1_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[0] = 0;

                    if (_MacManager.IsMac2_Deactive && !MacIsVoid(_MacManager.MAC_2_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[1] = 0;


                    if (_MacManager.IsMac3_Deactive && !MacIsVoid(_MacManager.MAC_3_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[2] = 0;


                    if (_MacManager.IsMac4_Deactive && !MacIsVoid(_MacManager.MAC_4_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[3] = 0;

                    if (_MacManager.IsMac5_Deactive && !MacIsVoid(_MacManager.MAC_5_MAC.Value))
                        _RssiCurrentManager.RssiCurent_info.Value = RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                    else
                        _RssiCurrentManager.RssiCurent_info.Value[4] = 0;

                    _RssiCurrentManager.IsOperationEnd = true;
                }
                else
                    _RssiCurrentManager.RssiCurent_info.Value = new byte[5];

                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_ShowWithSeparators = true;
                // The levels are shown enabled only while polling runs.
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Disabled = !isRssiEnabled;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.ReadOnly = true;
                _RssiCurrentManager.RssiCurent_info.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_1;


                // Every slot is scaled here only when the readout was not scaled above, so levels
                // are not divided twice.
                if (!_RssiCurrentManager.IsOperationEnd){
                    _RssiCurrentManager.RssiCurent_info.Value =  RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 0);
                    _RssiCurrentManager.RssiCurent_info.Value =  RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 1);
                    _RssiCurrentManager.RssiCurent_info.Value =  RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 2);
                    _RssiCurrentManager.RssiCurent_info.Value =  RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 3);
                    _RssiCurrentManager.RssiCurent_info.Value =  RssiToSens(_RssiCurrentManager.RssiCurent_info.Value, 4);
                }
                _RssiCurrentManager.RssiCurent_info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                    
                    
                page.ParPage.SetParameterInfo(_RssiCurrentManager.RssiCurrente_Id, _RssiCurrentManager.RssiCurent_info);
            }
        }

        /// <summary>
        /// Returns true when every byte is 0, and also for an empty array. For example, {0, 0, 0}
        /// gives true and {0, 5, 0} gives false.
        /// </summary>
        private bool MacIsVoid(byte[] macVal) {
            bool retVal = true;
            for (int i = 0; i < macVal.Length; i++) {
                if (macVal[i] > 0) {
                    retVal = false;
                    break;
        }
            }
            return retVal;
        }

        /// <summary>
        /// Disables outputs 43, 44 and 45 while polling and enables them otherwise. The caller's
        /// tempPar is reused as the buffer for all three.
        /// </summary>
        private static void ManageOutPutCfg(bool isReadOnlyForced, ref DevicePage page, ref GuiManager.DeviceParameterInfo tempPar){
            page.ParPage.GetParameterInfo(43, ref tempPar);
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(43, tempPar);

            page.ParPage.GetParameterInfo(44, ref tempPar);
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(44, tempPar);

            page.ParPage.GetParameterInfo(45, ref tempPar);
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(45, tempPar);
        }

        /// <summary>
        /// Entry 237 is forced unchecked on every read and disabled while polling.
        /// </summary>
        private static void ManageTestCommandAUX(bool isReadOnlyForced, ref DevicePage page, ref GuiManager.DeviceParameterInfo tempPar)
        {
            //Disable AUX Commad
            page.ParPage.GetParameterInfo(237, ref tempPar);
            tempPar.GuiInfo.ChkBox_ForceUnchecked = true;
            tempPar.GuiInfo.Disabled = isReadOnlyForced;
            page.ParPage.SetParameterInfo(237, tempPar);
        }

        /// <summary>
        /// Caches password entry 48 for GetPassword and shows it as 0 to 9 digits. It is disabled
        /// when the password feature is off (otherwise Disabled stays as read) and made read-only
        /// while polling. The updated page is returned so the caller keeps working on it.
        /// </summary>
        private DevicePage ManagePassowrd(bool isReadOnlyForced, DevicePage page){
            page.ParPage.GetParameterInfo(_PasswordManager.Password_Id, ref _PasswordManager.Password_Info);
            _PasswordManager.Password_Info.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
            if (!_IsPasswordActive)
                _PasswordManager.Password_Info.GuiInfo.Disabled = true;

            _PasswordManager.Password_Info.GuiInfo.ReadOnly = isReadOnlyForced;
            page.ParPage.SetParameterInfo(_PasswordManager.Password_Id, _PasswordManager.Password_Info);
            return page;
        }

        /// <summary>
        /// Prepares one tag slot from its enable-info parameter: the address is shown in hex with
        /// its bytes reversed and kept for the signal readout, and the mode shows 1 or 0 from the
        /// mode flag bit. The three entries get a colour, a lock state and DoNotSave.
        /// </summary>
        private void ManageMAC(bool isReadOnly, GuiManager.ColorGorup colorToSet ,GuiManager.DeviceParameterInfo parInfo, ref List<DevicePage> pages){
            bool isDevDisabled = false;
            DevicePage tempParPage;
            GuiManager.DeviceParameterInfo tempParInfo = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo macPolModDevInfo = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo macPolModConfig = new GuiManager.DeviceParameterInfo();

            if (parInfo.Id == _MacManager.MACdisabledInfo_1_Id)
            {
                // The slot is locked when its enable-info byte, masked by its BitMask, is
                // non-zero.
                isDevDisabled = (parInfo.Value[0] & parInfo.BitMask) >= 1;

                //Read Related MAC Value
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_1_Id, ref tempParInfo);
                tempParInfo.GuiInfo.Disabled = isDevDisabled;
                tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                //END
                MAC_fromEE2Gui(ref tempParInfo.Value);
                _MacManager.MAC_1_MAC = tempParInfo;

                //Manage Mac POLMODE
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_1_Cfg_Id, ref macPolModDevInfo);
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(239, ref macPolModConfig);
                macPolModDevInfo.GuiInfo.Color = colorToSet;
                macPolModDevInfo.GuiInfo.Disabled = isDevDisabled;
                macPolModDevInfo.Value = new byte[1];
                // The mode Value is replaced by one byte: 1 when flag 239 has its masked bit set,
                // 0 otherwise.
                if ((macPolModConfig.Value[0] & macPolModConfig.BitMask) >= 1)
                    macPolModDevInfo.Value[0] = 1;
                else
                    macPolModDevInfo.Value[0] = 0;
                _MacManager.MAC_1_CFG = macPolModDevInfo;
                //MAC POLMODE END
            }

            else if (parInfo.Id == _MacManager.MACdisabledInfo_2_Id)
            {
                isDevDisabled = (parInfo.Value[0] & parInfo.BitMask) > 1;

                //Read Related MAC Value
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_2_Id, ref tempParInfo);
                tempParInfo.GuiInfo.Disabled = isDevDisabled;
                tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                //END
                MAC_fromEE2Gui(ref tempParInfo.Value);
                _MacManager.MAC_2_MAC = tempParInfo;

                //Manage Mac POLMODE
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_2_Cfg_Id, ref macPolModDevInfo);
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(241, ref macPolModConfig);
                macPolModDevInfo.GuiInfo.Color = colorToSet;
                macPolModDevInfo.GuiInfo.Disabled = isDevDisabled;
                macPolModDevInfo.Value = new byte[1];
                if ((macPolModConfig.Value[0] & macPolModConfig.BitMask) >= 1)
                    macPolModDevInfo.Value[0] = 1;
                else
                    macPolModDevInfo.Value[0] = 0;
                _MacManager.MAC_1_CFG = macPolModDevInfo;
                //MAC POLMODE END
            }

            else if (parInfo.Id == _MacManager.MACdisabledInfo_3_Id){
                isDevDisabled = (parInfo.Value[0] & parInfo.BitMask) > 1;

                //Read Related MAC Value
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_3_Id, ref tempParInfo);
                tempParInfo.GuiInfo.Disabled = isDevDisabled;
                tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                //END
                MAC_fromEE2Gui(ref tempParInfo.Value);
                _MacManager.MAC_3_MAC = tempParInfo;

                //Manage Mac POLMODE
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_3_Cfg_Id, ref macPolModDevInfo);
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(243, ref macPolModConfig);
                macPolModDevInfo.GuiInfo.Color = colorToSet;
                macPolModDevInfo.GuiInfo.Disabled = isDevDisabled;
                macPolModDevInfo.Value = new byte[1];
                if ((macPolModConfig.Value[0] & macPolModConfig.BitMask) >= 1)
                    macPolModDevInfo.Value[0] = 1;
                else
                    macPolModDevInfo.Value[0] = 0;
                _MacManager.MAC_1_CFG = macPolModDevInfo;
                //MAC POLMODE END
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_4_Id)
            {
                isDevDisabled = (parInfo.Value[0] & parInfo.BitMask) > 1;

                //Read Related MAC Value
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_4_Id, ref tempParInfo);
                tempParInfo.GuiInfo.Disabled = isDevDisabled;
                tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                //END
                MAC_fromEE2Gui(ref tempParInfo.Value);
                _MacManager.MAC_4_MAC = tempParInfo;

                //Manage Mac POLMODE
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_4_Cfg_Id, ref macPolModDevInfo);
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(245, ref macPolModConfig);
                macPolModDevInfo.GuiInfo.Color = colorToSet;
                macPolModDevInfo.GuiInfo.Disabled = isDevDisabled;
                macPolModDevInfo.Value = new byte[1];
                if ((macPolModConfig.Value[0] & macPolModConfig.BitMask) >= 1)
                    macPolModDevInfo.Value[0] = 1;
                else
                    macPolModDevInfo.Value[0] = 0;
                _MacManager.MAC_1_CFG = macPolModDevInfo;
                //MAC POLMODE END
            }
            else if (parInfo.Id == _MacManager.MACdisabledInfo_5_Id){
                isDevDisabled = (parInfo.Value[0] & parInfo.BitMask) > 1;

                //Read Related MAC Value
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_5_Id, ref tempParInfo);
                tempParInfo.GuiInfo.Disabled = isDevDisabled;
                tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;
                //END
                MAC_fromEE2Gui(ref tempParInfo.Value);
                _MacManager.MAC_5_MAC = tempParInfo;

                //Manage Mac POLMODE
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(_MacManager.MAC_5_Cfg_Id, ref macPolModDevInfo);
                tempParPage = pages[1];
                tempParPage.ParPage.GetParameterInfo(247, ref macPolModConfig);
                macPolModDevInfo.GuiInfo.Color = colorToSet;
                macPolModDevInfo.GuiInfo.Disabled = isDevDisabled;
                macPolModDevInfo.Value = new byte[1];
                if ((macPolModConfig.Value[0] & macPolModConfig.BitMask) >= 1)
                    macPolModDevInfo.Value[0] = 1;
                else
                    macPolModDevInfo.Value[0] = 0;

                _MacManager.MAC_1_CFG = macPolModDevInfo;
                //MAC POLMODE END
            }

            // After the slot branch, the colour is applied. If the address is not locked, both
            // address and mode follow isReadOnly (polling); a locked address keeps the mode locked
            // as set above.
            tempParInfo.GuiInfo.Color = colorToSet;
            if (!tempParInfo.GuiInfo.Disabled)
            {
                tempParInfo.GuiInfo.Disabled = isReadOnly;
                macPolModDevInfo.GuiInfo.Disabled = isReadOnly;
            }
            

            tempParInfo.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_hex;

            parInfo.GuiInfo.Color = colorToSet;
            // The enable-info entry itself is disabled only by polling.
            parInfo.GuiInfo.Disabled = isReadOnly;

            parInfo.GuiInfo.DoNotSave = true;
            tempParInfo.GuiInfo.DoNotSave = true;
            macPolModDevInfo.GuiInfo.DoNotSave = true;

            // All three entries go back to pages[1] under their own ids.
            tempParPage = pages[1];
            tempParPage.ParPage.SetParameterInfo(parInfo.Id, parInfo);
            tempParPage = pages[1];
            tempParPage.ParPage.SetParameterInfo(tempParInfo.Id, tempParInfo);
            tempParPage = pages[1];
            tempParPage.ParPage.SetParameterInfo(macPolModDevInfo.Id, macPolModDevInfo);
        }

        /// <summary>
        /// Delegates metadata loading to the base AssembleDBData.
        /// </summary>
        private void ParseMetaData(Dictionary<int,  SqlLiteManager.DeviceRowMetaData> metaData) {
            //Get all parameters.
            Dictionary<int, GuiManager.DeviceParameterInfo> result = new Dictionary<int, GuiManager.DeviceParameterInfo>();

            base.AssembleDBData(metaData, result);
        }

        private void ManageTestCommands(ref DevicePage page, bool isRssIEnabled, GuiManager.ColorGorup colorToSet){
            int tempIdx = 0;
            GuiManager.DeviceParameterInfo tempTest = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo tempParInfo = new GuiManager.DeviceParameterInfo();

            page.ParPage.GetParameterInfo(238, ref tempTest);
            page.ParPage.GetParameterInfo(239, ref tempParInfo);
            if (tempParInfo.Value != null){
                tempTest.GuiInfo.Color = colorToSet;
                tempTest.GuiInfo.ReadOnly = this._MacManager.MAC_1_MAC.GuiInfo.ReadOnly;
                tempTest.GuiInfo.Disabled = isRssIEnabled;
                tempTest.Value = new byte[1];
                if ((tempParInfo.Value[0] & tempParInfo.BitMask) >= 1)
                    tempTest.Value[0] = (byte)(1 + tempIdx);
                else
                    tempTest.Value[0] = (byte)tempIdx;
                page.ParPage.SetParameterInfo(238, tempTest);
                _MacManager.MAC_1_CFG = tempTest;
                page.ParPage.GetParameterInfo(240, ref tempTest);

                page.ParPage.GetParameterInfo(241, ref tempParInfo);
                tempTest.GuiInfo.Color = colorToSet;
                tempTest.GuiInfo.ReadOnly = this._MacManager.MAC_2_MAC.GuiInfo.ReadOnly;
                tempTest.GuiInfo.Disabled = isRssIEnabled;
                tempTest.Value = new byte[1];
                if ((tempParInfo.Value[0] & tempParInfo.BitMask) >= 1)
                    tempTest.Value[0] = (byte)(1 + tempIdx);
                else
                    tempTest.Value[0] = (byte)tempIdx;
                page.ParPage.SetParameterInfo(240, tempTest);
                _MacManager.MAC_2_CFG = tempTest;
                page.ParPage.GetParameterInfo(242, ref tempTest);

                page.ParPage.GetParameterInfo(243, ref tempParInfo);
                tempTest.GuiInfo.Color = colorToSet;
                tempTest.GuiInfo.ReadOnly = this._MacManager.MAC_3_MAC.GuiInfo.ReadOnly;
                tempTest.GuiInfo.Disabled = isRssIEnabled;
                tempTest.Value = new byte[1];
                if ((tempParInfo.Value[0] & tempParInfo.BitMask) >= 1)
                    tempTest.Value[0] = (byte)(1 + tempIdx);
                else
                    tempTest.Value[0] = (byte)tempIdx;
                page.ParPage.SetParameterInfo(242, tempTest);
                _MacManager.MAC_3_CFG = tempTest;
                page.ParPage.GetParameterInfo(244, ref tempTest);

                page.ParPage.GetParameterInfo(245, ref tempParInfo);
                tempTest.GuiInfo.Color = colorToSet;
                tempTest.GuiInfo.ReadOnly = this._MacManager.MAC_4_MAC.GuiInfo.ReadOnly;
                tempTest.GuiInfo.Disabled = isRssIEnabled;
                tempTest.Value = new byte[1];
                if ((tempParInfo.Value[0] & tempParInfo.BitMask) >= 1)
                    tempTest.Value[0] = (byte)(1 + tempIdx);
                else
                    tempTest.Value[0] = (byte)tempIdx;
                page.ParPage.SetParameterInfo(244, tempTest);
                _MacManager.MAC_4_CFG = tempTest;
                page.ParPage.GetParameterInfo(246, ref tempTest);

                page.ParPage.GetParameterInfo(247, ref tempParInfo);
                tempTest.GuiInfo.Color = colorToSet;
                tempTest.GuiInfo.ReadOnly = this._MacManager.MAC_5_MAC.GuiInfo.ReadOnly;
                tempTest.GuiInfo.Disabled = isRssIEnabled;
                tempTest.Value = new byte[1];
                if ((tempParInfo.Value[0] & tempParInfo.BitMask) >= 1)
                    tempTest.Value[0] = (byte)(1 + tempIdx);
                else
                    tempTest.Value[0] = (byte)tempIdx;
                page.ParPage.SetParameterInfo(246, tempTest);
                _MacManager.MAC_5_CFG = tempTest;
            }
        }

        /// <summary>
        /// Replaces macValue through the ref parameter with a reversed copy, so the caller's
        /// original array is not changed in place. For example, {1, 2, 3} becomes {3, 2, 1}.
        /// </summary>
        private void MAC_fromEE2Gui(ref byte[] macValue){
            byte[] result = new byte[macValue.Length];
            int idx = macValue.Length - 1;
            for (int i = 0; i < macValue.Length; i++){
                result[idx] = macValue[i];
                idx--;
            }
            macValue = result;
        }

        /// <summary>
        /// Manage Changes from Gui to Devices: mac value is inserted as short and the  Lenght of the value is assumed to be 3 in any condition
        /// </summary>
        /// <param name="writeParameter"></param>
        private static byte[] MAC_fromGui2EE(WriteData writeParameter){
            // Packs digit pairs starting from the end. Each pair (Value[i-1], Value[i]) gives the
            // high and low nibble, so the last pair becomes byte 0. For example, digits
            // {1,2,3,4,5,6} give {0x56, 0x34, 0x12}, which undoes the display reversal of
            // MAC_fromEE2Gui. An even digit count is required.
            byte[] mac = new byte[writeParameter.ModifiedparameterData.Value.Length / 2];
            int idx = 0;
            for (int i = writeParameter.ModifiedparameterData.Value.Length - 1; i >= 0; i -= 2){
                mac[idx] = (byte)(writeParameter.ModifiedparameterData.Value[i - 1] << 4);
                mac[idx] |= writeParameter.ModifiedparameterData.Value[i];
                idx++;
            }
            return mac;
        }
                
        /// <summary>
        /// Forwards the panel size and the page limit to the base Init in that order.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Create EEprom pages in according of saved list.
        /// </summary>
        private void CreateEEpages(DeviceCommands command) {
            List<EEpgToBuild> EEpagesToBuild = new List<EEpgToBuild>();

            EEpgToBuild tempEpromp = new EEpgToBuild();

            tempEpromp.Name = "Flash";
            tempEpromp.IsEditable = true;
            tempEpromp.RowByteSize = 16;
            tempEpromp.RowsPerPage = 16;
            tempEpromp.TotPage = 1;
            tempEpromp.StartAddress = 0;
            EEpagesToBuild.Add(tempEpromp);

            //All EEprom pages.
            CreateEEpages(EEpagesToBuild);
            this._Command_EEprom = command;
        }

        /// <summary>
        /// Builds two parameter tabs with the same name and hands over the id-to-page map. The
        /// count check runs before building, so adding a third page means raising
        /// _MaxSuportedParameterPages as well.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command){
            List<ParameterPgToBuild> parametersPagesToBuild = new List<ParameterPgToBuild>();

            ParameterPgToBuild tempParPage = new ParameterPgToBuild();
            tempParPage.Name = "Parametri";
            tempParPage.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;

            ParameterPgToBuild tempParPage2 = new ParameterPgToBuild();
            tempParPage2.Name = "Parametri";
            tempParPage2.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;

            //// Page 2 ////
            parametersPagesToBuild.Add(tempParPage);
            parametersPagesToBuild.Add(tempParPage2);

            //Max supported parameter pages: 2, if it is 2 indexes will be (0,1).
            if (parametersPagesToBuild.Count > _MaxSuportedParameterPages){
                // Throwing here aborts the constructor, before _Command_Parameter and the test
                // pages are set.
                throw new Exception("BLE42 CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            }
            else
                CreateParametersPages(parametersPagesToBuild, _AssignParameterToPages);
            this._Command_Parameter = command;
        }
        #endregion
    }
}
