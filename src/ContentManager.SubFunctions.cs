using System;
using System.Collections.Generic;
using System.Text;

#region Libraries
using System.Threading;
using System.Windows.Forms;
#endregion

namespace PRG007_V3
{
    /// <summary>
    /// Content Manager class, the main operating class
    /// </summary>
    static partial class ContentManager
    {
        #region Extended Sub functions
        /// <summary>
        /// Function called when the device connected can protocol and get her PARIDX and PARAMETER B+C
        /// </summary>
        /// <param name="tempPage">Actual device page</param>
        /// <param name="msgToWrite">Actual device status</param>
        /// <param name="connectionStep">Connection step</param>
        /// <returns>The step of connection</returns>
        private static byte[] CM_CAN_ModuleConnecting(DevicePage tempPage, ref string msgToWrite, byte connectionStep)
        {
            byte[] txCommandLoopBack;
            MtBusCmd.MtBusCommands canCmdElement = MtBusCmd.MtBusCommands.No_Command;
            byte infoNum = 0;

            switch (connectionStep)
            {
                case 0:
                    CM_UpdateLog("-- Connect to Module", null, null, false);
                    canCmdElement = PRG007_V3.ContentManager.CM_ModuleConnection(PRG007_V3.ContentManager.InterfaceReconnectStep.INTRECON_STEP_SET_BAUD2, ref infoNum);
                    msgToWrite = "Set Interface 3.";
                    // Each case advances the shared step so the next call builds the next command;
                    // case 5 does not advance, because the slot reply handler moves the counter
                    // and resets the step.
                    _CanManager.Step += 1;
                    break;
                case 1: //Interface Enable MtBus comunication 
                    canCmdElement = PRG007_V3.ContentManager.CM_ModuleConnection(PRG007_V3.ContentManager.InterfaceReconnectStep.INTRECON_STEP_ENABLECOM2, ref infoNum);
                    msgToWrite = "Interface Enable MtBus comunication.";
                    _CanManager.Step += 1;
                    break;

                case 2: //2os step
                    msgToWrite = "Read current slot info";
                    canCmdElement = tempPage.Commands.CanReadCfg_ActualSlotCfg;
                    _CanManager.Step += 1;
                    break;
                
                case 3:
                    if(tempPage.Commands.CanReadCfg_AllSlotCfg != 0)
                    {
                        msgToWrite = "Read Actual Slot Infos";
                        canCmdElement = tempPage.Commands.CanReadCfg_AllSlotCfg;
                        _CanManager.Step += 1;
                    }
                    else
                    {
                        // With no all-slot command the step jumps from 3 to 5, so step 4 never
                        // runs and no frame is sent on this pass (the null return below).
                        _CanManager.Step += 2;
                        canCmdElement = MtBusCmd.MtBusCommands.No_Command;
                    }
                    break;
                
                case 5: //3oS step
                    msgToWrite = "Read Slot Info Id : " + _CanManager.CanProtocol_Cnt.ToString("D2");
                    canCmdElement = tempPage.Commands.CanSlotInfo;
                    // For slot info requests infoNum carries the slot index being asked for, which
                    // starts at 1 after the current-slot reply.
                    infoNum = _CanManager.CanProtocol_Cnt;
                    break;

                case 6:
                    msgToWrite = "Get module ID";
                    canCmdElement = MtBusCmd.MtBusCommands.Device_GetID;

                    //only for wait response
                    CM_Sleep(2000);
                    break;
            }
            // A zero command value means nothing to send, so null is returned instead of a frame.
            if (canCmdElement != 0) txCommandLoopBack = MtBusCmd.GetCommand(canCmdElement, infoNum);
            else txCommandLoopBack = null;
            return txCommandLoopBack;
        }

        /// <summary>
        /// Function called when the reading data parameter is a special parameter
        /// </summary>
        /// <param name="eeData"></param>
        /// <param name="row"></param>
        /// <param name="page"></param>
        /// <returns></returns>
        private static string CM_SpecialParameter_ReadData(byte[] eeData, ref GuiManager.DeviceParameterInfo row, ref DevicePage page)
        {
            string msgToWrite = "";
            #region PRG007
            #region ROW_SPECIAL_CAN_PROTOCOLS
            //----------------------------------------------------------------------------
            // Read of CAN-BUS protocols implemented on radio module
            //----------------------------------------------------------------------------
            if (page.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_CAN_PROTOCOLS)
            {
                // The handler is selected by the current step; at step 2 a reply means the device
                // answers through the auxiliary link, so the flag is set.
                if (_CanManager.Step == 2) //operation on step 2 i can to assume that device connected with aux
                {
                    _CmData.Data.IsAuxConnected = true;
                    Thread.Sleep(200);
                }
                else if (_CanManager.Step == 3)
                {
                    // Frames shorter than 8 bytes are ignored; the slot counter then stays unset
                    // and no slot reads can match.
                    if (eeData.Length < 8) { }
                    else
                    {
                        //Struct:  MtBusmsg.msg.data => byte[0 - 7]
                        _CanManager.CurrentSlot_Cfg.DecodeVersion = eeData[0];
                        _CanManager.CurrentSlot_Cfg.Selected_SlotIdx = eeData[1];
                        _CanManager.CurrentSlot_Cfg.Enabled_Parameter_B = eeData[2];
                        _CanManager.CurrentSlot_Cfg.Enabled_Parameter_C = eeData[3];
                        _CanManager.CurrentSlot_Cfg.Tot_Slots_Number = eeData[4];
                        _CanManager.CurrentSlot_Cfg.Selected_MaxParameter_B = eeData[5];
                        _CanManager.CurrentSlot_Cfg.Selected_MaxParameter_C = eeData[6];
                        _CanManager.CurrentSlot_Cfg.Selected_Slot = eeData[7];


                        //copy for parameter B/C inside a word
                        _CanManager.CurrentSlot_Cfg.Selected_Parameter_B_C = ((eeData[2] << 8) + eeData[3]);
                        _CanManager.CurrentSlot_Cfg.Selected_MaxParameter_B_C = ((eeData[5] << 8) + eeData[6]);

                        // Slot numbering starts at 1, so the first slot info request asks for
                        // index 1.
                        _CanManager.CanProtocol_Cnt = 1;
                        Thread.Sleep(200); //delay assuming no CAN-Bus reading operation
                    }
                }
                else if (_CanManager.Step == 4)
                {//Read All Slot Info 
                    // This reply needs at least 3 bytes; no length check is made here.
                    _CanManager.AllSlot_Info.Tot_Slots_Number = eeData[0];
                    _CanManager.AllSlot_Info.ProtectedId = eeData[1];
                    _CanManager.AllSlot_Info.ModuleLogNumber = eeData[2];
                    // Unlike the other steps, step 4 advances itself here so the next reply is
                    // read as single slot info.
                    _CanManager.Step++;
                    Thread.Sleep(200); //delay assuming no CAN-Bus reading operation
                }
                else if (_CanManager.Step == 5)
                {
                    #region READ SINGLE SLOT INFO
                    //data read START
                    GuiManager.CanSlotInfo slotInp = new GuiManager.CanSlotInfo();

                    slotInp.Idx = eeData[0];
                    //As response i have to read the actual protocol id.
                    if (_CanManager.CanProtocol_Cnt == slotInp.Idx)
                    {
                        // Layout after the index byte: bytes 1..14 hold the name, 15 the revision,
                        // 16 version, 17 type, 18 group, so at least 19 bytes are read.
                        slotInp.Name = new char[14]; //14 ASCII => 7 Word => 14 char
                        Array.Copy(eeData, sizeof(byte), slotInp.Name, 0, 14);
                        slotInp.DecodeRevision = (char)eeData[15];
                        slotInp.DecodeVersion = eeData[16];
                        slotInp.DecodeType = eeData[17];
                        slotInp.DecodeGroup = eeData[18];
                        // Only 23-byte or longer frames carry the enable flag; shorter frames are
                        // treated as enabled (1).
                        if (eeData.Length >= 23)
                        {//PARAMETER B/C begin
                            slotInp.Enabled = eeData[19];
                            slotInp.Reserved_0 = eeData[20]; //reserved = 0x55
                            slotInp.Reserved_0 = eeData[21];
                            slotInp.Reserved_0 = eeData[22];
                        } 
                        else slotInp.Enabled = 1;

                        string select = "";
                        string name = new string(slotInp.Name);
                        // A slot is marked selected when its decode type equals the selected slot
                        // byte from the current-slot reply.
                        if (slotInp.DecodeType == _CanManager.CurrentSlot_Cfg.Selected_Slot) select = " -- Selected -- ";
                        msgToWrite = "[" + _CanManager.CanProtocol_Cnt.ToString("D3") + "]" + slotInp.DecodeType.ToString("D2") + " " + name + select;

                        //Save if is different from "Not supporter device"
                        if (_CanManager.TempSlotInfoList.ContainsKey(slotInp.DecodeType)) _CanManager.TempSlotInfoList.Remove(slotInp.DecodeType);
                        if (slotInp.DecodeType != 0) _CanManager.TempSlotInfoList.Add(slotInp.DecodeType, slotInp);
                        else msgToWrite += "- SKIP -";
                        _CanManager.CanProtocol_Cnt++;

                        // The read ends after the last slot; with 5 total slots the counter runs
                        // 1..5 and this fires when it reaches 6.
                        if (_CanManager.CanProtocol_Cnt > _CanManager.CurrentSlot_Cfg.Tot_Slots_Number)
                        {
                            _CanManager.Step = 0;
                            _CanManager.CanProtocol_Cnt = 0;

                            //Sorting by DEC type:
                            int[] id = new int[_CanManager.TempSlotInfoList.Count];
                            _CanManager.TempSlotInfoList.Keys.CopyTo(id, 0);
                            Array.Sort(id);
                            for (int i = 0; i < id.Length; i++)
                            {
                                if (_CanManager.ResidentSlotInfoList.ContainsKey(id[i]))
                                {//cleaning key
                                    _CanManager.ResidentSlotInfoList.Remove(id[i]);
                                }
                                _CanManager.ResidentSlotInfoList.Add(id[i], _CanManager.TempSlotInfoList[id[i]]);
                            }
                            // Runs only after the resident list holds every slot just read, so
                            // both calls see the full set.
                            CM_ReadExternProtocols();
                            //Check validity of actual Selected Can Protocol
                            CM_OverrideObsoleteProtocols();

                            //the fist Slot info (act man protocol)
                            row.Value = new byte[1];
                            // The row value is a single byte holding the selected slot, and the
                            // row's value list is the resident list itself, not a copy.
                            row.Value[0] = _CanManager.CurrentSlot_Cfg.Selected_Slot;
                            row.Values = _CanManager.ResidentSlotInfoList;
                            page.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_END;
                            // Stores the updated row back into the page's parameter list; ending
                            // the special mode stops further slot reads for this row.
                            page.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx] = row;
                        }
                    }
                    else //FAIL read procol infos
                    {
                        _CanManager.CanProtocol_ErrorCnt++;
                        // Reading stops on the fourth failed slot reply (count above 3); the error
                        // counter is not cleared here.
                        if (_CanManager.CanProtocol_ErrorCnt > 3) //max error times
                        {
                            msgToWrite = "-- SLOT_SETTINGS_INFO error --";
                            page.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_END;
                            _CanManager.CanProtocol_Cnt = 0;
                            _CanManager.Step = 0;
                        }
                    }
                    #endregion
                }
            }
            #endregion
            #region ROW_SPECIAL_PLIP_CFG
            else if (page.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_PLIP_CFG)
            {
                row.Value = new byte[eeData.Length];
                Array.Copy(eeData, row.Value, eeData.Length);
                page.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx] = row;
                _PlipManager.TotParameterCounter++;
                // The PLIP row takes three reads: the first two set SKIP, and the third ends the
                // special mode.
                if (_PlipManager.TotParameterCounter >= 3) page.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_END;
                else page.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_SKIP;
            }
            #endregion
            #endregion
            return msgToWrite;
        }

        /// <summary>
        /// Function called when need to view a log click
        /// </summary>
        /// <param name="tabPageIdx"></param>
        /// <returns></returns>
        private static bool CM_DeviceData_GetLog(int tabPageIdx) //MtBus ver.1.20 and fw u3.44
        {
            byte[] toWrite; //message to write
            bool retVal = false;
            DevicePage tPage = _CmData.GUI.Pages[tabPageIdx];
            // When neither phase is active, log reading is selected first, or register reading
            // when there are no logs to read.
            if (!tPage.ParPage.Logs.IsReadingLog && !tPage.ParPage.Logs.IsReadingReg)
            {
                if (tPage.ParPage.Logs.MaxLog > 0) tPage.ParPage.Logs.IsReadingLog = true; //set state machine.
                else tPage.ParPage.Logs.IsReadingReg = true;
            }
            if (!CM_USB_IsLocked())
            {
                // Each phase only sends while its counter is below its maximum; the counter is
                // also used as the record index in the request.
                bool readLog = tPage.ParPage.Logs.IsReadingLog && (tPage.ParPage.Logs.TotLogCnt < tPage.ParPage.Logs.MaxLog);
                bool readReg = tPage.ParPage.Logs.IsReadingReg && (tPage.ParPage.Logs.TotRegCnt < tPage.ParPage.Logs.MaxReg);
                if (readLog)
                    toWrite = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121, _CmData.GUI.Pages[tabPageIdx].ParPage.Logs.TotLogCnt);
                else if (readReg)
                    toWrite = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_EEreadReg_ID_121, _CmData.GUI.Pages[tabPageIdx].ParPage.Logs.TotRegCnt);
                else toWrite = null;

                if (CM_USB_SendAndLock(toWrite))
                {
                    Thread.Sleep(5);
                    CM_UpdateLog("TX -> Read Logs", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(toWrite)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            {//gestisco la risposta dell'USB dopo aver inviato il comando precedentemente comando
                // One reply fills one record; the active phase flag decides which list receives it
                // and which counter advances.
                byte[] eeData = _CmData.USB.GetMsgDataField(); //recupero i dati ricevuti
                if (tPage.ParPage.Logs.IsReadingLog)
                {
                    tPage.ParPage.Logs.RowLogData.Add(eeData);
                    tPage.ParPage.Logs.TotLogCnt++;
                }
                else if (tPage.ParPage.Logs.IsReadingReg)
                {
                    tPage.ParPage.Logs.RowRegData.Add(eeData);
                    tPage.ParPage.Logs.TotRegCnt++;
                }
                bool readLogEnd = (tPage.ParPage.Logs.TotLogCnt >= tPage.ParPage.Logs.MaxLog);
                bool readRegEnd = (tPage.ParPage.Logs.TotRegCnt >= tPage.ParPage.Logs.MaxReg);
                // Switches to registers once logs are done, but only if there are registers to
                // read (MaxReg above 0); the next branch does the same for logs.
                if (readLogEnd && !readRegEnd && tPage.ParPage.Logs.MaxReg > 0)
                {
                    tPage.ParPage.Logs.IsReadingLog = false;
                    tPage.ParPage.Logs.IsReadingReg = true;
                    _CmData.GUI.Pages[tabPageIdx] = tPage;
                }
                else if (readRegEnd && !readLogEnd && tPage.ParPage.Logs.MaxLog > 0)
                {
                    tPage.ParPage.Logs.IsReadingLog = true;
                    tPage.ParPage.Logs.IsReadingReg = false;
                    _CmData.GUI.Pages[tabPageIdx] = tPage;
                }
                else if (readLogEnd & readRegEnd)
                {
                    retVal = true;
                    // Both phases finished: counters go back to 0 so the next log request starts
                    // from record 0, and true reports completion.
                    tPage.ParPage.Logs.TotLogCnt = 0;
                    tPage.ParPage.Logs.TotRegCnt = 0;
                }
                // The modified page is stored back into the page list after every reply.
                _CmData.GUI.Pages[tabPageIdx] = tPage;

                CM_UpdateLog("RX <- OK", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n", null, false);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //fallito il collegamento USB fallito
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                // Clears a lock still held after the failure so the next send is not blocked.
                if (CM_USB_IsLocked()) CM_USB_IfReceivedUnlock();
                retVal = true;
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_DRAW);
            }
            return retVal;
        }

        /// <summary>
        /// Function called when need to update parameter progress bar
        /// </summary>
        /// <returns></returns>
        private static bool CM_UpdateOptimizator()
        {
            bool retVal = true;
            DevicePage tPage = _CmData.GUI.Pages[_CmData.GUI.CurPageIdx];
            // Runs only when slot info has already been read and the current page is neither empty
            // nor a log page.
            if (_CanManager.ResidentSlotInfoList.Count > 0 &&
                tPage.ParPage.Type != GuiManager.TabPageType.TAB_PAGE_NONE &&
                tPage.ParPage.Type != GuiManager.TabPageType.TAB_PAGE_LOG &&
                (tPage.ParPage.Type != GuiManager.TabPageType.TAB_PAGE_PARAMETERS ||
                 tPage.ParPage.Type != GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED))
            {
                // The loop body always breaks, so at most one row is examined per call.
                while (_CmData.GUI.CurParameterRowIdx < tPage.ParPage.Parameters.Count)
                {
                    GuiManager.DeviceParameterInfo row = tPage.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx];
                    // Rows that are unmodified CAN protocol rows or unmodified plain rows are
                    // stepped over; other rows leave the index where it is, and so does a reply
                    // still awaited or a special row whose frames are under way.
                    if (!CM_USB_IsLocked() &&
                        (tPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_NONE ||
                         tPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_SKIP) &&
                        ((row.SpecialParameter == GuiManager.SpecialType.ROW_SPECIAL_CAN_PROTOCOLS &&
                        _CmData.Data.IsCanModified == false) ||
                        (row.SpecialParameter == GuiManager.SpecialType.ROW_SPECIAL_NONE && _CmData.Data.IsParametersModified == false)))
                    { //solo se parametro non speciale o speciale = can protocollo e protocol modified
                        // At the last row the parameters are read again from the device, the
                        // page ends with its row index back at 0 and false is returned.
                        if (_CmData.GUI.CurParameterRowIdx < tPage.ParPage.Parameters.Count - 1)
                            _CmData.GUI.CurParameterRowIdx++;
                        else
                        {
                            _CmData.GUI.Pages = _CmData.PluggedDeviceObject.ReadParameters(_CmData.GUI.Pages, _CanManager);
                            _CmData.GUI.CurParameterRowIdx = 0;
                            retVal = false;
                        }
                    }
                    break;
                }
            }
            else if (tPage.EePage.Type == GuiManager.TabPageType.TAB_PAGE_EEPROM_FLASH &&
                tPage.EePage.Rows.Count > 0 && _CmData.GUI.IsEEpromUpdate == false)
            { //solo se parametro non speciale o speciale = can protocollo e protocol modified
                // A flash EEPROM page with rows and no update in progress also returns false.
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Function called when is need to reset EEData page counter
        /// </summary>
        /// <param name="tabPageIdx"></param>
        private static void EE_CounterReset(int tabPageIdx)
        {
            // The page is copied out, reset and stored back into the list.
            DevicePage temp = _CmData.GUI.Pages[tabPageIdx];
            temp.EePage.Reset();
            _CmData.GUI.Pages[tabPageIdx] = temp;
        }

        /// <summary>
        /// Function for check if retry
        /// </summary>
        private static void CM_Retry2Send()
        {
            CM_UpdateLog("\tRetry n°" + _USB.RetryNum.ToString(), null, null, false);
        }

        /// <summary>
        /// Function called for signal MtBus fail
        /// </summary>
        /// <param name="endOfRetry"></param>
        private static void CM_MtBus_Fail(bool endOfRetry)
        {
            _CmData.USB.Reset();
            // Mirrors the live USB state; clearing the baud flag makes the next failure take the
            // baud search path.
            _CmData.USB.Connected = _USB.IsConnected;
            _CmData.Data.IsSetupBaudRate = false;

            if (endOfRetry) CM_UpdateLog("-- MtBus: Fail, Disconnect/Connect USB cable --\r\n", null, null, false);
            else CM_UpdateLog("-- MtBus: Fail, Change BaudRate --\r\n", null, null, false);
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
        }

        /// <summary>
        /// Function called for reset the Content manager class
        /// (Disconnect by USB, Reset USB,Gui connection interface,Clear actual pages and interface parameters)
        /// </summary>
        private static void CM_Reset()
        {
            CM_ChangeState(ContentManager_State.CM_STATE_IDLE, false);
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            _CmData.USB.Reset();
            _CmData.Data.Reset();
            _CanManager.Reset();
            if (_CmData.GUI.Pages != null) _CmData.GUI.Pages.Clear();
            _GUI.InterfaceId(0, 0, 0, false);
            _GUI.IsUsbConnected(false);
            CM_UpdateLog("\r\n-- USB device disconnected -- \r\n", null, null, false);
        }

        /// <summary>
        /// Function called for change state of Content Manager class
        /// </summary>
        /// <param name="newCmState"></param>
        /// <param name="storeState"></param>
        private static void CM_ChangeState(ContentManager_State newCmState, bool storeState = false)
        {
            // Current state and sub state are captured before the change so they can be stored
            // afterwards.
            ContentManager_SubState tempSubState = _CmData.State.MainSubState;
            ContentManager_State tempState = _CmData.State.MainState;
            _CmData.State.MainState = newCmState;
            // Every main state change also resets the sub state to idle.
            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
            if (storeState)
            {
                CM_StoreState(tempSubState, tempState);
            }
        }

        /// <summary>
        /// Function called for change sub state of Content Manager class
        /// </summary>
        /// <param name="subState"></param>
        private static void CM_ChangeSubState(ContentManager_SubState subState)
        {
            _CmData.State.MainSubState = subState;
        }

        /// <summary>
        /// Function called for setting Content manager state as precedent state
        /// </summary>
        private static void CM_SetStoredState()
        {
            // The main state is restored first because that resets the sub state to idle; the
            // stored sub state is applied after it.
            CM_ChangeState(_CmData.State.PrevMainState, false);
            CM_ChangeSubState(_CmData.State.PrevMainSubState);
        }

        /// <summary>
        /// Function called for storage actual Content manager state
        /// </summary>
        /// <param name="tempSubState"></param>
        /// <param name="tempState"></param>
        private static void CM_StoreState(ContentManager_SubState tempSubState, ContentManager_State tempState)
        {
            CM_StoreMainState(tempState);
            CM_StoreSubState(tempSubState);
            // The auxiliary connection flag is saved with the state.
            _CmData.State.PrevAuxConnection = _CmData.Data.IsAuxConnected;
        }

        /// <summary>
        /// Function called for delete stored Content manager state
        /// </summary>
        private static void CM_DeleteStoredState()
        {
            _CmData.State.PrevMainState = ContentManager_State.CM_STATE_IDLE;
            _CmData.State.PrevMainSubState = ContentManager_SubState.CM_SUBS_IDLE;
            _CmData.State.PrevAuxConnection = false;
        }

        /// <summary>
        /// Function called for storage actual Content manager state(main)
        /// </summary>
        /// <param name="stateToStore"></param>
        private static void CM_StoreMainState(ContentManager_State stateToStore)
        {
            _CmData.State.PrevMainState = stateToStore;
        }

        /// <summary>
        /// Function called for storage actual Content manager sub state(main)
        /// </summary>
        /// <param name="subStateToStore"></param>
        private static void CM_StoreSubState(ContentManager_SubState subStateToStore)
        {
            _CmData.State.PrevMainSubState = subStateToStore;
        }

        /// <summary>
        /// Function called for state change on polling thread 
        /// </summary>
        /// <param name="pollingThState"></param>
        private static void CM_ChangePollingThState(PollingThread_State pollingThState)
        {
            // Keeps the previous polling state before the new one is set.
            _CmData.State.PollingTh_OldState = _CmData.State.PollingTh_State;
            _CmData.State.PollingTh_State = pollingThState;
        }

        /// <summary>
        /// Function called for wait in [msec]
        /// </summary>
        /// <param name="sleepTime"></param>
        private static void CM_Sleep(int sleepTime)
        {
            CM_UpdateLog("-- Wait ", null, " : " + sleepTime + "ms -- \r\n", false);         
            Thread.Sleep(sleepTime);
        }

        /// <summary>
        /// Function called when the main thread loop
        /// </summary>
        private static void CM_WaitAllIstances()
        {
            bool onlyEnabled = true;

            // Polls every 800 ms until both the GUI and USB instances exist; nothing below can run
            // before that.
            while (_GUI == null || _USB == null) 
            {
                Thread.Sleep(800);
            }
            Thread.Sleep(300);
            _USB.EnableRetryTimer(true);
            _GUI.IsUsbConnected(false);

            // Disabled devices are listed too when _IsMSPROG is set.
            if (_IsMSPROG) onlyEnabled = false;
            _CmData.Data.SuportedDevices = _SQL.Query_GetDevices(onlyEnabled);
            //LOAD devices by SORTED DEC.Id Sequence
            int[] id = new int[_CmData.Data.SuportedDevices.Count];
            _CmData.Data.SuportedDevices.Keys.CopyTo(id, 0);
            Array.Sort(id);
            for (int i = 0; i < id.Length; i++)
            {//The Gui.DB index (i) isn't DB.element position
                _GUI.AddSuportedDevice(i, _CmData.Data.SuportedDevices[id[i]].Name);
            }
            Thread.Sleep(400);
            _CmData.DebugLevel = _GUI.DebugLvl;
            CM_UpdateLog("\t-- Waiting for USB connection -- \r\n", null, null, false);    
        }

        /// <summary>
        /// Function PendingActions manager
        /// </summary>
        private static void CM_PendingActions_Manager()
        { //USB check fail for timeout, communication fail
            CM_USB_manager();
            //Running in update patch progress bar.
            if (_UpdatePatchDataInfo.RestartApplication) _GUI_RestartApplication(null, null);
        }

        /// <summary>
        /// Function called for update log in user interface
        /// </summary>
        /// <param name="text">Log first text</param>
        /// <param name="data">Log second text</param>
        /// <param name="other">Info on progressBar</param>
        /// <param name="longProgressBarTime">Blue progress bar time if is true (20 s) else (0.4 s)</param>
        private static void CM_UpdateLog(string text, string data = null, string other = null, bool longProgressBarTime = false)
        {
            StringBuilder logInfoText = new StringBuilder();
            // Below medium debug level an empty text builder and no data are passed, so only the
            // progress bar is driven.
            if (_GUI.DebugLvl >= PartGlobVariableManagment.DebugLvl.MEDIUM_DEBUG_LEVEL)
            {
                StringBuilder logInfoText2 = new StringBuilder();
                StringBuilder logInfoOther = new StringBuilder();

                // The first log row gets no leading line break; every later row starts on a new
                // line.
                if (!_CmData.GUI.IsFirstLogRow) logInfoText.Append("\r\n");
                else _CmData.GUI.IsFirstLogRow = false;
                logInfoText.Append(text);
                if (data != null)
                {
                    logInfoText2.Append("\r\n");
                    logInfoText2.Append("   Data: ");
                    logInfoText2.Append(data);
                }

                if (other != null)
                {
                    logInfoOther.Append(other);
                }

                _GUI.AppendLog(longProgressBarTime, logInfoText, logInfoText2, logInfoOther);
            }
            else _GUI.AppendLog(longProgressBarTime, logInfoText, null, null);
        }

        /// <summary>
        /// Function called for setup baud rate
        /// </summary>
        private static void CM_SetInterfaceBaudRate()
        {
            if (!CM_USB_IsLocked())
            {
                // The current baud rate enum is sent as one byte.
                byte[] txLoopBack = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Interface_SetBaud, (byte)_CmData.Data.DeviceInfos.BaudRate);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                    CM_UpdateLog("TX -> Set Interface " + _CmData.Data.DeviceInfos.BaudRate.ToString() + ". ",
                        MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txLoopBack)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_ACTIVATE_SERIALCOM);

                // With the auxiliary link connected the wait after the baud change is doubled.
                if (!_CmData.Data.IsAuxConnected) CM_Sleep(_Delay_SetupBaudRate);
                else CM_Sleep(_Delay_SetupBaudRate * 2);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //USB fail
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_INTERFCOMUNICATION);

                //Communication issue. Try a new connection.
                if (!_USB.IsConnected)
                {//Check if USB disconnected
                    // After a failure, a cable that is no longer present is handled as a
                    // disconnection.
                    OnUSB_Disconnected(null, null);
                }
            }
        }

        /// <summary>
        /// Function called for activate interface for serial communication
        /// </summary>
        private static void CM_ActivateInterfaceSerialCom()
        {
            if (!CM_USB_IsLocked())
            {
                byte[] txLoopBack = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Interface_EnSerial);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                    CM_UpdateLog("TX -> Interface Enable MtBus comunication.",
                        MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txLoopBack)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_GET_DEV_ID);
                // Same rule as the baud change: the wait is doubled with the auxiliary link.
                if (!_CmData.Data.IsAuxConnected) CM_Sleep(_Delay_EnableInterface);
                else CM_Sleep(_Delay_EnableInterface * 2);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //USB fail
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_INTERFCOMUNICATION);
            }
        }

        /// <summary>
        /// Function called for Boot request
        /// </summary>
        /// <param name="fwUpdateStruct"></param>
        /// <returns></returns>
        private static bool CM_BootRequest(ref FwUpdateStruct fwUpdateStruct)
        {
            byte[] txLoopBack;
            bool retVal = false;

            if (!CM_USB_IsLocked())
            {
                txLoopBack = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_Boot_Request_120);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                    CM_UpdateLog("TX -> Wait for Booting......", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txLoopBack)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                retVal = true;
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //Lock: USB - MtBus - USB send/rec OK. - Attesa risposta da device
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                fwUpdateStruct.Error = true;
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT);
            }
            return retVal;
        }

        /// <summary>
        /// Function called for cleaning flash
        /// </summary>
        /// <param name="fwUpdateStruct"></param>
        /// <returns></returns>
        private static bool CM_CleanFlash(ref FwUpdateStruct fwUpdateStruct)
        {
            byte[] txLoopBack;
            bool retVal = false;
            if (!CM_USB_IsLocked())
            {
                HexFile iCrh = new HexFile();
                // The second device info byte is split into nibbles and each is converted to one
                // character; for example 0x3A gives 3 and 10.
                byte crhId = _CmData.Data.DeviceInfos.DevInfo_Raw[1];
                char crhIdH = (char)(crhId >> 4);
                char crhIdL = (char)(crhId & 0x0F);
                byte crhH = (byte)iCrh.IntToAscii(crhIdH);
                byte crhL = (byte)iCrh.IntToAscii(crhIdL);
                txLoopBack = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_FW_CleanFlash_131, crhH, crhL);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                    CM_UpdateLog("TX -> Send FW ID and clean Flash......", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txLoopBack)).ToString(), null, false);
                    // Pause after sending, before the flash clear reply is polled.
                    Thread.Sleep(400);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                retVal = true;
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //Lock: USB - MtBus - USB send/rec OK. - Attesa risposta da device
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                fwUpdateStruct.Error = true;
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT);
            }
            return retVal;
        }

        /// <summary>
        /// Function called for manage firmware update
        /// </summary>
        /// <param name="fwUpdateStruct"></param>
        /// <returns></returns>
        private static bool CM_ManageFWUpdate(ref FwUpdateStruct fwUpdateStruct)
        {
            byte[] txLoopBack;
            bool retVal = false;

            if (!CM_USB_IsLocked())
            {
                #region Send command data
                txLoopBack = CM_ManageFwPacket(ref fwUpdateStruct);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                }
                #endregion
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                retVal = true;

                // Only the final boot packet returns a CRC result; first data byte 1 means OK, any
                // other value marks an error.
                if (fwUpdateStruct.IsEndOfBoot) //Check CRC
                {
                    byte[] eeData = _CmData.USB.GetMsgDataField();
                    if (eeData[0] == 1) CM_UpdateLog("CRC - OK.\r\n", null, null, false);
                    else
                    {
                        CM_UpdateLog("CRC - FAIL!!!.\r\n", null, null, false);
                        fwUpdateStruct.Error = true;
                    }
                }
                // The USB state is reset after each accepted packet reply so the next packet can
                // be sent.
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //Lock: USB - MtBus - USB send/rec OK. - Attesa risposta da device
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                fwUpdateStruct.Error = true;
                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT);
            }
            return retVal;
        }

        /// <summary>
        /// Function called for get device identification
        /// </summary>
        /// <param name="isPollingRequest">True when called by the polling check</param>
        /// <returns></returns>
        private static bool CM_GetDevId(bool isPollingRequest = false)
        {
            bool retVal = false;
            if (!CM_USB_IsLocked())
            { //MtBus
                byte[] txLoopBack = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_GetID);
                if (CM_USB_SendAndLock(txLoopBack))
                {
                    if (!isPollingRequest)
                        CM_UpdateLog("TX -> Device identification", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txLoopBack)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            { //Unlock: USB - MtBus - OperationCode OK -DataToRead
                // Any reply proves the baud rate works; the failure branch below relies on this
                // flag.
                _CmData.Data.IsSetupBaudRate = true;
                byte[] eeData = _CmData.USB.GetMsgDataField();
                _CmData.Data.DeviceInfos.DevInfo_Raw = (byte[])eeData.Clone();
                if (!isPollingRequest)
                {
                    CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
                    // A 4-byte reply is a normal device ID, a 2-byte reply means the device is in
                    // boot mode, and any other length resets and fails.
                    if (_CmData.Data.DeviceInfos.DevInfo_Raw.Length == 4)
                    {
                        if (CM_RecognizeDevice(_CmData.Data.DeviceInfos.DevInfo_Raw))
                        {
                            retVal = true;
                            _CmData.Data.IsAuxConnected = false; //reset Aux protocol if is connect
                            _CmData.State.CurrentDevInfo_Raw = (byte[])_CmData.Data.DeviceInfos.DevInfo_Raw.Clone();
                            if (!isPollingRequest) _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_OK_CONNECTED);
                        }
                        else _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_WARNING_UNKNOW_DEVICE);
                        _CmData.Data.DeviceInfos.TotRetry = 0;
                    }
                    else if (_CmData.Data.DeviceInfos.DevInfo_Raw.Length == 2) //Manually set CRH protocol.
                    {
                        // In boot mode the connection goes straight to firmware update with fresh
                        // update data.
                        _CmData.Data.DeviceInfos.IsBootModeSync = true;
                        _FwUpdateData = new ContentManager.FwUpdateStruct();
                        CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTED); //disable connection extra try
                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_FWUPDATE_GO);
                    }
                    else
                    {
                        // CM_Reset sets idle, so the fail state is set after it.
                        CM_Reset();
                        CM_ChangeState(ContentManager_State.CM_STATE_FAIL);
                        _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_INTERFCOMUNICATION);
                    }
                }
                else retVal = true;
            }
            else if (_CmData.PendingActions.USB_Fail)
            { //Lock: USB - MtBus - USB send/rec OK. - Attesa risposta da device
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                if (!isPollingRequest)
                {
                    if (_GUI.AutomaticConnection)
                    { //===############### AUTOMATIC CONNECTION ##################===
                        if (!_CmData.Data.IsSetupBaudRate)
                        {
                            // Without a confirmed baud rate, each failure steps one rate down;
                            // reaching NONE ends one full sweep.
                            _CmData.Data.DeviceInfos.BaudRate--;
                            if (_CmData.Data.DeviceInfos.BaudRate == MtBusCmd.MtBusBaudRate.MTB_BAUD_NONE)
                            { //Fine ciclio per trovare baud rate: prova incremento/riprova
                                _CmData.Data.DeviceInfos.TotRetry++;
                                if (_CmData.Data.DeviceInfos.TotRetry >= _MaxAutoconnectionRetry)
                                {
                                    CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING);
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_DEV_NOTRECOG);
                                    CM_MtBus_Fail(true);
                                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_WARNING_UNKNOW_DEVICE);
                                }
                                else
                                {
                                    CM_UpdateLog("\r\n-- RESTART n° " + _CmData.Data.DeviceInfos.TotRetry + " --\r\n",
                                        null, null, false);
                                    // A new sweep restarts from 1200 until _MaxAutoconnectionRetry
                                    // sweeps have failed.
                                    _CmData.Data.DeviceInfos.BaudRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_1200;
                                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_SET_BAUDRATE);
                                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_DEVICE_SEARCHING);
                                }
                            }
                            else
                            {
                                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_SET_BAUDRATE);
                                CM_MtBus_Fail(false);
                            }
                        }
                        else
                        {
                            // The baud rate had worked before, so the flag is cleared and
                            // connecting starts again.
                            _CmData.Data.IsSetupBaudRate = false;
                            CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING);
                        }
                    }
                    else
                    { //===############### MANUAL CONNECTION ##################===
                        _CmData.Data.DeviceInfos.RetryCnt++;
                        // The third failed manual attempt (count above 2) switches to automatic
                        // connection and resets the counter.
                        if (_CmData.Data.DeviceInfos.RetryCnt > 2)
                        { //Escalation: manual connection fail, retry in automatic mode,
                            CM_UpdateLog("-- Manual connection fail, force to automatic --\r\n", null, null, false);
                            _CmData.Data.DeviceInfos.RetryCnt = 0;
                            _GUI.ForceAutomaticConnection();
                        }
                        CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE); //Reset timeout servizio
                        CM_MtBus_Fail(true);
                    }
                }
                else
                { //===############### Lost device connection ##################===
                    // Polling failures are only logged; no state change is made here.
                    CM_UpdateLog("-- Lost device connection Retry --\r\n", null, null, false);
                }
            }
            return retVal;
        }
        #endregion
    }
}
