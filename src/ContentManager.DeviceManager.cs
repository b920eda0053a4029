/*
 * Builds the device object for the plugged unit and then drives the step-by-step USB reads that
 * fill its GUI pages. The factory methods pick a device class from the name and raw info bytes
 * already held in _CmData.Data.DeviceInfos, store it in _CmData.PluggedDeviceObject, copy its
 * pages into _CmData.GUI.Pages and subscribe to its MsgToGui event. The other methods then work on
 * those pages by index. Reading is a polled handshake: each call either sends one request and
 * locks the USB link, or takes an arrived reply, unlocks, stores the data and advances shared
 * counters, returning true once the page is done or the link failed. Shared state includes
 * _CmData.GUI.CurParameterRowIdx, _Temp_Gui_ParIndexCnt, each page's EePage.RowCount and
 * IsSpecialManaging, and _CmData.Data.InterfaceReconnect_Step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Data.SQLite;
namespace PRG007_V3
{
    static partial class ContentManager
    {
        #region Device Manager

        /// <summary>
        /// Returns true only when _CmData.GUI.Pages is non-null after the branches run, and only
        /// then hooks the device's MsgToGui event. Name tests come first and the raw[1] tests for
        /// 108, 109 and 110 come after them, so a matching name wins even when raw[1] would also
        /// match.
        /// </summary>
        private static bool CM_DeviceFactory()
        {
            bool ret = false;

            // Retries are set back to 2 with period 10 on every call, so the 5 and 7 that one
            // BLE42 branch sets do not carry over to a device built by a later call.
            _USB.setMaxRetry(2).setRetryPeriod(10);

            //Gui
            _CmData.GUI.Reset();

            // get archive
            Dictionary<int, SqlLiteManager.DeviceRowMetaData> tempDeviceParameter;
            // With an empty name no parameter query runs and every constructor gets null; since no
            // name branch can match "", selection then falls through to the raw[1] tests.
            if (_CmData.Data.DeviceInfos.Name != "")
                tempDeviceParameter = _SQL.Query_GetDeviceParameters(_CmData.Data.DeviceInfos.DevInfo_Raw[1]);// new object with
            else
                tempDeviceParameter = null;

            if (_CmData.Data.DeviceInfos.Name == "HPA EVO")
            {
                #region HPA EVO PROTOCOL
                // Only raw[2] equal to 1 gives HPA_Evo; any other value gives HPA_Evo_NoUS, and
                // the name gets " NoUS" appended, so "HPA EVO" becomes "HPA EVO NoUS".
                if (_CmData.Data.DeviceInfos.DevInfo_Raw[2] == 1)
                {
                    Device.HPA_Evo tempDevice = new Device.HPA_Evo(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, _CmData.Data.DeviceInfos.DevInfo_Raw);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                else // devo creare oggetto HPA_Evo con USI diverso
                {
                    Device.HPA_Evo_NoUS tempDevice = new Device.HPA_Evo_NoUS(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, _CmData.Data.DeviceInfos.DevInfo_Raw);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                    _CmData.Data.DeviceInfos.Name += " NoUS";
                }
                // The label is updated after the suffix is added, so it shows the final name.
                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "BLE42")
            {
                #region BLE42
                // The BLE42 class and its two flags depend on DevInfo_Raw[2] and the TELDAVIA_LAB
                // / TELDAVIA_LAYER switches. Only the branch where the value is 46 and the layer
                // is off raises the USB retries.
                if ((_CmData.Data.DeviceInfos.DevInfo_Raw[2] == 46) && !TELDAVIA_LAYER)
                {
                    Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, false, true);
                    _USB.setMaxRetry(5).setRetryPeriod(7);

                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                else
                {
                    // Reached when raw[2] is not 46 or the layer switch is on. Lab on and layer
                    // off gives BLE42(false, false); lab and layer both on give
                    // BLE42_TELDAVIA(true, false); lab off gives BLE42(true, false). For example
                    // raw[2] = 46 with layer on and lab off lands in the last case.
                    if(TELDAVIA_LAB && !TELDAVIA_LAYER)
                    {
                        Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, false, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                    else if(TELDAVIA_LAB && TELDAVIA_LAYER)
                    {
                        Devices.BLE42_TELDAVIA tempDevice = new Devices.BLE42_TELDAVIA(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, true, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                    else
                    {
                        Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, true, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                }

                // modificare label production
                try
                {
                    // The pause between Send and Read gives the device time to answer before the
                    // reply is fetched; the reply then renames the device.
                    _USB.Send(MtBusCmd.GetCommand(new byte[] { 0x14 }));
                    System.Threading.Thread.Sleep(50);
                    byte[] _prodData = _USB.Read();
                    if (_prodData != null && _prodData.Length > 6)
                    {
                        // Byte 4 of the reply must equal the command byte just sent, otherwise the
                        // name stays "BLE42".
                        if (_prodData[4] == 0x14)
                        {
                            // Bytes 10 down to 5 are printed as two uppercase hex digits each,
                            // highest index first. For example bytes 5 to 10 holding 01 02 03 04
                            // 05 06 give "060504030201" and the name "BLE42 060504030201".
                            string str = _prodData[0x0A].ToString("X2") + _prodData[0x09].ToString("X2") +
                                         _prodData[0x08].ToString("X2") + _prodData[0x07].ToString("X2") +
                                         _prodData[0x06].ToString("X2") + _prodData[0x05].ToString("X2");

                            _CmData.Data.DeviceInfos.Name = "BLE42 " + str;
                            _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");
                        }
                    }
                }
                catch (Exception ex)
                {
                }
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "M8299")
            {
                #region M8299
                Devices.M8299 tempDevice = new Devices.M8299(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "Easy CAN")
            {
                #region Easy CAN
                // The variant comes from the auxiliary module id rather than the raw info bytes:
                // 31 gives PLIP, 47 gives SLI and any other value gives the CAN class.
                if (_CmData.Data.AuxInfos.ModuleId == 31)
                {
                    Devices.EasyCan_PLIP tempDevice = new Devices.EasyCan_PLIP(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                else if (_CmData.Data.AuxInfos.ModuleId == 47) // SLI
                {
                    Devices.EasyCan_SLI tempDevice = new Devices.EasyCan_SLI(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                else
                {
                    Devices.EasyCan_CAN tempDevice = new Devices.EasyCan_CAN(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "HPA 3")
            {
                #region HPA 3
                Devices.HPA3 tempDevice = new Devices.HPA3(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "M327/325")
            {
                #region M325/27
                // Both bytes must match for M327: raw[2] = 2 with raw[3] = 30 gives M327, while 2
                // with 27, or 3 with 30, gives M325. The name is replaced outright, not appended,
                // and DeviceRevision becomes 0 or 1.
                if ((_CmData.Data.DeviceInfos.DevInfo_Raw[2] == 2) && (_CmData.Data.DeviceInfos.DevInfo_Raw[3] >= 28))
                {
                    Devices.M327 tempDevice = new Devices.M327(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                    _CmData.Data.DeviceInfos.Name = "M327";
                    _CmData.Data.DeviceInfos.DeviceRevision = 0;
                }
                else
                {
                    Devices.M325 tempDevice = new Devices.M325(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                    _CmData.Data.DeviceInfos.Name = "M325";
                    _CmData.Data.DeviceInfos.DeviceRevision = 1;
                }

                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "ActivePark")
            {
                #region Active Park
                // The major byte decides, whatever the minor byte. For example, raw[2] = 2 with
                // raw[3] = 40 stays ActivePark 14, and raw[2] = 3 goes to ActiveParkPlus.
                if (_CmData.Data.DeviceInfos.DevInfo_Raw[2] <= 2)   // if major version < 3
                {
                    Devices.ActivePark14 tempDevice = new Devices.ActivePark14(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                    // The appended suffix makes the label read "ActivePark 14" or "ActivePark Plus
                    // 2009".
                    _CmData.Data.DeviceInfos.Name += " 14";
                    _CmData.Data.DeviceInfos.DeviceRevision = 0;
                }
                else
                {
                    Devices.ActiveParkPlus tempDevice = new Devices.ActiveParkPlus(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                    _CmData.Data.DeviceInfos.Name += " Plus 2009";
                    _CmData.Data.DeviceInfos.DeviceRevision = 1;
                }

                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");
                #endregion
            }
            else if (_CmData.Data.DeviceInfos.Name == "Test_Cap461")
            {
                #region test CAP461
                Devices.Test_Cap461 tempDevice = new Devices.Test_Cap461(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL);
                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();
                #endregion
            }
            #region Manage New Devices

            else if (_CmData.Data.DeviceInfos.DevInfo_Raw[1] == 108)
            {
                // These three branches run only when no name matched; raw[1] alone picks the
                // class, and each constructor also receives the whole raw info array.
                Device.EasyCan_EVO_PSA tempDevice = new Device.EasyCan_EVO_PSA(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, _CmData.Data.DeviceInfos.DevInfo_Raw);

                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();

            }
            else if (_CmData.Data.DeviceInfos.DevInfo_Raw[1] == 109)
            {
                Device.EasyCan_EVO_CAN tempDevice = new Device.EasyCan_EVO_CAN(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, _CmData.Data.DeviceInfos.DevInfo_Raw);

                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();
                // modificare label production
                try
                {
                    // After the pages are set, a one-byte command is sent and, 50 ms later, a
                    // reply of at least 9 bytes gives bytes 6, 7 and 8 in decimal: 1, 4 and 12
                    // give "BLE:1.4.12". That text goes in the label's third argument; the device
                    // name is left unchanged. If the exchange throws, the catch discards it and
                    // the label stays as it was.
                    _USB.Send(MtBusCmd.GetCommand(new byte[] { 0x28 }));
                    System.Threading.Thread.Sleep(50);
                    byte[] _prodData = _USB.Read();
                    if (_prodData != null && _prodData.Length >= 9)
                    {
                        string str = "BLE:" + _prodData[6].ToString() + "." + _prodData[7].ToString() + "." + _prodData[8].ToString();

                        _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, str);

                    }
                }
                catch (Exception ex)
                {
                }
            }
            else if (_CmData.Data.DeviceInfos.DevInfo_Raw[1] == 110)
            {
                Devices.DEFCOM tempDevice = new Devices.DEFCOM(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, _CmData.Data.DeviceInfos.DevInfo_Raw);
                _CmData.PluggedDeviceObject = tempDevice;
                _CmData.GUI.Pages = tempDevice.GetPages();

                // The suffix comes from the DEFCOM object itself and is appended before the label
                // update.
                _CmData.Data.DeviceInfos.Name += tempDevice.getAppendDeviceName();
                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");
            }

            #endregion
            else
            {
                // An unmatched device only gets a warning here; execution continues to the Pages
                // check below.
                _GUI.ShowMessageBox("Device not implemented on FACTORY method", "Unknow device type", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // On success a handler is added to the object created in this call, so GUI messages
            // from that device reach PluggedDeviceObject_MsgToGui.
            if (_CmData.GUI.Pages != null)
            {
                ret = true;
                _CmData.PluggedDeviceObject.MsgToGui += new EventHandler<PRG007_V3.Devices.MessageFromDevice>(PluggedDeviceObject_MsgToGui);
            }
            return ret;
        }

        /// <summary>
        /// Variant factory that recognises only the BLE42 name, with the same class and flag choice
        /// as CM_DeviceFactory. It sends no production query over USB and updates the label with
        /// the name as it stands. Any other name shows a warning and ends the process with exit
        /// code 9, so the Pages check below is reached only for BLE42.
        /// </summary>
        private static bool CM_DeviceFactory_TELDAVIA()
        {
            bool ret = false;

            _USB.setMaxRetry(2).setRetryPeriod(10);

            //Gui
            _CmData.GUI.Reset();

            // get archive
            Dictionary<int, SqlLiteManager.DeviceRowMetaData> tempDeviceParameter;
            if (_CmData.Data.DeviceInfos.Name != "")
                tempDeviceParameter = _SQL.Query_GetDeviceParameters(_CmData.Data.DeviceInfos.DevInfo_Raw[1]);// new object with
            else
                tempDeviceParameter = null;

            if (_CmData.Data.DeviceInfos.Name == "BLE42")
            {
                #region BLE42
                if ((_CmData.Data.DeviceInfos.DevInfo_Raw[2] == 46) && !TELDAVIA_LAYER)
                {
                    Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, false, true);
                    _USB.setMaxRetry(5).setRetryPeriod(7);

                    _CmData.PluggedDeviceObject = tempDevice;
                    _CmData.GUI.Pages = tempDevice.GetPages();
                }
                else
                {
                    if (TELDAVIA_LAB && !TELDAVIA_LAYER)
                    {
                        Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, false, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                    else if (TELDAVIA_LAB && TELDAVIA_LAYER)
                    {
                        Devices.BLE42_TELDAVIA tempDevice = new Devices.BLE42_TELDAVIA(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, true, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                    else
                    {
                        Devices.BLE42 tempDevice = new Devices.BLE42(tempDeviceParameter, _MAX_PARAMETERS_PER_PANEL, true, false);
                        _CmData.PluggedDeviceObject = tempDevice;
                        _CmData.GUI.Pages = tempDevice.GetPages();
                    }
                }

                // modificare label production
                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.Name, _CmData.Data.DeviceInfos.DevInfo_Raw, "");

                #endregion
            }
            else
            {
                _GUI.ShowMessageBox("Device not implemented on FACTORY method", "Unknow device type", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Environment.Exit(9);
            }

            if (_CmData.GUI.Pages != null)
            {
                ret = true;
                _CmData.PluggedDeviceObject.MsgToGui += new EventHandler<PRG007_V3.Devices.MessageFromDevice>(PluggedDeviceObject_MsgToGui);
            }
            return ret;
        }
        #endregion

        #region Gui Manager
        /// <summary>
        /// Advances the interface reconnect sequence by one step per call and returns true only
        /// when the sequence completes. A free link sends the command for the current step; an
        /// arrived reply advances the step, with step 2 jumping to 6. Trace from 0: send step 0,
        /// reply makes it 1; send step 1, reply makes it 2 then 6; send step 6, reply makes it 7,
        /// which reports success, sets IsAuxConnected, resets the step to 0 and returns true.
        /// </summary>
        private static bool CM_InterfaceReconnect(DevicePage page)
        {
            bool ret = false;
            string msg = "";

            //Io li attivi e mi riconnetto
            if (_CmData.USB.Connected && (CM_USB_IsLocked() == false))
            {
                byte[] buffOut = CM_CAN_ModuleConnecting(page, ref msg, _CmData.Data.InterfaceReconnect_Step);
                // When SendAndLock fails nothing is logged and the step is not advanced, so the
                // next call with a free link builds the same step's command again.
                if (CM_USB_SendAndLock(buffOut)) CM_UpdateLog("TX -> " + msg, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(buffOut)).ToString(), null, false);
            }
            else if (CM_USB_IfReceivedUnlock())
            {
                _CmData.Data.InterfaceReconnect_Step++;
                if (_CmData.Data.InterfaceReconnect_Step == 2)
                {
                    _CmData.Data.InterfaceReconnect_Step = 6;
                }
                else if (_CmData.Data.InterfaceReconnect_Step == 7)
                {
                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_INTERFACE_OK, null);
                    _CmData.Data.InterfaceReconnect_Step = 0;
                    _CmData.Data.IsAuxConnected = true;
                    ret = true;
                }
                // The reply is logged after the step change, for every reply including the final
                // one.
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, false);
            }
            else if (_CmData.PendingActions.USB_Fail)
            {
                // On a USB failure the link is reset, a clear-all action is queued and CM_USB_Fail
                // runs; the step counter is left as it was and the method returns false.
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                CM_USB_Fail();
            }
            else if (!_CmData.USB.Connected)
            {
                _GUI.IsUsbConnected(false);
            }

            return ret;
        }
        #endregion

        /// <summary>
        /// Starts or continues reading the data behind one page and returns true when that page's
        /// reading is finished. EEPROM pages are read only at debug level CM_DEBUG_1 or above;
        /// below that they count as done at once. If the auxiliary interface is connected, a
        /// connect-click action is queued and the state moves to device connecting instead of
        /// reading, returning false. Page types not listed here return false.
        /// </summary>
        private static bool CM_ManageGetDeviceData(int tabPageIdx)
        {
            bool ret = false;

            if (_CmData.GUI.Pages[tabPageIdx].EePage.Type == GuiManager.TabPageType.TAB_PAGE_EEPROM_FLASH)
            {
                if (_CmData.DebugLevel >= ContentManager_DebugLevel.CM_DEBUG_1)
                {
                    if (_CmData.Data.IsAuxConnected)
                    // Disconnect Interface first
                    {
                        _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_ConnectClickEvent);
                        CM_ChangeState(ContentManager_State.CM_STATE_DEVICE_CONNECTING, true);
                    }
                    else
                    {
                        ret = CM_DeviceData_GetEEprom(tabPageIdx);
                    }
                }
                else
                {
                    ret = true;
                }
            }
            else if (_CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_PLIP ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_CAN ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
            {
                if (_CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                    ret = CM_DeviceData_GetLog(tabPageIdx);
                else
                    ret = CM_DeviceData_GetParameters(tabPageIdx);

                if (ret)
                {
                    // The row index is set back to 0 whatever path ended the read, including the
                    // USB failure path that does not reset it, before the device object rebuilds
                    // the whole Pages list from the values read.
                    _CmData.GUI.CurParameterRowIdx = 0;

                    _CmData.GUI.Pages = _CmData.PluggedDeviceObject.ReadParameters(_CmData.GUI.Pages, _CanManager);
                }
            }
            return ret;
        }

        /// <summary>
        /// Draws a page for the first time and returns true for EEPROM, parameter and log pages;
        /// other page types return false. The guard compares _CmData.GUI.CurPageIdx with the page
        /// count, and when it is at or past the count nothing is drawn and true is returned.
        /// </summary>
        private static bool CM_ManagerSetGuiPages(int tabPageIdx)
        {
            bool ret = false;
            if (_CmData.GUI.CurPageIdx < _CmData.GUI.Pages.Count)
            {
                if (_CmData.GUI.Pages[tabPageIdx].EePage.Type == GuiManager.TabPageType.TAB_PAGE_EEPROM_FLASH)
                {
                    // An EEPROM page with no rows read is not drawn but still returns true.
                    if (_CmData.GUI.Pages[tabPageIdx].EePage.Rows.Count > 0)
                    {
                        _GUI.DesignPages(tabPageIdx, _CmData.GUI.Pages[tabPageIdx].EePage);
                        EE_CounterReset(tabPageIdx);

                        // Disconnect Manual Function
                        if (_CmData.DebugLevel >= ContentManager_DebugLevel.CM_DEBUG_1)
                        {
                            if (_CmData.State.PrevAuxConnection)
                                // has been pushed disconnect buton
                            {
                                // Starting the reconnect state with step 0 makes
                                // CM_InterfaceReconnect begin from its first command.
                                CM_ChangeState(ContentManager_State.CM_STATE_INTERFACE_RECONNECTING, true);
                                _CmData.Data.InterfaceReconnect_Step = 0;
                            }
                            else
                                CM_DeleteStoredState();
                        }
                    }
                    ret = true;
                }
                else if (_CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS ||
                         _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED ||
                         _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_PLIP ||
                         _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_CAN)
                {
                    _GUI.DesignPages(tabPageIdx, _CmData.GUI.Pages[tabPageIdx].ParPage);
                    ret = true;
                }
                else if (_CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                {
                    _GUI.DesignPages(tabPageIdx, _CmData.GUI.Pages[tabPageIdx].ParPage);
                    ret = true;
                }
            }
            else
            {
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Refreshes an already drawn page. EEPROM pages redraw only in debug mode with
        /// IsEEpromUpdate set, and parameter or log pages only when IsParameterToUpdate is set;
        /// both still return true without a redraw, and other types return false.
        /// </summary>
        private static bool CM_ManagerUpdateGuiPages(int tabPageIdx)
        {
            bool ret = false;
            if (_CmData.GUI.Pages[tabPageIdx].EePage.Type == GuiManager.TabPageType.TAB_PAGE_EEPROM_FLASH)
            {
                if ((_CmData.DebugLevel >= ContentManager_DebugLevel.CM_DEBUG_1) && _CmData.GUI.IsEEpromUpdate)
                {
                    _GUI.UpdatePages(tabPageIdx, _CmData.GUI.Pages[tabPageIdx].EePage);
                    EE_CounterReset(tabPageIdx);
                }
                ret = true;
            }
            else if (_CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_CAN ||
                     _CmData.GUI.Pages[tabPageIdx].ParPage.Type == GuiManager.TabPageType.TAB_PAGE_PARAM_AND_PLIP)
            {
                if (_CmData.GUI.IsParameterToUpdate)
                    _GUI.UpdatePages(tabPageIdx, _CmData.GUI.Pages[tabPageIdx].ParPage);
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// Reads an EEPROM page one row per request and reply pair. RowCount serves as the index of
        /// the next row to request, so the byte offset is RowCount times RowSize: with RowSize 16
        /// and RowCount 3 the request asks for 16 bytes starting at 48. RowCount is raised as soon
        /// as the request is sent, not when its reply arrives.
        /// </summary>
        private static bool CM_DeviceData_GetEEprom(int tabPageIdx)
        {
            bool ret = false;
            if (!CM_USB_IsLocked())
            {
                DevicePage tempPage = _CmData.GUI.Pages[tabPageIdx];

                int rowCnt = tempPage.EePage.RowCount;
                int start = (rowCnt * tempPage.EePage.RowSize);

                MtBusCmd.MtBusCommands cmd = tempPage.Commands.ReadPage;

                byte[] buffOut = MtBusCmd.GetCommand(cmd, tempPage.EePage.RowSize, start);
                if (CM_USB_SendAndLock(buffOut))
                {
                    Thread.Sleep(5);
                    tempPage.EePage.RowCount++;

                    // The changed page is stored back into the list at the same index so the new
                    // RowCount is kept for the next call.
                    _CmData.GUI.Pages[tabPageIdx] = tempPage;
                    CM_UpdateLog("TX -> Read EEprom row " + rowCnt.ToString() + " ", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(buffOut)).ToString(), null, false);
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            {
                byte[] buffIn = _CmData.USB.GetMsgDataField();

                // Each reply's data field is appended as the next row, in the order replies
                // arrive.
                _CmData.GUI.Pages[tabPageIdx].EePage.Rows.Add(buffIn);
                CM_UpdateLog("RX <- Read EEprom row", MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n", null, false);

                // The two conditions differ only in the page index test, so together they set ret
                // whenever IsEELimit is true; reading ends when the page reports its limit.
                if ((_CmData.GUI.Pages[tabPageIdx].EePage.IsEELimit && tabPageIdx < _CmData.GUI.Pages.Count - 1))
                {
                    ret = true;
                }
                else if ((_CmData.GUI.Pages[tabPageIdx].EePage.IsEELimit && (tabPageIdx >= _CmData.GUI.Pages.Count - 1)))
                {
                    ret = true;
                }

                if (ret)
                {
                    EE_CounterReset(tabPageIdx);
                    CM_UpdateLog("------ End EEprom Reading -- \r\n", null, null, false);
                }
            }
            else if (_CmData.PendingActions.USB_Fail)
            {
                // On a USB failure the link is reset, a clear-all action is queued, the row
                // counter is reset, a held lock is released, true is returned and the sub-state
                // becomes CM_SUBS_DRAW.
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                EE_CounterReset(tabPageIdx);
                if (CM_USB_IsLocked()) CM_USB_IfReceivedUnlock();
                ret = true;
                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_DRAW);
            }
            return ret;
        }

        /// <summary>
        /// Reads a parameter page one row per request and reply pair, using
        /// _CmData.GUI.CurParameterRowIdx as the current row. A null or empty parameter list counts
        /// as done at once. _Temp_Gui_ParIndexCnt numbers only normal rows in the log and is set
        /// back to 0 whenever the method returns true.
        /// </summary>
        private static bool CM_DeviceData_GetParameters(int tabPageIdx)
        {
            bool ret = false;
            byte[] buffOut;
            string strMsg = "";

            if (!CM_USB_IsLocked())
            {
                if (_CmData.GUI.Pages[tabPageIdx].ParPage.Parameters != null &&
                    _CmData.GUI.Pages[tabPageIdx].ParPage.Parameters.Count > 0)
                {
                    // The start line is logged only before the first normal row is sent.
                    if (_Temp_Gui_ParIndexCnt == 0)
                        CM_UpdateLog("------ Start Parameters Reading -- \r\n", null, null, false);

                    DevicePage tempPage = _CmData.GUI.Pages[tabPageIdx];
                    GuiManager.DeviceParameterInfo tempRow = tempPage.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx];

                    MtBusCmd.MtBusCommands cmd = tempPage.Commands.ReadPage;
                    // The special path is taken when the page is not in END state and either the
                    // row is special or the page is already inside a special sequence other than
                    // SKIP. For example a CAN_PROTOCOLS row on a NONE page goes special, a normal
                    // row on a SKIP page goes to the plain read, and any row on an END page goes
                    // to the plain read.
                    if (tempPage.ParPage.IsSpecialManaging != GuiManager.SpecialType.ROW_SPECIAL_END &&
                        (
                        tempRow.SpecialParameter != GuiManager.SpecialType.ROW_SPECIAL_NONE ||
                        (
                        tempPage.ParPage.IsSpecialManaging != GuiManager.SpecialType.ROW_SPECIAL_NONE &&
                        tempPage.ParPage.IsSpecialManaging != GuiManager.SpecialType.ROW_SPECIAL_SKIP
                        )
                        )
                    )
                    {
                        // The start marker is logged only when the sequence is being entered, not
                        // on its later steps.
                        if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_NONE)
                            CM_UpdateLog("\r\n-- Start " + tempRow.SpecialParameter.ToString() + " -- \r\n", null, null, false);

                        buffOut = CM_SpecialParameter_GetData(ref tempPage, tempRow, ref strMsg);
                    }
                    else
                    {
                        // A disabled row is still read; only its log text changes.
                        if (!tempRow.Enabled)
                            strMsg = " - hidden - ";
                        buffOut = MtBusCmd.GetCommand(cmd, tempRow.RealSize, tempRow.Address);
                    }

                    // The page is stored back because CM_SpecialParameter_GetData may have changed
                    // IsSpecialManaging through its ref argument.
                    _CmData.GUI.Pages[tabPageIdx] = tempPage;

                    if (buffOut != null)
                    {
                        if (CM_USB_SendAndLock(buffOut))
                        {
                            Thread.Sleep(5);
                            if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_NONE)
                                CM_UpdateLog("TX -> Read Parameter [" + _Temp_Gui_ParIndexCnt + "] Id: " + tempRow.Id + " " + strMsg, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(buffOut)).ToString(), null, false);
                            else
                                CM_UpdateLog("TX -> " + strMsg, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(buffOut)).ToString(), null, false);

                            // Only normal rows raise the log counter, so the steps of a special
                            // sequence do not use up row numbers.
                            if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_NONE)
                                _Temp_Gui_ParIndexCnt++;
                        }
                        else
                        {
                            // A failed send resets the link and queues a clear-all action; the row
                            // index is not advanced, so the same row is requested again once the
                            // link is free.
                            _CmData.USB.Reset();
                            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                        }
                    }
                    else // se null vuol dire che lo devo saltare
                    {
                        // A null request means the row is skipped: the index moves on at once
                        // without waiting for any reply.
                        CM_UpdateLog("TX -> NULL command - SKIP", null, null, false);
                        _CmData.GUI.CurParameterRowIdx += 1;
                    }

                    // After a sent request the index is unchanged, so this test matters after a
                    // skip; finishing here also returns the page's special state to NONE.
                    if (_CmData.GUI.CurParameterRowIdx >= _CmData.GUI.Pages[tabPageIdx].ParPage.Parameters.Count)
                    {
                        CM_UpdateLog("------ End Parameters Reading -- \r\n", null, null, false);
                        tempPage.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_NONE;
                        _CmData.GUI.CurParameterRowIdx = 0;

                        _CmData.GUI.Pages[tabPageIdx] = tempPage;
                        ret = true;
                    }
                }
                else
                {
                    ret = true;
                }
            }
            else if (CM_USB_IfReceivedUnlock())
            {
                string inputMsg = "";

                byte[] buffIn = _CmData.USB.GetMsgDataField();

                DevicePage tempPage = _CmData.GUI.Pages[tabPageIdx];
                GuiManager.DeviceParameterInfo tempRow = tempPage.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx];

                // The same special test as on the send side but without the END exclusion, so a
                // reply that arrives while the page is in END state still goes to the special
                // reader.
                if (tempRow.SpecialParameter != GuiManager.SpecialType.ROW_SPECIAL_NONE ||
                    (
                     tempPage.ParPage.IsSpecialManaging != GuiManager.SpecialType.ROW_SPECIAL_NONE &&
                     tempPage.ParPage.IsSpecialManaging != GuiManager.SpecialType.ROW_SPECIAL_SKIP
                    )
                   )
                {
                    inputMsg = MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString() + "\r\n ";
                    // The special reader receives the row and page by reference and may change the
                    // page state. The row index advances only when it leaves the page in END or
                    // SKIP; otherwise the index stays so the next send continues the same row's
                    // sequence.
                    inputMsg += CM_SpecialParameter_ReadData(buffIn, ref tempRow, ref tempPage);

                    if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_END ||
                        tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_SKIP)
                    {
                        // The page is stored before and after the index step so the END-to-NONE
                        // reset is kept, while SKIP stays on the page.
                        _CmData.GUI.Pages[tabPageIdx] = tempPage;
                        _CmData.GUI.CurParameterRowIdx++;
                        if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_END)
                            tempPage.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_NONE;
                        _CmData.GUI.Pages[tabPageIdx] = tempPage;
                    }
                }
                else
                {
                    // A normal reply is copied into a new array of the same length as the data
                    // field, and the row is written back into Parameters before the page is
                    // stored.
                    tempRow.Value = new byte[buffIn.Length];
                    Array.Copy(buffIn, tempRow.Value, buffIn.Length);
                    tempPage.ParPage.Parameters[_CmData.GUI.CurParameterRowIdx] = tempRow;

                    _CmData.GUI.Pages[tabPageIdx] = tempPage;

                    inputMsg = MtBusCmd.PrintMsg(_CmData.USB.GetRxMessage()).ToString();
                    _CmData.GUI.CurParameterRowIdx += 1;
                }

                CM_UpdateLog("RX <- OK", inputMsg + "\r\n", null, false);

                Thread.Sleep(5);
                // Reading ends when the index reaches the parameter count; the index goes back to
                // 0 for the next page.
                if (_CmData.GUI.CurParameterRowIdx >= _CmData.GUI.Pages[tabPageIdx].ParPage.Parameters.Count)
                {
                    CM_UpdateLog("------ End Parameters Reading -- \r\n", null, null, false);
                    _CmData.GUI.CurParameterRowIdx = 0;
                    ret = true;
                }
            }
            else if (_CmData.PendingActions.USB_Fail)
            {
                // On a USB failure the link is reset, any held lock is released, a timeout message
                // is shown and true is returned. The caller then resets the row index and runs
                // ReadParameters as if the read had finished.
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                if (CM_USB_IsLocked()) CM_USB_IfReceivedUnlock();
                ret = true;

                _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_ERROR_COMUNICATION_TOUT, null);
            }

            if (ret)
                _Temp_Gui_ParIndexCnt = 0;

            return ret;
        }

        /// <summary>
        /// Builds the request for one step of a special parameter sequence; a null result tells the
        /// caller to skip the row. A page in NONE or SKIP state first takes the row's special type
        /// as its own. CAN protocols with the module active use the CAN manager's step, jumping
        /// from 0 to 2 when the device has no module. Transponder with the module active and
        /// test-mode rows return the page to NONE with no request. PLIP configuration sends a plain
        /// read of the row and stays in that state, so its reply goes to the special reader. Any
        /// other case returns null.
        /// </summary>
        private static byte[] CM_SpecialParameter_GetData(ref DevicePage tempPage,
                            GuiManager.DeviceParameterInfo tempRow, ref string msgToWrite)
        {
            byte[] buffOut = null;

            if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_NONE ||
                tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_SKIP)
            {
                tempPage.ParPage.IsSpecialManaging = tempRow.SpecialParameter;
            }

            if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_CAN_PROTOCOLS &&
                _CmData.Data.DeviceInfos.IsModuleActive)
            {
                if (_CanManager.Step == 0 && !_CmData.PluggedDeviceObject.ExistModule)
                {
                    _CanManager.Step = 2;
                }

                buffOut = CM_CAN_ModuleConnecting(tempPage, ref msgToWrite, _CanManager.Step);
            }
            else if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_CAN_TRANSPONDER &&
                     _CmData.Data.DeviceInfos.IsModuleActive)
            {
                tempPage.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_NONE;
            }
            else if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_TESTMODE_COMMAND)
            {
                tempPage.ParPage.IsSpecialManaging = GuiManager.SpecialType.ROW_SPECIAL_NONE;
                buffOut = null;
            }
            else if (tempPage.ParPage.IsSpecialManaging == GuiManager.SpecialType.ROW_SPECIAL_PLIP_CFG)
            {
                MtBusCmd.MtBusCommands cmd = tempPage.Commands.ReadPage;
                buffOut = MtBusCmd.GetCommand(cmd, tempRow.RealSize, tempRow.Address);
            }
            else
                buffOut = null;

            return buffOut;
        }

    }
}
