/*
 * Defines the state names and the plain data the content manager keeps for a session: main and
 * sub-state enums, step enums for interface reconnection and firmware download, the pending USB
 * action flags, and structs for the device, the module, the USB exchange, the GUI pages, the
 * firmware download and special writes. All of these are structs gathered into contentManagerData,
 * so one static value holds the whole session. Each part is cleared by its own Reset, which keeps
 * what outlives a device: the supported device list and the USB Connected flag. Flags change
 * through small methods (SetAction, FillRxMsg, PageToUpdate, the TxMsg setter) rather than by
 * direct writes, and those methods keep related flags tied together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PRG007_V3.Devices;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("PRG007_V3.Tests")]

namespace PRG007_V3
{
    /// <summary>
    /// Data holders and state names of the content manager.
    /// </summary>
    internal static partial class ContentManager
    {
        // When set, devices disabled in the database are listed and recognised too.
        private static bool _IsELVOVO = false;

        #region State names

        /// <summary>
        /// Values are implicit from 0 upward, so the order of the members is their numeric value;
        /// inserting a member shifts every later one.
        /// </summary>
        internal enum ContentManager_State
        {
            CM_STATE_IDLE = 0,                  // 0: no session (OnUSB_Disconnected relies on it)
            CM_STATE_FAIL,
            CM_STATE_INTERF_DISCONNECT,
            CM_STATE_INTERF_CONNECTING,
            CM_STATE_DEVICE_CONNECTING,
            CM_STATE_DEVICE_CONNECTED,
            CM_STATE_INTERFACE_RECONNECTING,
            CM_STATE_DEBUG
        }

        /// <summary>
        /// Sub-states also count up from CM_SUBS_IDLE = 0, so the default value of a CmStateInfo
        /// field is CM_SUBS_IDLE.
        /// </summary>
        internal enum ContentManager_SubState
        {
            CM_SUBS_IDLE = 0,
            CM_SUBS_LOSTCONNECTION,
            CM_SUBS_DEV_CHECK_USBCONNECTION,
            CM_SUBS_MANAGE_DEV_PAGE,
            CM_SUBS_GUI_DRAW,
            CM_SUBS_MANAGE_DEV_DATA,
            CM_SUBS_DRAW,
            CM_SUBS_GUI_UPDATE_DATA,
            CM_SUBS_GUI_UPDATE_GUI,
            CM_SUBS_CAN_PROTSETUP,
            CM_SUBS_CAN_PROTUPDATE,
            CM_SUBS_BOOTMODE_ON,
            CM_SUBS_FWUPDATE_GO,
            CM_SUBS_SET_BAUDRATE,
            CM_SUBS_ACTIVATE_SERIALCOM,
            CM_SUBS_GET_DEV_ID,
            CM_SUBS_SET_TESTMODE,
            CM_SUBS_AUX_MODULE,
            CM_SUBS_DEV_NOTRECOG
        }

        /// <summary>
        /// A zero-initialised CmStateInfo starts with both polling fields at POLLING_TH_DEACTIVE.
        /// </summary>
        internal enum PollingThread_State
        {
            POLLING_TH_DEACTIVE = 0,            // 0: polling is started only from this state
            POLLING_TH_ACTIVE,
            POLLING_TH_PAUSE
        }

        internal enum InterfaceReconnectStep
        {
            /// <summary>
            /// Implicit values run from 0 to 6; CmDataInfo keeps the current step as a byte in
            /// InterfaceReconnect_Step, and its Reset writes 0, which is INTERECON_INTER_BAUD.
            /// </summary>
            INTERECON_INTER_BAUD,
            INTERECON_INTER_ENABLE,
            INTRECON_STEP_TESTMODE_5,
            INTRECON_STEP_SET_BAUD1,
            INTRECON_STEP_ENABLECOM1,
            INTRECON_STEP_SET_BAUD2,
            INTRECON_STEP_ENABLECOM2
        }

        internal enum FwUpdateStep
        {
            /// <summary>
            /// Implicit values run from 0 to 4; a zeroed field of this type reads
            /// FW_UPDATE_STEP_DEVID.
            /// </summary>
            FW_UPDATE_STEP_DEVID,
            FW_UPDATE_STEP_BOOTREQ,
            FW_UPDATE_STEP_CLEANFLASH,
            FW_UPDATE_STEP_SENDFW,
            FW_UPDATE_STEP_END
        }

        internal enum UpdateFinalCheck
        {
            /// <summary>
            /// UPDATE_NONE is 0, so a fresh or zeroed field reads as no result yet rather than as
            /// OK or fail.
            /// </summary>
            UPDATE_NONE,
            UPDATE_OK,
            UPDATE_FAIL
        }

        internal enum UpdateFileCfgIdx
        {
            /// <summary>
            /// CFGIDX_NONE is 0, the default of a zeroed field of this type.
            /// </summary>
            CFGIDX_NONE,
            CFGIDX_PROTOCOLS                    // compare with GUI config row 8 (protocols version)
        }

        /// <summary>
        /// Debug levels on the scale of Config.db row 4 (GuiManager.DebugLevel).
        /// </summary>
        internal static class ContentManager_DebugLevel
        {
            public const GuiManager.DebugLevel CM_DEBUG_1 = GuiManager.DebugLevel.DEBUG_LVL_1;    // EEPROM pages read and drawn
        }

        #endregion State names

        #region Pending actions

        private partial struct PendingActions
        {
            /// <summary>
            /// SetAction has a case for each member and no default, so a member added here without
            /// a matching case changes nothing.
            /// </summary>
            public enum ActionName
            {
                Set_ConnectClickEvent,
                Clear_ConenctClickEvent,
                Clear_USB_ALL,
                Lock_USB_tx,
                Unlock_USB_tx,
                Lock_USB_rx,
                Unlock_USB_rx,
                Lock_USB_NewData,
                Unlock_USB_NewData,
                Set_USB_Fail,
                Rendering_Start,
                Rendering_End
            }

            /// <summary>
            /// These properties only read the flags; every change goes through SetAction.
            /// </summary>
            public bool USB_RxLock
            {
                get { return IsRxPending; }
            }

            public bool USB_TxLock
            {
                get { return IsTxPending; }
            }

            public bool USB_NewData
            {
                get { return IsNewData; }
            }

            public bool USB_Busy
            {
                // A request is queued or a reply is awaited.
                get { return IsTxPending || IsRxPending; }
            }

            /// <summary>
            /// Each action sets or clears fixed flags; several touch more than one flag so related
            /// states cannot drift apart, as Set_USB_Fail and the rendering pair show.
            /// </summary>
            public void SetAction(ActionName action)
            {
                switch (action)
                {
                    case ActionName.Set_ConnectClickEvent:
                        IsConnectEvent = true;
                        break;
                    case ActionName.Clear_ConenctClickEvent:
                        IsConnectEvent = false;
                        break;
                    // Resets the four USB flags together but leaves IsConnectEvent and the
                    // rendering flags as they are.
                    case ActionName.Clear_USB_ALL:
                        IsTxPending = false;
                        IsRxPending = false;
                        IsNewData = false;
                        IsFail = false;
                        break;
                    case ActionName.Lock_USB_tx:
                        IsTxPending = true;
                        break;
                    case ActionName.Unlock_USB_tx:
                        IsTxPending = false;
                        break;
                    case ActionName.Lock_USB_rx:
                        IsRxPending = true;
                        break;
                    case ActionName.Unlock_USB_rx:
                        IsRxPending = false;
                        break;
                    case ActionName.Lock_USB_NewData:
                        IsNewData = true;
                        break;
                    case ActionName.Unlock_USB_NewData:
                        IsNewData = false;
                        break;
                    case ActionName.Set_USB_Fail:
                        // The USB layer has given up on the request: no reply is awaited any more.
                        IsFail = true;
                        IsTxPending = false;
                        IsRxPending = false;
                        break;
                    // Rendering_Start raises IsRendering and IsLock together and Rendering_End
                    // clears both, so the two stay equal while only these actions change them.
                    case ActionName.Rendering_Start:
                        IsRendering = true;
                        IsLock = true;
                        break;
                    case ActionName.Rendering_End:
                        IsRendering = false;
                        IsLock = false;
                        break;
                }
            }
        }

        #endregion Pending actions

        #region Content manager data

        /// <summary>
        /// Everything the content manager keeps about the session. A struct (as are its parts), so
        /// the never-constructed static _CmData is usable from the start.
        /// </summary>
        private struct contentManagerData
        {
            /// <summary>
            /// CmDataInfo, GuiData, PendingActions, CmStateInfo and CmUsbData are structs, so they
            /// start zeroed inside the aggregate; reference fields such as Pages or SuportedDevices
            /// stay null until assigned.
            /// </summary>
            public CmDataInfo Data;
            public GuiManager.DebugLevel DebugLevel;
            public GuiData GUI;
            public PendingActions PendingActions;
            public InterfaceDevice PluggedDeviceObject;
            public CmStateInfo State;
            public CmUsbData USB;
        }

        internal struct CmDataInfo
        {
            public CmDeviceInfos DeviceInfos;
            public CmAuxInfos AuxInfos;
            public bool IsAuxConnected;
            public bool IsCanModified;
            public bool IsParametersModified;
            public bool IsSetupBaudRate;
            public byte InterfaceReconnect_Step;
            public byte TestModeNumber;
            public Dictionary<int, SqlLiteManager.DeviceDescriptor> SuportedDevices;

            /// <summary>
            /// Forgets the device and module; the supported devices list (read once at start) is kept.
            /// </summary>
            public void Reset()
            {
                // A new CmDeviceInfos leaves Name null; setting it to "" lets later code
                // concatenate or compare the name without a null check, while DevInfo_Raw stays
                // null until a reply is stored.
                DeviceInfos = new CmDeviceInfos();
                DeviceInfos.Name = "";
                AuxInfos = new CmAuxInfos();
                IsAuxConnected = false;
                IsCanModified = false;
                IsParametersModified = false;
                IsSetupBaudRate = false;
                InterfaceReconnect_Step = 0;
                TestModeNumber = 0;
            }
        }

        /// <summary>
        /// CmDataInfo.Reset zeroes all of this, so RetryCnt and TotRetry start again at 0 for each
        /// device.
        /// </summary>
        internal struct CmDeviceInfos
        {
            public string Name;
            public string DataBaseName;
            public byte[] DevInfo_Raw;                  // Device_GetID reply: [1] id, [2] version (bit 7 boot), [3] sub-version
            public MtBusCmd.MtBusBaudRate BaudRate;
            public int Dev_GuiIdx;
            public int DeviceRevision;
            public bool IsBootMode;
            public bool IsBootModeSync;
            public bool IsModuleActive;
            public int RetryCnt;
            public int TotRetry;
        }

        /// <summary>
        /// All fields read 0 or null after CmDataInfo.Reset.
        /// </summary>
        internal struct CmAuxInfos
        {
            public byte[] AuxInfo_Raw;                  // Device_GetAUX reply
            public byte HwVersion;
            public byte ModuleId;
            public byte FwVersion;
            public byte CimStatus;
            public byte HpcHWVersion;
            public byte SpeedId;
            public byte UnlockFlashCode;
            public int BytePerSlot;
            public string Name;                         // null: module not in the database
        }

        /// <summary>
        /// Each current value has a Prev or Old partner of the same type; a zeroed instance reads
        /// CM_STATE_IDLE, CM_SUBS_IDLE and POLLING_TH_DEACTIVE for both.
        /// </summary>
        internal struct CmStateInfo
        {
            public ContentManager_State MainState;
            public ContentManager_State PrevMainState;
            public ContentManager_SubState MainSubState;
            public ContentManager_SubState PrevMainSubState;
            public bool PrevAuxConnection;
            public PollingThread_State PollingTh_State;
            public PollingThread_State PollingTh_OldState;
            public int ResetTimeOut;                    // seconds
            public byte[] CurrentDevInfo_Raw;
        }

        /// <summary>
        /// The content manager's view of the current USB exchange.
        /// </summary>
        internal struct CmUsbData
        {
            /// <summary>
            /// Connected is the only field Reset keeps, so dropping an exchange does not forget
            /// that the USB link is up.
            /// </summary>
            public bool Connected;
            public bool IsMsgSend;                      // a request is outstanding
            public bool RxOverride;
            private byte[] _TxMsg;
            private bool _IsNewData;
            private bool _IsUnexpectedData;
            private MtBusCmd.MtBusCmdStruct _RxMsg;
            private MtBusCmd.MtBusCmdStruct _UnexpectedRxMsg;

            /// <summary>
            /// Only the new-data flag is cleared here; an unexpected message already stored keeps
            /// IsUnexpectedDataEnable true until Reset.
            /// </summary>
            public byte[] TxMsg
            {
                get { return _TxMsg; }
                // A new request makes a reply still held stale.
                set { _TxMsg = value; _IsNewData = false; }
            }

            /// <summary>
            /// True from FillRxMsg until the next TxMsg assignment or Reset; the reply itself stays
            /// readable through GetRxMessage after the flag drops.
            /// </summary>
            public bool IsNewDataEnable
            {
                get { return _IsNewData; }
            }

            /// <summary>
            /// Set by FillUnexpectedRxMsg and cleared only by Reset.
            /// </summary>
            public bool IsUnexpectedDataEnable
            {
                get { return _IsUnexpectedData; }
            }

            /// <summary>
            /// Drops the request and the reply flags; Connected is kept.
            /// </summary>
            public void Reset()
            {
                // The backing fields are cleared directly rather than through TxMsg, so the
                // request and both reply flags go at once; the stored messages are kept and the
                // getters still return them.
                _TxMsg = null;
                IsMsgSend = false;
                RxOverride = false;
                _IsNewData = false;
                _IsUnexpectedData = false;
            }

            /// <summary>
            /// Replaces any earlier reply; only one reply is held, so a second fill before the
            /// first is read overwrites it.
            /// </summary>
            public void FillRxMsg(MtBusCmd.MtBusCmdStruct msg)
            {
                _RxMsg = msg;
                _IsNewData = true;
            }

            /// <summary>
            /// Kept apart from the reply slot, so an unsolicited message neither overwrites nor
            /// flags the answer to the outstanding request.
            /// </summary>
            public void FillUnexpectedRxMsg(MtBusCmd.MtBusCmdStruct msg)
            {
                _UnexpectedRxMsg = msg;
                _IsUnexpectedData = true;
            }

            /// <summary>
            /// Returns whatever was last filled, or a zeroed MtBusCmdStruct if nothing ever was;
            /// IsNewDataEnable tells whether it answers the current request.
            /// </summary>
            public MtBusCmd.MtBusCmdStruct GetRxMessage()
            {
                return _RxMsg;
            }

            /// <summary>
            /// Returns the same stored reply as GetRxMessage.
            /// </summary>
            public MtBusCmd.MtBusCmdStruct GetMtBusMsg()
            {
                return _RxMsg;
            }

            public MtBusCmd.MtBusCmdStruct GetUnexpectedRxMessage()
            {
                return _UnexpectedRxMsg;
            }

            /// <summary>
            /// Data field of the last reply, never null.
            /// </summary>
            public byte[] GetMsgDataField()
            {
                // A missing data field gives a zero-length array, so callers can test Length
                // without a null check.
                return _RxMsg.B5Bx_data ?? new byte[0];
            }
        }

        internal struct GuiData
        {
            public enum PageType
            {
                PAGE_NONE = 0,
                PAGE_PARAMETERS = 1,
                PAGE_EEPROM = 2
            }

            public List<DevicePage> Pages;
            public int CurPageIdx;
            public int CurParameterRowIdx;
            public bool IsFirstLogRow;
            private PageType _PagesToUpdate;            // requests add up until PAGE_NONE clears them

            /// <summary>
            /// Tests a single bit; PAGE_PARAMETERS = 1 and PAGE_EEPROM = 2 occupy separate bits, so
            /// the two properties are independent.
            /// </summary>
            public bool IsEEpromUpdate
            {
                get { return (_PagesToUpdate & PageType.PAGE_EEPROM) != 0; }
            }

            public bool IsParameterToUpdate
            {
                get { return (_PagesToUpdate & PageType.PAGE_PARAMETERS) != 0; }
            }

            /// <summary>
            /// Requests combine bitwise: PageToUpdate(PAGE_PARAMETERS) then
            /// PageToUpdate(PAGE_EEPROM) leaves 1 | 2 = 3, so IsParameterToUpdate and
            /// IsEEpromUpdate are both true; PageToUpdate(PAGE_NONE) brings the value back to 0.
            /// </summary>
            public void PageToUpdate(PageType type)
            {
                if (type == PageType.PAGE_NONE)
                    _PagesToUpdate = PageType.PAGE_NONE;
                else
                    _PagesToUpdate |= type;
            }

            /// <summary>
            /// Drops the pages (null until a device installs its own) and the cursors.
            /// </summary>
            public void Reset()
            {
                Pages = null;
                CurPageIdx = 0;
                CurParameterRowIdx = 0;
                _PagesToUpdate = PageType.PAGE_NONE;
            }
        }

        #endregion Content manager data

        #region Firmware update data

        /// <summary>
        /// State of a firmware (Intel-HEX) download.
        /// </summary>
        internal struct FwUpdateStruct
        {
            public string HexFile;                      // text of the hex file, null = none loaded
            public PRG007_V3.HexFile HexTools;
            public FwPacketData FwPacket;
            public string TempRow;
            public string LogRow;
            public int HexRecordLen_bytes;
            public int HexRecordLen_chars;
            public int Datalen;
            public bool IsDataRecord;
            public bool IsOffset;
            public bool IsStartSegment;
            public bool IsEndOfFile;
            public bool OkForSend;
            public bool GoNextRectord;
            public bool IsIdDevice;
            public bool SkipIdRecord;
            public bool IsWait;
            public bool IsEndOfBoot;
            public bool DevInBooteMode;
            public bool Error;
            public int CheckEmptyRecord;
            public int SubstringCounter;                // read position in HexFile
            public int RecordCounter;
            public int HexSectorOffset;
            public string HexEntryPoint;
            public byte[] Cmd;
            public ushort Crc;
            public int PreBootMsgCnt;

            /// <summary>
            /// Starts a new download of the hex file at hexFilePath.
            /// </summary>
            public void Reset(string hexFilePath)
            {
                // Assigning a fresh struct to this zeroes every field first, so nothing from an
                // earlier download survives; the file is read afterwards, and if File.ReadAllText
                // throws, the struct is left zeroed with HexFile null.
                this = new FwUpdateStruct();
                HexFile = File.ReadAllText(hexFilePath);
                HexTools = new PRG007_V3.HexFile();
                Crc = 0xFFFF;                           // same seed as the CAN protocol upload
            }
        }

        internal struct FwPacketData
        {
            public byte Address_MSB;
            public byte Address_MidSB;
            public byte Address_LSB;
            /// <summary>
            /// 32 hex characters encode 16 bytes, two characters per byte.
            /// </summary>
            public byte[] HexData;                      // 32 ASCII hex characters of one record
        }

        #endregion Firmware update data

        /// <summary>
        /// A parameter write that is not a plain bus write (CAN setup/update, test command, PLIP
        /// setup), and the polling request.
        /// </summary>
        internal struct WriteSpecialOp
        {
            public bool IsDelayedParametersList_Active;
            public bool IsPollingRequest;
            public GuiManager.ParameterRowDescriptor ParameterGuiDescriptor;
            public MtBusCmd.MtBusCommands WriteMtBusCmdType;
            public GuiManager.DeviceParameterInfo ParameterInfo;
            public byte[] EEpromValue;
            public WriteOpType OperationType;
            public object SpecOpeData;                  // CAN update: protocol file path
            public byte CustomCommandID;                // 0 = none
        }
    }
}
