/*
 * Adapts one device model to a shared device-page framework. The constructor maps parameter IDs to
 * two parameter pages and has the base class build those pages, one EEPROM page and the test
 * pages. It also records which bus commands load, store and reset each page kind. GetPages wraps
 * the built pages with those command sets and enables GUI buttons only for commands that exist.
 * ReadParameters adjusts how individual rows are shown, UpdateRealTimeParameters checks PLIP
 * polarity edits, and WriteParameters turns each edited value into the bytes to send, carrying one
 * PLIP flag between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PRG007_V3.Devices
{
    /// <summary>
    /// DeviceBase supplies Init, AssembleDBData, the page-building helpers and the ParameterPages,
    /// EEpromPages and TestPages collections that GetPages reads.
    /// </summary>
    class EasyCan_SLI : DeviceBase, InterfaceDevice
    {
        /// <summary>
        /// Command set shared by every EEPROM page; assigned in CreateEEpages and handed out by
        /// GetPages.
        /// </summary>
        private DeviceCommands _Command_EEprom;
        /// <summary>
        /// Command sets for non-log parameter pages and for log pages, both assigned at the end of
        /// CreateParametersPages, so GetPages relies on the constructor having finished.
        /// </summary>
        private DeviceCommands _Command_Parameter;
        private DeviceCommands _Command_Log;

        private SpecialCanManager _CanData;

        /// <summary>
        /// Returned as-is by GetWriteDelay.
        /// </summary>
        private int _DelayBetweenEachWrite = 50;
        /// <summary>
        /// Upper bound on parameter pages: passed to the base Init and checked in
        /// CreateParametersPages, which throws if more page descriptors are built than this.
        /// </summary>
        private int _MaxSuportedParameterPages = 2;

        private bool _IsPasswordActive = false;
        private bool _ExistModule = true;
        private bool _IsFwUpdateSupported = false;

        /// <summary>
        /// Caps both MaxLog and MaxReg of any log-type page in GetPages.
        /// </summary>
        private byte _MaxLogNumber = 16;

        private byte[] _OvrHidden89_value;
        private System.Collections.Generic.List<int> _DisabledParameterIDs;

        public event EventHandler<MessageFromDevice> MsgToGui;

        /// <summary>
        /// Parameter ID to page number map filled in the constructor and handed to the base
        /// CreateParametersPages; IDs must be unique because Dictionary.Add throws on a duplicate
        /// key.
        /// </summary>
        private System.Collections.Generic.Dictionary<int, int> _AssignParameterToPages;

        /// <summary>
        /// These are parameter IDs, not array positions: each is passed to
        /// GetParameterInfo/SetParameterInfo or compared with the Id of the row being written. IDs
        /// 248 to 250 and 255 belong to the PLIP configuration, where 255 carries the merged
        /// three-byte command built in WriteParameters.
        /// </summary>
        private byte _LampIns_IDX               = 73;
        private byte _LampDis_IDX               = 74;
        private byte _FreeOvr_IDX               = 76;
        private byte _Ovr_IDX                   = 87;
        private byte _Hidden_MemOvr_IDX         = 89;
        private byte _Hidden_OvrRetry_IDX       = 90;
        private byte _DeleteKey_IDX             = 91;
        private byte _Hidden_DeleteKey_IDX      = 92;
        private byte _PlipCommType              = 248;
        private byte _PlipCommPolarity          = 249;
        private byte _PlipInhibitpolarity       = 250;
        private byte _PlipMergedComd_IDX        = 255;
        /// <summary>
        /// True between queueing a merged PLIP command under ID 255 and writing it; while true,
        /// further polarity edits bypass the merge branch of WriteParameters.
        /// </summary>
        private bool _IsPlipCfgAlreadymanaged   = false;

        /// <summary>
        /// Command kinds known to CheckPlipCfg; the callers in this class pass only CMD_TYPE_FGA.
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
        };

        /// <summary>
        /// Polarity codes obtained by casting the first byte of a parameter value; a byte outside 0
        /// to 3 matches no case in CheckPlipCfg and is rejected there.
        /// </summary>
        private enum polarityTypes
        {
            POL_TYPE_NONE = 0,
            POL_TYPE_AUTOMATIC = 1,
            POL_TYPE_POSITIVE = 2,
            POL_TYPE_NEGATIVE = 3
        };

        /// <summary>
        /// Builds all page data once. The ID-to-page map must be complete before
        /// CreateParametersPages reads it, and Init and ParseMetaData are called before any page is
        /// created.
        /// </summary>
        public EasyCan_SLI(System.Collections.Generic.Dictionary<int, SqlLiteManager.DeviceRowMetaData> parametersMetaData, int maxParametersPerPanel)
        {            
            _DisabledParameterIDs = new System.Collections.Generic.List<int>();
            _AssignParameterToPages = new System.Collections.Generic.Dictionary<int, int>();

            // Page 1 holds these 16 IDs.
            int paraPageIdx = 1;
            _AssignParameterToPages.Add(1, paraPageIdx);
            _AssignParameterToPages.Add(85, paraPageIdx);
            _AssignParameterToPages.Add(63, paraPageIdx);
            _AssignParameterToPages.Add(61, paraPageIdx);
            _AssignParameterToPages.Add(64, paraPageIdx);
            _AssignParameterToPages.Add(65, paraPageIdx);
            _AssignParameterToPages.Add(66, paraPageIdx);
            _AssignParameterToPages.Add(15, paraPageIdx);
            _AssignParameterToPages.Add(3, paraPageIdx);
            _AssignParameterToPages.Add(67, paraPageIdx);
            _AssignParameterToPages.Add(68, paraPageIdx);
            _AssignParameterToPages.Add(69, paraPageIdx);
            _AssignParameterToPages.Add(70, paraPageIdx);
            _AssignParameterToPages.Add(16, paraPageIdx);
            _AssignParameterToPages.Add(17, paraPageIdx);
            _AssignParameterToPages.Add(71, paraPageIdx);

            // Page 2 holds 26 IDs, including the lamp, override, delete-key and PLIP rows that
            // ReadParameters and WriteParameters treat specially.
            paraPageIdx = 2;
            _AssignParameterToPages.Add(62, paraPageIdx);
            _AssignParameterToPages.Add(72, paraPageIdx);
            _AssignParameterToPages.Add(73, paraPageIdx);
            _AssignParameterToPages.Add(74, paraPageIdx);
            _AssignParameterToPages.Add(75, paraPageIdx);
            _AssignParameterToPages.Add(76, paraPageIdx);
            _AssignParameterToPages.Add(87, paraPageIdx);
            _AssignParameterToPages.Add(88, paraPageIdx);
            _AssignParameterToPages.Add(89, paraPageIdx);
            _AssignParameterToPages.Add(90, paraPageIdx);
            _AssignParameterToPages.Add(91, paraPageIdx);
            _AssignParameterToPages.Add(92, paraPageIdx);
            _AssignParameterToPages.Add(77, paraPageIdx);
            _AssignParameterToPages.Add(78, paraPageIdx);
            _AssignParameterToPages.Add(79, paraPageIdx);
            _AssignParameterToPages.Add(80, paraPageIdx);
            _AssignParameterToPages.Add(81, paraPageIdx);
            _AssignParameterToPages.Add(82, paraPageIdx);
            _AssignParameterToPages.Add(83, paraPageIdx);
            _AssignParameterToPages.Add(84, paraPageIdx);
            _AssignParameterToPages.Add(249, paraPageIdx);
            _AssignParameterToPages.Add(253, paraPageIdx);
            _AssignParameterToPages.Add(254, paraPageIdx);
            _AssignParameterToPages.Add(250, paraPageIdx);
            _AssignParameterToPages.Add(255, paraPageIdx);
            _AssignParameterToPages.Add(256, paraPageIdx);

            // Passes the panel size and the page limit of 2 to the base before any metadata is
            // parsed.
            Init(maxParametersPerPanel, _MaxSuportedParameterPages);
            ParseMetaData(parametersMetaData);

            //////Create Pages

            DeviceCommands cmd = new DeviceCommands();
            // Parameter and EEPROM pages share this set: block read and block write exist but
            // ResetPage is No_Command, so GetPages enables Load and Store but not Reset for them.
            // The CAN slot and firmware commands travel in the same object.
            cmd.ReadPage                    = MtBusCmd.MtBusCommands.Device_EEpromBlockRead_ID_13;
            cmd.WritePage                   = MtBusCmd.MtBusCommands.Device_EEpromBlockWrite_ID_14;
            cmd.ResetPage                   = MtBusCmd.MtBusCommands.No_Command;
            cmd.CanReadCfg_ActualSlotCfg    = MtBusCmd.MtBusCommands.Device_Can_ActualSlot_Cfg_9;
            cmd.CanReadCfg_AllSlotCfg       = MtBusCmd.MtBusCommands.Device_Can_AllSlot_Cfg_10;
            cmd.CanSlotInfo                 = MtBusCmd.MtBusCommands.Device_Can_SlotId_Info_11;
            cmd.CanSlotSetup                = MtBusCmd.MtBusCommands.Device_Can_NewSlotSetup_15;
            // Copied at construction; _ExistModule is true and never reassigned in this class.
            cmd.ExistExternModule           = _ExistModule;
            cmd.CanSendDataSlot             = MtBusCmd.MtBusCommands.Device_Fw_SendDataSlot_124;
            cmd.VerifyFwCrc                 = MtBusCmd.MtBusCommands.Device_Fw_VerifyCrc_127;

            DeviceCommands logComd = new DeviceCommands();
            // Log pages can be read and cleared, including a protected clear, but not written,
            // since WritePage is No_Command.
            logComd.ReadPage                = MtBusCmd.MtBusCommands.Device_EEreadLog_ID_121;
            logComd.WritePage               = MtBusCmd.MtBusCommands.No_Command;
            logComd.ResetPage               = MtBusCmd.MtBusCommands.Device_EEclearLog_ID_121;
            logComd.ResetPage_protected     = MtBusCmd.MtBusCommands.Device_EEclearReg_ID_121;

            // Both calls store their command sets in fields that GetPages reads later.
            CreateEEpages(cmd);
            CreateParametersPages(cmd, logComd);
            CreateTestPages();
        }

        public bool IsPasswordActive()
        {
            return _IsPasswordActive;
        }

        public byte[] GetPassword()
        {
            // Always returns a new empty array; IsPasswordActive returns false, so this device
            // uses no password.
            byte[] pwd = new byte[0];
            return pwd;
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
            // No extra CAN retry delay: the value is always 0.
            return 0;
        }

        public void UpdateParameters(ref System.Collections.Generic.List<DevicePage> pages)
        {

        }

        /// <summary>
        /// Post-processes pages after a read, working only on pages[1], the second entry of the
        /// list that GetPages builds. It sets how several rows are displayed, runs the PLIP
        /// grouping, save-exclusion and reordering helpers, and keeps canData. Each change is a Get
        /// into an info object, an edit, and a Set back through the page.
        /// </summary>
        public System.Collections.Generic.List<DevicePage> ReadParameters(System.Collections.Generic.List<DevicePage> pages, SpecialCanManager canData)
        {            
            /* Set Proper guiStyle */
            GuiManager.DeviceParameterInfo temp = new GuiManager.DeviceParameterInfo();

            pages[1].ParPage.GetParameterInfo(_LampIns_IDX, ref temp);
            // The lamp values are shown as two decimal digits with Size 2; WriteParameters packs
            // those two digits back into a single byte.
            temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampIns_IDX, temp);

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_LampDis_IDX, ref temp);
            temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_dec;
            temp.Size = 2;
            pages[1].ParPage.SetParameterInfo(_LampDis_IDX, temp);

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_Hidden_MemOvr_IDX, ref temp);
            _OvrHidden89_value = temp.Value;

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_DeleteKey_IDX, ref temp);
            // A null Value skips the row. The delete-key and free-override boxes are forced
            // unchecked, so ticking one acts as a one-shot action that WriteParameters turns into
            // a write.
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_DeleteKey_IDX, temp);
            }


            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_FreeOvr_IDX, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.ChkBox_ForceUnchecked = true;
                pages[1].ParPage.SetParameterInfo(_FreeOvr_IDX, temp);
            }

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_Ovr_IDX, ref temp);
            if (temp.Value != null)
            {
                // Override input is restricted to the 0-9 text box mode.
                temp.GuiInfo.TxtBox_Mode = GuiManager.TextBoxMode.TXTBX_MODE_0_9;
                pages[1].ParPage.SetParameterInfo(_Ovr_IDX, temp);
            }            

            // temp, still holding the override row info, is handed to the two helpers; both reload
            // it with GetParameterInfo before each edit.
            PlipManager(pages);
            PreventOverrideSaving(pages, temp);
            ReorderParametersIdx(pages, temp);            

            _CanData = canData;
            return pages; 
        }
        
        /// <summary>
        /// Checks a PLIP polarity edit against the other polarity currently on the page, using the
        /// FGA rules, where each polarity must be POSITIVE or NEGATIVE. Rows to change go into
        /// parToModify and the return value says whether any were added. Example: comm polarity set
        /// to 1 with inhibit at 3 fails, so the comm row is flagged as an error; set to 2 it passes
        /// and the new value is copied into the row.
        /// </summary>
        public bool UpdateRealTimeParameters(GuiManager.ParameterRowDescriptor modifiedParInfos, System.Collections.Generic.List<DevicePage> pages, ref System.Collections.Generic.List<GuiManager.DeviceParameterInfo> parToModify)
        {
            bool parChanged = false;
            GuiManager.DeviceParameterInfo info_plipCommPolarity = new GuiManager.DeviceParameterInfo();
            GuiManager.DeviceParameterInfo info_plipInibitPolarity = new GuiManager.DeviceParameterInfo();
            
            // Both current values are read up front because each check needs the partner polarity;
            // both rows need a non-null Value for the [0] indexing below.
            pages[1].ParPage.GetParameterInfo(_PlipCommPolarity, ref info_plipCommPolarity);
            pages[1].ParPage.GetParameterInfo(_PlipInhibitpolarity, ref info_plipInibitPolarity);

            if (modifiedParInfos.Id == _PlipCommPolarity)
            {
                if (!CheckPlipCfg(commandTypes.CMD_TYPE_FGA, (polarityTypes)modifiedParInfos.Value[0], (polarityTypes)info_plipInibitPolarity.Value[0]))
                {
                    parChanged = true;
                    info_plipCommPolarity.GuiInfo.ErrorOnParameter = true;
                    parToModify.Add(info_plipCommPolarity);
                }
                else
                {
                    parChanged = true;
                    info_plipCommPolarity.Value = modifiedParInfos.Value;
                    parToModify.Add(info_plipCommPolarity);
                }
            }
            // An invalid inhibit edit is flagged the same way, but a valid one adds nothing to
            // parToModify and leaves parChanged false.
            if (modifiedParInfos.Id == _PlipInhibitpolarity)
            {
                if (!CheckPlipCfg(commandTypes.CMD_TYPE_FGA, (polarityTypes)info_plipCommPolarity.Value[0], (polarityTypes)modifiedParInfos.Value[0]))
                {
                    parChanged = true;
                    info_plipInibitPolarity.GuiInfo.ErrorOnParameter = true;
                    parToModify.Add(info_plipInibitPolarity);
                }                                
            }
           
            return parChanged;
        }
        
        /// <summary>
        /// Converts the edited row into MsgToSend and picks the write type: NONE for a normal
        /// write, SKIP when the row itself is not sent, PLIP_CFG for the merged PLIP command. Extra
        /// rows to write are appended to hiddenParameters. Branches are tested in order and only
        /// the first match runs, so the PLIP flag decides whether ID 255 is handled as a merged
        /// command or falls to the generic paths.
        /// </summary>
        public WriteOpType WriteParameters(ref WriteData writeParameter, ref System.Collections.Generic.List<GuiManager.ParameterRowDescriptor> hiddenParameters)
        {
            WriteOpType writeOpType = WriteOpType.WRITE_TYPE_NONE;
            GuiManager.ParameterRowDescriptor hiddenParameterToUpdate = new GuiManager.ParameterRowDescriptor();

            UpdateHiddenValues(writeParameter.ModifiedparameterData);

            // Zero-filled and sized to the value, so branches that set only toMsg[0], or nothing,
            // send zeros in the remaining bytes.
            byte[] toMsg = new byte[writeParameter.ModifiedparameterData.Value.Length];
            int j;
            
            if (writeParameter.ModifiedparameterData.Id == _LampIns_IDX || writeParameter.ModifiedparameterData.Id == _LampDis_IDX)
            {
                writeParameter.ModifiedparameterData.Size = 1;
                toMsg = new byte[1];
                // Packs two decimal digits into one byte and shrinks Size to 1. Example: Value {4,
                // 7} gives 4*10+7 = 47. A sum above 255 wraps in the byte cast.
                toMsg[0] = (byte)(writeParameter.ModifiedparameterData.Value[0] * 10 + writeParameter.ModifiedparameterData.Value[1]);
            }
            else if (writeParameter.ModifiedparameterData.Id == _DeleteKey_IDX)
            {
                // Ticking the box sends 255 and queues the first hidden row, with a zero first
                // byte, in the same table. With the box unticked the zero-filled toMsg is sent
                // unchanged.
                if (writeParameter.ModifiedparameterData.Value[0] == 1)
                {
                    toMsg[0] = 255; 
                    
                    GuiManager.HiddenRowParameter workOnHiddenPar = writeParameter.ModifiedparameterData.HiddenParameters[0];
                    hiddenParameterToUpdate = new GuiManager.ParameterRowDescriptor();
                    hiddenParameterToUpdate.Address = workOnHiddenPar.Address;
                    hiddenParameterToUpdate.Id = workOnHiddenPar.Id;
                    hiddenParameterToUpdate.Size = workOnHiddenPar.Size;
                    hiddenParameterToUpdate.TableIdx = writeParameter.ModifiedparameterData.TableIdx;
                    hiddenParameterToUpdate.Value = new byte[workOnHiddenPar.Size];
                    hiddenParameterToUpdate.Value[0] = 0;
                    hiddenParameters.Add(hiddenParameterToUpdate);
                }
            }
            else if (writeParameter.ModifiedparameterData.Id == _Ovr_IDX)
            {
                // The override value is sent as is, and every hidden row attached to it is queued
                // with a value chosen by its ID.
                Array.Copy(writeParameter.ModifiedparameterData.Value, toMsg, writeParameter.ModifiedparameterData.Value.Length);

                foreach (GuiManager.HiddenRowParameter h in writeParameter.ModifiedparameterData.HiddenParameters)
                {
                    hiddenParameterToUpdate = new GuiManager.ParameterRowDescriptor();
                    hiddenParameterToUpdate.Id = h.Id;
                    hiddenParameterToUpdate.Address = h.Address;
                    hiddenParameterToUpdate.Size = h.Size;
                    hiddenParameterToUpdate.BitMask = h.BitMask;
                    hiddenParameterToUpdate.TableIdx = writeParameter.ModifiedparameterData.TableIdx;

                    if (h.Id == _Hidden_MemOvr_IDX)
                    {
                        hiddenParameterToUpdate.Value = h.Value;
                        // The result is written into h.Value, which is the same array and not a
                        // copy.
                        byte bitMask = (byte)~hiddenParameterToUpdate.BitMask;
                        // Clears only the masked bits. Example: value 0x0F with BitMask 0x04 gives
                        // ~0x04 = 0xFB, and 0x0F & 0xFB = 0x0B.
                        hiddenParameterToUpdate.Value[0] &= bitMask;
                    }
                    else if (h.Id == _Hidden_OvrRetry_IDX)
                    {
                        hiddenParameterToUpdate.Value = new byte[h.Size];
                        // The retry row is set to 3 on each override write; any other hidden row
                        // is zeroed.
                        hiddenParameterToUpdate.Value[0] = 3;
                    }
                    else
                    {
                        hiddenParameterToUpdate.Value = new byte[h.Size];
                        hiddenParameterToUpdate.Value[0] = 0;
                    }

                    hiddenParameters.Add(hiddenParameterToUpdate);
                }                
            }
            else if ((writeParameter.ModifiedparameterData.Id == _PlipCommPolarity || writeParameter.ModifiedparameterData.Id == _PlipInhibitpolarity) && !_IsPlipCfgAlreadymanaged)
            {
                // Both polarities start as NEGATIVE and are overwritten from the edited value and
                // the attached hidden rows; HiddenParameters[1] must exist on these paths.
                commandTypes command = commandTypes.CMD_TYPE_FGA;
                polarityTypes commPosition = polarityTypes.POL_TYPE_NEGATIVE;
                polarityTypes inhibPosition = polarityTypes.POL_TYPE_NEGATIVE;

                if(writeParameter.ModifiedparameterData.Id == _PlipCommType)
                {
                    commPosition = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[0].Value[0];
                    inhibPosition = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];                    
                }
                if (writeParameter.ModifiedparameterData.Id == _PlipCommPolarity)
                {
                    commPosition = (polarityTypes)writeParameter.ModifiedparameterData.Value[0];
                    inhibPosition = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];
                }
                if (writeParameter.ModifiedparameterData.Id == _PlipInhibitpolarity)
                {
                    inhibPosition = (polarityTypes)writeParameter.ModifiedparameterData.Value[0];
                    commPosition = (polarityTypes)writeParameter.ModifiedparameterData.HiddenParameters[1].Value[0];
                }

                // Only a combination that passes CheckPlipCfg under the FGA rules, with hidden
                // rows attached, queues the merged row {2, comm, inhib} under ID 255. Example:
                // comm 2 and inhibit 3 give {2, 2, 3}.
                if (CheckPlipCfg(command, commPosition, inhibPosition))
                {
                    if (writeParameter.ModifiedparameterData.HiddenParameters.Count > 0)
                    {
                        toMsg = new byte[3];
                        toMsg[0] = 2;
                        toMsg[1] = (byte)commPosition;
                        toMsg[2] = (byte)inhibPosition;

                        // Reuses the descriptor created at the top of the method; only Value and
                        // Id are set here.
                        hiddenParameterToUpdate.Value = toMsg;
                        hiddenParameterToUpdate.Id = _PlipMergedComd_IDX;
                        hiddenParameters.Add(hiddenParameterToUpdate);

                        // Setting this flag makes a second polarity edit in the same write pass
                        // fall through to the later branches instead of building another merged
                        // command. The flag is cleared only when the merged parameter 255 is
                        // written, so it is set only here, where 255 is queued.
                        _IsPlipCfgAlreadymanaged = true;
                    }
                }

                // The polarity row is never sent on its own, whether or not the check passed.
                writeOpType = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (_IsPlipCfgAlreadymanaged && writeParameter.ModifiedparameterData.Id == _PlipMergedComd_IDX)
            {
                // Sends the merged bytes as stored and clears the flag so the next polarity edit
                // builds a new merged command.
                _IsPlipCfgAlreadymanaged = false;

                writeOpType = WriteOpType.WRITE_TYPE_PLIP_CFG;

                toMsg = writeParameter.ModifiedparameterData.Value;
            }
            else if (writeParameter.ModifiedparameterData.Id == _FreeOvr_IDX)
            {
                // As with delete-key, ticking sends a zero byte; unticked skips the write
                // entirely.
                if (writeParameter.ModifiedparameterData.Value[0] == 1)
                {
                    toMsg[0] = 0;
                }
                else
                    writeOpType = WriteOpType.WRITE_TYPE_SKIP;
            }
            else if (writeParameter.ModifiedparameterData.Type == GuiManager.ControlType.ROW_TEXT_BOX)
            {
                // Text-box values go out in their stored byte order.
                toMsg = writeParameter.ModifiedparameterData.Value;
            }
            else
            {
                // Every other row is sent with its first Size bytes reversed, so Value must hold
                // at least Size bytes. Example: Size 2 and Value {0x12, 0x34} send {0x34, 0x12}.
                j = writeParameter.ModifiedparameterData.Size - 1;
                for (int i = 0; i < writeParameter.ModifiedparameterData.Size; i++)
                    toMsg[i] = writeParameter.ModifiedparameterData.Value[j--];

            }

            writeParameter.MsgToSend = toMsg;
            return writeOpType;
        }
        
        /// <summary>
        /// Wraps parameter pages first, then EEPROM pages, then test pages, so parameter pages take
        /// the lowest list indices, which ReadParameters and UpdateRealTimeParameters index into.
        /// Each dictionary is read by keys 0 to Count-1, so a missing key in that range makes the
        /// indexer throw.
        /// </summary>
        public System.Collections.Generic.List<DevicePage> GetPages()
        {
            System.Collections.Generic.List<DevicePage> devicePages = new System.Collections.Generic.List<DevicePage>();
            System.Collections.Generic.Dictionary<int, GuiManager.ParametersPage> parameterPages = ParameterPages;
            System.Collections.Generic.Dictionary<int, GuiManager.EEpromPage> eePages = EEpromPages;
            System.Collections.Generic.Dictionary<int, GuiManager.TestModePage> testModePages = TestPages;

            for (int i = 0; i < parameterPages.Count; i++)
            {

                DevicePage page = new DevicePage();
                page.ParPage = parameterPages[i];

                if (page.ParPage.Type == GuiManager.TabPageType.TAB_PAGE_LOG)
                {
                    // Log pages get fresh, empty log and register lists on every call, capped at
                    // _MaxLogNumber.
                    page.ParPage.Logs.RowLogData = new System.Collections.Generic.List<byte[]>();
                    page.ParPage.Logs.RowRegData = new System.Collections.Generic.List<byte[]>();
                    page.ParPage.Logs.MaxLog = _MaxLogNumber;
                    page.ParPage.Logs.MaxReg = _MaxLogNumber;
                    page.Commands = _Command_Log;
                }
                else
                    page.Commands = _Command_Parameter;

                // A button is enabled only when its command is not No_Command; these checks only
                // set flags to true and never clear them.
                if (page.Commands.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableLoad = true;

                if (page.Commands.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableStore = true;

                if (page.Commands.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableReset = true;

                if (page.Commands.ResetPage_protected != MtBusCmd.MtBusCommands.No_Command)
                    page.ParPage.EnableReset_Special = true;


                devicePages.Add(page);
            }
            for (int i = 0; i < eePages.Count; i++)
            {
                GuiManager.EEpromPage eepPage = eePages[i];
                DevicePage page = new DevicePage();
                page.EePage = eepPage;
                page.Commands = _Command_EEprom;

                // Uses the shared EEPROM set: block read and write enable Load and Store, while
                // Reset stays off.
                if (_Command_EEprom.ReadPage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableLoad = true;

                if (_Command_EEprom.WritePage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableStore = true;

                if (_Command_EEprom.ResetPage != MtBusCmd.MtBusCommands.No_Command)
                    page.EePage.GuiButtonsState.EnableReset = true;

                devicePages.Add(page);
            }
            for (int i = 0; i < testModePages.Count; i++)
            {
                DevicePage page = new DevicePage();
                // Test pages carry no command set.
                page.TestPage = testModePages[i];
                devicePages.Add(page);
            }

            return devicePages;
        }

        private void Init(int maxParameter, int maxparameterPerPg)
        {
            base.Init(maxParameter, maxparameterPerPg);                        
        }
        
        /// <summary>
        /// Shows the PLIP parameters (command type, comm polarity and inhibit polarity)
        /// grouped by color in the second column.
        /// </summary>
        /// <param name="pages"></param>
        void PlipManager(System.Collections.Generic.List<DevicePage> pages)
        {
            // Each of rows 248, 249 and 250 is restyled only when its Value is not null.
            GuiManager.DeviceParameterInfo temp = new GuiManager.DeviceParameterInfo();

            pages[1].ParPage.GetParameterInfo(_PlipCommType, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipCommType, temp);
            }

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipCommPolarity, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipCommPolarity, temp);
            }

            temp = new GuiManager.DeviceParameterInfo();
            pages[1].ParPage.GetParameterInfo(_PlipInhibitpolarity, ref temp);
            if (temp.Value != null)
            {
                temp.GuiInfo.Color = GuiManager.ColorGorup.COLOR_GROUP_1;
                temp.GuiInfo.DisplayOnSecondColumn = true;
                pages[1].ParPage.SetParameterInfo(_PlipInhibitpolarity, temp);
            }
        }

        /// <summary>
        /// Override parameters (87, 88, 89 and 90) are excluded from saving
        /// </summary>
        /// <param name="pages"></param>
        /// <param name="temp"></param>
        void PreventOverrideSaving(System.Collections.Generic.List<DevicePage> pages, GuiManager.DeviceParameterInfo temp)
        {

            // The passed-in temp is reused: each GetParameterInfo reloads it before DoNotSave is
            // set and written back.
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

        void ReorderParametersIdx(System.Collections.Generic.List<DevicePage> pages, GuiManager.DeviceParameterInfo temp)
        {            
            // Moves row 77 to display index 26; the passed-in temp is reloaded by GetParameterInfo
            // first.
            pages[1].ParPage.GetParameterInfo(77, ref temp);
            temp.GuiInfo.Idx = 26;
            pages[1].ParPage.SetParameterInfo(77, temp);
        }

        /// <summary>
        /// Returns true only when both polarities are acceptable for the command type. STATIC and
        /// FGA accept POSITIVE or NEGATIVE for each; HYU needs both NEGATIVE; PSA, GM, REN and TOY
        /// need comm POSITIVE and inhibit NEGATIVE. NONE, AUTOMATIC and an unlisted command type
        /// always give false.
        /// </summary>
        bool CheckPlipCfg(commandTypes command, polarityTypes commPolarity, polarityTypes inhibitPolarity)
        {
            bool isCommSet = false;
            bool isInhibitSet = false;
            bool match = false;

            switch(command)
            {
                case commandTypes.CMD_TYPE_STATIC:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE || commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_POSITIVE || inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_PSA:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_GM:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_FGA:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE || commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_POSITIVE || inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_REN:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_HYU:
                    if (commPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
                case commandTypes.CMD_TYPE_TOY:
                    if (commPolarity == polarityTypes.POL_TYPE_POSITIVE)
                        isCommSet = true;

                    if (inhibitPolarity == polarityTypes.POL_TYPE_NEGATIVE)
                        isInhibitSet = true;
                    break;
            }

            if (isCommSet && isInhibitSet)
                match = true;
            
            return match;
        }

        void ParseMetaData(System.Collections.Generic.Dictionary<int, SqlLiteManager.DeviceRowMetaData> metaData)
        {
            // The dictionary is local and is not kept by this class after AssembleDBData returns.
            System.Collections.Generic.Dictionary<int, GuiManager.DeviceParameterInfo> parID_and_Par = new System.Collections.Generic.Dictionary<int, GuiManager.DeviceParameterInfo>();

            AssembleDBData(metaData, parID_and_Par);
        }

        void CreateEEpages(DeviceCommands command_EEprom)
        {
            System.Collections.Generic.List<DeviceBase.EEpgToBuild> eePagesToBuild = new System.Collections.Generic.List<DeviceBase.EEpgToBuild>();                                            
            DeviceBase.EEpgToBuild pgToBuild = new DeviceBase.EEpgToBuild();
            // One editable page of 16 rows by 16 bytes, covering 256 bytes from address 0.
            pgToBuild.Name = "EEprom";
            pgToBuild.IsEditable = true;
            pgToBuild.RowByteSize = 16;
            pgToBuild.RowsPerPage = 16;
            pgToBuild.TotPage = 1;
            pgToBuild.StartAddress = 0;
            eePagesToBuild.Add(pgToBuild);            
            
            CreateEEpages(eePagesToBuild);            
            _Command_EEprom = command_EEprom;
        }
        
        void CreateParametersPages(DeviceCommands command_Param, DeviceCommands command_Log)
        {
            System.Collections.Generic.List<DeviceBase.ParameterPgToBuild> parametersPagesToBuild = new System.Collections.Generic.List<DeviceBase.ParameterPgToBuild>();
            DeviceBase.ParameterPgToBuild pgToBuild = new DeviceBase.ParameterPgToBuild();
            pgToBuild.Name = "";
            pgToBuild.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS;

            DeviceBase.ParameterPgToBuild pgToBuild1 = new DeviceBase.ParameterPgToBuild();
            pgToBuild1.Name = "";
            pgToBuild1.Type = GuiManager.TabPageType.TAB_PAGE_PARAMETERS_DOUBLED;
                        

            parametersPagesToBuild.Add(pgToBuild);
            parametersPagesToBuild.Add(pgToBuild1);
            
            // Throws before the base builds anything if more descriptors are added than
            // _MaxSuportedParameterPages allows.
            if (parametersPagesToBuild.Count > _MaxSuportedParameterPages)
            {
                // throw an exception
                throw new Exception("template CreateParametersPages : Istantiated parameter pages are much more than expected!!");
            }
            
            // The two descriptors go to the base together with the ID-to-page map filled in the
            // constructor.
            CreateParametersPages(parametersPagesToBuild, _AssignParameterToPages);
                        
            // Stored only after the pages exist, for GetPages to attach to each page.
            _Command_Parameter = command_Param;
            _Command_Log = command_Log;
        }
    }
}
