/*
 * Drives the module side of the program: it sends MtBus commands over USB and waits for their
 * replies, streams a firmware image out of an Intel HEX text record by record, installs downloaded
 * protocol and change-log updates, and runs a background worker that keeps polling one parameter.
 * Each USB exchange follows one pattern: when the link is not locked a command is sent and the
 * link locked, a later pass collects the reply and unlocks it, and a USB failure flag ends the
 * attempt. The firmware path runs CM_FwUpdating, which steps through device ID, boot request,
 * flash clean and sending, with CM_ManageFwPacket building each outgoing packet. The static
 * _CmData, _USB, _GUI, _FwUpdateData and _UpdatePatchDataInfo state is shared, so the polling
 * worker and the foreground methods work on the same USB link and pages.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using MetaSystemAutoupdater;

namespace PRG007_V3
{
    static partial class ContentManager
    {
        private partial struct PendingActions
        {
            #region PendingActions
            /// <summary>
            /// Within this part of the struct the seven flags are only read; Rendering,
            /// GUI_ConnectClickEvent and USB_Fail expose three of them directly.
            /// </summary>
            private bool IsRendering;
            private bool IsNewData;
            private bool IsTxPending;
            private bool IsRxPending;
            private bool IsFail;
            private bool IsConnectEvent;
            private bool IsLock;

            public bool Rendering
            {
                get { return IsRendering; }
            }

            public bool Idle
            {
                // By De Morgan the expression is true when any of new data, pending transmit,
                // pending receive or a connect event is set, or when the lock flag is set; it is
                // false only when all five are clear. Example: only IsTxPending set gives true.
                get { return !(!IsNewData && !IsTxPending && !IsRxPending && !IsConnectEvent) || IsLock; }
            }

            public bool GUI_ConnectClickEvent
            {
                get { return IsConnectEvent; }
            }

            public bool USB_Fail
            {
                get { return IsFail; }
            }
            #endregion
        }

        #region VERSIONING
        static byte classVersion = 2;   // Major release,  break compatibility
        static byte classSubVersion = 14;  // Minor release, wont break compatibility. commands compatible

        #endregion

        /// <summary>
        /// This section is for laboratory and R&D test
        /// </summary>
        #region TELDAVIA_LAB

        public static bool TELDAVIA_LAB = false;
        public static bool TELDAVIA_LAYER = false;

        #endregion
        /// <summary>
        ///  This section modify initialization parameter: max retry, buffer size ecc
        /// </summary>
        #region SystemSettings

        private static int _MaxAutoconnectionRetry = 11;
        private static int _MAX_PARAMETERS_PER_PANEL = 19;
        private static byte _DECRYPTION_COSTANT = 101;
        private static byte _HEX_PACKET_SIZE = 16;
        private static int _USB_RxBuffSize = 50;
        /// <summary>
        /// _USB_RxTimeOut and _USB_RxTimeOut_ActivePark are the two retry periods
        /// CM_UpdateRetryTOut hands to _USB.UpdateRetryPeriod; the second applies only to the
        /// device database named ActivePark.
        /// </summary>
        private static int _USB_RxTimeOut = 2;
        private static int _USB_RxTimeOut_ActivePark = 13;
        private static int _USB_MaxRetry = 10;
        private static int _CM_ResetWaitingTime = 10;
        private static int _Delay_SetupBaudRate = 500;
        private static int _Delay_EnableInterface = 500;
        private static int _Temp_Gui_ParIndexCnt = 0;
        private static string _ProtocolsDirectory = @"\Protocols";
        /// <summary>
        /// Both paths start as the user local folder with a trailing backslash; CM_Upade_Check
        /// gives them to the updater as storing and config paths, and the config backup and
        /// DownloadHistory.txt live under _ConfigPath.
        /// </summary>
        private static string _UpdatedDataPath = SystemCfg.UserLocalFilePath + '\\';
        private static string _ConfigPath = SystemCfg.UserLocalFilePath + '\\';
        private static bool _IsMSPROG = false;
        private static bool _IsBetaVersion = false;
        private static bool _IsAutoUpdate = false;
        #endregion

        #region MTBUS COMUNICATION
        /// <summary>
        /// CM_SendMtbusCommand: it is like CM_USB_SendReceive, but relays on a timeout in order to cancel sending if comunication is interflitted.
        /// </summary>
        private static bool CM_SendMtbusCommand(byte[] cmd, string msgToWrite, ref byte[] rx)
        {
            // fOk stays false and rx is left untouched unless a reply is actually received.
            bool fOk = false;

            // cancel any previous message
            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            // Clearing pending USB actions and resetting the USB data first keeps an earlier reply
            // from being taken as the answer to this command.
            _CmData.USB.Reset();

            // Initialize the timeout timer
            _CheckComunication_500ms.Start();
            // The loop itself never decrements this counter; it ends on success, on the counter
            // reaching zero, or when the USB link is no longer connected.
            _CheckComunication_TimeOut_Timer500ms = 6; // Set temeout to 3 seconds

            if (cmd[1] == (byte)MtBusCmd.MtBusCommands.Device_Read_EEPROM_242) Thread.Sleep(1);

            // Send and wait
            while (!fOk && _CheckComunication_TimeOut_Timer500ms > 0 && _USB.IsConnected)
            {
                // Each pass does one of three things: sends the command if the link is free,
                // collects the reply if one arrived, or abandons on failure; a pass where the
                // command is in flight and nothing has arrived does nothing and the loop spins
                // again.
                if (!CM_USB_IsLocked())
                {
                    if (CM_USB_SendAndLock(cmd))
                        CM_UpdateLog(msgToWrite, MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmd)).ToString());
                }
                else if (CM_USB_IfReceivedUnlock())
                {
                    CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                    rx = _CmData.USB.GetMsgDataField();
                    fOk = true;
                }
                else if (_CmData.PendingActions.USB_Fail)
                {
                    _CmData.USB.Reset();
                    // Forcing the counter to zero ends the loop on this same pass, so a failed
                    // transfer returns false without waiting for the timeout.
                    _CheckComunication_TimeOut_Timer500ms = 0;
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                }
            }

            // The timer is stopped whether the command succeeded, timed out or failed.
            _CheckComunication_500ms.Stop();

            return fOk;
        }

        /// <summary>
        /// Unlike CM_SendMtbusCommand this does no looping: each call performs one step, so the
        /// caller has to keep calling it until it returns true. A call that sends returns false, a
        /// call that sees the reply returns true, and a USB failure also returns true after a
        /// reset, so no answer from the module still counts as done.
        /// </summary>
        private static bool CM_ReconnectToModule(byte speed)
        {
            bool fOk = false;

            // Perform sending operation
            if (!CM_USB_IsLocked())
            {
                // The requested speed is the argument of the Interface_SetBaud command.
                byte[] cmdSetDevSpeed = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Interface_SetBaud, speed);

                if (CM_USB_SendAndLock(cmdSetDevSpeed))
                {
                    CM_UpdateLog("TX -> Set Interface AuxSpeed" + speed.ToString(), MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmdSetDevSpeed)).ToString());
                }
            }
            // If received not negative answer evaluate message
            else if (CM_USB_IfReceivedUnlock())
            {
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                fOk = true;
            }
            else if (_CmData.PendingActions.USB_Fail)
            {
                // No answer
                _CmData.USB.Reset();
                fOk = true;
            }

            return fOk;
        }

        /// <summary>
        /// Same one-step pattern as CM_ReconnectToModule, for the interface enable command with
        /// argument 1; a failure without answer also returns true.
        /// </summary>
        private static bool CM_EnableModule()
        {
            bool fOk = false;

            // Perform sending operation
            if (!CM_USB_IsLocked())
            {
                byte[] cmdInterfaceEn = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Interface_EnSerial, 1);

                if (CM_USB_SendAndLock(cmdInterfaceEn))
                {
                    CM_UpdateLog("TX -> Interface Enable MtBus comunication.", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(cmdInterfaceEn)).ToString());
                }

            }
            // If received no negative answer evaluate message
            else if (CM_USB_IfReceivedUnlock())
            {
                CM_UpdateLog("RX <- OK.", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");
                fOk = true;
            }
            else if (_CmData.PendingActions.USB_Fail)
            {
                // No answer
                _CmData.USB.Reset();
                fOk = true;
            }

            return fOk;
        }

        private static void CM_UpdateRetryTOut(string devDbName = null)
        {
            // Any other name, including the default null, gets the general _USB_RxTimeOut period.
            if (devDbName == "ActivePark")
                _USB.UpdateRetryPeriod(_USB_RxTimeOut_ActivePark);
            else
                _USB.UpdateRetryPeriod(_USB_RxTimeOut);
        }
        #endregion

        #region FW_UPDATE
        /// <summary>
        /// Advances through fwUpdateStruct.HexFile from SubstringCounter, reading one text record
        /// per loop pass, and returns only once OkForSend is set: with a Device_FW_Update_130
        /// packet for a non-blank data record, a Device_Fw_VerifyCrc_127 command for a WAIT token,
        /// or the last built Cmd when an end or unknown record is reached. Offset, start segment,
        /// ID and blank data records update the struct and the loop reads on. The struct is passed
        /// by ref so the position, segment offset and running CRC carry over to the next call.
        /// </summary>
        static byte[] CM_ManageFwPacket(ref FwUpdateStruct fwUpdateStruct)
        {
            // Address bytes start at zero on each call; only a data record sets them.
            fwUpdateStruct.FwPacket.Address_MSB = 0;
            fwUpdateStruct.FwPacket.Address_MidSB = 0;
            fwUpdateStruct.FwPacket.Address_LSB = 0;

            do
            {
                // Every per-record field and flag is reset at the top of each pass, so each record
                // is classified from scratch.
                fwUpdateStruct.TempRow = "";
                fwUpdateStruct.HexRecordLen_bytes = 0;
                fwUpdateStruct.HexRecordLen_chars = 0;
                fwUpdateStruct.Datalen = 0;

                // Flag setting
                fwUpdateStruct.IsDataRecord = false;
                fwUpdateStruct.IsOffset = false;
                fwUpdateStruct.IsStartSegment = false;
                fwUpdateStruct.IsEndOfFile = false;
                fwUpdateStruct.OkForSend = false;
                fwUpdateStruct.GoNextRectord = true;
                fwUpdateStruct.IsIdDevice = false;
                fwUpdateStruct.SkipIdRecord = false;
                fwUpdateStruct.IsWait = false;
                fwUpdateStruct.IsEndOfBoot = false;
                fwUpdateStruct.CheckEmptyRecord = 0;

                // Evaluate what kind of record is reading
                fwUpdateStruct.TempRow = fwUpdateStruct.HexFile.Substring(fwUpdateStruct.SubstringCounter, 3);
                // Decode part
                fwUpdateStruct.HexRecordLen_bytes = fwUpdateStruct.HexTools.EvalRecordDataLen(fwUpdateStruct.TempRow);
                // TempRow holds the ':' and the two-digit length field of the record; the data
                // byte count read from it is added to the fixed marker field lengths to give the
                // record size in bytes.
                fwUpdateStruct.HexRecordLen_bytes += fwUpdateStruct.HexTools.MARKER_RECORD_LEN +
                                            fwUpdateStruct.HexTools.MARKER_RECLEN_LEN +
                                            fwUpdateStruct.HexTools.MARKER_OFFSET_LEN +
                                            fwUpdateStruct.HexTools.MARKER_RECTYP_LEN +
                                            fwUpdateStruct.HexTools.MARKER_CHECKSUM_LEN;

                // HexData gets a fresh 32-byte buffer each pass; a record with fewer data
                // characters leaves the rest zero, and those zeros are still sent and folded into
                // the CRC.
                fwUpdateStruct.FwPacket.HexData = new byte[32];
                // Two characters per byte less one, matching the single ':' start character, so
                // tempSample is one record without what follows it.
                fwUpdateStruct.HexRecordLen_chars = fwUpdateStruct.HexRecordLen_bytes * 2 - 1;

                // Characters 7 and 8 are the Intel HEX record type, after the ':', two length and
                // four address characters: type 02 with length 02 is an extended segment address,
                // type 03 with length 04 a start segment address, ":00000001FF" the end-of-file
                // record and type 00 a data record. ID: and WAIT: lines are tested only when none
                // of those match.
                var tempSample = fwUpdateStruct.HexFile.Substring(fwUpdateStruct.SubstringCounter, fwUpdateStruct.HexRecordLen_chars);
                //--------------------------------------------
                if (tempSample[1] == '0' && tempSample[2] == '2' && tempSample[7] == '0' && tempSample[8] == '2')
                {
                    fwUpdateStruct.IsOffset = true;
                }
                else if (tempSample[1] == '0' && tempSample[2] == '4' && tempSample[7] == '0' && tempSample[8] == '3')
                {
                    fwUpdateStruct.IsStartSegment = true;
                }
                else if (tempSample == ":00000001FF")
                {
                    fwUpdateStruct.IsEndOfFile = true;
                }
                else
                    if (tempSample[7] == '0' && tempSample[8] == '0')
                        fwUpdateStruct.IsDataRecord = true;
                    // ID Record
                    else if (tempSample[0] == 'I' && tempSample[1] == 'D' && tempSample[2] == ':')
                        fwUpdateStruct.IsIdDevice = true;
                //wait token
                    else if (tempSample[0] == 'W' && tempSample[1] == 'A' && tempSample[2] == 'I' && tempSample[3] == 'T' && tempSample[4] == ':')
                        fwUpdateStruct.IsWait = true;

                if (fwUpdateStruct.IsDataRecord)
                {
                    // Eavaluate Data offset address
                    int tempFlashAddressDest = fwUpdateStruct.HexSectorOffset;
                    int tempFlashAddress_64kSector;
                    int tempFlashAddressInSector;

                    // Decode the offset
                    tempFlashAddressDest += fwUpdateStruct.HexTools.EvalRecordDataOffset(tempSample, false);
                    // Only addresses that are multiples of 256 are logged, giving one log line per
                    // 256-byte block.
                    if (tempFlashAddressDest % 256 == 0)
                        CM_UpdateLog("write on addr : 0x" + tempFlashAddressDest.ToString("X4") + "\r\n", null, null, true);

                    // Example: segment offset 0x10000 and record offset 0x0230 give 0x10230, so
                    // Address_MSB is 1, Address_MidSB 0x02 and Address_LSB 0x30.
                    tempFlashAddress_64kSector = tempFlashAddressDest / 65536;
                    tempFlashAddressInSector = tempFlashAddressDest % 65536;

                    fwUpdateStruct.FwPacket.Address_MSB = (byte)(tempFlashAddress_64kSector % 256);
                    fwUpdateStruct.FwPacket.Address_MidSB = (byte)(tempFlashAddressInSector / 256);
                    fwUpdateStruct.FwPacket.Address_LSB = (byte)(tempFlashAddressInSector % 256);

                    // Datalen counts hex characters, two per data byte, so 16 data bytes give 32.
                    fwUpdateStruct.Datalen = fwUpdateStruct.HexTools.EvalRecordDataLen(tempSample) * 2;

                    // Data characters start at index 9, right after the ':', length, address and
                    // type fields.
                    byte dataStart = 9;
                    byte hexDataCounter = 0;
                    fwUpdateStruct.CheckEmptyRecord = 0;


                    //The opcode and limiter data char are cut
                    for (int i = 0; i < fwUpdateStruct.Datalen + 9; i++)
                    {
                        // The loop index runs up to Datalen+8 but copies only from index 9, two
                        // characters per pass through the extra i++, so HexData holds the ASCII
                        // hex characters of the data field, not their decoded byte values, and the
                        // checksum characters after them are not copied.
                        if (i >= dataStart)
                        {
                            // CheckEmptyRecord sums the character codes of the data field for the
                            // blank-record test below.
                            fwUpdateStruct.CheckEmptyRecord += (byte)tempSample[i];
                            fwUpdateStruct.FwPacket.HexData[hexDataCounter++] = (byte)tempSample[i++];
                            fwUpdateStruct.CheckEmptyRecord += (byte)tempSample[i];
                            fwUpdateStruct.FwPacket.HexData[hexDataCounter++] = (byte)tempSample[i];
                        }
                    }

                    // Avoid send empty records
                    if (fwUpdateStruct.CheckEmptyRecord == 2240) // 0x8C0 dec 2240  the sum of the chars of a record of erased flash (32 'F')
                        fwUpdateStruct.OkForSend = false;
                    else
                    {
                        fwUpdateStruct.OkForSend = true;
                    }
                }
                // Calculate Offset
                else if (fwUpdateStruct.IsOffset)
                {
                    // The segment value is shifted left by four, multiplying it by 16, to become
                    // the base added to every later data record's offset; for example 0x1000
                    // becomes 0x10000. It stays in the struct until the next offset record.
                    fwUpdateStruct.HexSectorOffset = fwUpdateStruct.HexTools.EvalRecordDataOffset(tempSample, true);

                    fwUpdateStruct.HexSectorOffset = fwUpdateStruct.HexSectorOffset << 4;

                    fwUpdateStruct.LogRow = "Starting from Offset : 0x" + fwUpdateStruct.HexSectorOffset.ToString("X4");
                    fwUpdateStruct.OkForSend = false;
                    CM_UpdateLog(fwUpdateStruct.LogRow + "\r\n", null, null, true);
                }
                // Calculate entry point
                else if (fwUpdateStruct.IsStartSegment)
                {
                    // The entry point is only logged; no command is built from it.
                    fwUpdateStruct.HexEntryPoint = fwUpdateStruct.HexTools.EvalRecordEntryPoint(tempSample, fwUpdateStruct.HexRecordLen_chars);

                    fwUpdateStruct.LogRow = "Entry Point : " + fwUpdateStruct.HexEntryPoint;
                    fwUpdateStruct.OkForSend = false;
                    CM_UpdateLog(fwUpdateStruct.LogRow + "\r\n", null, null, true);
                }
                // Last record
                else if (fwUpdateStruct.IsEndOfFile)
                {
                    fwUpdateStruct.OkForSend = false;
                    // End of file stops advancing; the record falls through to the final branch
                    // below, which checks its type.
                    fwUpdateStruct.GoNextRectord = false;
                }
                // ID Recordrecord
                else if (fwUpdateStruct.IsIdDevice)
                {
                    // An ID line is not stepped over by record length; the SkipIdRecord branch
                    // below moves past it by a fixed 10 characters, and the device is marked as
                    // being in boot mode.
                    fwUpdateStruct.OkForSend = false;
                    fwUpdateStruct.GoNextRectord = false;
                    fwUpdateStruct.SkipIdRecord = true;
                    fwUpdateStruct.DevInBooteMode = true;
                }
                else if (fwUpdateStruct.IsWait)
                {
                    // A WAIT token ends the boot data: the SkipIdRecord branch builds the CRC
                    // verify command and steps past it by a fixed 13 characters.
                    fwUpdateStruct.OkForSend = false;
                    fwUpdateStruct.GoNextRectord = false;
                    fwUpdateStruct.IsEndOfBoot = true;
                    fwUpdateStruct.SkipIdRecord = true;
                }
                else
                {
                    // An unrecognised record is not stepped over and drops to the final branch,
                    // which ends this call.
                    fwUpdateStruct.OkForSend = true;
                    fwUpdateStruct.GoNextRectord = false;
                }

                if (fwUpdateStruct.GoNextRectord)
                {
                    // Step past the record and the two characters that follow it in the text.
                    fwUpdateStruct.SubstringCounter += fwUpdateStruct.HexRecordLen_chars + 2;
                    fwUpdateStruct.RecordCounter++;

                    if (fwUpdateStruct.OkForSend)
                    {
                        byte[] adr = new byte[3];
                        adr[0] = fwUpdateStruct.FwPacket.Address_MSB;
                        adr[1] = fwUpdateStruct.FwPacket.Address_MidSB;
                        adr[2] = fwUpdateStruct.FwPacket.Address_LSB;

                        fwUpdateStruct.Cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_FW_Update_130, adr, fwUpdateStruct.FwPacket.HexData);

                        fwUpdateStruct.OkForSend = true;

                        // The CRC is chained: each packet's 32 HexData bytes are folded into the
                        // value left by the previous packet, so Crc covers every packet built
                        // since it was last reset.
                        fwUpdateStruct.Crc = fwUpdateStruct.HexTools.CRC(fwUpdateStruct.FwPacket.HexData, 0, fwUpdateStruct.FwPacket.HexData.Length, fwUpdateStruct.Crc);

                        fwUpdateStruct.Datalen = 0;
                    }
                }
                else if (fwUpdateStruct.SkipIdRecord)
                {
                    if (fwUpdateStruct.IsEndOfBoot)
                    {
                        CM_UpdateLog("CRC : 0x" + fwUpdateStruct.Crc.ToString("X4"), null);

                        // Example: Crc 0x1A2B is sent as high byte 0x1A followed by low byte 0x2B.
                        fwUpdateStruct.Cmd = MtBusCmd.GetCommand(MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127, (byte)(fwUpdateStruct.Crc >> 8), (byte)(fwUpdateStruct.Crc & 0xFF));
                        fwUpdateStruct.SubstringCounter += 13;
                        fwUpdateStruct.OkForSend = true;
                    }
                    else
                        fwUpdateStruct.SubstringCounter += 10;
                }
                else
                {
                    CM_UpdateLog("Proces terminated", null);
                    // Nine characters reach the record type; type 01 rewinds SubstringCounter to 0
                    // and RecordCounter to 1. Either way OkForSend becomes true, so the loop ends
                    // and Cmd is returned as last built.
                    tempSample = fwUpdateStruct.HexFile.Substring(fwUpdateStruct.SubstringCounter, 9);
                    if (tempSample[7] == '0' && tempSample[8] == '1')
                    {
                        fwUpdateStruct.SubstringCounter = 0;
                        fwUpdateStruct.RecordCounter = 1;
                        fwUpdateStruct.OkForSend = true;
                    }
                    else
                    {
                        fwUpdateStruct.OkForSend = true;
                    }

                }

            } while (!fwUpdateStruct.OkForSend);

            return fwUpdateStruct.Cmd;
        }

        static void CM_FwUpdating()
        {
            FwUpdateStep updateStep;

            // The start step follows the boot flags. Example: IsBootMode true and IsBootModeSync
            // false starts at FW_UPDATE_STEP_CLEANFLASH; neither flag set starts with a boot
            // request.
            if (!_CmData.Data.DeviceInfos.IsBootMode && !_CmData.Data.DeviceInfos.IsBootModeSync)
                updateStep = FwUpdateStep.FW_UPDATE_STEP_BOOTREQ;
            else if (_CmData.Data.DeviceInfos.IsBootModeSync)
                updateStep = FwUpdateStep.FW_UPDATE_STEP_DEVID;
            else
                updateStep = FwUpdateStep.FW_UPDATE_STEP_CLEANFLASH;


            // The loop has no timeout of its own; it ends only when a step reaches
            // FW_UPDATE_STEP_END or _FwUpdateData.Error is set, and CM_PendingActions_Manager runs
            // on every pass before the current step.
            while (!_FwUpdateData.Error && updateStep != FwUpdateStep.FW_UPDATE_STEP_END)
            {
                CM_PendingActions_Manager();

                switch (updateStep)
                {
                    case FwUpdateStep.FW_UPDATE_STEP_DEVID:
                        if (CM_GetDevId())
                        {
                            //if device is in boot from sync command wait flow
                            if (_CmData.Data.DeviceInfos.IsBootModeSync)
                            {
                                // A device that entered boot through the sync flow is handed to
                                // the boot-mode substate instead of being flashed here.
                                CM_ChangeSubState(ContentManager_SubState.CM_SUBS_BOOTMODE_ON);
                                updateStep = FwUpdateStep.FW_UPDATE_STEP_END;
                            }
                            else if (!_CmData.Data.DeviceInfos.IsBootMode)
                            {
                                updateStep = FwUpdateStep.FW_UPDATE_STEP_BOOTREQ;
                            }
                            else
                                updateStep = FwUpdateStep.FW_UPDATE_STEP_CLEANFLASH;
                        }
                        break;

                    case FwUpdateStep.FW_UPDATE_STEP_BOOTREQ:
                        if (CM_BootRequest(ref _FwUpdateData))
                        {
                            // If neither IsEndOfFile nor Error is set when the loop ends,
                            // _FwUpdateData is kept, and its HexFile is what CM_IsBootMode later
                            // tests.
                            CM_ChangeSubState(ContentManager_SubState.CM_SUBS_BOOTMODE_ON);
                            updateStep = FwUpdateStep.FW_UPDATE_STEP_END;
                        }
                        break;

                    case FwUpdateStep.FW_UPDATE_STEP_CLEANFLASH:
                        if (CM_CleanFlash(ref _FwUpdateData))
                        {
                            updateStep = FwUpdateStep.FW_UPDATE_STEP_SENDFW;
                        }
                        break;

                    case FwUpdateStep.FW_UPDATE_STEP_SENDFW:
                        // Each call advances the send; this step ends once the struct reports
                        // IsEndOfFile.
                        CM_ManageFWUpdate(ref _FwUpdateData);
                        if (_FwUpdateData.IsEndOfFile)
                            updateStep = FwUpdateStep.FW_UPDATE_STEP_END;
                        break;
                }
            }

            // Finishing the file or failing discards all update state, including the loaded image
            // and the CRC, and makes the GUI reconnect.
            if (_FwUpdateData.IsEndOfFile || _FwUpdateData.Error)
            {
                _FwUpdateData = new FwUpdateStruct();
                _GUI.ForceReconnect();
            }
        }

        /// <summary>
        /// Each unexpected incoming message whose first B5Bx data byte is 1 is counted as a boot
        /// announcement and the USB data reset. From two announcements on, the action depends on
        /// whether a firmware image is loaded: without one the GUI is told to start updating and
        /// the substate returns to idle; with one the device is marked in boot mode and the update
        /// starts.
        /// </summary>
        private static void CM_IsBootMode()
        {
            if (_CmData.USB.IsUnexpectedDataEnable)
            {
                if (_CmData.USB.GetUnexpectedRxMessage().B5Bx_data[0] == 1)
                {
                    _CmData.USB.Reset();

                    _FwUpdateData.PreBootMsgCnt++;
                }

                // Example: two announcements with HexFile null trigger ForceFwUpdating and zero
                // the counter again.
                if (_FwUpdateData.PreBootMsgCnt >= 2 && _FwUpdateData.HexFile == null)
                {
                    _GUI.ForceFwUpdating();
                    _FwUpdateData.PreBootMsgCnt = 0;
                    _CmData.USB.Reset();
                    _CmData.Data.DeviceInfos.IsBootModeSync = false; //New dev
                    CM_UpdateLog("CM_SUBS_BOOTMODE_ON: ForceFwUpdating\r\n", null);

                    // Boot mode now is requested via GUI not automatically
                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_IDLE);
                }
                // Boot mode found
                else if (_FwUpdateData.PreBootMsgCnt >= 2 && _FwUpdateData.HexFile != null)
                {
                    // The announcement counter is not cleared on this branch.
                    _CmData.Data.DeviceInfos.IsBootMode = true;
                    _CmData.Data.DeviceInfos.IsBootModeSync = false;
                    CM_ChangeSubState(ContentManager_SubState.CM_SUBS_FWUPDATE_GO);
                }
            }
        }
        #endregion

        #region DEPRECATED
        private static void _CM_InitCheckDeviceState()
        {
        }

        private static void _CM_DeactivateCheckDeviceState()
        {
        }
        #endregion
        #region UPDATE

        /// <summary>
        /// Runs one update pass on the calling thread: backs up AutoUpdater.config, runs the
        /// updater in hidden mode without rollback, and waits on IsUpdateEnd, so the caller is held
        /// for the whole download. Every outcome appends a line to DownloadHistory.txt under
        /// _ConfigPath.
        /// </summary>
        private static void CM_Upade_Check()
        {
            string historyPath = Path.Combine(_ConfigPath, "DownloadHistory.txt");
            DateTime dt = DateTime.Now;
            string dateFormat = "MMM ddd d HH:mm yyyy";
            String dateString;
            dateString = dt.ToString(dateFormat);

            AutoUpdater.UpdaterCFG updaterCfg;

            updaterCfg = new AutoUpdater.UpdaterCFG();

            updaterCfg.HiddenMode = true;
            updaterCfg.RollBackEnabled = false;
            updaterCfg.ConfigPath = _ConfigPath;
            updaterCfg.StoringPath = _UpdatedDataPath;
            updaterCfg.Password = "<PASSWORD>";
            updaterCfg.User = "update_user";
            updaterCfg.LoginUrl = "https://www.vendor-updates.example/index.php/user/login";

            AutoUpdater autoupdate = new AutoUpdater(updaterCfg);

            // The backup is made before Update runs because CM_Update_RestoreCfgBkp restores from
            // it when a downloaded item fails its check; File.Copy throws if the config is
            // missing, which leaves this method before the updater starts.
            CM_Update_CreateCfgBkp();

            autoupdate.Update();

            // The empty loop spins without sleeping until the updater reports the end.
            while (!autoupdate.IsUpdateEnd())
            {
                // wait for end of update
            }

            if (autoupdate.ExitState() == ConstFile.ExitResult.SUCCESS &&
            autoupdate.ExitMessage() == ConstFile.ErrorCode.NONE)
            {

                List<DownloadFileInfo> updatedItems = autoupdate.ExitModifiedFiles();
                ZipStorer Zip = new ZipStorer();
                foreach (DownloadFileInfo item in updatedItems)
                {
                    string fileFullPath = item.FilePath;
                    File.AppendAllText(historyPath, "\r\n" + dateString + " " + item.FilePath + " " + item.LastVer);
                    // Only .zip items are extracted and checked; other modified files are just
                    // recorded in the history.
                    if (Path.GetExtension(fileFullPath).ToLower() == ".zip")
                    {
                        Zip = ZipStorer.Open(fileFullPath, FileAccess.Read);
                        List<ZipStorer.ZipFileEntry> entry = Zip.ReadCentralDir();
                        foreach (ZipStorer.ZipFileEntry e in entry)
                        {
                            String path = Path.Combine(item.StoringPath, e.FilenameInZip);
                            // Entries whose combined path resolves outside the item's storing
                            // folder, for example a name holding ..\ segments, are skipped rather
                            // than extracted.
                            if (!CM_IsPathInsideFolder(item.StoringPath, path))
                                continue;
                            Boolean result = Zip.ExtractFile(e, path);
                        }
                        Zip.Close();

                        // CM_Update_Manage runs after the archive is closed, so the extracted
                        // folder is complete when it is checked and moved.
                        CM_Update_Manage(item);

                    }
                }
                // RestartApplication is only passed on to the GUI info and logged; no restart
                // happens here.
                if (autoupdate.RestartApplication)
                {
                    /* Force restart is disabled, now in GUI will appear pop up with new addendum  */
                    _UpdatePatchDataInfo.RestartApplication = autoupdate.RestartApplication;
                    File.AppendAllText(historyPath, "\r\n " + dateString + " RESTART ");
                }

            }
            else if (autoupdate.ExitMessage() != ConstFile.ErrorCode.NONE_IS_RECENT)
                File.AppendAllText(historyPath, "\r\n" + dateString + " " + autoupdate.ExitMessage().ToString());
            else
                File.AppendAllText(historyPath, "\r\n" + dateString + " SKIP ");
        }

        /// <summary>
        /// Only Protocols.zip and ChangeLog.zip are acted on; other names leave updateCheck at
        /// UPDATE_NONE. Any exception, from the checks or the folder move, becomes UPDATE_FAIL with
        /// its message, and a failure restores the config backup and removes newDirName.
        /// </summary>
        private static void CM_Update_Manage(DownloadFileInfo item)
        {
            UpdateFinalCheck updateCheck = UpdateFinalCheck.UPDATE_NONE;

            string failMsg = "";
            string newDirName = "";
            string oldDirName;
            string changeLogPath;

            try
            {
                switch (item.Name)
                {
                    case "Protocols.zip":
                        // Replace the protocols folder with the new one if its version is newer
                        newDirName = Path.Combine(item.StoringPath, "Protocols");
                        oldDirName = _ProtocolsPath;

                        changeLogPath = Path.Combine(newDirName, "ChangeLog.txt");

                        updateCheck = CM_Update_FinalCheck(item, ref failMsg, changeLogPath, UpdateFileCfgIdx.CFGIDX_PROTOCOLS);

                        if (updateCheck == UpdateFinalCheck.UPDATE_OK)
                        {
                            // The old folder is deleted first because Directory.Move needs the
                            // destination not to exist; the notification flag is set before the
                            // move, so it is already set if the move throws.
                            if (Directory.Exists(oldDirName))
                                Directory.Delete(oldDirName, true);
                            _UpdatePatchDataInfo.GUInotification_ProtocolsUpdated = true;
                            Directory.Move(newDirName, oldDirName);
                        }
                        break;
                    case "ChangeLog.zip":
                        changeLogPath = Path.Combine(item.StoringPath, "ChangeLog.txt");

                        // The change log is only checked; with CFGIDX_NONE the comparison is
                        // against a freshly initialised config rather than a stored one.
                        updateCheck = CM_Update_FinalCheck(item, ref failMsg, changeLogPath, UpdateFileCfgIdx.CFGIDX_NONE);
                        break;

                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                updateCheck = UpdateFinalCheck.UPDATE_FAIL;
                failMsg = e.Message;
            }
            
            if (updateCheck == UpdateFinalCheck.UPDATE_FAIL)
            {
                CM_Update_RestoreCfgBkp(failMsg, newDirName);
            }
        }

        /// <summary>
        /// Both paths go through GetFullPath, which resolves . and .. segments, and the root gets a
        /// trailing separator so that a sibling such as C:\data\ProtocolsOld does not pass as
        /// inside C:\data\Protocols. A null or empty base means the current directory, and the
        /// comparison ignores case.
        /// </summary>
        private static bool CM_IsPathInsideFolder(string baseDir, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any older backup is overwritten, so the backup always reflects the config as it was just
        /// before this update pass.
        /// </summary>
        private static void CM_Update_CreateCfgBkp()
        {
            string configfilePath = Path.Combine(_ConfigPath, "AutoUpdater.config");
            string backupconfigfilePath = configfilePath + ".bkp";
            System.IO.File.Copy(configfilePath, backupconfigfilePath, true);

        }

        private static UpdateFinalCheck CM_Update_FinalCheck(DownloadFileInfo item, ref string failMsg, string cahngeLogPath, UpdateFileCfgIdx patchCfgIdx)
        {
            UpdateFinalCheck updateCheck = UpdateFinalCheck.UPDATE_NONE;

            if (File.Exists(cahngeLogPath))
            {
                string[] changerLogLines = File.ReadAllLines(cahngeLogPath);
                if (item.LastVer == changerLogLines[0])
                {
                    /* DB files version same as serve version, do:
                            - retrive from Gui DB the current version
                            - if the new version is greater, notify GUI and update change log */
                    SqlLiteManager.GuiConfig dBConfigLocal = new SqlLiteManager.GuiConfig();
                    if (patchCfgIdx != UpdateFileCfgIdx.CFGIDX_NONE)
                    {
                        Dictionary<int, SqlLiteManager.GuiConfig> queryQesult = _Sql_GuiConfig.Query_GetGUIConfig();
                        // For indexed items the stored version comes from the GUI config entry
                        // with key 8; a missing key throws.
                        dBConfigLocal = queryQesult[8];
                    }
                    else
                        dBConfigLocal.Int();

                    int serverFileVersion = int.Parse(Regex.Replace(changerLogLines[0], "[.]", ""));
                    if (serverFileVersion > dBConfigLocal.Value)
                    {
                        _UpdatePatchDataInfo.GUInotification_ChangeLogUpdated = true;
                        _UpdatePatchDataInfo.ProtocolsVersion = item.LastVer;
                        // Change-log text is appended, so several updates in one pass accumulate
                        // in the notification.
                        _UpdatePatchDataInfo.ChangeLog.Append(File.ReadAllText(cahngeLogPath) + Environment.NewLine);
                        updateCheck = UpdateFinalCheck.UPDATE_OK;
                    }
                    else
                        updateCheck = UpdateFinalCheck.UPDATE_NONE;
                }
                else
                {
                    updateCheck = UpdateFinalCheck.UPDATE_FAIL;
                    failMsg = "Update Protocols: version mismatch, serverItem = " + item.LastVer + " changeLogItem = " + changerLogLines[0];
                }
            }
            else
            {
                updateCheck = UpdateFinalCheck.UPDATE_FAIL;
                failMsg = "Update Protocols: ChangeLog does not exist.";
            }

            return updateCheck;
        }

        /// <summary>
        /// Logs the reason, then puts back AutoUpdater.config from its .bkp and deletes the
        /// extracted sourceDir. With no backup the config itself is deleted and that is logged, and
        /// sourceDir is left in place.
        /// </summary>
        private static void CM_Update_RestoreCfgBkp(string msg, string sourceDir )
        {
            string historyPath = Path.Combine(_ConfigPath, "DownloadHistory.txt");

            string backupconfigfilePath = Path.Combine(_ConfigPath, "AutoUpdater.config.bkp");
            string configfilePath = Path.Combine(_ConfigPath, "AutoUpdater.config");

            File.AppendAllText(historyPath, "\r\n\tRESTORE .config.bkp -> " + msg);

            if (System.IO.File.Exists(backupconfigfilePath))
            {
                System.IO.File.Copy(backupconfigfilePath, configfilePath, true);
                if (Directory.Exists(sourceDir))
                    Directory.Delete(sourceDir, true);
            }
            else
            {
                System.IO.File.Delete(configfilePath);
                File.AppendAllText(historyPath, "\r\n\t\t .bkp not found -> AutoUpdater.config deleted!!");
            }
        }

        /// <summary>
        /// Zips a folder tree bottom-up: each subfolder is zipped first into an archive placed in
        /// its parent, then this folder's files, now including those child archives, go into
        /// zipPath.Name + ".zip" inside rootDir. Example: root\A holding B\f.txt produces A\B.zip
        /// with f.txt, then root\A.zip holding B.zip and A's own files. A folder without subfolders
        /// is always zipped, even if empty; the path of the created archive is returned.
        /// </summary>
        private static string CM_ZipDirecory(string rootDir, DirectoryInfo zipPath, ref ZipStorer zipRef)
        {
            bool addSelf = false;
            string zipFileToReturn = "";
            string[] allDirs = Directory.GetDirectories(zipPath.FullName, "*.*", SearchOption.TopDirectoryOnly);
            string[] fileNames = Directory.GetFiles(zipPath.FullName, "*.*", SearchOption.TopDirectoryOnly);

            if (allDirs.Length > 0)
            {
                foreach (string s in allDirs)
                {
                    DirectoryInfo currentDir = new DirectoryInfo(s);
                    // Each child is zipped into its own parent, which is zipPath, so the child
                    // archives appear as files of this folder.
                    CM_ZipDirecory(currentDir.Parent.FullName, currentDir, ref zipRef);
                }

                // Files are listed again so the child archives just written are included.
                fileNames = Directory.GetFiles(zipPath.FullName, "*.*", SearchOption.TopDirectoryOnly);
                if (fileNames.Length > 0)
                    addSelf = true;
            }
            else
                addSelf = true;

            if (addSelf)
            {
                ZipStorer currentZip;
                string fileNameZipExt = zipPath.Name + ".zip";
                zipFileToReturn = Path.Combine(rootDir, fileNameZipExt);
                currentZip = ZipStorer.Create(zipFileToReturn, "");
                foreach (string s in fileNames)
                {
                    currentZip.AddFile(ZipStorer.Compression.Deflate, s, Path.GetFileName(s), s);
                }
                currentZip.Close();
            }

            return zipFileToReturn;
        }

        /// <summary>
        /// Depth first: subfolders are created and filled before the files of the current folder
        /// are copied. FileInfo.CopyTo without overwrite throws if a file of the same name already
        /// exists in target.
        /// </summary>
        private static void CM_CopyDirectoryRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            foreach (DirectoryInfo dir in source.GetDirectories())
                CM_CopyDirectoryRecursively(dir, target.CreateSubdirectory(dir.Name));
            foreach (FileInfo file in source.GetFiles())
            {
                file.CopyTo(Path.Combine(target.FullName, file.Name));
            }
        }
        #endregion

        /// <summary>
        /// Clears the message info and asks the worker to cancel, but the worker loop tests the
        /// polling state, so setting POLLING_TH_DEACTIVE is what ends it after its current pass.
        /// </summary>
        private static void CM_StopPollingThread()
        {

            _Polling_MessageInfo = new WriteSpecialOp();
            _POLLING_ReadThread.CancelAsync();
            CM_ChangePollingThState(PollingThread_State.POLLING_TH_DEACTIVE);

            Thread.Sleep(100);

            _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
            _Tx_Polling_Data = null;
            CM_UpdateLog("Polling thread end.");
        }

        private static void CM_StartPollingThread(WriteSpecialOp specOpParameters, byte[] cmd)
        {
            // The command is copied so later changes to the caller's array do not alter what the
            // worker sends.
            _Tx_Polling_Data = new byte[cmd.Length];
            Array.Copy(cmd, _Tx_Polling_Data, cmd.Length);
            _Polling_MessageInfo = specOpParameters;

            // If the worker is still running, as in its pause after a stop, it is only set active
            // again, and it picks up the command and the operation info on its next pass.
            CM_ChangePollingThState(PollingThread_State.POLLING_TH_ACTIVE);
            if (!_POLLING_ReadThread.IsBusy)
            {
                _POLLING_ReadThread.RunWorkerAsync();
                CM_UpdateLog("Polling thread Start.....");
            }
        }

        /// <summary>
        /// Thread running one each time is tune period time, send poll message and then listen for response
        /// behind a timeout. When comunication is OK send the direct command to module.
        /// </summary>
        private static void _POLLING_ReadThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // The worker first waits 2 s, then keeps waiting in 1 s steps while the USB link is
            // locked and a render is in progress.
            Thread.Sleep(2000);
            while (CM_USB_IsLocked() && _CmData.PendingActions.Rendering)
                Thread.Sleep(1000);
            do
            {
                // The stored command goes out only when not paused, connected and the link is
                // free; every such pass also tells the GUI the USB is up.
                if (_CmData.State.PollingTh_State != PollingThread_State.POLLING_TH_PAUSE && _CmData.USB.Connected && !CM_USB_IsLocked())
                {
                    _GUI.IsUsbConnected(true);
                    byte[] txPollingCommand = _Tx_Polling_Data;

                    if (CM_USB_SendAndLock(txPollingCommand))
                        CM_UpdateLog("POLLING TX -> ", MtBusCmd.PrintMsg(MtBusCmd.ParseMsg(txPollingCommand)).ToString());

                }
                // If received no negative answer evaluate message
                else if (CM_USB_IfReceivedUnlock())
                {
                    bool refreshNecessary = false;
                    List<DevicePage> pagesInfos = _CmData.GUI.Pages;
                    List<GuiManager.DeviceParameterInfo> idListForTx = new List<GuiManager.DeviceParameterInfo>();

                    /* Use the poll message info to update the pages */
                    _Polling_MessageInfo.ParameterInfo.Value = _CmData.USB.GetMsgDataField();
                    // The reply data field becomes the value of the polled parameter, written into
                    // its page under the parameter's Id.
                    pagesInfos[_Polling_MessageInfo.ParameterInfo.Page].ParPage.SetParameterInfo(_Polling_MessageInfo.ParameterInfo.Id, _Polling_MessageInfo.ParameterInfo);

                    CM_UpdateLog("POLLING RX <- OK. ", MtBusCmd.PrintMsg(_CmData.USB.GetMtBusMsg()).ToString() + "\r\n");

                    GuiManager.ParameterRowDescriptor pollingMsg = new GuiManager.ParameterRowDescriptor();
                    // The clone then takes CustomCommandID, so the device object sees the update
                    // under the ID of the original direct command rather than the polled
                    // parameter.
                    pollingMsg.Clone(_Polling_MessageInfo.ParameterInfo);
                    /* Set the id with the one refers to the original direct command */
                    pollingMsg.Id = _Polling_MessageInfo.CustomCommandID;

                    // Update page list
                    if (_CmData.PluggedDeviceObject.UpdateRealTimeParameters(pollingMsg, pagesInfos, ref idListForTx))
                    {
                        // Set data in changed parameters idndex page. That page should be updated too
                        foreach (GuiManager.DeviceParameterInfo msg in idListForTx)
                        {
                            // Every parameter the device object lists is queued on the GUI, and
                            // one refresh follows only if that list was non-empty.
                            refreshNecessary = true;
                            _GUI.ParameterToUpdate(msg);
                        }

                        if (refreshNecessary)
                            _GUI.RealTimeUpdateParameters();
                    }
                    else
                    {
                        // A false return stops polling and asks the GUI for an update.
                        CM_UpdateLog("- PluggedDeviceObject.UpdateRealtimeparameters() returned FALSE - ");
                        CM_StopPollingThread();
                        _CM_GUI_CallUpdate();
                    }
                }
                else if (_CmData.PendingActions.USB_Fail)
                {
                    _CmData.USB.Reset();
                    _CmData.PendingActions.SetAction(PendingActions.ActionName.Clear_USB_ALL);
                    // After a USB failure the same stop sequence runs, reusing the false-return
                    // log line.
                    CM_USB_Fail();
                    CM_UpdateLog("- PluggedDeviceObject.UpdateRealtimeparameters() returned FALSE - ");
                    CM_StopPollingThread();
                    _CM_GUI_CallUpdate();
                }

                // Each pass ends with a 1.5 s pause; the loop continues only while the state is
                // POLLING_TH_ACTIVE, so a pause or deactivation ends the worker and
                // CM_StartPollingThread has to start it again.
                Thread.Sleep(1500);
            }
            while (_CmData.State.PollingTh_State == PollingThread_State.POLLING_TH_ACTIVE);
        }

    }
}
