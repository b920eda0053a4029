using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Forms;
using PRG007_V3.Devices;
using System.Threading;
using System.IO;
using System.Diagnostics;
using System.Data.SQLite;
using System.Text;

namespace PRG007_V3
{
    static partial class ContentManager
    {
        //  Function that manage all data update in the GUI
        private static void _CM_GUI_CallUpdate()
        {
            // Update parameters to view 
            _CmData.PluggedDeviceObject.UpdateParameters(ref _CmData.GUI.Pages);

            // Have to upload all tables 
            _CmData.GUI.CurPageIdx = 0;
            // Pages are reloaded from index zero, so the index is reset together with the page
            // type request.
            _CmData.GUI.PageToUpdate(ContentManager.GuiData.PageType.PAGE_PARAMETERS);

            // If connection is not correcly reestablish stop the device checker
            _CM_DeactivateCheckDeviceState();

            //  Call update interface and change field status
            if ((!_CanManager.Cmd_ResidentProtocolSetup.IsSetupRequestActive) && (!_CanManager.Cmd_ExternProtocolUpdate.IsUpdateRequestActive))
            {
                // The GUI update sub state runs only when neither CAN request is pending; a
                // pending request takes priority and routes to its own sub state.
                // With a reconnect to follow, the update is stored for after it instead of started
                // now, so no read is under way when the reconnect begins.
                if (!((_CmData.Data.IsAuxConnected && _CmData.Data.IsParametersModified) || _PlipManager.IsSetupRequestActive))
                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
                _GUI.LockOptions(false);
                // Reconnect USB after auxilirary setup
                if (_CmData.Data.IsAuxConnected && _CmData.Data.IsParametersModified)
                { 
                    // After parameters change while an auxiliary module is attached, a connect
                    // click is queued and the device connection runs again.
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_ConnectClickEvent);
                    CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING, true);
                    CM_StoreSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
                }
                else if(_PlipManager.IsSetupRequestActive)
                {
                    // The PLIP request is cleared before reconnecting so the reconnect does not
                    // run again on the next update.
                    _PlipManager.IsSetupRequestActive = false;
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_ConnectClickEvent);
                    CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING, true);
                    CM_StoreSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
                }
            }
            //  Recognize name of extern protocol file and start update
            else if(_CanManager.Cmd_ExternProtocolUpdate.IsUpdateRequestActive)
            {
                _GUI.LockOptions(true);

                // Free setup request, it has been done by button
                _CanManager.Cmd_ExternProtocolUpdate.IsUpdateRequestActive = false;
                CM_UpdateLog("Extern CAN Path : " + _CanManager.Cmd_ExternProtocolUpdate.ExternFilePath + "\r\n",null,null,false);
                // Set retry interval according to Command
                Int32 RetryCmd_IntMs = _CmData.PluggedDeviceObject.GetCanRetryDelay();
                // A device delay under 100 uses a fixed 7 as retry period, otherwise the delay is
                // divided by 100, e.g. a delay of 1500 gives a period of 15 passed to the USB
                // retry timer.
                if (RetryCmd_IntMs < 100) RetryCmd_IntMs = 7;
                else RetryCmd_IntMs /= 100;

                // The shorter retry period is set before switching to the protocol update sub
                // state that uses it.
                _USB.UpdateRetryPeriod(RetryCmd_IntMs);
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_CAN_PROTUPDATE);
            }
            //  Call can resident updating
            else if(_CanManager.Cmd_ResidentProtocolSetup.IsSetupRequestActive)
            {
                _GUI.LockOptions(true);

                // Free setup request, it has been done by button
                CM_UpdateLog("Resident CAN Id : " + _CanManager.Cmd_ResidentProtocolSetup.SlotId + "\r\n", null, null, false);
                // The request is cleared after logging its slot id so the setup starts only once.
                _CanManager.Cmd_ResidentProtocolSetup.IsSetupRequestActive = false;
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_CAN_PROTSETUP);

            }
        }
        /// <summary>
        /// Handles edited values from the GUI: each one is passed to the device object, which may
        /// add more parameters to refresh on screen and reports whether real time memory changed.
        /// </summary>
        private static void _CM_GUI_ParameterModified(object sender, ParametersToStore parameters)
        {
            Boolean IsRealTimeModified = false;
            GuiManager.ParameterRowDescriptor Parameter;
            List<GuiManager.DeviceParameterInfo> ParametersList = new List<GuiManager.DeviceParameterInfo>();

            // Get device custom Pages
            List<DevicePage> DevPages = _CmData.GUI.Pages;

            //  Save modified value locally
            //  Call device object to save it in itself memory
            for (int i = 0; i < parameters.ModifiedParameters.Count; i++)
            {
                Parameter = parameters.ModifiedParameters[i];
                // Any single real time change is enough to send one update command after the loop,
                // not one per parameter.
                if (_CmData.PluggedDeviceObject.UpdateRealTimeParameters(Parameter, DevPages, ref ParametersList))
                {
                    IsRealTimeModified = true;
                }
            }


            // Update paramteres on GUI ...
            foreach (GuiManager.DeviceParameterInfo parameter in ParametersList)
            {
                _GUI.ParameterToUpdate(parameter);
            }

            //  If Real time memory is modified send command
            if (IsRealTimeModified)
            {
                _GUI.RealTimeUpdateParameters();
            }
        }
        private static void _CM_GUI_ClickOnResetReg(object sender, EventArgs e)
        {
            byte[] cmd;
            bool OkCondition = false;
            bool FailCondition = false;

            // The 500 ms timer must run during the wait so the GUI event timeout keeps counting
            // down.
            _USB_CheckState_500ms.Start();
            // This loop spins on the calling thread until the reply arrives or a USB failure is
            // flagged; it has no exit of its own, so it relies on the 500 ms timer and the pending
            // action manager raising USB_Fail.
            do
            {
                if (CM_USB_IsLocked() == false)
                {
                    // Five ticks of the 500 ms timer give the command about 2.5 seconds before it
                    // times out.
                    _CheckGuiEvent_TimeOut_Timer500ms = 5;
                    //  Get reset page command from actual tab
                    MtBusCmd.MtBusCommands command = _CmData.GUI.Pages[_GUI.SelectedTabPage].Commands.ResetPage_protected;
                    cmd = MtBusCmd.GetCommand(command);

                    if (CM_USB_SendAndLock(cmd))
                    {
                        CM_UpdateLog("TX -> Reset Registers ", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString(), null, false);
                    }
                }
                else if (CM_USB_IfReceivedUnlock())
                {
                    CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n", null, false);
                    OkCondition = true;
                }
                else if (_CmData.PendingActions.USB_Fail)
                {
                    // The USB data is reset and every USB lock is cleared so the next command is
                    // not blocked by this failed exchange.
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT, null);
                    FailCondition = true;
                }
            } while (OkCondition == false && FailCondition == false);

            // The timer is stopped on both outcomes so the countdown does not keep running after
            // the wait ends.
            _USB_CheckState_500ms.Stop();

            //  If there's no fail to receive data, load again page
            if (!FailCondition)
                _CM_GUI_ClickOnLoadLog(null, null);
        }

        private static void _CM_GUI_ClickOnResetLog(object sender, EventArgs e)
        {
            byte[] cmd;
            bool OkCondition = false;
            bool FailCondition = false;

            _USB_CheckState_500ms.Start();
            do
            {
                if (CM_USB_IsLocked() == false)
                {
                    // Five ticks of the 500 ms timer give the command about 2.5 seconds before it
                    // times out.
                    _CheckGuiEvent_TimeOut_Timer500ms = 5;
                    //  Get reset page command from actual tab
                    MtBusCmd.MtBusCommands command = _CmData.GUI.Pages[_GUI.SelectedTabPage].Commands.ResetPage;
                    cmd = MtBusCmd.GetCommand(command);

                    if (CM_USB_SendAndLock(cmd))
                    {
                        CM_UpdateLog("TX -> Reset Logs ", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString(), null, false);
                    }
                }
                else if (CM_USB_IfReceivedUnlock())
                {
                    CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n", null, false);
                    OkCondition = true;
                }
                else if (_CmData.PendingActions.USB_Fail)
                {
                    // Setting the fail flag first guarantees the loop ends even though the reset
                    // and clear steps follow.
                    FailCondition = true;
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT, null);
                }
            } while (OkCondition == false && FailCondition == false);

            // The timer is stopped on both outcomes so the countdown does not keep running after
            // the wait ends.
            _USB_CheckState_500ms.Stop();

            //  If there's no fail to receive data, load again page
            if (!FailCondition)
                _CM_GUI_ClickOnLoadLog(null, null);
        }

        /// <summary>
        /// Resets the CAN and PLIP managers, reloads parameters and restarts the update of the
        /// parameter pages from index zero.
        /// </summary>
        private static void _CM_GUI_ClickOnLoadLog(object sender, EventArgs e)
        {
            _CanManager.Reset();
            _PlipManager.Reset();

            _CmData.PluggedDeviceObject.UpdateParameters(ref _CmData.GUI.Pages);
            // The state is forced to connected with update sub state so the main loop walks all
            // pages again.
            CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
            
            _CmData.GUI.PageToUpdate(ContentManager.GuiData.PageType.PAGE_PARAMETERS);
            _CmData.GUI.CurPageIdx = 0;
            // Resident slot info is cleared so it is read again during the reload.
            _CanManager.ResidentSlotInfoList.Clear();
        }

        /// <summary>
        /// Loads the given file into the firmware update data and moves straight to the firmware
        /// update sub state.
        /// </summary>
        private static void _CM_GUI_FwUpdate_FromTestMode(object sender, FileStream e)
        {
            _FwUpdateData.Reset(e.DataFile);

            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_FWUPDATE_GO);
        }

        private static void _CM_GUI_MessageManualySent(object sender, MessageToSend e)
        {
            // Manual messages are sent only when the debug level is at least the intermediate
            // communication level, otherwise they are dropped.
            if (_CmData.DebugLevel >= Constants.DEBUG_MODE_INTERMEDIATE_COMUNICATION) 
            {
                byte[] cmd = MtBusCmd.GetCommand(e.Message);
                // Byte 1 of the built command is overwritten with 0xF1 when the message is flagged
                // F1, so the command must be at least two bytes long.
                if (e.IsF1) cmd[1] = 0xF1;
                CM_SendMtbusCommand(cmd, "Manual message");
            }
        }

        //  Function that manage parannoice Messages from device to GUI
        private static void PluggedDeviceObject_MsgToGui(object sender, MessageFromDevice e)
        {
            List<interfMessage> Msgs = e.Messages;

            for (int i = 0; i < Msgs.Count; i++)
            {
                // This is used as log to file (simulation)
                if (Msgs[i].Type == interfMessageType.MSG_TYPE_LOG) CM_UpdateLog(Msgs[i].Text.ToString(), null,null, false);
                else _GUI.WriteMessageToUser(Msgs[i].Text, false);
            }
        }

        #region UsbManager 
        /// <summary>
        /// Each pass handles one case: read an awaited reply first, else send a queued message,
        /// else clear a lock with no message, else take in an unexpected message.
        /// </summary>
        private static void CM_USB_manager()
        {
            // we are waiting for the result 
            if (_CmData.PendingActions.USB_RxLock && _CmData.PendingActions.USB_NewData)
            {
                // we have data and we want to read them 
                _CmData.USB.FillRxMsg(CM_USB_Receive());
            }
            else if (_CmData.PendingActions.USB_TxLock && _CmData.USB.TxMsg != null)
            {
                //we try to send 
                CM_USB_Send(_CmData.USB.TxMsg);
            }
            else if (_CmData.PendingActions.USB_TxLock && _CmData.USB.TxMsg == null)
            { // the message is not initialize 
              // Clear flag
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            }
            else if (!_CmData.PendingActions.USB_RxLock && _CmData.PendingActions.USB_NewData)
            {
                // Here we receive a message ad are not waiting for this
                Thread.Sleep(5); // delay for hiding the message in case of flow control
                                 // if a flag is already set then we will not need to update the RX Msg
                                 // the previous situation could be this one
                                 //             => RX data interrupt flag (0,Unlock_USB_NewData)
                                 //             => RX Msg lock            (0,Lock_USB_rx)
                if (!_CmData.PendingActions.USB_RxLock)
                {
                    _CmData.USB.FillUnexpectedRxMsg(CM_USB_Receive());
                    CM_UpdateLog("RX <- !! Not expected Msg !! ", MtBusCmd.PrintMsg(_CmData.USB.GetUnexpectedRxMessage()).ToString());
                }
            }
        }

        /// <summary>
        /// The receive lock is set before sending so a quick reply is taken as expected and not as
        /// unexpected.
        /// </summary>
        private static void CM_USB_Send(byte[] cmd)
        {
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Lock_USB_rx);
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Unlock_USB_tx);
            _USB.Send(_CmData.USB.TxMsg);
        }

        private static MtBusCmd.MtBusCmdStruct CM_USB_Receive()
        {
            // Both flags are cleared before parsing so the manager does not read the same raw data
            // again.
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Unlock_USB_rx);
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Unlock_USB_NewData);
            return MtBusCmd.ParseMsg(_Rx_RAW_Data);
        }

        private static Boolean CM_USB_IsLocked()
        {
            return _CmData.USB.IsMsgSend; 
        }
        /// <summary>
        /// Queues a message only when the USB layer, the pending action flags and the message state
        /// are all idle; returns false otherwise and the caller must try again on a later pass.
        /// </summary>
        private static Boolean CM_USB_SendAndLock(byte[] cmd)
        {
            Boolean OkCondition = false;
            // Verify if USB manager is busy
            if (_USB.IsBusy == false && _CmData.PendingActions.USB_Busy == false && CM_USB_IsLocked() == false)
            {
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Lock_USB_tx);
                _CmData.USB.TxMsg = cmd;
                // Marking the message as sent ties the next received data to this command in
                // CM_USB_IfReceivedUnlock.
                _CmData.USB.IsMsgSend = true;

                OkCondition = true;
            }
            else
                OkCondition = false;
            return OkCondition;
        }

        /// <summary>
        /// Returns true once per command, when a reply is present for a sent message; clearing the
        /// sent flag both unlocks sending and keeps the reply from being read twice.
        /// </summary>
        private static Boolean CM_USB_IfReceivedUnlock()
        {
            Boolean OkCondition = false;
            if (_CmData.USB.Connected && _CmData.USB.IsMsgSend && _CmData.USB.IsNewDataEnable && _CmData.PendingActions.USB_Busy == false)
            {
                OkCondition = true;
                _CmData.USB.IsMsgSend = false;
            }
            return OkCondition;
        }

        /// <summary>
        /// Moves to the fail state, where the retry timer is stopped until the cable is
        /// reconnected.
        /// </summary>
        private static void CM_USB_Fail()
        {
            _CmData.USB.Reset();
            // The connected flag is taken from the USB layer after the reset so the fail state can
            // detect an unplug.
            _CmData.USB.Connected = _USB.IsConnected;
            _GUI.IsUsbFail = true;
            CM_UpdateLog("USB comunication: Fail, disconnect and reconnect USB cable",null,null,false);
            CM_ChangeState(ContentManager_State.CM_STATE_FAIL, false);
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
        }

        #endregion

        [STAThread]
        static void Main(String[] args)
        {

            //  Check if this is the first instance
            string currentProcessName = Process.GetCurrentProcess().ProcessName;
            Process[] openGUIs;
            string ExternFilePath = "";
            string ApplicationPath = "";

            _UpdatePatchDataInfo.ChangeLog = new StringBuilder();
            _UpdatePatchDataInfo.ProtocolsVersion = String.Empty;

            // After a restart by the updater, wait up to five times 250 ms, about 1.25 s, for the
            // old process to close.
            if (args.Length > 0 && args[0] == "AutoUpdate_Restart")
            {
                int tout = 0;
                openGUIs = Process.GetProcessesByName(currentProcessName);

                // Wait for interfaces destruction: the list holds this process as well
                while ( (openGUIs.Length > 1) && (tout < 5) )
                {
                    Thread.Sleep(250);
                    tout++;
                    openGUIs = Process.GetProcessesByName(currentProcessName);
                }                
                // The restart marker is no external file path.
                args = new String[0];
            }

            // Check if we have already a GUI opened for the current user
            // If so close the process
            openGUIs = Process.GetProcessesByName(currentProcessName);
            // Exactly one process with this name means only this instance runs; otherwise a
            // warning is shown and nothing starts.
            if (openGUIs.Length == 1)
            {
                if (args.Length > 0)
                {
                    // The first argument is an external file path and the second, if given, the
                    // application path.
                    ExternFilePath = args[0];
                    if (args.Length >= 2)
                        ApplicationPath = args[1];
                }
                else ExternFilePath = null;

                Console.WriteLine("SysCfg: ");
                Console.WriteLine("ExternFilePath: " + SystemCfg.UserLocalFilePath);
                Console.WriteLine("ApplicationRootPath: " + SystemCfg.ApplicationRootPath);
                Console.WriteLine("DesktopPath: " + SystemCfg.DesktopPath + "\r\n");
                
                // System init ...
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // USB and database are set up before the content manager and GUI, which use them.
                Init_USB();
                Init_SQLlite();
                Init_ContentManager();
                Init_GUI(ExternFilePath, ApplicationPath);
            }
            else
            {
                MessageBox.Show("Application "+Application.ProductName.ToString()+" is already running!", "Warning", MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Counts the reconnect timeout down by one every 500 ms, stopping at zero.
        /// </summary>
        private static void _CheckComunication_500ms_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Decremet timeout on device connection
            if (_CheckComunication_TimeOut_Timer500ms > 0) _CheckComunication_TimeOut_Timer500ms--;    
        }

        /// <summary>
        /// Counts the USB state and GUI event timeouts down by one every 500 ms, stopping at zero.
        /// </summary>
        private static void _USB_CheckState_500ms_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (_CheckUsbState_TimeOut_Timer500ms > 0) _CheckUsbState_TimeOut_Timer500ms--;
            if (_CheckGuiEvent_TimeOut_Timer500ms > 0) _CheckGuiEvent_TimeOut_Timer500ms--;
        }

        private static void CheckConnectionTick(Object state)
        {

        }

        // Gestore eventi interfaccia
        private static void CM_MainLoop()
        {
            // As first activiity wait for the opening of all primary instances
            CM_WaitAllIstances();

            // The loop never exits; each pass runs pending actions first so USB flags and timeouts
            // are current before the state machine reads them.
            while (true)
            {
                // Time base between process and itself
                Thread.Sleep(1);

                // Manage pending, interrupts and service operation
                CM_PendingActions_Manager();

                switch (_CmData.State.MainState)
                {
                    //  Interface module managment
                    case ContentManager_State.CM_STATE_FAIL:
                        CM_Interf_FAIL();
                        break;
                    case ContentManager_State.CM_STATE_IDLE:
                    case ContentManager_State.CM_STATE_INTERF_DISCONNECT:
                        CM_Interf_DISCONNECT();
                        break;

                    case ContentManager_State.CM_STATE_INTERF_CONNECTING:
                        CM_Interf_CONNECTING();
                        break;

                    //  Device connection, identification and managment Module
                    //  =====================================================
                    //  ~ This section manage device initial connection
                    //
                    case ContentManager_State.CM_STATE_DEVICE_CONNECTING:
                        CM_Device_IDENTIFY();
                        break;

                    case ContentManager_State.CM_STATE_DEVICE_CONNECTED:
                        switch (_CmData.State.MainSubState)
                        {
                            // USB check connection idle state
                            case ContentManager_SubState.CM_SUBS_IDLE:
                            case ContentManager_SubState.CM_SUBS_LOSTCONNECTION:
                                // Check if USB is disconnected
                                if (!_USB.IsConnected && _CmData.USB.Connected)
                                {
                                    // Wait for 1 second and connect again to the device in hopes it auto reconnects
                                    _CheckUsbState_TimeOut_Timer500ms = 2;
                                    _USB_CheckState_500ms.Start();
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_DEV_CHECK_USBCONNECTION);
                                }
                                break;
                            // USB check state reconnection
                            case ContentManager_SubState.CM_SUBS_DEV_CHECK_USBCONNECTION:
                                // Only once the timeout is spent is the link checked again; a
                                // device that came back returns to idle.
                                if (_CheckUsbState_TimeOut_Timer500ms == 0)
                                {
                                    _USB_CheckState_500ms.Stop();
                                    if (!_USB.IsConnected && _CmData.USB.Connected) OnUSB_Disconnected(null, null);
                                    else CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
                                }
                                break;
                            //
                            //  DEVICE MANAGEMENT  - CM_SUBS_MANAGE_DEV_PAGE
                            //  ~ This section implements page management
                            //
                            case ContentManager_SubState.CM_SUBS_MANAGE_DEV_PAGE:
                                if (TELDAVIA_LAYER)
                                {
                                    if (CM_DeviceFactory_TELDAVIA())
                                    {
                                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_DRAW);
                                    }
                                }
                                else
                                {
                                    // Cycle on all possible device models
                                    if (CM_DeviceFactory())
                                    {
                                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_DRAW);
                                    }
                                }
                                break;

                            case ContentManager_SubState.CM_SUBS_GUI_DRAW:
                                // Pages are fetched and drawn one at a time; when the index passes
                                // the last page the tables are drawn and the index returns to
                                // zero.
                                if (_CmData.GUI.CurPageIdx < _CmData.GUI.Pages.Count)
                                {
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_MANAGE_DEV_DATA);
                                }
                                else
                                {
                                    // Check if a pass has been required , activate password input
                                    if (_CmData.PluggedDeviceObject.IsPasswordActive()) _GUI.PasswordRequired(_CmData.PluggedDeviceObject.GetPassword());
                                    _GUI.DrawTables(_CmData.PluggedDeviceObject.IsFwUpdateSupported);
                                    _CmData.GUI.CurPageIdx = 0;
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
                                }

                                break;

                            case ContentManager_SubState.CM_SUBS_MANAGE_DEV_DATA:
                                if (CM_ManageGetDeviceData(_CmData.GUI.CurPageIdx))
                                {
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_DRAW);
                                }
                                break;

                            case ContentManager_SubState.CM_SUBS_DRAW:
                                if (CM_ManagerSetGuiPages(_CmData.GUI.CurPageIdx))
                                {
                                    // The index moves on whether or not the page was set, so one
                                    // failing page does not stall the drawing.
                                    _CmData.GUI.CurPageIdx += 1;
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_DRAW);
                                }
                                else
                                {
                                    _CmData.GUI.CurPageIdx += 1;
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_DRAW);
                                }
                                break;

                            //
                            //  GUI UPDATE CASE - CM_SUBS_GUI_UPDATE
                            //  ~ This section implements update GUI case, no structure TABLE etc...
                            //
                            case ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA:
                                if (_CmData.GUI.CurPageIdx < _CmData.GUI.Pages.Count)
                                {
                                    // Implement optimization to call only changed pages
                                    if (CM_UpdateOptimizator())
                                    {
                                        if (CM_ManageGetDeviceData(_CmData.GUI.CurPageIdx))
                                        {
                                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_GUI);
                                        }
                                    }
                                    else
                                    {
                                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_GUI);
                                    }
                                }
                                else
                                {
                                    _GUI.UpdateTables();
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
                                    // The update request is cleared only after all pages are done.
                                    _CmData.GUI.PageToUpdate(GuiData.PageType.PAGE_NONE);
                                }

                                break;

                            case ContentManager_SubState.CM_SUBS_GUI_UPDATE_GUI:
                                if (CM_ManagerUpdateGuiPages(_CmData.GUI.CurPageIdx))
                                {
                                    _CmData.GUI.CurPageIdx++;
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GUI_UPDATE_DATA);
                                }
                                break;

                            //
                            //  PROTOCOL UPDATE CASE - CM_SUBS_C(A)N_PROTPDATE
                            //  ~ This section manage update of CAN protocol by file or standard update mode
                            case ContentManager_SubState.CM_SUBS_CAN_PROTSETUP:

                                // Recognition of IO module
                                if(_CmData.Data.IsAuxConnected == false && _CmData.PluggedDeviceObject.ExistModule)
                                {
                                    _CmData.Data.IsAuxConnected = CM_ReconnectToInterface(ref _CanManager.Cmd_ResidentProtocolSetup.ReconnectStep);
                                }
                                else if(CM_SetupCanResident())
                                {
                                    // Invalid table and load parameters page
                                    _CM_GUI_ClickOnLoadParameters(null, null);
                                }

                                break;

                            case ContentManager_SubState.CM_SUBS_CAN_PROTUPDATE:

                                // Recognition of IO module
                                if (_CmData.Data.IsAuxConnected==false && _CmData.PluggedDeviceObject.ExistModule)
                                {
                                    CM_ChangeState(ContentManager_State.CM_STATE_INTERFACE_RECONNECTING, true);
                                    _CmData.Data.InterfaceReconnect_Step = 0;
                                }
                                else if (CM_UpdateCanExtern())
                                {
                                    // If key removing has been found generate a command to setup resident
                                    if (_CmData.Data.IsCanModified)
                                    {
                                        _CanManager.Cmd_ResidentProtocolSetup.IsSetupRequestActive = true;
                                        _CanManager.Cmd_ResidentProtocolSetup.ReconnectStep = 0;
                                        _CanManager.Cmd_ResidentProtocolSetup.CanSlotSetup = _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.CanSlotSetup;
                                        _CanManager.Cmd_ResidentProtocolSetup.ParB = _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.ParB;
                                        _CanManager.Cmd_ResidentProtocolSetup.SlotId = _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.SlotId;
                                    }
                                    else if (_CanManager.Cmd_ExternProtocolUpdate.Error) CM_UpdateLog("CAN PROT UPDATE Error: ", _CanManager.Cmd_ExternProtocolUpdate.ErrorReport + "\r\n");
                                    // The protocol file is closed before the GUI update, which may
                                    // start the next request.
                                    _CanManager.Cmd_ExternProtocolUpdate.FileStreamReader.Close();
                                    // Invalid table and load parameters page
                                    _CM_GUI_CallUpdate();
                                }
                                break;
                            //
                            //  BOOT MODE
                            //
                            case ContentManager_SubState.CM_SUBS_BOOTMODE_ON:
                                CM_IsBootMode();
                                break;
                            //
                            //  FIRMWARE UPDATE
                            //
                            case ContentManager_SubState.CM_SUBS_FWUPDATE_GO:
                                CM_FwUpdating();
                                break;
                        }
                        break;
                    //
                    //  INTERFACE RECONNECTING - CM_STATE_INTERFACE_RECONNECTING

                    case ContentManager_State.CM_STATE_INTERFACE_RECONNECTING:
                        // After the interface reconnects, the stored state is restored and
                        // deleted, and USB data and flags are cleared for the new session.
                        if (CM_InterfaceReconnect(_CanManager.Cmd_ExternProtocolUpdate.CanPageData) == true)
                        {
                            CM_SetStoredState();
                            CM_DeleteStoredState();
                            _CmData.USB.Reset();
                            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                        }
                        break;
                    //
                    //  DEBUG MESSAGE SEQUENCE
                    //
                    case ContentManager_State.CM_STATE_DEBUG:
                        break;
                }
            }
        }
        /// <summary>
        /// Runs one identification step per call and returns true only when the device id step
        /// succeeds.
        /// </summary>
        private static bool CM_Device_IDENTIFY()
        {
            Boolean OkCondition = false;

            switch (_CmData.State.MainSubState)
            {
                //  Interfaccia idle
                case ContentManager_SubState.CM_SUBS_IDLE:
                    // Connect only on connect click when not connecterd
                    if (!_GUI.IsConnect || _CmData.PendingActions.GUI_ConnectClickEvent)
                    {
                        //  Update retry time output
                        if(!_GUI.AutomaticConnection)CM_UpdateRetryTOut(_GUI.SelectedDeviceName);
                        else CM_UpdateRetryTOut(null);

                        _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_ConenctClickEvent);
                        if (!_CmData.Data.IsSetupBaudRate)
                        {
                            // Start wuth the first connections
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_SET_BAUDRATE);
                            // Check last baudrate ID used for that device
                            // Check id the designed device has been recognised in past operations
                            bool ForceConnSearch;
                            // A known device with manual selection reuses its stored baud rate;
                            // otherwise every baud rate is searched.
                            if (_CmData.Data.SuportedDevices.ContainsKey(_GUI.SelectedDeviceId) && !_GUI.AutomaticConnection)
                            {
                                // Recover baud rate for the actual connnection antempt
                                Int32 selectedBaudRateInt = _CmData.Data.SuportedDevices[_GUI.SelectedDeviceId].BaudRate;
                                MtBusCmd.MtBusBaudRate selectedBaudRateId = CM_BaudRate_IntToBaud(selectedBaudRateInt);
                                _CmData.Data.DeviceInfos.BaudRate = selectedBaudRateId; // Init command with last baud rate

                                // Check if we have the right device into the recognized device list 
                                // if baud rate is not supported force connection search
                                if(selectedBaudRateId == MtBusCmd.MtBusBaudRate.MTB_BAUD_NONE)
                                {
                                    ForceConnSearch = true;
                                    _GUI.ForceAutomaticConnection();
                                }
                                else ForceConnSearch = false;
                            }
                            // Not a recognized device force the search
                            else
                            {
                                ForceConnSearch = true;
                            }

                            if (ForceConnSearch)
                            {
                                // The search starts from the last baud rate, one below MTB_TOT.
                                _CmData.Data.DeviceInfos.BaudRate = MtBusCmd.MtBusBaudRate.MTB_TOT;
                                _CmData.Data.DeviceInfos.BaudRate -= 1;
                            }
                        }
                        else if (_CmData.Data.IsSetupBaudRate && !_CmData.Data.IsAuxConnected)
                        {
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GET_DEV_ID);
                        }
                        else if (_CmData.Data.IsSetupBaudRate && _CmData.Data.IsAuxConnected)
                        { 
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_SET_BAUDRATE);
                        }
                        if (!_GUI.IsConnect) _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_DEVICE_SEARCHING);
                    }
                    else if (_GUI.IsConnect && _CmData.PendingActions.GUI_ConnectClickEvent)
                    {
                        _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_ConenctClickEvent);
                        _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_WARNING_DEVICE_ALREADY_CONNECTED);
                        
                    }
                    break;

                //  Setup correct connection baurdrate
                case ContentManager_SubState.CM_SUBS_SET_BAUDRATE:
                    // Change baud rate in the hope to fit device
                    CM_SetInterfaceBaudRate();
                    break;

                //  Activate device serial comunication
                case ContentManager_SubState.CM_SUBS_ACTIVATE_SERIALCOM:
                    CM_ActivateInterfaceSerialCom();
                    break;

                //  Get device ID - Device Std cku dependend verification
                case ContentManager_SubState.CM_SUBS_GET_DEV_ID:
                    OkCondition = CM_GetDevId(false);
                    if (OkCondition)
                    {
                        // Go to boot mode if it will happens
                        if (_CmData.Data.DeviceInfos.IsBootMode)
                        {
                            CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_BOOTMODE_ON);
                        }
                        else if (!_CmData.Data.DeviceInfos.IsModuleActive)
                        {
                            CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_MANAGE_DEV_PAGE);
                        }
                        else
                        {
                            // Get extra infos and module only if we have communication between device
                            _CmData.Data.TestModeNumber = 5; // Read extra data on interface
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_SET_TESTMODE);
                        }
                    }
                    break;

                //  Set test mode
                case ContentManager_SubState.CM_SUBS_SET_TESTMODE:
                    if (CM_SetTestMode(_CmData.Data.TestModeNumber))
                    {
                        // The test mode number is cleared once set, so it is not sent again.
                        _CmData.Data.TestModeNumber = 0;
                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_AUX_MODULE);
                    }
                    break;

                //  Get Aux module ID ( optional )
                case ContentManager_SubState.CM_SUBS_AUX_MODULE:
                    if (CM_GetAuxId())
                    {
                        // Coming from idle means a first connection, so pages are built; otherwise
                        // the state saved before a reconnect is restored.
                        if (_CmData.State.PrevMainState == ContentManager_State.CM_STATE_IDLE)
                        {
                            CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_MANAGE_DEV_PAGE);
                        }
                        else
                        {
                          CM_SetStoredState();
                          CM_DeleteStoredState();
                        }
                    }
                    else if(!_CmData.Data.DeviceInfos.IsModuleActive)
                    {
                        CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED, false);
                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_MANAGE_DEV_PAGE);
                    }
                    break;

                //   Device not recognized, no software found
                case ContentManager_SubState.CM_SUBS_DEV_NOTRECOG:
                    if (_CmData.PendingActions.GUI_ConnectClickEvent) CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
                    break;

            }
            return OkCondition;
        }

        private static void CM_Interf_CONNECTING()
        {
            // The interface id command is sent only when no other message is waiting for a reply.
            if (_USB.IsConnected && !CM_USB_IsLocked())    //We are connected to a physical USB device (not necessarily to a Program007 device)...
            {
                //Connection has been established
                _CmData.USB.Connected = true;
                _GUI.IsUsbConnected(true);
                //...so send the "Interface_GetID" command to find out what sort of device we are connected to...
                byte[] cmdinterf_get_id = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Interface_GetID);
                if (CM_USB_SendAndLock(cmdinterf_get_id))
                {
                    CM_UpdateLog("-- USB device Connected -- \r\n\r\n");
                    CM_UpdateLog("TX -> Interface identification.", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmdinterf_get_id)).ToString());
                }
            }
            //...the device has sent an answer to the "Interface_GetID" command!
            else if (CM_USB_IfReceivedUnlock())
            {
                byte[] byff;
                bool IsFail = false;
                byff = _CmData.USB.GetMsgDataField();
                // Version and module support
                if (byff[2] >= 2)
                {
                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_INTERFACE_OK);
                    CM_UpdateLog("RX <- OK." , MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString()+ "\r\n");
                    CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING, false);
                    IsFail = false;
                }
                else
                {
                    CM_ChangeState(ContentManager_State.CM_STATE_IDLE, false);
                    _GUI.InterfaceOldFW();
                    IsFail = true;
                }
                // Bytes 1 to 3 of the reply data are shown as the interface id and version, so the
                // reply must hold at least four bytes.
                _GUI.InterfaceId(byff[1], byff[2], byff[3], IsFail);

            }
            // Handling of a fail condition
            else if (_CmData.PendingActions.USB_Fail)
            {
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                CM_USB_Fail();
            }
            //...or there is the possibility that we are *not* even connected to a physical USB device!
            else if(!_CmData.USB.Connected)
            {
                _GUI.IsUsbConnected(false);
            }
        }

        private static void CM_Interf_DISCONNECT()
        {
            // The retry timer is turned back on here because the fail state turns it off.
            if (!_USB.IsRetrayActive) _USB.EnableRetryTimer(true);
            if (_USB.IsConnected && !_CmData.USB.Connected)
            {
                // FOUND OR SAME DEVICE HAS RECONNECTED
                OnUSB_Connected(null, null);
            }
            else if (!_USB.IsConnected && _CmData.USB.Connected)
            {
                // DISCONNECTED
                OnUSB_Disconnected(null, null);
            }
            else if (_CmData.PendingActions.GUI_ConnectClickEvent)
            { // Pending action from click on the button when it is disable
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_ConenctClickEvent);
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_WARNING_INTERF_NOT_CONNECTED);
            }
        }

        /// <summary>
        /// In the fail state the retry timer is stopped, and the state is left only when the USB
        /// link is seen as disconnected.
        /// </summary>
        private static void CM_Interf_FAIL()
        {
            if (!_CmData.USB.Connected)
            {
                // DISCONNECTED
                OnUSB_Disconnected(null, null);
            }
            else if (_USB.IsRetrayActive)
            { // Disable rtx and aloow key to connect
                _USB.EnableRetryTimer(false);
            }
        }
    }

}
