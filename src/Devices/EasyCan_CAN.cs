/*
 * Adapts one CAN-capable device to the GUI's page model. The constructor maps parameter IDs to two
 * parameter pages, builds the command sets, and creates EEprom, parameter and test pages through
 * the base class. GetPages then wraps those pages in DevicePage entries with their command sets
 * and button states. ReadParameters adjusts display and save flags of selected rows on pages[1]
 * after a read and keeps the SpecialCanManager it was given. WriteParameters later uses that kept
 * CAN state to turn one edited parameter into the bytes to send, plus the hidden parameters to
 * write with it, so ReadParameters must run before any CAN protocol or transponder write.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// Implements InterfaceDevice on top of DeviceBase, from which it takes AssembleDBData, the
    /// page-building helpers and the ParameterPages, EEpromPages and TestPages dictionaries.
    /// </summary>
    internal class EasyCan_CAN : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// Set by CreateEEpages and attached to every EEprom page in GetPages.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Set by CreateParametersPages; the constructor passes the EEprom command set here too, so
        /// non-log parameter pages load and store with the EEprom block read and write commands.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        /// <summary>
        /// Attached in GetPages only to pages whose type is TAB_PAGE_LOG.
        /// </summary>
        private DeviceCommands _Command_Log;
        /// <summary>
        /// Kept by ReadParameters; WriteParameters builds CAN messages from CurrentSlot_Cfg through
        /// it and updates that configuration in place, so a read must have stored it before a CAN
        /// write.
        /// </summary>
        private SpecialCanManager _CanData;
        /// <summary>
        /// Holds the Value that ReadParameters reads for the hidden parameter _Hidden_MemOvr_IDX.
        /// </summary>
        private byte[] _OvrHidden89_value;
        private List<int> _DisabledParameterIDs = new List<int>();
        /// <summary>
        /// Maps each parameter ID to the page index (1 or 2) it is shown on; Dictionary.Add throws
        /// ArgumentException if the same ID is added twice.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages = new Dictionary<int, int>();

        /// <summary>
        /// Raised by MessageToGui, for example when ManageCanData finds a newer resident CAN
        /// protocol version.
        /// </summary>
        public event EventHandler<MessageFromDevice> MsgToGui;
        /// <summary>
        /// Fixed at 50 and read only through GetWriteDelay.
        /// </summary>
        private int _DelayBetweenEachWrite = 50;
        /// <summary>
        /// Passed to Init and checked by CreateParametersPages, which throws if more page
        /// descriptors than this are listed.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;
        private bool _IsPasswordActive = false;
        private bool _ExistModule = true;
        private bool _IsFwUpdateSupported = false;

        /// <summary>
        /// Applied as both MaxLog and MaxReg on log pages in GetPages.
        /// </summary>
        private byte _MaxLogNumber = 16;

        /// <summary>
        /// Parameter IDs that ReadParameters and WriteParameters treat specially; each one is a key
        /// assigned to page 2 in the constructor.
        /// </summary>
        private byte _Can_Protocols_IDX = 86;
        private byte _Can_Transponder_IDX = 55;
        private byte _LampIns_IDX = 73;
        private byte _LampDis_IDX = 74;
        private byte _FreeOvr_IDX = 76;
        private byte _Ovr_IDX = 87;
        private byte _Hidden_MemOvr_IDX = 89;
        private byte _Hidden_OvrRetry_IDX = 90;
        private byte _DeleteKey_IDX = 91;
        private byte _Hidden_DeleteKey_IDX = 92;
        //*********************************************************************************************************
        public EasyCan_CAN(Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData,
                           int maxParametersPerPanel)
        {
            /***************************************************************/
            // Definisce quali pagine di parametro sono disponibili e
            // assegno gli id dei parametri a ciascuna di esse            
            int pg_Idx = 1;
            // pg_Idx is reused, so every ID added below until it changes goes to page 1.
            _AssignParameterToPages.Add(1, pg_Idx);

            _AssignParameterToPages.Add(85, pg_Idx);
            _AssignParameterToPages.Add(63, pg_Idx);
            _AssignParameterToPages.Add(61, pg_Idx);
            _AssignParameterToPages.Add(64, pg_Idx);
            _AssignParameterToPages.Add(65, pg_Idx);
            _AssignParameterToPages.Add(66, pg_Idx);
            _AssignParameterToPages.Add(15, pg_Idx);
            _AssignParameterToPages.Add(3, pg_Idx);
            _AssignParameterToPages.Add(67, pg_Idx);
            _AssignParameterToPages.Add(68, pg_Idx);
            _AssignParameterToPages.Add(69, pg_Idx);
            _AssignParameterToPages.Add(70, pg_Idx);
            _AssignParameterToPages.Add(16, pg_Idx);
            _AssignParameterToPages.Add(17, pg_Idx);
            _AssignParameterToPages.Add(71, pg_Idx);

            // The remaining IDs go to page 2, which includes every ID that ReadParameters looks up
            // on pages[1], among them 77 and 88.
            pg_Idx = 2;
            _AssignParameterToPages.Add(62, pg_Idx);
            _AssignParameterToPages.Add(72, pg_Idx);
            _AssignParameterToPages.Add(73, pg_Idx);
            _AssignParameterToPages.Add(74, pg_Idx);
            _AssignParameterToPages.Add(75, pg_Idx);
            _AssignParameterToPages.Add(76, pg_Idx);
            _AssignParameterToPages.Add(87, pg_Idx);
            _AssignParameterToPages.Add(88, pg_Idx);
            _AssignParameterToPages.Add(89, pg_Idx);
            _AssignParameterToPages.Add(90, pg_Idx);
            _AssignParameterToPages.Add(91, pg_Idx);
            _AssignParameterToPages.Add(92, pg_Idx);
            _AssignParameterToPages.Add(77, pg_Idx);
            _AssignParameterToPages.Add(78, pg_Idx);
            _AssignParameterToPages.Add(79, pg_Idx);
            _AssignParameterToPages.Add(80, pg_Idx);
            _AssignParameterToPages.Add(81, pg_Idx);
            _AssignParameterToPages.Add(82, pg_Idx);
            _AssignParameterToPages.Add(83, pg_Idx);
            _AssignParameterToPages.Add(84, pg_Idx);
            _AssignParameterToPages.Add(86, pg_Idx);
            _AssignParameterToPages.Add(55, pg_Idx);

            // Forwards the panel size and the page limit of 2 to the base initialiser before
            // metadata is parsed and pages are built.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            /***************************************************************/
            ParseMetaData(parametersMetaData);
            /***************************************************************/
            DeviceCommands command_EEprom = new DeviceCommands();
            // The same command set is handed to both CreateEEpages and CreateParametersPages, so
            // EEprom and parameter pages share block read and write, and with ResetPage set to
            // No_Command GetPages never enables reset on them.
            command_EEprom.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            command_EEprom.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            command_EEprom.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            // CAN slot configuration, slot info, new-slot setup and firmware slot commands are
            // carried on the EEprom command set.
            command_EEprom.CanReadCfg_ActualSlotCfg = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            command_EEprom.CanReadCfg_AllSlotCfg = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            command_EEprom.CanSlotInfo = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_11;
            command_EEprom.CanSlotSetup = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            // Copied from _ExistModule, which is true for this device.
            command_EEprom.ExistExternModule = _ExistModule;
            command_EEprom.CanSendDataSlot = MtBusCmd.MtBusCommands.Device_Fw_SendDataSlot_124;
            command_EEprom.VerifyFwCrc = MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127;
            /***************************************************************/
            DeviceCommands command_Log = new DeviceCommands();
            // Log pages can be read and cleared but not written: WritePage is No_Command, so
            // GetPages leaves EnableStore off for them.
            command_Log.ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            command_Log.WritePage = MtBusCmd.MtBusCommands.No_Command;
            command_Log.ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121; // per la pagina dei logs
            command_Log.ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121; // per la pagina dei registers
            /***************************************************************/
            CreateEEpages(command_EEprom);
            CreateParametersPages(command_EEprom, command_Log);
            CreateTestPages();
        }
        //*********************************************************************************************************
        public bool IsPasswordActive()
        {
            // Always false, paired with GetPassword, which returns an empty array.
            return _IsPasswordActive;
        }
        public byte[] GetPassword()
        {
            // An empty array is returned rather than null, so callers can read Length without a
            // null check.
            byte[] passwordValue = new byte[0];
            return passwordValue;
        }
        public bool IsFwUpdateSupported
        {
            get { return _IsFwUpdateSupported; }
        }
        public bool ExistModule
        {
            get { return _ExistModule; }
        }
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }
        public int GetCanRetryDelay()
        {
            return 700;
        }
        //*********************************************************************************************************
        public void UpdateParameters(ref List<DevicePage> pages)
        {
           
        }
        /// <summary>
        /// Post-processes pages after a read: refreshes the CAN rows from canData, sets display
        /// modes and checkbox flags, marks override rows as not saved, moves row 77, and keeps
        /// canData for WriteParameters. Every access goes through pages[1], so the list must hold
        /// at least two entries.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {            
            GuiManager.DeviceParameterInfo temp = new GuiManager.DeviceParameterInfo();
            /***************************************************************/
            ManageCanData(pages, temp, ref canData);
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            // Lamp rows are shown as decimal with Size 2; WriteParameters folds those two Value
            // bytes back into one byte and resets Size to 1.
            pages[1].ParPage.GetParameterInfo(_LampIns_IDX, ref temp);
            temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampIns_IDX, temp);
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_LampDis_IDX, ref temp);
            temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampDis_IDX, temp);
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            // Stores the current hidden ID 89 value without changing its row.
            pages[1].ParPage.GetParameterInfo(_Hidden_MemOvr_IDX, ref temp);
            _OvrHidden89_value = temp.Value;
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_DeleteKey_IDX, ref temp);
            // Only a row that came back with a value is changed; a row whose Value is null is left
            // as it was.
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_DeleteKey_IDX, temp);
            }
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_FreeOvr_IDX, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_FreeOvr_IDX, temp);
            }
            /***************************************************************/
            temp = new GuiManager.DeviceParameterInfo();
            // The override row is switched to TXTBX_MODE_0_9 input only when it has a read value.
            pages[1].ParPage.GetParameterInfo(_Ovr_IDX, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                pages[1].ParPage.SetParameterInfo(_Ovr_IDX, temp);
            }
            /***************************************************************/
            PreventOverrideSaving(pages, temp);
            /***************************************************************/
            ReorderParametersIdx(pages, temp);
            // Kept for WriteParameters, which reads Selected_Slot and Enabled_Parameter_B from it
            // and writes them back after CAN edits.
            _CanData = canData;
            return pages;
        }

        /// <summary>
        /// Refreshes the CAN protocol row and the transponder row from canData and draws both in
        /// the second column.
        /// </summary>
        private GuiManager.DeviceParameterInfo ManageCanData(List<DevicePage> pages,
                                                             GuiManager.DeviceParameterInfo temp,
                                                             ref SpecialCanManager canData)
        {
            string toPrint;
            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(_Can_Protocols_IDX, ref temp);
            // Looks for a resident slot whose DecodeType equals the protocol row's first byte.
            // Example: row value 5, resident slot with DecodeType 5 and DecodeVersion 3, current
            // DecodeVersion 2 gives a message box naming both versions and marks the row touched;
            // a resident version of 2 or lower gives nothing.
            foreach (KeyValuePair<int, object> temp_Slot in canData.ResidentSlotInfoList)
            {
                GuiManager.CanSlotInfo tempSlot = (GuiManager.CanSlotInfo)temp_Slot.Value;
                if (temp.Value != null && tempSlot.DecodeType == temp.Value[0])
                {
                    if (tempSlot.DecodeVersion > canData.CurrentSlot_Cfg.DecodeVersion)
                    {
                        string name = new string(tempSlot.Name);
                        toPrint = "Identified obsolete CAN protocol: \n" +
                                  tempSlot.DecodeType.ToString("D") + " " + name + " " + canData.CurrentSlot_Cfg.DecodeVersion.ToString("D") + Environment.NewLine + "\n" +
                                  " We recommend an update to : \n " + tempSlot.DecodeType.ToString("D") + " " + name + " " + tempSlot.DecodeVersion.ToString("D");
                        temp.GuiInfo.Touch = true;
                        MessageToGui(toPrint, interfMessageType.MSG_TYPE_MESSAGE_BOX);
                    }
                }
            }
            // A protocol row with no read value is shown disabled.
            if (temp.Value == null) temp.GuiInfo.Disabled = true;
            else temp.GuiInfo.Disabled = false;
            temp.GuiInfo.DisplayOnSecondColumn = true;
            pages[1].ParPage.SetParameterInfo(_Can_Protocols_IDX, temp);

            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(_Can_Transponder_IDX, ref temp);
            // Bit 0 of Selected_MaxParameter_B decides the transponder row: 0x03 enables it with
            // Enabled_Parameter_B as its value, while 0x02 disables it and shows a single zero
            // byte.
            if ((canData.CurrentSlot_Cfg.Selected_MaxParameter_B & 0x01) == 1)
            {
                temp.Value = new byte[1];
                temp.Value[0] = canData.CurrentSlot_Cfg.Enabled_Parameter_B;
                temp.GuiInfo.Disabled = false;
            }
            else
            {
                temp.GuiInfo.Disabled = true;
                temp.Value = new byte[1];
            }
            temp.GuiInfo.Color = GuiManager.ColorGorup.COLOR_CAN_GROUP;
            temp.GuiInfo.DisplayOnSecondColumn = true;
            pages[1].ParPage.SetParameterInfo(_Can_Transponder_IDX, temp);
            /***************************************************************/
            return temp;
        }
        /// <summary>
        /// Leaves pages and parToModify untouched and reports false.
        /// </summary>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor modifiedParInfos,
                                             List<DevicePage> pages,
                                             ref List<GuiManager.DeviceParameterInfo> parToModify)
        {
            /***************************************************************/
            return false;
        }
        /// <summary>
        /// Turns the edited parameter into MsgToSend, appends the hidden parameters that must be
        /// written with it, and returns the kind of write: WRITE_TYPE_NONE by default,
        /// WRITE_TYPE_SKIP, or a CAN setup or update type.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter,
                                           ref List<GuiManager.ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType writeOpType = WriteOpType.WRITE_TYPE_NONE;
            GuiManager.ParameterRowDescriptor tempHiddenParameter;
            UpdateHiddenValues(writeParameter.ModifiedparameterData);

            /***************************************************************/
            byte[] tempMsg = new byte[writeParameter.ModifiedparameterData.Value.Length];
            // Example: Value [2, 5] sends 2*10 + 5 = 25 in one byte. Byte arithmetic wraps, so a
            // Value[0] of 26 gives 260, stored as 4, before Value[1] is added.
            if (writeParameter.ModifiedparameterData.Id == _LampIns_IDX ||
                writeParameter.ModifiedparameterData.Id == _LampDis_IDX)
            {
                writeParameter.ModifiedparameterData.Size = 1;
                tempMsg = new byte[1];
                tempMsg[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10);
                tempMsg[0] += writeParameter.ModifiedparameterData.Value[1];
            }
            else if (writeParameter.ModifiedparameterData.Id == _DeleteKey_IDX)
            {
                // Sends the checkbox byte and queues the first hidden parameter with a zero first
                // byte and the edited row's TableIdx; HiddenParameters must hold at least one
                // entry.
                tempMsg[0] = writeParameter.ModifiedparameterData.Value[0];
                GuiManager.HiddenRowParameter tempParameter = writeParameter.ModifiedparameterData.
                                                              HiddenParameters[0];
                tempHiddenParameter = new GuiManager.ParameterRowDescriptor();
                tempHiddenParameter.Address = tempParameter.Address;
                tempHiddenParameter.Id = tempParameter.Id;
                tempHiddenParameter.Size = tempParameter.Size;
                tempHiddenParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                tempHiddenParameter.Value = new byte[tempParameter.Size];
                tempHiddenParameter.Value[0] = 0;
                hiddenParameters.Add(tempHiddenParameter);
            }
            else if (writeParameter.ModifiedparameterData.Id == _Ovr_IDX)
            {                
                // Sends Value unchanged and queues every hidden parameter of the override row,
                // each with the row's TableIdx and its own BitMask.
                Array.Copy(writeParameter.ModifiedparameterData.Value, tempMsg, writeParameter.ModifiedparameterData.Value.Length);

                foreach (GuiManager.HiddenRowParameter tempParameter in
                         writeParameter.ModifiedparameterData.HiddenParameters)
                {
                    tempHiddenParameter = new GuiManager.ParameterRowDescriptor();
                    tempHiddenParameter.Id = tempParameter.Id;
                    tempHiddenParameter.Address = tempParameter.Address;
                    tempHiddenParameter.Size = tempParameter.Size;
                    tempHiddenParameter.BitMask = tempParameter.BitMask;
                    tempHiddenParameter.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    if (tempParameter.Id == _Hidden_MemOvr_IDX)
                    {
                        // Example: BitMask 0x06 gives mask 0xF9, so a stored first byte of 0x0F
                        // becomes 0x09; only Value[0] is masked.
                        tempHiddenParameter.Value = tempParameter.Value;
                        // This clears the hidden parameter's bits selected by BitMask and keeps
                        // the others.
                        Byte mask = (byte)~tempHiddenParameter.BitMask;
                        tempHiddenParameter.Value[0] &= mask;
                    }
                    else if (tempParameter.Id == _Hidden_OvrRetry_IDX)
                    {
                        // The retry hidden parameter is written as 3 in its first byte, with any
                        // further bytes zero.
                        tempHiddenParameter.Value = new byte[tempParameter.Size];
                        tempHiddenParameter.Value[0] = 3;
                    }
                    else
                    {
                        // Every other hidden parameter is written as zeros across its Size.
                        tempHiddenParameter.Value = new byte[tempParameter.Size];
                        tempHiddenParameter.Value[0] = 0;
                    }
                    hiddenParameters.Add(tempHiddenParameter);
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == _FreeOvr_IDX)
            {
                // Only a checked box (0x01) produces a write, which sends 0; any other value
                // returns WRITE_TYPE_SKIP.
                if (writeParameter.ModifiedparameterData.Value[0] == 0x01)
                {
                    tempMsg[0] = 0;
                }
                else writeOpType = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Id == _Can_Transponder_IDX ||
                     writeParameter.ModifiedparameterData.Id == _Can_Protocols_IDX)
            {
                // Both CAN rows build a message one byte longer than Value, for example two bytes
                // for a one-byte Value, pairing a slot byte with an enabled-parameter byte.
                writeOpType = WriteOpType.WRITE_TYPE_CAN_PROTSETUP;
                /***************************************************************/
                tempMsg = new byte[writeParameter.ModifiedparameterData.Value.Length + 1];
                if (writeParameter.ModifiedparameterData.Id == _Can_Transponder_IDX)
                {
                    // Transponder edit sends [Selected_Slot, new value] and updates the cached
                    // Enabled_Parameter_B, so a later protocol write carries it.
                    tempMsg[0] = _CanData.CurrentSlot_Cfg.Selected_Slot;
                    tempMsg[1] = writeParameter.ModifiedparameterData.Value[0];
                    _CanData.CurrentSlot_Cfg.Enabled_Parameter_B = writeParameter.ModifiedparameterData.Value[0];
                }
                else
                {
                    // Protocol edit sends [new slot, cached Enabled_Parameter_B]; Selected_Slot
                    // becomes the new slot on both paths below.
                    tempMsg[0] = writeParameter.ModifiedparameterData.Value[0];
                    tempMsg[1] = _CanData.CurrentSlot_Cfg.Enabled_Parameter_B;

                    // A slot listed in NonResidentSlotInfoList changes the result to
                    // WRITE_TYPE_CAN_PROTUPDATE and passes its ExternFilePath on through
                    // SpecialOperationData; any other slot keeps WRITE_TYPE_CAN_PROTSETUP.
                    if (!_CanData.NonResidentSlotInfoList.ContainsKey(tempMsg[0]))
                        _CanData.CurrentSlot_Cfg.Selected_Slot = writeParameter.ModifiedparameterData.Value[0];
                    else
                    {
                        _CanData.CurrentSlot_Cfg.Selected_Slot = writeParameter.ModifiedparameterData.Value[0];
                        writeOpType = WriteOpType.WRITE_TYPE_CAN_PROTUPDATE;

                        GuiManager.CanSlotInfo tempInfoSlot = (GuiManager.CanSlotInfo)
                                                               _CanData.NonResidentSlotInfoList[tempMsg[0]];
                        writeParameter.SpecialOperationData = tempInfoSlot.ExternFilePath;
                    }
                }
            /***************************************************************/        
            }
            else if (writeParameter.ModifiedparameterData.Type != GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Reverses byte order: Size 2 with Value [0x12, 0x34] sends [0x34, 0x12]. A Size
                // larger than Value's length throws IndexOutOfRangeException.
                int ix = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    tempMsg[i] = writeParameter.ModifiedparameterData.Value[ix--];
            /***************************************************************/
            }
            else
            {
                // Text box values are sent in their stored order.
                tempMsg = writeParameter.ModifiedparameterData.Value;
            /***************************************************************/
            }
            writeParameter.MsgToSend = tempMsg;
            /***************************************************************/
            return writeOpType;
        }
        /// <summary>
        /// Lists parameter pages first, then EEprom pages, then test pages, each wrapped in a
        /// DevicePage. The dictionaries are indexed from 0 to Count-1, so their keys must run
        /// consecutively from 0.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> pagesToUpdate = new List<DevicePage>();

            /***************************************************************/
            Dictionary<int, GuiManager.ParametersPage> parPageBuild = ParameterPages;
            Dictionary<int, GuiManager.EEpromPage> eePageBuild = EEpromPages;
            Dictionary<int, GuiManager.TestModePage> testPageBuild = TestPages;
            /***************************************************************/
            for (int i = 0; i < parPageBuild.Count; i++)
            {
                DevicePage tempDecPage = new DevicePage();
                tempDecPage.ParPage = parPageBuild[i];
                // Log pages get empty log and register lists, the _MaxLogNumber limit and the log
                // command set; other parameter pages get _Command_Parameter.
                if (tempDecPage.ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                {
                    tempDecPage.ParPage.Logs.RowLogData = new List<byte[]>();
                    tempDecPage.ParPage.Logs.RowRegData = new List<byte[]>();
                    tempDecPage.ParPage.Logs.MaxLog = _MaxLogNumber;
                    tempDecPage.ParPage.Logs.MaxReg = _MaxLogNumber;
                    tempDecPage.Commands = _Command_Log;
                }
                else tempDecPage.Commands = _Command_Parameter;
                /***************************************************************/
                if (tempDecPage.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.ParPage.EnableLoad = true;
                if (tempDecPage.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.ParPage.EnableStore = true;
                if (tempDecPage.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.ParPage.EnableReset = true;
                if (tempDecPage.Commands.ResetPage_protected !=
                    MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.ParPage.EnableReset_Special = true;
                /***************************************************************/
                pagesToUpdate.Add(tempDecPage);
            }
            /***************************************************************/
            for (int i = 0; i < eePageBuild.Count; i++)
            {
                GuiManager.EEpromPage tempEEPage = eePageBuild[i];
                DevicePage tempDecPage = new DevicePage();
                tempDecPage.EePage = tempEEPage;
                tempDecPage.Commands = _Command_EEprom;
                // EEprom pages follow the same rule; reset stays off because ResetPage is
                // No_Command.
                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    tempDecPage.EePage.GuiButtonsState.EnableReset = true;
                pagesToUpdate.Add(tempDecPage);
            }
            /***************************************************************/
            for (int i = 0; i < testPageBuild.Count; i++)
            {
                // Test pages are added without a command set.
                DevicePage tempDecPage = new DevicePage();
                tempDecPage.TestPage = testPageBuild[i];
                pagesToUpdate.Add(tempDecPage);                
            }
            /***************************************************************/
            return pagesToUpdate;
        }
        //*********************************************************************************************************
        void MessageToGui(string textToPrint, interfMessageType type)
        {
            // Wraps one text and type in a single-item list and raises MsgToGui only when a
            // handler is attached.
            List<interfMessage> msgToGui = new List<interfMessage>();
            interfMessage temp = new interfMessage();
            temp.Text = new StringBuilder(textToPrint);
            temp.Type = type;
            msgToGui.Add(temp);
            if (MsgToGui != null)
                MsgToGui(this, new MessageFromDevice(msgToGui));
        }
        /// <summary>
        /// Hides the base Init and forwards both arguments in the same order; the constructor
        /// passes the panel size first and the page limit second.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }
        /// <summary>
        /// Sets DoNotSave on the override row, row 88 and the hidden rows 89 and 90, refilling the
        /// shared temp from each row before changing it.
        /// </summary>
        void PreventOverrideSaving(List<DevicePage> pages, GuiManager.DeviceParameterInfo temp)
        {
            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(_Ovr_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Ovr_IDX, temp);

            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(88, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(88, temp);

            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(_Hidden_MemOvr_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Hidden_MemOvr_IDX, temp);

            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(_Hidden_OvrRetry_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Hidden_OvrRetry_IDX, temp);
        }
        /// <summary>
        /// Only row 77 is moved; its GuiInfo.Idx is overwritten with 26 after all other
        /// ReadParameters adjustments.
        /// </summary>
        void ReorderParametersIdx(List<DevicePage> pages, GuiManager.DeviceParameterInfo temp)
        {
            /***************************************************************/
            pages[1].ParPage.GetParameterInfo(77, ref temp);
            temp.GuiInfo.Idx = 26;
            pages[1].ParPage.SetParameterInfo(77, temp);
        }
        /// <summary>
        /// Hands the metadata and a new empty dictionary to AssembleDBData; this method keeps no
        /// reference to the dictionary afterwards.
        /// </summary>
        void ParseMetaData(Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            Dictionary<int, GuiManager.DeviceParameterInfo> parameterInformationDictionary =
                                                                       new Dictionary<int, GuiManager.DeviceParameterInfo>();
            AssembleDBData(metaData, parameterInformationDictionary);
        }
        void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> tempInfo = new List<EEpgToBuild>();
            /***************************************************************/
            EEpgToBuild tempPage = new EEpgToBuild();
            // One editable EEprom page of 16 rows by 16 bytes, so 256 bytes starting at address 0.
            tempPage.Name = "EEprom";
            tempPage.IsEditable = true;
            tempPage.RowByteSize = 16; //16byte per riga
            tempPage.RowsPerPage = 16; // 16 righe per pagina
            tempPage.TotPage = 1;
            tempPage.StartAddress = 0;
            tempInfo.Add(tempPage);
            /***************************************************************/                
            CreateEEpages(tempInfo);
            /***************************************************************/
            _Command_EEprom = command_EEprom;
            /***************************************************************/            
        }
        /// <summary>
        /// Describes two parameter pages, a plain one and one with CAN rows, builds them with the
        /// ID-to-page map, then stores the command sets that GetPages attaches.
        /// </summary>
        void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            List<ParameterPgToBuild> pageInfo = new List<ParameterPgToBuild>();
            /***************************************************************/
            ParameterPgToBuild pgInfo = new ParameterPgToBuild();
            pgInfo.Name = "";
            pgInfo.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;
            ParameterPgToBuild pgInfo2 = new ParameterPgToBuild();
            pgInfo2.Name = "";
            pgInfo2.Type = GuiManager.TabPageType.TAB_PAGE_PARAM_AND_CAN;
            pageInfo.Add(pgInfo);
            pageInfo.Add(pgInfo2);
            /***************************************************************/
            // Create all pages to fit the number of parameter found
            if (pageInfo.Count <= _MaxSuportedParameterPages)
            {
                CreateParametersPages(pageInfo, _AssignParameterToPages);
            }
            else
                throw new Exception("template CreateParametersPages : " + "Istantiated parameter pages are much more than expected!!");
            /***************************************************************/
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;                       
        }
    }
}
