/*
 * Adapts one device model to the application's device interface, on top of DeviceBase. The
 * constructor fills an ID-to-page map, builds the EEprom and parameter pages, and stores the bus
 * command sets that GetPages later attaches to each page. ReadParameters adjusts how parameters on
 * pages[1] are displayed. UpdateRealTimeParameters checks the three linked configuration
 * parameters (command type, command polarity, inhibit polarity) through CheckPlipCfg as the user
 * edits them. WriteParameters turns each edited row into the bytes to send, and uses the
 * _IsPlipCfgAlreadymanaged flag across two calls to send those three values as one merged row.
 */
using System;
using System.Collections.Generic;
using static PRG007_V3.GuiManager;
using static PRG007_V3.SqlLiteManager;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// Uses DeviceBase's Init, AssembleDBData, both CreateEEpages and CreateParametersPages
    /// overloads, and its ParameterPages, EEpromPages and TestPages dictionaries.
    /// </summary>
    class EasyCan_PLIP : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// A command type is stored in the first value byte of parameter _PlipCommType.
        /// CheckPlipCfg has no case for CMD_TYPE_NONE, so that value, or any byte outside this
        /// enum, always fails the check.
        /// </summary>
        private enum commandTypes
        {
            CMD_TYPE_NONE = 0,
            CMD_TYPE_STATIC = 1,
            CMD_TYPE_PSA = 2,
            CMD_TYPE_GM = 3,
            CMD_TYPE_FGA = 4,
            CMD_TYPE_REN = 5,
            CMD_TYPE_HYU = 6,
            CMD_TYPE_TOY = 7
        }
        /// <summary>
        /// CheckPlipCfg never accepts POL_TYPE_NONE or POL_TYPE_AUTOMATIC for any command type;
        /// only POSITIVE and NEGATIVE can pass.
        /// </summary>
        private enum polarityTypes
        {
            POL_TYPE_NONE = 0,
            POL_TYPE_AUTOMATIC = 1,
            POL_TYPE_POSITIVE = 2,
            POL_TYPE_NEGATIVE = 3
        }

        public event EventHandler<MessageFromDevice> MsgToGui;
        /// <summary>
        /// GetWriteDelay returns this value unchanged.
        /// </summary>
        private int _DelayBetweenEachWrite = 50;
        /// <summary>
        /// Passed to Init as the page count. CreateParametersPages throws if it is asked to build
        /// more pages than this. It matches the two page numbers used in _AssignParameterToPages.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;
        /// <summary>
        /// The three command sets are assigned during construction and read by GetPages, which
        /// reads their ReadPage, WritePage and ResetPage fields.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;
        private SpecialCanManager _CanData;

        /// <summary>
        /// Nothing in this class sets this field, so IsPasswordActive returns false.
        /// </summary>
        private bool _IsPasswordActive = false;
        /// <summary>
        /// Copied into the EEprom command set as ExistExternModule and also exposed through
        /// ExistModule.
        /// </summary>
        private bool _ExistModule = true;
        private bool _IsFwUpdateSupported = false;
        /// <summary>
        /// GetPages uses this one value for both MaxLog and MaxReg on log pages.
        /// </summary>
        private byte _MaxLogNumber = 16;
        /// <summary>
        /// ReadParameters shows _LampIns_IDX and _LampDis_IDX as two decimal bytes, and
        /// WriteParameters packs them back into a single byte.
        /// </summary>
        private byte _LampIns_IDX = 73;
        private byte _LampDis_IDX = 74;
        /// <summary>
        /// The checkbox is forced unchecked on read. On write, a value of 1 sends 0x00; any other
        /// value skips the write.
        /// </summary>
        private byte _FreeOvr_IDX = 76;
        /// <summary>
        /// Writing _Ovr_IDX also queues writes for every hidden parameter attached to it.
        /// </summary>
        private byte _Ovr_IDX = 87;
        /// <summary>
        /// When _Ovr_IDX is written, the bits of this parameter's BitMask are cleared in its first
        /// byte.
        /// </summary>
        private byte _Hidden_MemOvr_IDX = 89;
        /// <summary>
        /// Set to 3 whenever _Ovr_IDX is written.
        /// </summary>
        private byte _Hidden_OvrRetry_IDX = 90;
        /// <summary>
        /// A value of 1 is sent as 0xFF, and the first hidden parameter is queued with a value of
        /// 0.
        /// </summary>
        private byte _DeleteKey_IDX = 91;
        private byte _Hidden_DeleteKey_IDX = 92;
        /// <summary>
        /// Holds the Value that ReadParameters found for _Hidden_MemOvr_IDX.
        /// </summary>
        private byte[] _OvrHidden89_value;
        /// <summary>
        /// Parameter IDs 248, 249 and 250 are the values that UpdateRealTimeParameters compares
        /// against.
        /// </summary>
        private byte _PlipCommType = 248;
        private byte _PlipCommPolarity = 249;
        private byte _PlipInhibitpolarity = 250;
        /// <summary>
        /// ID of the three-byte merged row that WriteParameters queues once the configuration is
        /// valid. When that row comes back through WriteParameters, it is sent as
        /// WRITE_TYPE_PLIP_CFG.
        /// </summary>
        private byte _PlipMergedComd_IDX = 255;
        private List<int> _DisabledParameterIDs;
        /// <summary>
        /// Set when the merged row is queued and cleared when it is written. While it is true,
        /// edits to IDs 248 to 250 miss the merge branch and fall through to the generic write
        /// branches.
        /// </summary>
        private bool _IsPlipCfgAlreadymanaged = false;

        /// <summary>
        /// Maps each parameter ID to page 1 or 2 for the base class's CreateParametersPages.
        /// Dictionary.Add throws ArgumentException on a duplicate key, so each ID may appear only
        /// once.
        /// </summary>
        private Dictionary<int, int> _AssignParameterToPages;

        /// <summary>
        /// Steps run in a fixed order. The page map is filled first because CreateParametersPages
        /// reads it at the end. The command sets are built before the page builders, which store
        /// them for GetPages.
        /// </summary>
        public EasyCan_PLIP(Dictionary<int, DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {
            _DisabledParameterIDs = new List<int>();

            _AssignParameterToPages = new Dictionary<int, int>();
            // These are page numbers passed to the base class, not indexes into the list that
            // GetPages returns.
            int pgIdx = 1;
            _AssignParameterToPages.Add(1, pgIdx);
            _AssignParameterToPages.Add(85, pgIdx);
            _AssignParameterToPages.Add(63, pgIdx);
            _AssignParameterToPages.Add(61, pgIdx);
            _AssignParameterToPages.Add(64, pgIdx);
            _AssignParameterToPages.Add(65, pgIdx);
            _AssignParameterToPages.Add(66, pgIdx);
            _AssignParameterToPages.Add(15, pgIdx);
            _AssignParameterToPages.Add(3, pgIdx);
            _AssignParameterToPages.Add(67, pgIdx);
            _AssignParameterToPages.Add(68, pgIdx);
            _AssignParameterToPages.Add(69, pgIdx);
            _AssignParameterToPages.Add(70, pgIdx);
            _AssignParameterToPages.Add(16, pgIdx);
            _AssignParameterToPages.Add(17, pgIdx);
            _AssignParameterToPages.Add(71, pgIdx);
            // Page 2 holds the override IDs, the configuration IDs 248 to 250 and the merged ID
            // 255.
            pgIdx = 2;
            _AssignParameterToPages.Add(62, pgIdx);
            _AssignParameterToPages.Add(72, pgIdx);
            _AssignParameterToPages.Add(73, pgIdx);
            _AssignParameterToPages.Add(74, pgIdx);
            _AssignParameterToPages.Add(75, pgIdx);
            _AssignParameterToPages.Add(76, pgIdx);
            _AssignParameterToPages.Add(87, pgIdx);
            _AssignParameterToPages.Add(88, pgIdx);
            _AssignParameterToPages.Add(89, pgIdx);
            _AssignParameterToPages.Add(90, pgIdx);
            _AssignParameterToPages.Add(91, pgIdx);
            _AssignParameterToPages.Add(92, pgIdx);
            _AssignParameterToPages.Add(77, pgIdx);
            _AssignParameterToPages.Add(78, pgIdx);
            _AssignParameterToPages.Add(79, pgIdx);
            _AssignParameterToPages.Add(80, pgIdx);
            _AssignParameterToPages.Add(81, pgIdx);
            _AssignParameterToPages.Add(82, pgIdx);
            _AssignParameterToPages.Add(83, pgIdx);
            _AssignParameterToPages.Add(84, pgIdx);
            _AssignParameterToPages.Add(248, pgIdx);
            _AssignParameterToPages.Add(251, pgIdx);
            _AssignParameterToPages.Add(252, pgIdx);
            _AssignParameterToPages.Add(249, pgIdx);
            _AssignParameterToPages.Add(253, pgIdx);
            _AssignParameterToPages.Add(254, pgIdx);
            _AssignParameterToPages.Add(250, pgIdx);
            _AssignParameterToPages.Add(255, pgIdx);
            _AssignParameterToPages.Add(256, pgIdx);
            // Forwards the per-panel limit and _MaxSuportedParameterPages (2) to the base class.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);

            ParseMetaData(parametersMetaData);

            // The same command set is passed as command_Param at the CreateParametersPages call
            // below. Parameter pages therefore also use block read 13 and block write 14, and have
            // no reset command.
            DeviceCommands command_EEprom = new DeviceCommands();
            command_EEprom.ReadPage = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            command_EEprom.WritePage = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            command_EEprom.ResetPage = MtBusCmd.MtBusCommands.No_Command;
            command_EEprom.CanReadCfg_ActualSlotCfg = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            command_EEprom.CanReadCfg_AllSlotCfg = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            command_EEprom.CanSlotInfo = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_11;
            command_EEprom.CanSlotSetup = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            command_EEprom.ExistExternModule = _ExistModule;
            command_EEprom.CanSendDataSlot = MtBusCmd.MtBusCommands.Device_Fw_SendDataSlot_124;
            command_EEprom.VerifyFwCrc = MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127;
            // The log set has no WritePage, so GetPages enables Load and both Reset buttons on log
            // pages but never Store.
            DeviceCommands command_Log = new DeviceCommands();
            command_Log.ReadPage = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            command_Log.WritePage = MtBusCmd.MtBusCommands.No_Command;
            command_Log.ResetPage = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121;
            command_Log.ResetPage_protected = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121;
            // Builds the EEprom pages, then the parameter pages, then the test pages.
            CreateEEpages(command_EEprom);
            CreateParametersPages(command_EEprom, command_Log);
            CreateTestPages();
        }
        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }
        /// <summary>
        /// Returns an empty array, not null.
        /// </summary>
        public byte[] GetPassword()
        {
            byte[] password = new byte[0];
            return password;
        }
        public bool IsFwUpdateSupported
        {
            get
            {
                return _IsFwUpdateSupported;
            }
        }
        public bool ExistModule
        {
            get
            {
                return _ExistModule;
            }
        }
        public int GetWriteDelay()
        {
            return _DelayBetweenEachWrite;
        }
        /// <summary>
        /// Returns zero, so the CAN retry delay is 0.
        /// </summary>
        public int GetCanRetryDelay()
        {
            return 0;
        }
        public void UpdateParameters(ref List<DevicePage> pages)
        {

        }
        /// <summary>
        /// Changes display information for parameters on pages[1], so the list needs at least two
        /// entries. Each GetParameterInfo fills temp by ref, and SetParameterInfo writes the change
        /// back. Finally it keeps canData and returns the same list.
        /// </summary>
        public List<DevicePage> ReadParameters(List<DevicePage> pages, SpecialCanManager canData)
        {
            DeviceParameterInfo temp = new DeviceParameterInfo();

            pages[1].ParPage.GetParameterInfo(_LampIns_IDX, ref temp);
            temp.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
            // Size 2 shows the value as two digits. WriteParameters later computes
            // Value[0]*10+Value[1]; for example, digits 4 and 7 become the single byte 47.
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampIns_IDX, temp);

            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_LampDis_IDX, ref temp);
            temp.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_dec;
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampDis_IDX, temp);

            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_Hidden_MemOvr_IDX, ref temp);
            _OvrHidden89_value = temp.Value;

            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_DeleteKey_IDX, ref temp);
            // The remaining parameters are changed only when their Value is not null. The two lamp
            // entries above have no such check.
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_DeleteKey_IDX, temp);
            }
            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_FreeOvr_IDX, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_FreeOvr_IDX, temp);
            }
            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_Ovr_IDX, ref temp);
            if (temp.Value != null)
            {
                // Limits the text box to TXTBX_MODE_0_9 input.
                temp.GuiInfo.TxtBox_Mode = TextBoxMode.TXTBX_MODE_0_9;
                pages[1].ParPage.SetParameterInfo(_Ovr_IDX, temp);
            }

            // These three helpers also edit pages[1]. The last two reuse temp, which holds
            // _Ovr_IDX's info at this point, as scratch space.
            PlipManager(pages);
            PreventOverrideSaving(pages, temp);
            ReorderParametersIdx(pages, temp);

            _CanData = canData;

            return pages;
        }
        /// <summary>
        /// Handles one edited row. It reads the current three configuration parameters from
        /// pages[1] and adds to parToModify those the GUI must refresh, returning true when
        /// anything was added. Value[0] is read with no null check, so all three parameters need
        /// values.
        /// </summary>
        public bool UpdateRealTimeParameters(ParameterRowDescriptor modifiedParInfos, List<DevicePage> pages, ref List<DeviceParameterInfo> parToModify)
        {
            bool toUpdate = false;
            DeviceParameterInfo commandPar = new DeviceParameterInfo();
            DeviceParameterInfo commPolarityPar = new DeviceParameterInfo();
            DeviceParameterInfo inhibitPolarityPar = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipCommType, ref commandPar);
            pages[1].ParPage.GetParameterInfo(_PlipCommPolarity, ref commPolarityPar);
            pages[1].ParPage.GetParameterInfo(_PlipInhibitpolarity, ref inhibitPolarityPar);

            // A changed type is stored. If the current polarities are not valid for the new type,
            // both are replaced. For example, switching to CMD_TYPE_PSA while command polarity is
            // NEGATIVE fails the check, so command polarity becomes POSITIVE and inhibit polarity
            // NEGATIVE.
            if (modifiedParInfos.Id == _PlipCommType) /* commandTypes */
            {
                if (commandPar.Value[0] != modifiedParInfos.Value[0])
                {
                    toUpdate = true;
                    commandPar.Value[0] = modifiedParInfos.Value[0];
                    parToModify.Add(commandPar);
                    if (!CheckPlipCfg((commandTypes)commandPar.Value[0], (polarityTypes)commPolarityPar.Value[0], (polarityTypes)inhibitPolarityPar.Value[0]))
                    {
                        // CMD_TYPE_HYU is the only type that requires a NEGATIVE command polarity.
                        // The POSITIVE/NEGATIVE pair below passes CheckPlipCfg for STATIC, PSA,
                        // GM, FGA, REN and TOY, but not for NONE.
                        if ((commandTypes)commandPar.Value[0] == commandTypes.CMD_TYPE_HYU)
                        {
                            commPolarityPar.Value[0] = (byte)polarityTypes.POL_TYPE_NEGATIVE;
                            inhibitPolarityPar.Value[0] = (byte)polarityTypes.POL_TYPE_NEGATIVE;
                        }
                        else
                        {
                            commPolarityPar.Value[0] = (byte)polarityTypes.POL_TYPE_POSITIVE;
                            inhibitPolarityPar.Value[0] = (byte)polarityTypes.POL_TYPE_NEGATIVE;
                        }
                        parToModify.Add(commPolarityPar);
                        parToModify.Add(inhibitPolarityPar);
                    }
                }
            }
            // An invalid command polarity flags the stored parameter with ErrorOnParameter and
            // keeps its value. A valid one takes the new value. Either way, one row is added and
            // the method returns true.
            if (modifiedParInfos.Id == _PlipCommPolarity) /* polarityTypes */
            {
                if (!CheckPlipCfg((commandTypes)commandPar.Value[0], (polarityTypes)modifiedParInfos.Value[0], (polarityTypes)inhibitPolarityPar.Value[0]))
                {
                    toUpdate = true;
                    commPolarityPar.GuiInfo.ErrorOnParameter = true;
                    parToModify.Add(commPolarityPar);
                }
                else
                {
                    toUpdate = true;
                    commPolarityPar.Value = modifiedParInfos.Value;
                    parToModify.Add(commPolarityPar);
                }
            }
            // Only an invalid inhibit polarity adds a row, flagged with ErrorOnParameter; a valid
            // one leaves parToModify unchanged.
            if (modifiedParInfos.Id == _PlipInhibitpolarity) /* polarityTypes */
            {
                if (!CheckPlipCfg((commandTypes)commandPar.Value[0], (polarityTypes)commPolarityPar.Value[0], (polarityTypes)modifiedParInfos.Value[0]))
                {
                    toUpdate = true;
                    inhibitPolarityPar.GuiInfo.ErrorOnParameter = true;
                    parToModify.Add(inhibitPolarityPar);
                }
            }

            return toUpdate;
        }
        /// <summary>
        /// Sets writeParameter.MsgToSend and may append extra rows to hiddenParameters for the
        /// caller to write. The result tells the caller to write normally (NONE), to skip this row
        /// (SKIP), or to send it as the merged configuration (PLIP_CFG). UpdateHiddenValues runs
        /// first on the edited row.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref List<ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType retVal = WriteOpType.WRITE_TYPE_NONE;
            ParameterRowDescriptor hiddenPar = new ParameterRowDescriptor();
            UpdateHiddenValues(writeParameter.ModifiedparameterData);
            // Starts as zeros of the value's length, so branches that set only the first byte send
            // zeros in the remaining bytes.
            Byte[] valToSend = new Byte[writeParameter.ModifiedparameterData.Value.Length];

            // Two digits become one byte, and Size is cut to 1. For example, {1, 5} is sent as 15.
            if (writeParameter.ModifiedparameterData.Id == _LampIns_IDX || writeParameter.ModifiedparameterData.Id == _LampDis_IDX)
            {
                writeParameter.ModifiedparameterData.Size = 1;
                valToSend = new Byte[1];                
                valToSend[0] = (byte)((writeParameter.ModifiedparameterData.Value[0]) * 10 + (writeParameter.ModifiedparameterData.Value[1]));
            }
            else if (writeParameter.ModifiedparameterData.Id == _DeleteKey_IDX)
            {
                // Reads HiddenParameters[0], so a delete key row must carry at least one hidden
                // parameter. Any value other than 1 sends all zeros.
                if (writeParameter.ModifiedparameterData.Value[0] == 1)
                {
                    valToSend[0] = 0xFF;
                    var hiddenTemp = writeParameter.ModifiedparameterData.HiddenParameters[0];
                    hiddenPar = new ParameterRowDescriptor();
                    hiddenPar.Address = hiddenTemp.Address;
                    hiddenPar.Id = hiddenTemp.Id;
                    hiddenPar.Size = hiddenTemp.Size;
                    hiddenPar.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    hiddenPar.Value = new Byte[hiddenTemp.Size];
                    hiddenPar.Value[0] = 0x00;
                    hiddenParameters.Add(hiddenPar);
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == _Ovr_IDX)
            {
                // Sends the value unchanged. Each hidden row is queued with the edited row's
                // TableIdx.
                System.Array.Copy(writeParameter.ModifiedparameterData.Value, valToSend, writeParameter.ModifiedparameterData.Value.Length);
                foreach(var hiddenTemp in writeParameter.ModifiedparameterData.HiddenParameters)
                {
                    hiddenPar = new ParameterRowDescriptor();
                    hiddenPar.Id = hiddenTemp.Id;
                    hiddenPar.Address = hiddenTemp.Address;
                    hiddenPar.Size = hiddenTemp.Size;
                    hiddenPar.BitMask = hiddenTemp.BitMask;
                    hiddenPar.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    if(hiddenTemp.Id == _Hidden_MemOvr_IDX)
                    {
                        hiddenPar.Value = hiddenTemp.Value;
                        // The ~ operator promotes the byte to int, so the result is cast back to
                        // byte. For example, Value[0] 0x0F with BitMask 0x04 becomes 0x0B.
                        byte notBitMask = (byte)~hiddenPar.BitMask;
                        hiddenPar.Value[0] &= notBitMask;

                    }
                    else if (hiddenTemp.Id == _Hidden_OvrRetry_IDX)
                    {
                        hiddenPar.Value = new Byte[hiddenTemp.Size];
                        hiddenPar.Value[0] = 3;
                    }
                    else
                    {
                        hiddenPar.Value = new Byte[hiddenTemp.Size];
                        hiddenPar.Value[0] = 0;
                    }
                    hiddenParameters.Add(hiddenPar);
                }
            }
            else if ((writeParameter.ModifiedparameterData.Id == _PlipCommPolarity|| writeParameter.ModifiedparameterData.Id == _PlipCommType
                || writeParameter.ModifiedparameterData.Id == _PlipInhibitpolarity) && !_IsPlipCfgAlreadymanaged)
            {
                // One of the three IDs always matches below, so these defaults are overwritten.
                // The edited value comes from Value, and the other two come from
                // HiddenParameters[0] and [1] in the order each branch shows, so two hidden rows
                // are needed.
                commandTypes command = commandTypes.CMD_TYPE_STATIC;
                polarityTypes commPolarity = polarityTypes.POL_TYPE_NEGATIVE;
                polarityTypes inhibitPolarity = polarityTypes.POL_TYPE_NEGATIVE;

                if (writeParameter.ModifiedparameterData.Id == _PlipCommType)
                {
                    command = (commandTypes)writeParameter.ModifiedparameterData.Value[0];
                    commPolarity = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[0].Value[0];
                    inhibitPolarity = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];
                }
                else if (writeParameter.ModifiedparameterData.Id == _PlipCommPolarity)
                {
                    commPolarity = (polarityTypes)writeParameter.ModifiedparameterData.Value[0];
                    command = (commandTypes)writeParameter.ModifiedparameterData.HiddenParameters[0].Value[0];
                    inhibitPolarity = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];
                }
                else if (writeParameter.ModifiedparameterData.Id == _PlipInhibitpolarity)
                {
                    inhibitPolarity = (polarityTypes)writeParameter.ModifiedparameterData.Value[0];
                    command = (commandTypes)writeParameter.ModifiedparameterData.HiddenParameters[0].Value[0];
                    commPolarity = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];
                }

                // When the combination is valid, one row with ID _PlipMergedComd_IDX and bytes
                // {command, command polarity, inhibit polarity} is queued. For example, PSA,
                // POSITIVE, NEGATIVE gives {2, 2, 3}. Only Id and Value are set on it.
                if(CheckPlipCfg(command,commPolarity,inhibitPolarity) && writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
                {
                    valToSend = new Byte[3];
                    valToSend[0] = (byte)command;
                    valToSend[1] = (byte)commPolarity;
                    valToSend[2] = (byte)inhibitPolarity;

                    hiddenPar.Value = valToSend;
                    hiddenPar.Id = _PlipMergedComd_IDX;
                    hiddenParameters.Add(hiddenPar);
                    _IsPlipCfgAlreadymanaged = true;
                }
                // The edited row itself is never sent, whether or not a merged row was queued.
                retVal = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if(_IsPlipCfgAlreadymanaged && writeParameter.ModifiedparameterData.Id == _PlipMergedComd_IDX)
            {
                // Clears the flag so that the next configuration edit can queue a new merged row.
                // The three bytes are sent unchanged.
                _IsPlipCfgAlreadymanaged = false;
                retVal = WriteOpType.WRITE_TYPE_PLIP_CFG;
                valToSend = writeParameter.ModifiedparameterData.Value;
            }
            else if( writeParameter.ModifiedparameterData.Id == _FreeOvr_IDX)
            {
                // Only a checked box (1) sends 0x00; any other value produces SKIP.
                if(writeParameter.ModifiedparameterData.Value[0] == 1)
                {
                    valToSend[0] = 0x00;
                }
                else retVal = WriteOpType.WRITE_TYPE_SKIP;
                
            }
            else if (writeParameter.ModifiedparameterData.Type != ControlType.ROW_TEXT_BOX)
            {
                // Non-text rows are sent with their bytes reversed. For example, Value {0x12,
                // 0x34} with Size 2 is sent as {0x34, 0x12}. Size must not exceed the length of
                // Value.
                int jdx = writeParameter.ModifiedparameterData.Size - 1;
                for (int idx = 0; idx < writeParameter.ModifiedparameterData.Size; idx++)
                    valToSend[idx] = writeParameter.ModifiedparameterData.Value[jdx--];
            }
            else
            {
                // Text box rows send their Value array as it is.
                valToSend = writeParameter.ModifiedparameterData.Value;
            }

            writeParameter.MsgToSend = valToSend;

            return retVal;
        }
        /// <summary>
        /// Returns parameter pages first, then EEprom pages, then test pages. Each dictionary is
        /// read with keys 0 to Count-1, so it needs contiguous keys starting at 0, or the lookup
        /// throws KeyNotFoundException. Buttons are enabled only for commands that are not
        /// No_Command.
        /// </summary>
        public List<DevicePage> GetPages()
        {
            List<DevicePage> pages = new List<DevicePage>();
            Dictionary<int, ParametersPage> parPages = ParameterPages;
            Dictionary<int, EEpromPage> eeprPages = EEpromPages;
            Dictionary<int, TestModePage> testModePages = TestPages;

            for (int idx = 0; idx < parPages.Count; idx++)
            {
                DevicePage tempPage = new DevicePage();
                tempPage.ParPage = parPages[idx];
                // Log pages get empty log and register lists and the log command set. Every other
                // parameter page gets _Command_Parameter.
                if (tempPage.ParPage.Type == TabPageType.TAB_PAGE_LOG)
                {
                    tempPage.ParPage.Logs.RowLogData = new List<byte[]>();
                    tempPage.ParPage.Logs.RowRegData = new List<byte[]>();
                    tempPage.ParPage.Logs.MaxLog = _MaxLogNumber;
                    tempPage.ParPage.Logs.MaxReg = _MaxLogNumber;
                    tempPage.Commands = _Command_Log;
                }
                else
                    tempPage.Commands = _Command_Parameter;
                if (tempPage.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.ParPage.EnableLoad = true;
                if (tempPage.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.ParPage.EnableStore = true;
                if (tempPage.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.ParPage.EnableReset = true;
                if (tempPage.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.ParPage.EnableReset_Special = true;

                pages.Add(tempPage);
            }
            for (int idx = 0; idx < eeprPages.Count; idx++)
            {
                EEpromPage eepPage = eeprPages[idx];
                DevicePage tempPage = new DevicePage();
                tempPage.EePage = eepPage;
                tempPage.Commands = _Command_EEprom;
                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.EePage.GuiButtonsState.EnableLoad = true;
                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.EePage.GuiButtonsState.EnableStore = true;
                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    tempPage.EePage.GuiButtonsState.EnableReset = true;
                pages.Add(tempPage);
            }
            // Test pages get no command set.
            for (int idx = 0; idx < testModePages.Count; idx++)
            {
                DevicePage tempPage = new DevicePage();
                tempPage.TestPage = testModePages[idx];
                pages.Add(tempPage);
            }
            return pages;
        }

        /// <summary>
        /// Passes both arguments unchanged to base.Init.
        /// </summary>
        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);
        }

        /// <summary>
        /// Gives each configuration parameter that has a value colour group 1 and places it in the
        /// second column.
        /// </summary>
        private void PlipManager(List<DevicePage> pages)
        {
            DeviceParameterInfo temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipCommType, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipCommType, temp);
            }
            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipCommPolarity, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipCommPolarity, temp);
            }
            temp = new DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipInhibitpolarity, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipInhibitpolarity, temp);
            }
        }
        /// <summary>
        /// Marks _Ovr_IDX, parameter 88 and the two hidden override parameters as DoNotSave. The
        /// temp argument is reused as a scratch buffer, and each GetParameterInfo overwrites it.
        /// Unlike ReadParameters, nothing here checks for null.
        /// </summary>
        private void PreventOverrideSaving(List<DevicePage> pages, DeviceParameterInfo temp)
        {
            pages[1].ParPage.GetParameterInfo(_Ovr_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Ovr_IDX, temp);

            pages[1].ParPage.GetParameterInfo(88, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(88, temp);

            pages[1].ParPage.GetParameterInfo(_Hidden_MemOvr_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Hidden_MemOvr_IDX, temp);

            pages[1].ParPage.GetParameterInfo(_Hidden_OvrRetry_IDX, ref temp);
            temp.GuiInfo.DoNotSave = true;
            pages[1].ParPage.SetParameterInfo(_Hidden_OvrRetry_IDX, temp);
        }
        /// <summary>
        /// Sets the display Idx of parameter 77 to 26.
        /// </summary>
        private void ReorderParametersIdx(List<DevicePage> pages, DeviceParameterInfo temp)
        {
            pages[1].ParPage.GetParameterInfo(77, ref temp);
            temp.GuiInfo.Idx = 26;
            pages[1].ParPage.SetParameterInfo(77, temp);
        }
        /// <summary>
        /// Returns true only when both polarities are allowed for the command. STATIC and FGA
        /// accept POSITIVE or NEGATIVE for both. PSA, GM, REN and TOY need a POSITIVE command
        /// polarity and a NEGATIVE inhibit polarity. HYU needs NEGATIVE for both. NONE, or any
        /// unlisted value, returns false.
        /// </summary>
        private bool CheckPlipCfg(commandTypes command, polarityTypes commPolarity, polarityTypes inhibitPolarity)
        {
            bool commandPolarityOk = false;
            bool inhibitPolarityOk = false;
            bool isOk = false;

            switch (command)
            {
                case commandTypes.CMD_TYPE_STATIC:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE || commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_POSITIVE || inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_PSA:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_GM:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_FGA:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE || commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_POSITIVE || inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_REN:
                    if ( commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_HYU:
                    if ( commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;

                case commandTypes.CMD_TYPE_TOY:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        commandPolarityOk = true;
                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        inhibitPolarityOk = true;
                    break;
            }

            if (commandPolarityOk && inhibitPolarityOk)
                isOk = true;

            return isOk;
        }
        /// <summary>
        /// Passes the metadata to AssembleDBData together with a new empty dictionary, which this
        /// class does not keep.
        /// </summary>
        private void ParseMetaData(Dictionary<int, DeviceRowMetaData> metaData)
        {
            Dictionary<int, DeviceParameterInfo> metaData_sectionTypeValue = new Dictionary<int, DeviceParameterInfo>();

            AssembleDBData(metaData, metaData_sectionTypeValue);

        }
        /// <summary>
        /// Describes a single editable page of 16 rows of 16 bytes (256 bytes) starting at address
        /// 0. The base class builds it, then the command set is stored for GetPages.
        /// </summary>
        private void CreateEEpages(DeviceCommands command_EEprom)
        {
            List<EEpgToBuild> ToBuild = new List<EEpgToBuild>();

            EEpgToBuild EEprom = new EEpgToBuild();
            EEprom.Name = "EEprom";
            EEprom.IsEditable = true;
            EEprom.RowByteSize = 16;
            EEprom.RowsPerPage = 16;
            EEprom.TotPage = 1;
            EEprom.StartAddress = 0;
            ToBuild.Add(EEprom);

            CreateEEpages(ToBuild);
            _Command_EEprom = command_EEprom;
        }

        /// <summary>
        /// Requests two unnamed pages in order: a plain parameter page and a
        /// TAB_PAGE_PARAM_AND_PLIP page. The base class builds them from _AssignParameterToPages.
        /// </summary>
        private void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {

            List<ParameterPgToBuild> ToBuild = new List<ParameterPgToBuild>();
            ParameterPgToBuild Parameters = new ParameterPgToBuild();
            Parameters.Name = "";
            Parameters.Type = TabPageType.TAB_PAGE_PARAMETERS;
            ParameterPgToBuild ParametersAndPlip = new ParameterPgToBuild();
            ParametersAndPlip.Name = "";
            ParametersAndPlip.Type = TabPageType.TAB_PAGE_PARAM_AND_PLIP;

            ToBuild.Add(Parameters);
            ToBuild.Add(ParametersAndPlip);
            
            // Throws if the list holds more pages than _MaxSuportedParameterPages.
            if (ToBuild.Count > _MaxSuportedParameterPages)
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");

            CreateParametersPages(ToBuild, _AssignParameterToPages);
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
    }
}
