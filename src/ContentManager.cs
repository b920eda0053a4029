/*
 * Static coordinator between a USB link, a WinForms GUI manager and two SQLite connections. The
 * init methods must run USB first, then SQLite, then the content manager and finally the GUI:
 * Init_ContentManager subscribes to _USB events, and the GuiManager constructor reads _USB.Version
 * and _SQL.Version. USB events only set flags in _CmData.PendingActions, which the main-loop
 * thread and the GUI handlers read. Each GUI handler that talks to the device runs a blocking loop
 * that sends a request with CM_USB_SendAndLock, waits for CM_USB_IfReceivedUnlock or a USB_Fail
 * flag, and stops once _CheckGuiEvent_TimeOut_Timer500ms reaches zero. The 500 ms check timer runs
 * only while such a loop is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;
using System.Reflection;
using System.IO;
using System.Drawing;
using System.Windows.Forms.Design;
using System.IO.Compression;
using MetaSystemAutoupdater;

namespace PRG007_V3
{
    internal static partial class ContentManager
    {
        #region Private Variables

        /// <summary>
        /// Version of the PRG007 contentManager (class)
        /// </summary>
        static private byte[] Version { get { byte[] v = new byte[2] { classVersion, classSubVersion }; return v; } }
        
        //Managers
        static private Thread _thrd_CM_MainLoop;                                       // Threads references
        /// <summary>
        /// Created in Init_ContentManager with cancellation enabled; the connect and
        /// load-parameters handlers stop polling through CancelAsync.
        /// </summary>
        static private BackgroundWorker _POLLING_ReadThread;   
        static private contentManagerData _CmData;                                     // struct that holds all variables used for status control           
        static private GuiManager _GUI;                                                // GUI manager Object reference
        static private UsbManager _USB;                                                // USB manager Object reference
        static private SqlLiteManager _SQL;                                            // SQL manager Object reference
        static private SqlLiteManager _Sql_GuiConfig;                                  // SQL manager Object reference - GUI config database
        
        static private FwUpdateStruct _FwUpdateData;                                   // Struct that stores fw uipdate info
        /// <summary>
        /// Created empty in Init_ContentManager; each key maps to an array of strings.
        /// </summary>
        static private Dictionary<string, string[]> _NonResidentProtocols;             // dictionary with available non resindet protocols (ie CAN, PLIP) and their version
        static private SpecialCanManager _CanManager;                                  // manager for Can protocol (slot cfg, parameters, etc.) 
        static private SpecialPlipManager _PlipManager;                                // manager for Plip manager (parameters udpate order)

        //Timers
        static private System.Timers.Timer _CountDownTimer_2s;
        /// <summary>
        /// Both 500 ms timers are built in Init_GUI and left stopped; the check timer is started
        /// only around each device loop in the GUI handlers.
        /// </summary>
        static private System.Timers.Timer _USB_CheckState_500ms;
        static private System.Timers.Timer _CheckComunication_500ms;
        
        /// <summary>
        /// Counters measured in 500 ms ticks; Init_GUI sets the USB and communication counters to
        /// zero.
        /// </summary>
        static private int _CheckUsbState_TimeOut_Timer500ms;
        /// <summary>
        /// Loop budget for the GUI handlers: it is reloaded to 2 or 5 before each request, and
        /// forced to 0 on USB failure so the loop exits.
        /// </summary>
        static private int _CheckGuiEvent_TimeOut_Timer500ms;
        static private int _CheckComunication_TimeOut_Timer500ms;               

        //Buffers
        static private byte[] _Rx_RAW_Data;                                            // Raw data coming from USB 
        
        // Other Variables
        static private WriteSpecialOp _Polling_MessageInfo;                            // Polling message manager
        static private byte[] _Tx_Polling_Data;                                       // Tx buffer for Polling message
        /// <summary>
        /// Set in Init_ContentManager to the application root path followed by _ProtocolsDirectory.
        /// </summary>
        static private string _ProtocolsPath = null;                                   // Protocols path (webdriver, protocols, etc) (for updates)
        /// <summary>
        /// Passed to the GuiManager constructor, cleared and refilled by a manual update, then
        /// pushed to the GUI with SetUpdateChange; its RestartApplication flag gates the restart
        /// handler.
        /// </summary>
        static private GuiManager.UpdatePatchData _UpdatePatchDataInfo;                // struct to transfer update info between Manager and GUI

        #endregion Private Variables
        #region Private Methods

        /// <summary>
        /// Needs _USB to exist already because it subscribes to its events. It creates the CAN
        /// manager with three empty slot dictionaries, the protocol table, the protocols path and
        /// the polling worker, and starts the main-loop thread last.
        /// </summary>
        private static void Init_ContentManager()
        {
            Console.WriteLine("Start Init CM");

            // Every USB event is turned into a pending-action flag or a call, which the main loop
            // and the GUI send/receive loops then read.
            _USB.Connected += new EventHandler(OnUSB_Connected);
            _USB.Disconnected += new EventHandler(OnUSB_Disconnected);
            _USB.NewIncommingData += new EventHandler(OnUSB_ReceivedData);
            _USB.Fail += new EventHandler(OnUSB_Fail);
            _USB.Retry += new EventHandler(OnUsb_Retry);

            _CanManager = new SpecialCanManager();
            _CanManager.CurrentSlot_Cfg = new CanCurrentSlotCfg();
            _CanManager.AllSlot_Info = new GuiManager.AllSlotInfo();

            _CanManager.ResidentSlotInfoList = new Dictionary<int, object>();
            _CanManager.NonResidentSlotInfoList = new Dictionary<int, object>();
            _CanManager.TempSlotInfoList = new Dictionary<int, object>();

            _NonResidentProtocols = new Dictionary<string, string[]>();
            _ProtocolsPath = SystemCfg.ApplicationRootPath + _ProtocolsDirectory;

            Console.WriteLine("Protocols Path : " + _ProtocolsPath + "\r\n");

            _POLLING_ReadThread = new BackgroundWorker();
            _POLLING_ReadThread.DoWork +=new DoWorkEventHandler(_POLLING_ReadThread_DoWork);            
            _POLLING_ReadThread.WorkerSupportsCancellation = true;
            _CmData.GUI.IsFirstLogRow = true;

            // The thread starts only after every manager and dictionary above exists, because the
            // main loop may use any of them at once.
            _thrd_CM_MainLoop = new Thread(CM_MainLoop);
            _thrd_CM_MainLoop.Start();                           // Thread starts, and down here will remain stuck in the endless loop waiting for USB and GUI events
        }

        /// <summary>
        /// A new Thread object is built on every start, because a .NET thread that has finished
        /// cannot be started again.
        /// </summary>
        private static void CM_MainLoop_Start()
        {
            _thrd_CM_MainLoop = new Thread(CM_MainLoop);
            _thrd_CM_MainLoop.Start();                           // Thread starts, and down here will remain stuck in the endless loop waiting for USB and GUI events
        }

        /// <summary>
        /// Opens two separate connections: the device database under the application root, and the
        /// GUI configuration database under the user's local path.
        /// </summary>
        private static void Init_SQLlite()
        {
            Console.WriteLine("Start Init SQL");
            _SQL = new SqlLiteManager(true);
            _SQL.Connect(SystemCfg.ApplicationRootPath +"\\DataBase\\Devices.db", false);

            _Sql_GuiConfig = new SqlLiteManager(true);
            _Sql_GuiConfig.Connect(SystemCfg.UserLocalFilePath + "\\Config.db", true);
        }

        /// <summary>
        /// Builds three timers, each left stopped, then builds the GuiManager from version data of
        /// the USB, MtBus, content and SQL layers and wires every GUI event to a handler here.
        /// Application.Run blocks the calling thread until the form closes; an exception thrown out
        /// of the message loop is shown in a message box.
        /// </summary>
        private static void Init_GUI(string dbgLvL1_Pswrd, string superuser)
        {
            Console.WriteLine("Start Init GUI");
            
            // Setting Enabled starts the timer and Stop disables it again at once, so each timer
            // ends idle with its Elapsed handler attached, ready for a later Start().
            _CountDownTimer_2s = new System.Timers.Timer(2000);
            _CountDownTimer_2s.Enabled = true;
            _CountDownTimer_2s.Elapsed += _CountDownTimer_2s_Elapsed;
            _CountDownTimer_2s.Stop();          
          
            _CheckComunication_500ms = new System.Timers.Timer(500);
            _CheckComunication_500ms.Enabled = true;
            _CheckComunication_500ms.Elapsed += _CheckComunication_500ms_Elapsed;
            _CheckComunication_500ms.Stop();
            
            _USB_CheckState_500ms = new System.Timers.Timer(500);           
            _USB_CheckState_500ms.Enabled = true;            
            _USB_CheckState_500ms.Elapsed += _USB_CheckState_500ms_Elapsed;            
            _USB_CheckState_500ms.Stop();           
            
            _CheckUsbState_TimeOut_Timer500ms = 0;
            _CheckComunication_TimeOut_Timer500ms = 0;

            // _USB and _SQL must be created before this line, because their Version values are
            // read here.
            _GUI = new GuiManager(_IsMSPROG, _IsBetaVersion, _IsAutoUpdate, dbgLvL1_Pswrd, superuser, _MAX_PARAMETERS_PER_PANEL, _USB.Version, MtBusCmd.Version, Version, _SQL.Version, _UpdatePatchDataInfo);                       
            _GUI.ClickOnConnect += new EventHandler<ChoosedDevice>(_CM_GUI_ClickOnConnect);
            _GUI.SwitchToManualConnection += new EventHandler(_CM_GUI_SwitchToManualConnection);
            _GUI.RestartApplication += _GUI_RestartApplication;
            _GUI.ClickOnSaveCfg += new EventHandler<EERowsToStore>(_CM_GUI_ClickOnSaveEEprom);
            _GUI.ClickOnLoadCfg += new EventHandler<EESelectedCells>(_CM_GUI_ClickOnLoadEEprom);
            _GUI.ClickOnReset += new EventHandler(_CM_GUI_ClickOnResetEEprom);
            _GUI.ClickOnLoadParameters += new EventHandler(_CM_GUI_ClickOnLoadParameters);
            _GUI.ClickOnSaveParameters += new EventHandler<ParametersToStore>(_CM_GUI_ClickOnSaveParameters);
            _GUI.ClickOnResetParameters += new EventHandler(_CM_GUI_ClickOnResetParameters);
            _GUI.ParameterModified += new EventHandler<ParametersToStore>(_CM_GUI_ParameterModified);
            _GUI.ClickOnClose += new EventHandler(_CM_GUI_ClickOnClose);
            _GUI.GenerateReport += new EventHandler<FileStream>(_CM_GUI_GenerateReport);
            _GUI.ManualUpdate += new EventHandler<ManualUpdateData>(_CM_GUI_ManualUpdate);
            _GUI.StartRendering += new EventHandler(_CM_GUI_StartRendering);
            _GUI.EndRendering += new EventHandler(_CM_GUI_EndRendering);
            _GUI.ClickOnLoadLog += new EventHandler(_CM_GUI_ClickOnLoadLog);
            _GUI.ClickOnResetLog += new EventHandler(_CM_GUI_ClickOnResetLog);
            _GUI.ClickOnResetReg += new EventHandler(_CM_GUI_ClickOnResetReg);
            _GUI.FwUpdate_FromTestMode += new EventHandler<FileStream>(_CM_GUI_FwUpdate_FromTestMode);
            _GUI.MessageManualySent += new EventHandler<MessageToSend>(_CM_GUI_MessageManualySent);
            
            Console.WriteLine("\t Run GUI \r\n");
            try
            {
                // Blocks here for the lifetime of the form; GUI events then reach the handlers
                // below on the UI thread.
                Application.Run(_GUI);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message + "\r\n" + ex.Data, "Info", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Must run before the other inits, since they subscribe to _USB or read its version. Sets
        /// a receive timeout of 7 and 5 retries before building the manager.
        /// </summary>
        private static void Init_USB()
        {
            Console.WriteLine("Start Init USB\r\n");
            _USB_RxTimeOut = 7;
            _USB_MaxRetry = 5;
            _USB = new UsbManager(_USB_RxBuffSize, _USB_RxTimeOut, _USB_MaxRetry); 
        }        
      
        /// <summary>
        /// Event launched when Usb connects
        /// </summary>
        private static void OnUSB_Connected(object sender, EventArgs e)
        {           
            // Marks the link as connected, moves to the interface-connecting state and clears the
            // USB status and every pending USB action, so no lock or failure from an earlier
            // session remains.
            _CmData.USB.Connected = true;
            CM_ChangeState(ContentManager_State.CM_STATE_INTERF_CONNECTING, false);
            _CmData.USB.Reset();
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            
            // The retry timer is enabled only when it is not already running, so a second connect
            // event does not arm it again.
            if (!_USB.IsRetrayActive)
            {
                _USB.EnableRetryTimer(true);
            }
        }

        /// <summary>
        /// Event launched when Usb disconnects
        /// </summary>
        private static void OnUSB_Disconnected(object sender, EventArgs e)
        {          
            // Pages are cleared and the manager reset only when the main state is not zero; a
            // disconnect while the main state is still zero changes nothing.
            if (_CmData.State.MainState != 0)
            {
                _GUI.ClearPages();
                CM_Reset();
            }
        }

        /// <summary>
        /// Event launched when Usb recieves data
        /// </summary>
        private static void OnUSB_ReceivedData(object sender, EventArgs e)
        {
            bool NewRx = false;          

            // RxOverride records whether earlier data was still flagged as unconsumed when this
            // new data arrived.
            if (_CmData.PendingActions.USB_NewData)
                _CmData.USB.RxOverride = true;
            else
                _CmData.USB.RxOverride = false;

            // The new-data flag is taken before the buffer is read; the USB lock is then set or
            // released from that flag, not from the content of _Rx_RAW_Data.
            NewRx = _USB._IsNewData;
            _Rx_RAW_Data = _USB.Read();

            if (NewRx)
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Lock_USB_NewData);
            else
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Unlock_USB_NewData);
        }
        
        /// <summary>
        /// Event launched when Usb retries
        /// </summary>
        private static void OnUsb_Retry(object sender, EventArgs e)
        {
                // Each retry event from the USB manager resends through CM_Retry2Send.
                CM_Retry2Send();
        }

        private static void OnUSB_Fail(object sender, EventArgs e)
        {
            // Only raises the failure flag; the GUI loops react to it by resetting USB state and
            // ending their wait.
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_USB_Fail);
        }               
        
        /// <summary>
        /// Works in two modes. When the first selection asks for all cells, the selected EEprom
        /// page is emptied and redrawn through a GUI update. Otherwise each selected chunk is read
        /// in turn: the head chunk is requested, its answer is paired with it and stored. The loop
        /// stops after the last answer, on USB failure, or when the budget runs out. A wrong-length
        /// answer makes the handler call itself for a full read.
        /// </summary>
        private static void _CM_GUI_ClickOnLoadEEprom(object sender, EESelectedCells e)
        {
            // A copy is taken, so removing chunks as they are sent leaves e.Message intact for the
            // full-read retry at the end. The event must carry at least one selection, because
            // index 0 is read at once.
            List<GuiManager.EEpromSelectedCells> LMessage = new List<GuiManager.EEpromSelectedCells>(e.Message);
            if (LMessage[0].ReadAllCells)
            {
                // Stop and start continous polling if any
                if (_CmData.Data.IsAuxConnected)
                        CM_ReconnectToDevice(null, null);                  

                // Load EEprom Page
                _CmData.GUI.CurPageIdx = 0;
                // The page of the selected tab is edited and then written back into Pages, with an
                // empty row list so the update refills it.
                DevicePage L_Page = _CmData.GUI.Pages[_GUI.SelectedTabPage];
                GuiManager.EEpromPage newPg = new GuiManager.EEpromPage();
                newPg.CopyParameters(L_Page.EePage);
                newPg.Rows = new List<byte[]>();
                L_Page.EePage = newPg;
                _CmData.GUI.PageToUpdate(GuiData.PageType.PAGE_EEPROM);
                _CmData.GUI.Pages[_GUI.SelectedTabPage] = L_Page;
                _CM_GUI_CallUpdate();

                return;
            }
            
            // The check timer runs only while this loop waits on the device.
            _USB_CheckState_500ms.Start();
            byte[] TxMsg;
            bool Goout = false;
            bool Error = false;

            MtBusCmd.MtBusCommands readPage = _CmData.GUI.Pages[_GUI.SelectedTabPage].Commands.ReadPage;
            List<GuiManager.EEpromSelectedCells> RxMsg = new List<GuiManager.EEpromSelectedCells>();
            GuiManager.EEpromSelectedCells msg = new GuiManager.EEpromSelectedCells();
            
            do
            {
                // No request is outstanding, so the next chunk is sent.
                if (!CM_USB_IsLocked())
                {
                    msg.Init();
                    // Each send grants a fresh budget of two ticks.
                    _CheckGuiEvent_TimeOut_Timer500ms = 2;                       

                    TxMsg = MtBusCmd.GetCommand(readPage, LMessage[0].Lenght, LMessage[0].StartAddress);
                    if (CM_USB_SendAndLock(TxMsg))
                    {
                        // The chunk is taken off the list only once its request was sent, and msg
                        // keeps it so the coming answer is stored against the same chunk. A failed
                        // send leaves the chunk at the head for the next pass.
                        msg = LMessage[0];
                        LMessage.Remove(LMessage[0]);
                        CM_UpdateLog("TX -> Read EEprom Chunk", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(TxMsg)).ToString());
                    }                    
                }
                else                            // If Tx Msg has already sent answer is desierd throu USB with an RX event
                {
                    if (CM_USB_IfReceivedUnlock())
                    {
                        msg.DataToUpdate = _CmData.USB.GetMsgDataField();

                        CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString());
                        RxMsg.Add(msg);
                        
                        // Because chunks leave the list at send time, an empty list here means the
                        // answer to the last chunk has just arrived. Example: with two chunks, A
                        // is sent (one left), A is answered, B is sent (none left), and B's answer
                        // ends the loop.
                        if (LMessage.Count == 0)
                            Goout = true;

                        // Each answer is checked against the length of its own chunk.
                        if (msg.DataToUpdate.Length == 0 || msg.Lenght != msg.DataToUpdate.Length)
                            Error = true;
                    }
                    else if (_CmData.PendingActions.USB_Fail)
                    {
                        // On failure the USB state and pending actions are cleared, and the budget
                        // is zeroed so the loop ends with the rows received so far.
                        _CmData.USB.Reset();
                        _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);

                        Goout = true;
                        CM_UpdateLog("Fail!\r\n");
                        _CheckGuiEvent_TimeOut_Timer500ms = 0;                                   // Implemented Timer to give back controll to GUI if
                    }                                                               // USB comunication timeout expires
                }                
            } while (!Goout && _CheckGuiEvent_TimeOut_Timer500ms > 0);

            _USB_CheckState_500ms.Stop();
            // Without a bad answer, the rows gathered so far go to the GUI, including after a
            // timeout or failure.
            if (!Error)
                _GUI.UpdateEERows(_GUI.SelectedTabPage, RxMsg);
            else
            {
                CM_UpdateLog("- Wrong answer from Device, forcing READ -" + Environment.NewLine);
                // The first selection is given ReadAllCells on a copy, stored back into the
                // event's list, and the handler calls itself, which takes the full-page path
                // above.
                GuiManager.EEpromSelectedCells se = e.Message[0];
                se.ReadAllCells = true;
                e.Message[0] = se;
                _CM_GUI_ClickOnLoadEEprom(null, e);
            }
        }

        /// <summary>
        /// Writes the rows strictly in order and only when USB is not busy and there is at least
        /// one row. The index advances only after the device answers, so a row whose send failed is
        /// tried again on the next pass while the budget lasts.
        /// </summary>
        private static void _CM_GUI_ClickOnSaveEEprom(object sender, EERowsToStore rows)
        {
            List<GuiManager.EEpromRowDescriptor> Message = rows.EeRows;
            if (!_CmData.PendingActions.USB_Busy && Message.Count > 0)
            {
                byte[] TxMsg;
                int index = 0;

                if (_CmData.Data.IsAuxConnected)
                    CM_ReconnectToDevice(null, null);     

                _USB_CheckState_500ms.Start();

                do
                {
                    if (!CM_USB_IsLocked())
                    {
                        _CheckGuiEvent_TimeOut_Timer500ms = 2;
                        GuiManager.EEpromRowDescriptor EEdescriptor = Message[index];
                        // The write command comes from the page named by the row's TableIdx, so
                        // rows from different tables each use their own table's command.
                        MtBusCmd.MtBusCommands writePage = _CmData.GUI.Pages[EEdescriptor.TableIdx].Commands.WritePage;                       
                        TxMsg = MtBusCmd.GetCommand(writePage, EEdescriptor.Size, EEdescriptor.StartAddress, EEdescriptor.Cells);                        

                        if (CM_USB_SendAndLock(TxMsg))
                        {
                            CM_UpdateLog("TX -> Write EEprom", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(TxMsg)).ToString());    
                        }
                    }
                    else                            // If Tx Msg has already sent answer is desierd throu USB with an RX event
                    {
                        if (CM_USB_IfReceivedUnlock())
                        {
                            CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString());

                            // Pauses 50 ms after each acknowledged row before the next one is
                            // sent.
                            Thread.Sleep(50);
                            index++;                            
                        }
                        else if (_CmData.PendingActions.USB_Fail)
                        {
                            // On failure the index is not advanced and the budget is zeroed, so
                            // the loop ends with the remaining rows left unwritten.
                            _CmData.USB.Reset();
                            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);

                            CM_UpdateLog("Fail!\r\n");
                            _CheckGuiEvent_TimeOut_Timer500ms = 0;                                   // Implemented Timer to give back controll to GUI if
                        }                                                                       // USB comunication timeout expires
                    }

                } while (index < Message.Count && _CheckGuiEvent_TimeOut_Timer500ms > 0);

                _USB_CheckState_500ms.Stop();
            }
        }

        /// <summary>
        /// A local 1 s timer counts _CmData.State.ResetTimeOut down, and the loop keeps sending the
        /// request until a send succeeds. After a success the countdown restarts at 5, so the wait
        /// lasts about five seconds from the send. Reception is turned off for the whole wait.
        /// Afterwards it is turned back on, USB state and pending actions are cleared and the GUI
        /// pages are emptied.
        /// </summary>
        private static void _CM_GUI_ClickOnResetEEprom(object sender, EventArgs e)
        {
            byte[] TxMsg;
            // Setting Enabled already starts this timer, so the later Start call has no further
            // effect.
            System.Timers.Timer ResetTime_1000ms = new System.Timers.Timer(1000);
            ResetTime_1000ms.Enabled = true;
            ResetTime_1000ms.Elapsed += (ClickOnReset_InternalTime_Elapsed);

            TxMsg = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.No_Command);
            ResetTime_1000ms.Start();
            // This first countdown limits how long the loop keeps trying to send if no send
            // succeeds.
            _CmData.State.ResetTimeOut = _CM_ResetWaitingTime;// time in seconds to allow device to reset
            _USB.DisableRx(true);
            do
            {
                if (!CM_USB_IsLocked())
                {
                    if (CM_USB_SendAndLock(TxMsg))
                    {
                        _CmData.State.ResetTimeOut = 5;
                        CM_UpdateLog("TX -> Reset EEprom request", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(TxMsg)).ToString());
                        CM_UpdateLog("-- Wait " + _CM_ResetWaitingTime.ToString() + " s time. -- \r\n");
                                                
                    }
                }
            } while (_CmData.State.ResetTimeOut != 0);
            // The countdown has reached zero here, so it is stopped before reception is turned
            // back on and the leftover send lock is cleared.
            ResetTime_1000ms.Stop();
            _USB.DisableRx(false);
            _CmData.USB.Reset();
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            _GUI.ClearPages();
        }

        /// <summary>
        /// Runs on each 1 s tick; the greater-than-zero guard keeps the countdown from going below
        /// zero. System.Timers.Timer raises Elapsed on a thread-pool thread, so the reset loop sees
        /// this change from another thread.
        /// </summary>
        private static void ClickOnReset_InternalTime_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_CmData.State.ResetTimeOut > 0)
            {
                _CmData.State.ResetTimeOut--;
            }
        }
        
        /// <summary>
        /// Restarts only when the update data asks for it, through an auto-updater built from a
        /// freshly initialised configuration.
        /// </summary>
        private static void _GUI_RestartApplication(object sender, EventArgs e)
        {
            if(_UpdatePatchDataInfo.RestartApplication)
            {
                AutoUpdater.UpdaterCFG updaterInitialization = new AutoUpdater.UpdaterCFG();
                updaterInitialization.Init();
                AutoUpdater MainUpdater = new AutoUpdater(updaterInitialization);
                MainUpdater.Restart();
            }
        }

        /// <summary>
        /// Aborts the main-loop thread first, then disposes the GUI form.
        /// </summary>
        private static void _CM_GUI_ClickOnClose(object sender, EventArgs e)
        {
            _thrd_CM_MainLoop.Abort();
            _GUI.Dispose();
        }

        /// <summary>
        /// Acts only while USB is connected. It resets device data and both protocol managers,
        /// clears any stuck busy or fail flag, stops polling, deletes stored state, and then raises
        /// the connect flag and the device-connecting state so the main loop starts the connection
        /// to the chosen device.
        /// </summary>
        private static void _CM_GUI_ClickOnConnect(object sender, ChoosedDevice e)
        {
            if (_CmData.USB.Connected)
            {              
                _CmData.Data.Reset();                               
                _CanManager.Reset();                                
                _PlipManager.Reset();                                
                // A firmware update that already has a hex file loaded is kept; otherwise the
                // update data starts fresh.
                if (_FwUpdateData.HexFile == null)
                    _FwUpdateData = new FwUpdateStruct();
                
                // The retry timeout depends on the name of the chosen device.
                CM_UpdateRetryTOut(e.DeviceName);

                if (_CmData.PendingActions.USB_Busy || _CmData.PendingActions.USB_Fail)
                {
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                }

                if (_CmData.State.PollingTh_State == PollingThread_State.POLLING_TH_ACTIVE)
                {
                    CM_ChangePollingThState(PollingThread_State.POLLING_TH_DEACTIVE);                

                    // CancelAsync only sets CancellationPending; the 500 ms sleep gives the worker
                    // time to stop before USB state is cleared, so a request left by polling does
                    // not keep the link locked.
                    _POLLING_ReadThread.CancelAsync();
                    Thread.Sleep(500);
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                }

                CM_DeleteStoredState();                             
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_ConnectClickEvent);                                
                CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING, false);
            }
        }

        /// <summary>
        /// Clears data and managers as connect does, but turns the USB retry timer off and returns
        /// to the idle state, leaving automatic connection to the user.
        /// </summary>
        private static void _CM_GUI_SwitchToManualConnection(object sender, EventArgs e)
        {
            if (_CmData.USB.Connected)
            {
                _CmData.Data.Reset();
                _CanManager.Reset();
                _PlipManager.Reset();

                if (_CmData.PendingActions.USB_Busy || _CmData.PendingActions.USB_Fail)
                {
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                }

                _USB.EnableRetryTimer(false);
                CM_ChangeState(ContentManager_State.CM_STATE_IDLE, false);
            }
        }
    
        /// <summary>
        /// Builds a support archive. It empties a temp folder, saves a JPEG of the screen area
        /// under the main window and the RTF text from e.DataFile, copies the user's local folder
        /// and the protocols folder into it, zips it and moves the zip to the desktop. Any error in
        /// the build is shown in a message box; the cleanup after the try block runs either way.
        /// </summary>
        private static void _CM_GUI_GenerateReport(object sender, FileStream e)
        {
            string weViewString = e.DataFile;
            string reportPath = SystemCfg.UserLocalFilePath;
            string appPath = SystemCfg.ApplicationRootPath;
            string protocolsDir = null;
            string tempDir = SystemCfg.UserTempFilePath + "PRG007V3_Report";
            string rtfReport = Path.Combine(tempDir, "PRG007V3_Report.rtf");
            string zippedReport = Path.Combine(SystemCfg.DesktopPath, "PRG007_Report.zip");
            string screenReport = Path.Combine(tempDir, "Screen.jpg");
            string copyData = "";   

            protocolsDir = Path.Combine(appPath, "Protocols");

            try
            {
                // Deleting and recreating the folder means the report never includes files left
                // from an earlier run.
                if (Directory.Exists(tempDir))
                {
                    Directory.Delete(tempDir, true);
                    Directory.CreateDirectory(tempDir);
                }
                else
                    Directory.CreateDirectory(tempDir);

                if (File.Exists(zippedReport))
                    File.Delete(zippedReport);
                if (File.Exists(Path.Combine(reportPath, "PRG007_Report.zip")))// When using winrar to open .zip reports will remain locked in user droctory ...this happen also with google chrome
                    File.Delete(Path.Combine(reportPath, "PRG007_Report.zip"));
                if (File.Exists(rtfReport))
                    File.Delete(rtfReport);
                if (File.Exists(screenReport))
                    File.Delete(screenReport);

                // CopyFromScreen grabs whatever is shown on screen inside the form's bounds,
                // including windows lying on top of it.
                Rectangle bounds = _GUI.Bounds;

                using (System.Drawing.Bitmap BTM = new System.Drawing.Bitmap(bounds.Width, bounds.Height))
                {                    
                    using (Graphics g = Graphics.FromImage(BTM))
                    {                       
                        g.CopyFromScreen(new Point(bounds.Left, bounds.Top), Point.Empty, bounds.Size);
                    }
                    BTM.Save(screenReport, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                File.WriteAllText(rtfReport, weViewString);
                                     
                CM_CopyDirectoryRecursively(new DirectoryInfo(reportPath), new DirectoryInfo(tempDir));
                // Protocol files go into a Protocols subfolder so they stay apart from the copied
                // user files.
                CM_CopyDirectoryRecursively(new DirectoryInfo(protocolsDir), new DirectoryInfo(tempDir + "\\Protocols"));

                ZipStorer zipStorer = null;
                // CM_ZipDirecory returns the path of the archive it produced; the ZipStorer
                // reference starts as null and is passed by ref.
                copyData = CM_ZipDirecory(reportPath, new DirectoryInfo(tempDir), ref zipStorer);                
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

            // The archive is moved only when the zip step produced a file; the temp files are then
            // removed.
            if (File.Exists(copyData))
                File.Move(copyData, zippedReport);

            if (File.Exists(rtfReport))
                File.Delete(rtfReport);
            if (File.Exists(screenReport))
                File.Delete(screenReport);
            // After a successful move the archive is no longer at copyData, so this delete matters
            // only when the move did not happen.
            if (File.Exists(copyData))
                File.Delete(copyData);
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
        }

        /// <summary>
        /// Wraps the chosen name, version and path in a DownloadFileInfo, runs the common update
        /// routine and then pushes the refreshed update data to the GUI.
        /// </summary>
        private static void _CM_GUI_ManualUpdate(object sender, ManualUpdateData e)
        {
            DownloadFileInfo downloadFileInfoForCheck = new DownloadFileInfo("", e.Name, e.Version, 0, e.Path);
            // Each manual update reports only its own result.
            _UpdatePatchDataInfo.GUInotification_ProtocolsUpdated = false;
            _UpdatePatchDataInfo.GUInotification_ChangeLogUpdated = false;
            _UpdatePatchDataInfo.ProtocolsVersion = String.Empty;
            _UpdatePatchDataInfo.ChangeLog.Clear();
            CM_Update_Manage(downloadFileInfoForCheck);
            _GUI.SetUpdateChange(_UpdatePatchDataInfo);
        }      

        /// <summary>
        /// Clears the rendering flag, stops the 2 s wait-message timer and starts checking the
        /// device state once drawing is finished.
        /// </summary>
        private static void _CM_GUI_EndRendering(object sender, EventArgs e)
        {
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Rendering_End);
            _CountDownTimer_2s.Stop();
            
            CM_UpdateLog("-- Drawing End -- \r\n");
            _CM_InitCheckDeviceState();
        }

        private static void _CM_GUI_StartRendering(object sender, EventArgs e)
        {
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Rendering_Start);
            CM_UpdateLog("\r\n-- Drawing Start --");
        }

        /// <summary>
        /// While this timer runs, a wait line is logged every 2 seconds.
        /// </summary>
        private static void _CountDownTimer_2s_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            CM_UpdateLog("        . wait .");
        }

        private static void _CM_GUI_ClickOnResetParameters(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Drains three queues in priority order: the edited parameters, then the delayed ones,
        /// then the hidden ones that the device object adds while handling writes. A skipped item,
        /// or one moved to the delayed queue, produces no message and leaves its queue at once. Any
        /// other item is sent and removed after the device answers. Example: two plain edits while
        /// an auxiliary device is connected are both deferred, then sent from the delayed queue
        /// after reconnecting. A USB failure ends the loop with an error and a service message.
        /// </summary>
        private static void _CM_GUI_ClickOnSaveParameters(object sender, ParametersToStore parameters)
        {
            bool Error = false;
            List<GuiManager.ParameterRowDescriptor> Message = parameters.ModifiedParameters;
            List<GuiManager.ParameterRowDescriptor> MessageDelayed = new List<GuiManager.ParameterRowDescriptor>();
            List<GuiManager.ParameterRowDescriptor> MessageHidden = new List<GuiManager.ParameterRowDescriptor>();
            WriteOpType HandlerSet = WriteOpType.WRITE_TYPE_NONE;
            // Both flags start false and are set only after an acknowledged write, so each reports
            // only what this save changed.
            _CmData.Data.IsCanModified = false;
            _CmData.Data.IsParametersModified = false;

            if (!_CmData.PendingActions.USB_Busy && Message.Count > 0)
            {
                byte[] TxMsg = null;
                bool Goout = false;
                bool ReadyToSendDelayed = false;
                bool DontMindAnswer = false;

                // Pause in milliseconds after each acknowledged write, chosen by the plugged
                // device object.
                int writeDelay = _CmData.PluggedDeviceObject.GetWriteDelay();

                _USB_CheckState_500ms.Start();

                do
                {
                    // A new pData is built on every pass, including passes that only wait for an
                    // answer. Because an item leaves its queue only at the end of its cycle, the
                    // queue head is still the same item, so the final Remove finds it. HandlerSet,
                    // declared outside the loop, keeps the value from the send pass.
                    WriteData pData = new WriteData();                                                 
                    
                    // The edited list takes precedence; delayed items follow once it is empty, and
                    // hidden items come last.
                    if (Message.Count > 0)
                    {
                        ReadyToSendDelayed = false;
                        DontMindAnswer = false;
                        pData.ModifiedparameterData = Message[0];
                    }
                    else if (MessageDelayed.Count > 0)
                    {
                        ReadyToSendDelayed = true;
                        DontMindAnswer = false;
                        pData.ModifiedparameterData = MessageDelayed[0];
                    }
                    else if (MessageHidden.Count > 0)
                    {
                        ReadyToSendDelayed = false;
                        DontMindAnswer = true;
                        pData.ModifiedparameterData = MessageHidden[0];
                    }
                    
                    if (!CM_USB_IsLocked())
                    {                        
                        MtBusCmd.MtBusCommands writeCommand = MtBusCmd.MtBusCommands.No_Command;
                        // Each item builds its own message; a skipped or delayed one has none.
                        TxMsg = null;

                        // Retrieve Parameter's info.
                        DevicePage L_Page = _CmData.GUI.Pages[pData.ModifiedparameterData.TableIdx];
                        // Fills the parameter info from the page's table before the device object
                        // decides how to write it.
                        L_Page.ParPage.GetParameterInfo(pData.ModifiedparameterData.Id, ref pData.ModifiedParameterInfo);                                           
                        // The device object returns the write type, fills the bytes in pData and
                        // may append extra parameters to MessageHidden.
                        HandlerSet = _CmData.PluggedDeviceObject.WriteParameters(ref pData, ref MessageHidden);                      

                        if (HandlerSet != WriteOpType.WRITE_TYPE_SKIP)
                        {                            
                            if (HandlerSet != WriteOpType.WRITE_TYPE_NONE)
                            {
                                // A special write gets No_Command as its command type;
                                // CM_WriteSpecialOperation builds the message and may defer
                                // parameters into MessageDelayed.
                                WriteSpecialOp customWrite = new WriteSpecialOp();
                                customWrite.IsDelayedParametersList_Active = ReadyToSendDelayed;
                                customWrite.IsPollingRequest = pData.IsPollingRequest;
                                customWrite.ParameterGuiDescriptor = pData.ModifiedparameterData;
                                customWrite.WriteMtBusCmdType = writeCommand;
                                customWrite.ParameterInfo = pData.ModifiedParameterInfo;
                                customWrite.EEpromValue = pData.MsgToSend;
                                customWrite.OperationType = HandlerSet;
                                customWrite.SpecOpeData = pData.SpecialOperationData;
                                customWrite.CustomCommandID = pData.CustomId;
                                TxMsg = CM_WriteSpecialOperation(ref customWrite, ref MessageDelayed);                               
                            }
                            else
                            {
                                // A plain write is sent at once unless an auxiliary device is
                                // connected and the loop is still on the first list. From the
                                // delayed list it reconnects first, if still needed, and then uses
                                // the page's write command.
                                if (!_CmData.Data.IsAuxConnected || ReadyToSendDelayed)
                                {                            
                                    if (_CmData.Data.IsAuxConnected)
                                        CM_ReconnectToDevice(null, null);                             
                                    writeCommand = _CmData.GUI.Pages[pData.ModifiedparameterData.TableIdx].Commands.WritePage;
                                    if (pData.MsgToSend != null)
                                        TxMsg = MtBusCmd.GetCommand(writeCommand, pData.ModifiedparameterData.Size, pData.ModifiedparameterData.Address, pData.MsgToSend);
                                    else
                                        throw new Exception("ContentManager _GUI_ClickOnSaveParameters: parameter not parsed from WriteParameters() ");
                                }                                
                                else
                                {
                                    // Deferred to the delayed list; TxMsg stays null, so the item
                                    // also leaves the edited list this pass.
                                    MessageDelayed.Add(pData.ModifiedparameterData);
                                }
                            }
                        }                        

                        // A pass that sends gives the device five ticks to answer; a pass with
                        // nothing to send keeps two ticks so the loop goes on to the next item.
                        if (TxMsg != null)
                            _CheckGuiEvent_TimeOut_Timer500ms = 5;
                        else
                            _CheckGuiEvent_TimeOut_Timer500ms = 2;

                        // After a successful send, the local parameter table takes the sent value
                        // before the answer arrives. When the send fails with a message built, the
                        // item stays queued and is tried again next pass.
                        if (TxMsg != null && CM_USB_SendAndLock(TxMsg))
                        {
                            string ext = "";
                            if (DontMindAnswer)
                                ext = " - hidden - ";

                            pData.ModifiedParameterInfo.Value = pData.MsgToSend;
                            // Update local Params table
                            L_Page = _CmData.GUI.Pages[pData.ModifiedparameterData.TableIdx];
                            L_Page.ParPage.SetParameterInfo(pData.ModifiedparameterData.Id, pData.ModifiedParameterInfo);
                                
                            CM_UpdateLog("TX -> Update Parameter id: " + pData.ModifiedparameterData.Id + " " + ext, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(TxMsg)).ToString());
                        }
                        else if (TxMsg == null)
                            Goout = true;
                    }   
                    else
                    {
                        if (CM_USB_IfReceivedUnlock())
                        {
                            CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n");

                            // Waits the device's write delay after each answer before the next
                            // write.
                            Thread.Sleep(writeDelay);                                         

                            // Tells which data changed from the write type of the send pass: the
                            // CAN flag for CAN protocol writes, the parameter flag for all others.
                            if (HandlerSet == WriteOpType.WRITE_TYPE_CAN_PROTUPDATE || HandlerSet == WriteOpType.WRITE_TYPE_CAN_PROTSETUP)
                                _CmData.Data.IsCanModified = true;
                            else
                                _CmData.Data.IsParametersModified = true;                     

                            Goout = true;
                        }
                        else if (_CmData.PendingActions.USB_Fail)
                        {
                            _CmData.USB.Reset();
                            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);    
                            // The retry timer is turned off on failure and turned on again after
                            // the loop ends.
                            _USB.EnableRetryTimer(false);
                            
                            CM_UpdateLog("Fail!\r\n");
                            _CheckGuiEvent_TimeOut_Timer500ms = 0;                                 // Implemented Timer to give back controll to GUI if
                            Error = true;
                            _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT, null);
                        }                                                                          // USB comunication timeout expires
                    }

                    // The item is removed from the queue it was taken from, chosen by the same
                    // flags that picked it.
                    if (Goout)
                    {
                        if(DontMindAnswer)
                            MessageHidden.Remove(pData.ModifiedparameterData);
                        else if(ReadyToSendDelayed)
                            MessageDelayed.Remove(pData.ModifiedparameterData);
                        else
                            Message.Remove(pData.ModifiedparameterData);     
                        
                        Goout = false;
                    }
                } while (!Error && (Message.Count > 0 || MessageDelayed.Count > 0 || MessageHidden.Count > 0) && _CheckGuiEvent_TimeOut_Timer500ms > 0);

                _USB_CheckState_500ms.Stop();

                // Turns the USB retry timer back on if it is off, for example after a failure in
                // the loop.
                if (!_USB.IsRetrayActive)
                {
                    _USB.EnableRetryTimer(true);
                }
                
                // The GUI is refreshed only when no communication error occurred.
                if(!Error)
                    _CM_GUI_CallUpdate();
            }
        }

        /// <summary>
        /// Reconnects if an auxiliary device is attached, marks both CAN and parameter data as
        /// changed, resets both managers and requests polling to stop, then asks the GUI for a full
        /// update.
        /// </summary>
        private static void _CM_GUI_ClickOnLoadParameters(object sender, EventArgs e)
        {
            if (_CmData.Data.IsAuxConnected)
                CM_ReconnectToDevice(null, null);

            // IMPORTANT Managers need to be setted to reset. In fact it's fundamental to have an update from
            // CAN in order to be sure that they hasn't been updated by PLIP in polling mode disactive
            _CmData.Data.IsCanModified = true;
            _CmData.Data.IsParametersModified = true;
            _CanManager.Reset();
            _PlipManager.Reset();

            if(_CmData.State.PollingTh_State == PollingThread_State.POLLING_TH_ACTIVE)
            {
                CM_ChangePollingThState(PollingThread_State.POLLING_TH_DEACTIVE);
                
                // CancelAsync only requests the stop; unlike the connect handler, no pause follows
                // before the update is called.
                _POLLING_ReadThread.CancelAsync();                
            }

            _CM_GUI_CallUpdate();
        }
 
        #endregion Private Methods
    }  
}
