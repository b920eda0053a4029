/*
 * Drives the request/reply exchanges with a connected device and its auxiliary module over USB,
 * and builds the CAN protocol slot tables shown by the GUI. Most exchange methods follow one
 * pattern, one phase per call: when the USB link is not locked they build an MtBus command and
 * send it with a lock; once a reply has arrived they unlock and parse it; on a pending USB failure
 * they reset the link. State is shared through the static _CmData, _CanManager and _GUI objects
 * rather than passed between methods. For an external protocol upload, CM_WriteSpecialOperation
 * fills Cmd_ExternProtocolUpdate, and CM_UpdateCanExtern then streams the file line by line from
 * those fields. CM_ReadExternProtocols collects protocol files matching the current device and
 * module, and CM_OverrideObsoleteProtocols merges them into the resident list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using System.Text.RegularExpressions;

using MetaSystemAutoupdater;

using System.ComponentModel;
using System.Timers;

namespace PRG007_V3
{
    static partial class ContentManager
    {
        #region PRIVATE_F_FUNCTIONS


        #region UsbCommunication_functions



        /// <summary>
        /// Returns true only on the call that parses a reply whose module is found in the database
        /// by name. A call that sends the request returns false, and so does any call while the
        /// reply is still pending, so the caller keeps calling until the result settles.
        /// </summary>
        static bool CM_GetAuxId()
        {
            bool Result = false;
            if (!CM_USB_IsLocked())
            {
                // Built and sent only while the link is free; a successful send locks it, so the
                // next calls land in the reply branch.
                byte[] cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_GetAUX);
                if (CM_USB_SendAndLock(cmd))
                {
                    CM_UpdateLog("TX -> Aux identification", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString());
                }
            }

            else if (CM_USB_IfReceivedUnlock())
            {
                // READ AUX
                _CmData.Data.AuxInfos.AuxInfo_Raw = _CmData.USB.GetMsgDataField();

                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");

                // The reply's data field must hold at least five bytes: hardware version, module
                // id, firmware version, CIM status and HPC hardware version, in that order.
                _CmData.Data.AuxInfos.HwVersion = _CmData.Data.AuxInfos.AuxInfo_Raw[0];
                _CmData.Data.AuxInfos.ModuleId = _CmData.Data.AuxInfos.AuxInfo_Raw[1];
                _CmData.Data.AuxInfos.FwVersion = _CmData.Data.AuxInfos.AuxInfo_Raw[2];
                _CmData.Data.AuxInfos.CimStatus = _CmData.Data.AuxInfos.AuxInfo_Raw[3];
                _CmData.Data.AuxInfos.HpcHWVersion = _CmData.Data.AuxInfos.AuxInfo_Raw[4];
                

                // The module id from byte 1 keys the database lookup that supplies speed id, name,
                // flash unlock code and bytes per slot. The last two are used later by the CAN
                // protocol upload.
                SqlLiteManager.ModuleInfo ModInfo = _SQL.Query_GetModuleInfo(_CmData.Data.AuxInfos.ModuleId);
                _CmData.Data.AuxInfos.SpeedId          = ModInfo.SpeedId;
                _CmData.Data.AuxInfos.Name             = ModInfo.Name;
                _CmData.Data.AuxInfos.UnlockFlashCode  = ModInfo.UnlockFlashCode;
                _CmData.Data.AuxInfos.BytePerSlot      = ModInfo.BytePerSlot;
                _GUI.ModuleId(_CmData.Data.AuxInfos.Name, _CmData.Data.AuxInfos.AuxInfo_Raw);

                // A null name means the database has no entry for this module id, so the module is
                // marked inactive and the identification counts as failed.
                if (_CmData.Data.AuxInfos.Name != null) Result = true;
                else
                {
                    Result = false;
                    _CmData.Data.DeviceInfos.IsModuleActive = false;
                }
            }
            


            else if (_CmData.PendingActions.USB_Fail)
            {
                // On a USB failure the link is reset and all pending USB actions are cleared, so
                // the next call starts again from the send phase. The GUI shows "Error" with a
                // three-byte zero array in place of the raw info.
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                _GUI.ModuleId("Error", new byte[3]);
                _CmData.Data.DeviceInfos.IsModuleActive = false;
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Sends the CAN slot setup command using the slot id and second parameter that
        /// CM_WriteSpecialOperation stored in Cmd_ResidentProtocolSetup, and returns true once the
        /// device has replied.
        /// </summary>
        static bool CM_SetupCanResident() 
        {
            bool Result = false;
            if (!CM_USB_IsLocked())
            {
                
                byte[] cmd = MtBusCmd.GetCommand(_CanManager.Cmd_ResidentProtocolSetup.CanSlotSetup, _CanManager.Cmd_ResidentProtocolSetup.SlotId, _CanManager.Cmd_ResidentProtocolSetup.ParB);
                if (CM_USB_SendAndLock(cmd)) CM_UpdateLog("TX -> Setup resident protocol ", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString());
            }

            else if (CM_USB_IfReceivedUnlock())
            {
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
               // Flags the CAN configuration as changed; CM_UpdateCanExtern also treats this flag
               // as a finished state.
               _CmData.Data.IsCanModified = true;
               Result = true;
            }

            else if (_CmData.PendingActions.USB_Fail)
            {
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Step machine for uploading an external protocol file. The steps run NONE, then
        /// UNLOCKFLASH, then UPDATEPROTOCOLS (one file line per round trip), then CHECKCRC, then
        /// SETPROTID. It returns true once Error is set or IsCanModified is true, and that is the
        /// caller's signal to stop calling.
        /// </summary>
        static bool CM_UpdateCanExtern()
        {
            bool retVal = false;
            byte[] cmd = null;
            string msg = "";

            if (!CM_USB_IsLocked())
            {
                // First call only: the flash must be unlocked with the module's code from the
                // database before any data line is accepted.
                if (_CanManager.Cmd_ExternProtocolUpdate.Step == CanProtUpdateSteps.CAN_UPDT_STEP_NONE)
                {
                    _GUI.ServiceMessage(GuiManager.ServiceMsg.SERV_MSG_CAN_EXTERNUPDATE, null);
                    _CanManager.Cmd_ExternProtocolUpdate.Step = CanProtUpdateSteps.CAN_UPDT_STEP_UNLOCKFLASH;
                    msg = "Unlock Flash request ";
                    cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_Can_UnlockFlash_126, _CmData.Data.AuxInfos.UnlockFlashCode);
                    CM_Sleep(800);
                }

                else if (_CanManager.Cmd_ExternProtocolUpdate.Step == CanProtUpdateSteps.CAN_UPDT_STEP_UPDATEPROTOCOLS)
                {
                    if (!_CanManager.Cmd_ExternProtocolUpdate.Error)
                    {
                        // The reader opened by CM_WriteSpecialOperation is consumed one line per
                        // send. After a reply is accepted, the same TxtCript is converted again to
                        // update the CRC.
                        _CanManager.Cmd_ExternProtocolUpdate.TxtCript = _CanManager.Cmd_ExternProtocolUpdate.FileStreamReader.ReadLine();
                        if (_CanManager.Cmd_ExternProtocolUpdate.TxtCript != null)
                        {
                            // A line containing "@SLOT" anywhere marks the start of a new
                            // protocol. No command is sent for it, so the next call simply reads
                            // the following line.
                            bool IsSlotLine = Regex.IsMatch(_CanManager.Cmd_ExternProtocolUpdate.TxtCript, "@SLOT");
                            if (!IsSlotLine)
                            {
                                byte[] hexCrypt = _CanManager.Cmd_ExternProtocolUpdate.HexTools.StringToByte(_CanManager.Cmd_ExternProtocolUpdate.TxtCript, 0);
                                _CanManager.Cmd_ExternProtocolUpdate.CheckEmptyRow = 0;
                                // Sums every byte of the decoded line. A line whose sum equals
                                // 2912 is not sent, and because no reply comes back, TotLine,
                                // TotSlot and the CRC stay where they were for that line.
                                for (int i = 0; i < hexCrypt.Length; i++) _CanManager.Cmd_ExternProtocolUpdate.CheckEmptyRow += hexCrypt[i];

                                if (_CanManager.Cmd_ExternProtocolUpdate.CheckEmptyRow != 2912)
                                {
                                    // The data command carries the current slot and line position
                                    // ahead of the payload. The device must echo this pair in its
                                    // reply.
                                    byte[] Data = new byte[2];
                                    Data[0] = _CanManager.Cmd_ExternProtocolUpdate.TotSlot;
                                    Data[1] = _CanManager.Cmd_ExternProtocolUpdate.TotLine;
                                    cmd = MtBusCmd.GetCommand(_CanManager.Cmd_ExternProtocolUpdate.SendSlotCmd, Data, hexCrypt);
                                }
                            }

                            else if (IsSlotLine)
                            {
                                _CanManager.Cmd_ExternProtocolUpdate.ProtRowCnt = 0;
                                _CanManager.Cmd_ExternProtocolUpdate.ProtCnt += 1;
                                CM_UpdateLog("--- Start new Protocol n° " + _CanManager.Cmd_ExternProtocolUpdate.ProtCnt);
                            }
                        }

                        else
                        {
                            if (!_CanManager.Cmd_ExternProtocolUpdate.Error)
                            {
                                // End of file: the reader is closed and the running CRC
                                // accumulated from every acknowledged line is sent for
                                // verification.
                                _CanManager.Cmd_ExternProtocolUpdate.Step = CanProtUpdateSteps.CAN_UPDT_STEP_CHECKCRC;
                                _CanManager.Cmd_ExternProtocolUpdate.FileStreamReader.Close();

                                msg = "Check CRC ";
                                cmd = MtBusCmd.GetCommand(_CanManager.Cmd_ExternProtocolUpdate.SendFwVerifyCmd, _CanManager.Cmd_ExternProtocolUpdate.Crc);
                            }
                        }
                    }

                    else
                    {
                        // Reached only when Error was already set on entry; the error report text
                        // is overwritten here.
                        _CanManager.Cmd_ExternProtocolUpdate.Error = true;
                        _CanManager.Cmd_ExternProtocolUpdate.ErrorReport = " - TX - Null command \r\n";
                    }
                }

                // A null cmd is possible here, for a slot header, a line with the 2912 sum, or a
                // later step with nothing to send. In those cases the link stays unlocked, so the
                // next call reads or decides again.
                if (cmd != null && CM_USB_SendAndLock(cmd))
                {
                    if (msg != "") CM_UpdateLog("TX -> " + msg, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString(), null, true);
                }
            }
 
             else if (CM_USB_IfReceivedUnlock())
            {
                // Each reply below is read from this data field. The unlock and CRC steps look
                // only at byte 0, where 1 means success.
                byte[] lnResponse = _CmData.USB.GetMsgDataField();
                 if (_CanManager.Cmd_ExternProtocolUpdate.Step == CanProtUpdateSteps.CAN_UPDT_STEP_UNLOCKFLASH)
                {
                    if (lnResponse[0] == 1) 
                    { 
                        _CanManager.Cmd_ExternProtocolUpdate.Step = CanProtUpdateSteps.CAN_UPDT_STEP_UPDATEPROTOCOLS;
                        CM_UpdateLog("RX <- Unlock OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, true);
                    }

                    else 
                    { 
                        _CanManager.Cmd_ExternProtocolUpdate.Error = true;
                        CM_UpdateLog("RX <- Unlock FAIL.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, true);
                    }
                }

                else if (_CanManager.Cmd_ExternProtocolUpdate.Step == CanProtUpdateSteps.CAN_UPDT_STEP_UPDATEPROTOCOLS)
                {
                    lnResponse = _CmData.USB.GetMsgDataField();
                    // The reply must echo TotSlot and TotLine in bytes 0 and 1 and report success
                    // in byte 2; anything else aborts the upload with Error.
                    if (lnResponse[0] == _CanManager.Cmd_ExternProtocolUpdate.TotSlot && lnResponse[1] == _CanManager.Cmd_ExternProtocolUpdate.TotLine && lnResponse[2] == 1)
                    {
                        _CanManager.Cmd_ExternProtocolUpdate.ProtRowCnt++;
                        byte[] hexCrypt = _CanManager.Cmd_ExternProtocolUpdate.HexTools.StringToByte(_CanManager.Cmd_ExternProtocolUpdate.TxtCript, 0);    // 0->mask Only for text protocols
                        UInt16 prevCrc = _CanManager.Cmd_ExternProtocolUpdate.Crc;
                        // The CRC is chained: each acknowledged line is folded into the previous
                        // value, so lines must be acknowledged in file order for the final check
                        // to match.
                        _CanManager.Cmd_ExternProtocolUpdate.Crc = _CanManager.Cmd_ExternProtocolUpdate.HexTools.CRC(hexCrypt, 0, hexCrypt.Length, prevCrc);
                        if (_CanManager.Cmd_ExternProtocolUpdate.TotLine < _CanManager.Cmd_ExternProtocolUpdate.LinePerSlot - 1) _CanManager.Cmd_ExternProtocolUpdate.TotLine++;
                        else
                        {
                            _CanManager.Cmd_ExternProtocolUpdate.TotSlot++;
                            _CanManager.Cmd_ExternProtocolUpdate.TotLine = 0;
                            CM_UpdateLog("Protocol n° " + _CanManager.Cmd_ExternProtocolUpdate.ProtCnt + " Update: Send new Slot n° " + _CanManager.Cmd_ExternProtocolUpdate.TotSlot + "\r\n", null, null, true);
                        }
                    }
                    else
                    {
                        _CanManager.Cmd_ExternProtocolUpdate.Error = true;
                        CM_UpdateLog("RX <- Update protocol FAIL.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n", null, true);
                        CM_UpdateLog("Protocol n° " + _CanManager.Cmd_ExternProtocolUpdate.ProtCnt + "\r\n Slot n° " + _CanManager.Cmd_ExternProtocolUpdate.TotSlot + "\r\n Line n° "+ _CanManager.Cmd_ExternProtocolUpdate.TotLine+"\r\n");
                    }
                }

                else if (_CanManager.Cmd_ExternProtocolUpdate.Step == CanProtUpdateSteps.CAN_UPDT_STEP_CHECKCRC)
                {
                    if (lnResponse[0] == 1)
                    {
                        CM_UpdateLog("RX <- CRC OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                        _CmData.Data.IsCanModified = true;
                        // On success the step moves to SETPROTID. IsCanModified is now true, so
                        // this call returns true.
                        _CanManager.Cmd_ExternProtocolUpdate.Step = CanProtUpdateSteps.CAN_UPDT_STEP_SETPROTID;
                    }

                    else
                    {
                        _CanManager.Cmd_ExternProtocolUpdate.Error = true;
                        CM_UpdateLog("RX <- CRC FAIL.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                    }

                    // Pauses for 500 ms after the CRC verdict, whether it passed or failed.
                    CM_Sleep(500);
               }

                else 
                { 
                    _CanManager.Cmd_ExternProtocolUpdate.Error = true;
                    _CanManager.Cmd_ExternProtocolUpdate.ErrorReport = " - RX - unknow Machine state step n° " + _CanManager.Cmd_ExternProtocolUpdate.Step + "\r\n";
                }
            }

            else if (_CmData.PendingActions.USB_Fail)
            {
                _CmData.USB.Reset();
                _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                CM_UpdateLog("FAIL");
                _CanManager.Cmd_ExternProtocolUpdate.Error = true;
            }

            // Error or IsCanModified ends the sequence. The USB retry period is set back to
            // _USB_RxTimeOut before returning true.
            if (_CanManager.Cmd_ExternProtocolUpdate.Error || _CmData.Data.IsCanModified)
            {
                _USB.UpdateRetryPeriod(_USB_RxTimeOut);
                retVal = true;
            }
            
            return retVal;
        }


        /// <summary>
        /// Sends the given test mode number and returns true when the device acknowledges it. It
        /// also returns true after a USB failure, so a caller waiting on this result moves on
        /// either way. Unlike the other exchanges, the failure branch resets the link but does not
        /// clear the pending USB actions.
        /// </summary>
        static bool CM_SetTestMode(byte testModeNum)
        {
            bool Result = false;
            if (!CM_USB_IsLocked())
            {
                byte[] cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_SetTestMode, testModeNum);
                if (CM_USB_SendAndLock(cmd))
                {
                    CM_UpdateLog("TX -> Set TestMode #" + testModeNum.ToString(), MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString());
                }
            }

            else if (CM_USB_IfReceivedUnlock())
            {
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                Result = true;
            }

            else if (_CmData.PendingActions.USB_Fail)
            {
                _CmData.USB.Reset();
                Result = true;
            }
            return Result;
        }


        /// <summary>
        /// Looks up the device id from devInfo[1] in the database and returns true in both the
        /// known and the unknown case. The unknown case only reports the raw id, version and
        /// subversion to the GUI.
        /// </summary>
        static bool CM_RecognizeDevice(byte[] devInfo)
        {
           bool Result = false;
           bool NonResidentEnabled = true;
           // For _IsELVOVO the lookup excludes non-resident entries.
           if (_IsELVOVO) NonResidentEnabled = false;
           SqlLiteManager.DeviceInfo devDes = _SQL.Query_GetDeviceInfo(devInfo[1], NonResidentEnabled);

           if (devDes.Name != "")
           {
               Result = true;
               _CmData.Data.DeviceInfos.DataBaseName = devDes.Name;
               // A non-zero module id marks the module active. A zero id leaves the flag as it
               // was.
               if(devDes.ModuleId != 0)_CmData.Data.DeviceInfos.IsModuleActive = true;
               //Gui index identification
               for (int i = 0; i < _CmData.Data.SuportedDevices.Count; i++)
               {
                   // Dev_GuiIdx becomes the position of the first supported device whose name
                   // matches. With no match it keeps its previous value.
                   if (_CmData.Data.DeviceInfos.DataBaseName == _CmData.Data.SuportedDevices[i].Name) { _CmData.Data.DeviceInfos.Dev_GuiIdx = i; break; }
               }

                // sw refers to the stored DevInfo_Raw array, so the boot bit is cleared in that
                // stored array itself. The label below is built from the devInfo argument.
                byte[] sw = _CmData.Data.DeviceInfos.DevInfo_Raw;
                _CM_RecognizeState(ref sw);
                _CM_UpdateProductLabel(_CmData.Data.DeviceInfos.DataBaseName, devInfo);
           }

           else if (devDes.Name == "")
           {
               CM_UpdateLog("-- Device not suported by this software -- \r\n");
               // Each byte is formatted as two decimal digits; for example id 7, version 3 and
               // subversion 12 give "07     Ver. 03  SubVer. 12".
               string DevVersion = devInfo[1].ToString("D2") + "     Ver. " + devInfo[2].ToString("D2") + "  SubVer. " + devInfo[3].ToString("D2");
               _GUI.ConnectedProductId(0, 0, DevVersion, "", "N/A");
               
               
               Result = true;
           } 
           return Result;
        }

        
        /// <summary>
        /// Resets IsBootMode, then tests bit 7 of byte 2. Example: 0x83 becomes 0x03 and the device
        /// is flagged as in boot mode, while 0x03 is left unchanged and not flagged.
        /// </summary>
        static bool _CM_RecognizeState(ref byte[] devInfo)
        {
            _CmData.Data.DeviceInfos.IsBootMode = false;
            if ((devInfo[2] & 0x80) > 0) { devInfo[2] = (byte)(devInfo[2] & 0x7F); _CmData.Data.DeviceInfos.IsBootMode = true; } // Boot: HW ver 80~FF
            return _CmData.Data.DeviceInfos.IsBootMode;
        }

        /// <summary>
        /// Stores the device name and pushes the label to the GUI. "_BOOT" is appended to the name
        /// when boot mode was detected, and otherInfo, when not empty, is appended to the version
        /// text after a space.
        /// </summary>
        static void _CM_UpdateProductLabel(string devName ,byte[] devInfo ,string otherInfo = "")
        {
            string Result = null;
            string RomFlag = "";
            _CmData.Data.DeviceInfos.Name = devName;

            //Insert Boot state
            if (_CmData.Data.DeviceInfos.IsBootMode) RomFlag = "_BOOT";
            //Product revision
            if (_CmData.Data.DeviceInfos.Name != "") Result = "Ver. " + devInfo[2].ToString("D2") + "  SubVer. " + devInfo[3].ToString("D2");
            // With TELDAVIA_LAYER set, the version text is built even when the device name is
            // empty, so Result is never null in that case.
            if (TELDAVIA_LAYER) Result = "Ver. " + devInfo[2].ToString("D2") + "  SubVer. " + devInfo[3].ToString("D2");
            //Plip others options
            if (otherInfo != "") Result = Result + " " + otherInfo;      
            _GUI.ConnectedProductId(_CmData.Data.DeviceInfos.Dev_GuiIdx, devInfo[1], _CmData.Data.DeviceInfos.Name + RomFlag, Result, "N/A");
        }

        /// <summary>
        /// Only 1200 and 9600 map to an MtBus baud value. 19200, 38400 and every other rate give
        /// MTB_BAUD_NONE.
        /// </summary>
        static MtBusCmd.MtBusBaudRate CM_BaudRate_IntToBaud(int baudRate)
        {
            MtBusCmd.MtBusBaudRate bpsRate;
            switch (baudRate)
            {
                case 1200:
                    bpsRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_1200;
                    break;
                case 9600:
                    bpsRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_9600;
                    break;
                case 19200:
                    bpsRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_NONE;
                    break;
                case 38400:
                    bpsRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_NONE;
                    break;
                default:
                    bpsRate = MtBusCmd.MtBusBaudRate.MTB_BAUD_NONE;
                    break;
            }
            return bpsRate;
        }

        /// <summary>
        /// Scans the protocol folder for the current device and fills NonResidentSlotInfoList with
        /// the slots whose module id and firmware match the connected auxiliary module. A missing
        /// folder is created and nothing is read on that call.
        /// </summary>
        static void CM_ReadExternProtocols()
        {
            HexFile HexTools = new HexFile();
            byte SlotIdx = 0;
            string folderPath = _ProtocolsPath;
            bool NonResidentEnabled = true;

            if (!Directory.Exists(folderPath))
            {
                Directory.CreateDirectory(folderPath);
            }

            else
            {
                if (_IsELVOVO) NonResidentEnabled = false;
                // The loop indexes this dictionary from 0 to Count-1, so its keys are expected to
                // be consecutive from zero. A missing key throws into the catch below.
                Dictionary<int, SqlLiteManager.DeviceDescriptor> AllDevices = _SQL.Query_GetDevices(NonResidentEnabled);
                int _CurrDevTotSlots = 0;
                string UpdaterMonitorFile = "";

                // Any exception, such as a line too short for Substring or a missing line after a
                // slot's name line, stops the whole scan. The file being read at that moment is
                // shown in a message box.
                try //protects from empty protocol file
                {
                    for (int i = 0; i < AllDevices.Count; i++)
                    {
                        string _DevName = AllDevices[i].Name;

                        if (Equals(_CmData.Data.DeviceInfos.DataBaseName, _DevName))
                        {
                            foreach (string Prot in Directory.GetDirectories(folderPath))
                            {
                                // Strips everything up to the last slash or backslash, leaving the
                                // folder's own name to compare with the device name.
                                string _ProtocolDirName = Regex.Replace(Prot, @".*[\\/]", "");
                                if (Equals(_ProtocolDirName, _DevName))
                                {
                                    // Every file below the device folder, including those in
                                    // subfolders, is treated as a protocol file.
                                    string[] fileArray = System.IO.Directory.GetFiles(Prot, "*", SearchOption.AllDirectories);
                                    for (int j = 0; j < fileArray.Length; j++)
                                    {
                                        byte[] DecriptionByte;
                                        GuiManager.CanSlotInfo _TmpSlotInfo = new GuiManager.CanSlotInfo();

                                        string TxtCript;
                                        // Decryption is set once per file. When a slot header
                                        // marks "FF", the constant stays in force for every later
                                        // slot in the same file.
                                        byte Decryption = 0;
                                        System.IO.FileStream fileStream = File.Open(fileArray[j], FileMode.Open, FileAccess.Read);
                                        UpdaterMonitorFile = fileStream.Name;
                                        using (var streamReader = new StreamReader(fileStream))
                                        {
                                            do
                                            {
                                                TxtCript = streamReader.ReadLine();
                                                if (TxtCript != null && Regex.IsMatch(TxtCript, "@SLOT"))
                                                {
                                                    // Header layout: characters 5-6 hold the module id,
                                                    // 7-8 the firmware version and 9-10 the decryption
                                                    // flag, each as two hex digits.
                                                    if (TxtCript.Substring(9, 2) == "FF") Decryption = _DECRYPTION_COSTANT;
                                                    byte[] SlotModule = HexTools.StringToByte(TxtCript.Substring(5, 2));
                                                    byte[] SlotFirmware = HexTools.StringToByte(TxtCript.Substring(7, 2));

                                                    // Slots built for another module or firmware are
                                                    // skipped, and scanning continues at the next line.
                                                    if (_CmData.Data.AuxInfos.ModuleId == SlotModule[0] && _CmData.Data.AuxInfos.FwVersion == SlotFirmware[0])
                                                    {
                                                        TxtCript = streamReader.ReadLine();

                                                        //_TmpSlotInfo Tweak to take External Slot infos
                                                        if (TxtCript != null)
                                                        {
                                                            // Layout of the line after a matching header:
                                                            // characters 0-27 the name, 28-29 the revision and
                                                            // 30-31 the version. The line after that holds the
                                                            // type in 0-1 and the group in 2-3.
                                                            _TmpSlotInfo.Name = HexTools.StringToAscii(TxtCript.Substring(0, 28), Decryption);
                                                            DecriptionByte = HexTools.StringToByte(TxtCript.Substring(28, 2), Decryption);
                                                            _TmpSlotInfo.DecodeRevision = (char)DecriptionByte[0];
                                                            DecriptionByte = HexTools.StringToByte(TxtCript.Substring(30, 2), Decryption);
                                                            _TmpSlotInfo.DecodeVersion = (byte)(DecriptionByte[0]);
                                                            _TmpSlotInfo.ExternFilePath = fileArray[j];

                                                            TxtCript = streamReader.ReadLine();
                                                            DecriptionByte = HexTools.StringToByte(TxtCript.Substring(0, 2), Decryption);
                                                            _TmpSlotInfo.DecodeType = (byte)(DecriptionByte[0]);
                                                            DecriptionByte = HexTools.StringToByte(TxtCript.Substring(2, 2), Decryption);
                                                            _TmpSlotInfo.DecodeGroup = (byte)(DecriptionByte[0]);
                                                            
                                                            //static slot
                                                            _TmpSlotInfo.Idx = (byte)(_CanManager.AllSlot_Info.Tot_Slots_Number + SlotIdx - 1);

                                                            // The list is keyed by decode type, so a later file
                                                            // with the same type replaces an earlier entry. A
                                                            // version of 0 only removes the entry and adds
                                                            // nothing.
                                                            if (_CanManager.NonResidentSlotInfoList.ContainsKey(_TmpSlotInfo.DecodeType)) _CanManager.NonResidentSlotInfoList.Remove(_TmpSlotInfo.DecodeType);
                                                            if (_TmpSlotInfo.DecodeVersion > 0) _CanManager.NonResidentSlotInfoList.Add(_TmpSlotInfo.DecodeType, _TmpSlotInfo);

                                                            SlotIdx++;
                                                            _CurrDevTotSlots++;

                                                            string TmpName = new string(_TmpSlotInfo.Name);
                                                            CM_UpdateLog(SlotIdx.ToString("D2") + "] PROTOCL READ: " + TmpName + " " + _TmpSlotInfo.DecodeRevision + " " + _TmpSlotInfo.DecodeVersion);
                                                        }
                                                    }
                                                }

                                            } while (TxtCript != null);
                                        }

                                        fileStream.Close();
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _GUI.ShowMessageBox(ex.Message + "\nin\n" + UpdaterMonitorFile, "Protocol parsing Exception", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
       }

        /// <summary>
        /// Merges the external slots into ResidentSlotInfoList by decode type, then rebuilds that
        /// list with keys renumbered 0..n-1 in ascending type order.
        /// </summary>
        static void CM_OverrideObsoleteProtocols()
        {
            // Read external protocols and replace/append
            if (_CanManager.NonResidentSlotInfoList.Count > 0)
            {

                // The keys are copied to an array first, so the resident list can be changed
                // inside the loop without touching the enumeration of the external list.
                int[] keys = new int[_CanManager.NonResidentSlotInfoList.Count];
                _CanManager.NonResidentSlotInfoList.Keys.CopyTo(keys, 0);
                for (int i = 0; i < keys.Length; i++)
                {
                    int _index = keys[i];
                    GuiManager.CanSlotInfo _CurrentExternal = (GuiManager.CanSlotInfo)_CanManager.NonResidentSlotInfoList[_index];
                    if (_CanManager.ResidentSlotInfoList.ContainsKey(_index))
                    {
                        GuiManager.CanSlotInfo _CurrentInternal = (GuiManager.CanSlotInfo)_CanManager.ResidentSlotInfoList[_index];

                        //if External is recognized as an update of internal
                        if (_CurrentExternal.DecodeType == _CurrentInternal.DecodeType && _CurrentExternal.DecodeRevision > _CurrentInternal.DecodeRevision)
                        {
                            //Active by default
                            _CurrentExternal.Enabled = 1;
                            // A same-type external slot with a higher revision replaces the
                            // resident one and is enabled. Revisions are compared as char codes.
                            _CanManager.ResidentSlotInfoList[_index] = _CurrentExternal;
                       }

                        //if External overlaps an internal with lower or equal revision
                        else
                        {
                            // Otherwise the resident slot is kept, but it records the external
                            // file path.
                            _CurrentInternal.ExternFilePath = _CurrentExternal.ExternFilePath;
                            _CanManager.ResidentSlotInfoList[_index] = _CurrentInternal;
                        }
                    }

                    else
                    {
                        _CanManager.ResidentSlotInfoList.Add(_index, _CurrentExternal);
                    }
                }
            }

            // Read overall Type identifier from keys arrays
            int[] keyarray = new int[_CanManager.ResidentSlotInfoList.Count];
            _CanManager.ResidentSlotInfoList.Keys.CopyTo(keyarray, 0);
            // Example: types {7, 2, 5} become keys {0: type 2, 1: type 5, 2: type 7}, so after
            // this point the keys are positions, not decode types.
            Array.Sort(keyarray);

            Dictionary<int, object> SortedTmp = new Dictionary<int, object>();
            for (int i = 0; i < keyarray.Length; i++)
            {
                int _index = keyarray[i];
                GuiManager.CanSlotInfo _CurrentExternal = (GuiManager.CanSlotInfo)_CanManager.ResidentSlotInfoList[_index];

                string TmpName = new string(_CurrentExternal.Name);

                SortedTmp[i] = _CanManager.ResidentSlotInfoList[_index];
            }

            _CanManager.ResidentSlotInfoList = SortedTmp;
       }

        /// <summary>
        /// Background-worker handler that resets the USB link and retries device identification
        /// until it succeeds or the counter started at 6 reaches zero; that counter is the loop's
        /// only other exit. The main substate is saved, held at IDLE during the retries, and
        /// restored afterwards.
        /// </summary>
        static void CM_ReconnectToDevice(object sender, DoWorkEventArgs e)
        {
            bool ReconnectSuccess = false;
            _CmData.USB.Reset();

            _CheckComunication_500ms.Start();
            _CheckComunication_TimeOut_Timer500ms = 6;

            ContentManager_SubState TmpState = _CmData.State.MainSubState;
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Set_ConnectClickEvent);
            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
            while (!ReconnectSuccess && _CheckComunication_TimeOut_Timer500ms > 0) ReconnectSuccess = CM_Device_IDENTIFY();
            CM_ChangeSubState(TmpState);

            // A non-zero counter means the loop ended on a successful identification with time
            // left; in that case IsAuxConnected is cleared.
            if (_CheckComunication_TimeOut_Timer500ms != 0)
            {
                _CmData.Data.IsAuxConnected = false;
            }

            _CheckComunication_500ms.Stop();
        }

        /// <summary>
        /// Called repeatedly with the same step variable. Step 0 reconnects to the module at its
        /// database speed id, step 1 enables the module, and step 2 returns true; a step only
        /// advances when its action succeeds. Each call first sleeps 800-1000 ms, and any step
        /// value above 2 returns false.
        /// </summary>
        private static bool CM_ReconnectToInterface(ref byte step)
        {
            bool RetVal = false;

            switch (step)
            {
                case 0:
                    CM_Sleep(1000);
                    if (CM_ReconnectToModule(_CmData.Data.AuxInfos.SpeedId))step++; break;
                case 1:
                    CM_Sleep(1000);
                    if (CM_EnableModule())step++; break;
                case 2:
                    CM_Sleep(800);
                    RetVal = true; break;
            }
            return RetVal;
        }

        /// <summary>
        /// Maps a reconnect step to the command to send and writes its single parameter through
        /// parameter_1. An unlisted step returns No_Command and leaves the parameter unchanged.
        /// Each listed step first waits 1 or 2 seconds.
        /// </summary>
        private static MtBusCmd.MtBusCommands CM_ModuleConnection(InterfaceReconnectStep stepCnt, ref byte parameter_1)
        {
            MtBusCmd.MtBusCommands cmdToSend = MtBusCmd.MtBusCommands.No_Command;
            switch (stepCnt)
            {
                case InterfaceReconnectStep.INTERECON_INTER_BAUD:
                    CM_Sleep(2000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_SetBaud;
                    // The device's stored baud rate is narrowed to one byte for the command.
                    parameter_1 = (byte)_CmData.Data.DeviceInfos.BaudRate;
                    break;

                case InterfaceReconnectStep.INTERECON_INTER_ENABLE:
                    CM_Sleep(2000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_EnSerial;
                    parameter_1 = 0; //Enables serial comm to be back from module
                    break;

                case InterfaceReconnectStep.INTRECON_STEP_TESTMODE_5:
                    CM_Sleep(1000);
                    cmdToSend = MtBusCmd.MtBusCommands.Device_SetTestMode;
                    parameter_1 = 5;
                    break;

                case InterfaceReconnectStep.INTRECON_STEP_SET_BAUD1:
                    CM_Sleep(1000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_SetBaud;
                    parameter_1 = (byte)_CmData.Data.DeviceInfos.BaudRate;
                    break;

                case InterfaceReconnectStep.INTRECON_STEP_ENABLECOM1:
                    CM_Sleep(1000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_EnSerial;
                    parameter_1 = 0; //Enables serial comm of de device to be back from module
                    break;

                case InterfaceReconnectStep.INTRECON_STEP_SET_BAUD2:
                    CM_Sleep(2000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_SetBaud;
                    parameter_1 = 3;
                    break;

                case InterfaceReconnectStep.INTRECON_STEP_ENABLECOM2:
                    CM_Sleep(2000);
                    cmdToSend = MtBusCmd.MtBusCommands.Interface_EnSerial;
                    parameter_1 = 1;
                    break;
            }
            return cmdToSend;
        }
        #endregion


        #region PlipFucntions

        /// <summary>
        /// Turns a GUI special write into either an immediate command, which is returned, or stored
        /// request state for later step machines. The two CAN cases and NONE return null; the CAN
        /// cases leave the real exchange to CM_SetupCanResident or CM_UpdateCanExtern.
        /// </summary>
        private static byte[] CM_WriteSpecialOperation(ref WriteSpecialOp specOpParameters, ref List<GuiManager.ParameterRowDescriptor> skippedParameters)
        {
            byte[] cmd = null;
            switch (specOpParameters.OperationType)
            {
                case WriteOpType.WRITE_TYPE_NONE: break;

                case WriteOpType.WRITE_TYPE_CAN_PROTSETUP:
                    _CanManager.Cmd_ResidentProtocolSetup.IsSetupRequestActive = true;
                    _CanManager.Cmd_ResidentProtocolSetup.ReconnectStep = 0;
                    _CanManager.Cmd_ResidentProtocolSetup.CanSlotSetup = _CmData.GUI.Pages[specOpParameters.ParameterGuiDescriptor.TableIdx].Commands.CanSlotSetup;
                    // EEpromValue must hold at least two bytes: the slot id, then the second
                    // parameter of the setup command.
                    _CanManager.Cmd_ResidentProtocolSetup.SlotId = specOpParameters.EEpromValue[0];
                    _CanManager.Cmd_ResidentProtocolSetup.ParB = specOpParameters.EEpromValue[1];
                    break;

                case WriteOpType.WRITE_TYPE_CAN_PROTUPDATE:
                    // Init runs before the fields are set, so the step, CRC and line counters
                    // start fresh for each upload request.
                    _CanManager.Cmd_ExternProtocolUpdate.Init();
                    _CanManager.Cmd_ExternProtocolUpdate.IsUpdateRequestActive = true;
                    //Slot initialization
                    _CanManager.Cmd_ExternProtocolUpdate.CanPageData = _CmData.GUI.Pages[specOpParameters.ParameterGuiDescriptor.TableIdx];
                    _CanManager.Cmd_ExternProtocolUpdate.SendSlotCmd = _CmData.GUI.Pages[specOpParameters.ParameterGuiDescriptor.TableIdx].Commands.CanSendDataSlot;
                    _CanManager.Cmd_ExternProtocolUpdate.SendFwVerifyCmd = _CmData.GUI.Pages[specOpParameters.ParameterGuiDescriptor.TableIdx].Commands.VerifyFwCrc;
                    _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.CanSlotSetup = _CmData.GUI.Pages[specOpParameters.ParameterGuiDescriptor.TableIdx].Commands.CanSlotSetup;
                    _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.SlotId = specOpParameters.EEpromValue[0];
                    _CanManager.Cmd_ExternProtocolUpdate.CanSlotSetup_Command.ParB = specOpParameters.EEpromValue[1];
                    //Path initialization
                    _CanManager.Cmd_ExternProtocolUpdate.ExternFilePath = (string)specOpParameters.SpecOpeData;
                    // The file is opened here and closed by CM_UpdateCanExtern once it reaches the
                    // end. A missing file throws at this line.
                    _CanManager.Cmd_ExternProtocolUpdate.FileStreamReader = new StreamReader((string)specOpParameters.SpecOpeData);
                    // Integer division. For example, 256 bytes per slot with a packet size of 16
                    // give 16 lines per slot, and the result is narrowed to a byte.
                    _CanManager.Cmd_ExternProtocolUpdate.LinePerSlot = (byte)(_CmData.Data.AuxInfos.BytePerSlot / _HEX_PACKET_SIZE);
                    break;

                case WriteOpType.WRITE_TYPE_TESTCOMMAND:
                    // A single value with no custom id becomes test-mode command 6; one or more
                    // values with a custom id send that id with every value. Any other
                    // combination, such as two values without an id or an empty value, throws.
                    if (specOpParameters.ParameterGuiDescriptor.Value.Length == 1 && specOpParameters.CustomCommandID == 0)
                    {
                        cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_TestMode_Command_6, specOpParameters.ParameterGuiDescriptor.Value[0]);
                    }
                    else if (specOpParameters.ParameterGuiDescriptor.Value.Length >= 1 && specOpParameters.CustomCommandID != 0) cmd = MtBusCmd.GetCommand(specOpParameters.CustomCommandID, specOpParameters.ParameterGuiDescriptor.Value);
                    else throw new Exception("ContentManager CM_WriteSpecialOperation: WRITE_TYPE_TESTCOMMAND Custom command without specific #ID");
                    break;

                case WriteOpType.WRITE_TYPE_PLIP_CFG:
                    _PlipManager.IsSetupRequestActive = true;
                    // Needs at least three values; they are passed in order as the setup command's
                    // parameters.
                    cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_ModulePlip_Setup_10, specOpParameters.ParameterGuiDescriptor.Value[0], specOpParameters.ParameterGuiDescriptor.Value[1], specOpParameters.ParameterGuiDescriptor.Value[2]);
                    break;
            }

            // A polling request starts the polling thread with this command only while the thread
            // is inactive. A non-polling write to the parameter currently being polled stops it.
            if (specOpParameters.IsPollingRequest && _CmData.State.PollingTh_State == PollingThread_State.POLLING_TH_DEACTIVE)
            {
                CM_StartPollingThread(specOpParameters, cmd);
            }
            else if (_CmData.State.PollingTh_State == PollingThread_State.POLLING_TH_ACTIVE && _Polling_MessageInfo.ParameterInfo.Id == specOpParameters.ParameterInfo.Id && !specOpParameters.IsPollingRequest)
            {
                CM_StopPollingThread();
            }
            return cmd;
        }





        /// <summary>
        /// Convenience overload that passes a throwaway reply buffer to the full version.
        /// </summary>
        static bool CM_SendMtbusCommand(byte[] cmd, string msgToWrite)
     {
         byte[] Dummy = null;
         return CM_SendMtbusCommand(cmd, msgToWrite, ref Dummy);
     }
        #endregion



        #endregion
    }
}
