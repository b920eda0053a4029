using System;
using System.Collections.Generic;

namespace PRG007_V3
{
    // Struttura dei dati che il device dŕ all'integratore
    // nelle risposte ai suoi messaggi
    struct DevicePage
    {
        public DeviceCommands Commands;            // Plip commands list
        public GuiManager.EEpromPage EePage;        // EEPROM page content
        public GuiManager.ParametersPage ParPage;   // Parameters page content
        public GuiManager.TestModePage TestPage;    // Test mode page content

        /// <summary>
        /// TestPage is not reset here, so test mode data survives a page reset.
        /// </summary>
        public void Reset()
        {
            ParPage.Reset();
            EePage.Reset();

            // Azzera i comandi PLIP
            Commands.ReadPage = MtBusCmd.MtBusCommands.No_Command;
            Commands.WritePage = MtBusCmd.MtBusCommands.No_Command;
            Commands.ResetPage = MtBusCmd.MtBusCommands.No_Command;
        }
    }

    /// <summary>
    /// Reset clears only the counter; IsSetupRequestActive keeps its value and must be cleared
    /// separately.
    /// </summary>
    struct SpecialPlipManager
    {
        public int TotParameterCounter;
        public bool IsSetupRequestActive;

        public void Reset()
        {
            TotParameterCounter = 0;
        }
    }

    // Migliorie Protocolli CAN
    struct CanProtUpdateCommand
    {
        // Variabili per SINGOLO slot su PLIP
        public bool IsUpdateRequestActive;
        public CanProtUpdateSteps Step;
        public string ExternFilePath;
        /// <summary>
        /// Init neither closes nor replaces this reader, so a session that opened it must dispose
        /// of it itself.
        /// </summary>
        public System.IO.StreamReader FileStreamReader;
        public DevicePage CanPageData;
        public MtBusCmd.MtBusCommands SendSlotCmd;
        public MtBusCmd.MtBusCommands SendFwVerifyCmd;
        public CanProtSetupCommand CanSlotSetup_Command;
        public string TxtCript;
        /// <summary>
        /// Counts fit in a byte, so more than 255 protocols or lines wrap around to zero.
        /// </summary>
        public Byte ProtCnt;            // var per conteggio # protocolli da inviare
        public int ProtRowCnt;              // conteggio # linee hex file
        public UInt16 Crc;
        public Byte TotLine;
        public Byte LinePerSlot;
        public Byte TotSlot;
        public Boolean Error;               // Update con esito negativo
        public string ErrorReport;          // Descrizione errore
        public byte RetryCnt;
        public int CheckEmptyRow;
        public HexFile HexTools;            // Slot file extraction

        // Inizializzazione variabili di stato per sessione aggiornamento
        public void Init()
        {
                TxtCript = null;
                ProtCnt = 0;
                ProtRowCnt = 0;
                // The checksum starts from 0xFFFF rather than zero, so resetting it to zero would
                // change every computed value.
                Crc = 0xFFFF;	// Valore che deve avere all'inizio
                TotLine = 0;
                LinePerSlot = 0;
                TotSlot = 0;
                Error = false;
                RetryCnt = 0;
                CheckEmptyRow = 0;

                // Init leaves IsUpdateRequestActive, ExternFilePath, ErrorReport and
                // SendFwVerifyCmd as they were, so a new session may see values from the previous
                // one.
                Step = CanProtUpdateSteps.CAN_UPDT_STEP_NONE;
                // A new HexFile is created for each session, so no extraction state carries over.
                HexTools = new HexFile();
                SendSlotCmd = MtBusCmd.MtBusCommands.No_Command;
        }
    }

    // Migliorie Protocolli CAN
    struct SpecialCanManager
    {
        // Variabili di stato
        public byte Step;
        public byte CanProtocol_Cnt;
        /// <summary>
        /// Reset does not clear this error count, so it adds up across resets.
        /// </summary>
        public int CanProtocol_ErrorCnt;

        // Current slot data
        public CanCurrentSlotCfg CurrentSlot_Cfg;

        // Slot list and info
        public GuiManager.AllSlotInfo AllSlot_Info;

        // Temporaney slots
        public Dictionary<int, object> TempSlotInfoList;

        // Manage the resident protocol comparison
        public Dictionary<int, object> ResidentSlotInfoList;

        // List for not residents slots
        public Dictionary<int, object> NonResidentSlotInfoList;

        // Gestione comando di setup
        public CanProtSetupCommand Cmd_ResidentProtocolSetup;

        // Gestione comando di aggiornamento Update
        public CanProtUpdateCommand Cmd_ExternProtocolUpdate;

        
        // Clear slot descriptor an current state
        public void Reset()
        {
            Step = 0;
            CanProtocol_Cnt = 0;
            
            CurrentSlot_Cfg.Reset();

            AllSlot_Info.Reset();
            
            // The three dictionaries are never created here; Reset on a default struct throws
            // NullReferenceException until they are assigned.
            ResidentSlotInfoList.Clear();
            TempSlotInfoList.Clear();
            NonResidentSlotInfoList.Clear();
        }
    }

    // Struttura per lo slot correntemente letto o selezionato dall'utente
    struct CanCurrentSlotCfg
    {
        public byte DecodeVersion;
        public byte Selected_SlotIdx;
        public byte Enabled_Parameter_B;
        public byte Enabled_Parameter_C;
        public byte Tot_Slots_Number;
        public byte Selected_MaxParameter_B;
        public byte Selected_MaxParameter_C;
        public byte Selected_Slot;
        
        public int Selected_Parameter_B_C;
        public int Selected_MaxParameter_B_C;

        public void Reset()
        {
            DecodeVersion = 0;
            Selected_SlotIdx = 0;
            Enabled_Parameter_B = 0;
            Enabled_Parameter_C = 0;
            Tot_Slots_Number = 0;
            Selected_MaxParameter_B = 0;
            Selected_MaxParameter_C = 0;
            Selected_Slot = 0;
            Selected_Parameter_B_C = 0;
            Selected_MaxParameter_B_C = 0;
        }
    }
}
