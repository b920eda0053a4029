using System;
using static PRG007_V3.GuiManager;
using System.Windows;
using Microsoft.Office.Interop.Excel;
namespace PRG007_V3
{
    /// <summary>
    /// One pending protocol slot setup request for a device; it is acted on only while
    /// IsSetupRequestActive is set.
    /// </summary>
    internal struct CanProtSetupCommand
    {
        /// <summary>
        /// Indicates that a setup command must be sended to the device
        /// </summary>
        public bool IsSetupRequestActive;
        /// <summary>
        /// Indicate the command code to send to the device in order to setup protocol slot
        /// </summary>
        public MtBusCmd.MtBusCommands CanSlotSetup;
        /// <summary>
        /// Device Slot Id associated to the "ProtIdentifier" used to identify the protocol within the firmware
        /// </summary>
        public byte SlotId;
        /// <summary>
        /// Protocol associated and selectable in the "PRM_PrldSlotxxId" parameter of the device
        /// </summary>
        public byte ParB;
        /// <summary>
        /// Indicate at what step the connection to the device must be done
        /// </summary>
        public byte ReconnectStep;
    }
    /// <summary>
    /// Steps of a protocol update; the declared order follows the update sequence of unlocking
    /// flash, writing protocols, checking the CRC, then setting the protocol ID, and NONE means no
    /// update is running.
    /// </summary>
    internal enum CanProtUpdateSteps
    {
        CAN_UPDT_STEP_NONE,
        CAN_UPDT_STEP_UNLOCKFLASH,
        CAN_UPDT_STEP_UPDATEPROTOCOLS,
        CAN_UPDT_STEP_CHECKCRC,
        CAN_UPDT_STEP_SETPROTID,
    }
    /// <summary>
    /// Struct that contains variable command
    /// to send to the device
    /// </summary>
    internal struct DeviceCommands
    {
        /// <summary>
        /// Reset page command with password protected page
        /// </summary>
        public MtBusCmd.MtBusCommands ResetPage_protected;
        /// <summary>
        /// Reset page command 
        /// </summary>
        public MtBusCmd.MtBusCommands ResetPage;
        /// <summary>
        /// Read page command
        /// </summary>
        public MtBusCmd.MtBusCommands ReadPage;
        /// <summary>
        /// Write page command
        /// </summary>
        public MtBusCmd.MtBusCommands WritePage;
        /// <summary>
        /// Command used to read the configuration of the actual slots in the device
        /// </summary>
        public MtBusCmd.MtBusCommands CanReadCfg_ActualSlotCfg;
        /// <summary>
        /// Command used to read the configuration of all the slots of the device
        /// </summary>
        public MtBusCmd.MtBusCommands CanReadCfg_AllSlotCfg;
        /// <summary>
        /// Command used to read the informations of the slots of the device ( for ex. Device Type and Name )
        /// </summary>
        public MtBusCmd.MtBusCommands CanSlotInfo;
        /// <summary>
        /// Command used to setup the protocol to use in the firmware of the device
        /// </summary>
        public MtBusCmd.MtBusCommands CanSlotSetup;
        /// <summary>
        /// Command used to send device specific can data 
        /// </summary>
        public MtBusCmd.MtBusCommands CanSendDataSlot;
        /// <summary>
        /// Flac that indicate that at least one Can module exist into the device
        /// </summary>
        public bool ExistExternModule;
        /// <summary>
        /// Command used to check device firmware CRC
        /// </summary>
        public MtBusCmd.MtBusCommands VerifyFwCrc;
        /// <summary>
        /// Protocol count
        /// </summary>
        public int CanProtocolCnt;
    }
    /// <summary>
    /// Data for a single write operation passed by reference to WriteParameters, so the device can
    /// fill or change MsgToSend and the other fields before sending.
    /// </summary>
    internal struct WriteData
    {
        public ParameterRowDescriptor ModifiedparameterData;
        public DeviceParameterInfo ModifiedParameterInfo;
        public byte CustomId;
        /// <summary>
        /// Marks a write made as a polling request rather than a user change.
        /// </summary>
        public bool IsPollingRequest;
        public byte[] MsgToSend;
        /// <summary>
        /// Extra data for the special operations listed in WriteOpType; its runtime type depends on
        /// the operation.
        /// </summary>
        public object SpecialOperationData;
    }
    /// <summary>
    /// Result of WriteParameters, telling the caller how to handle the write; SKIP means nothing is
    /// sent for this write.
    /// </summary>
    internal enum WriteOpType
    {
        WRITE_TYPE_NONE,
        WRITE_TYPE_SKIP,
        WRITE_TYPE_CAN_PROTSETUP,
        WRITE_TYPE_CAN_PROTUPDATE,
        WRITE_TYPE_TESTCOMMAND,
        WRITE_TYPE_PLIP_CFG
    }
}
