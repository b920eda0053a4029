// Stand-in for the HIDInterface library (the USB-HID driver wrapper the program links against) and
// for the hardware behind it: the USB programming interface (VID 0x2047, PID 0x0301) and the vehicle
// device (plus optional aux module) connected to it. None of them is here.
//
// HIDusb keeps only the members UsbManager uses. Instead of a USB device it runs an in-memory model
// of the interface and the device, which answers each frame the program writes, once, a few ms later
// on its own thread, computed from the model's state (memory banks, logs, CAN slots, flash image...).
// Frames are read and built with the program's own MtBusCmd (see the layout there).
//
// Configuration, read from environment variables when HIDusb is constructed, and again by Replug
// (a test unplugging and plugging the interface) (README: "Hardware stand-in"):
//   PRG007_SIM_INTERFACE  unset or 0: no interface plugged; 1: plugged, firmware 2.0;
//                         "M.m": plugged, firmware M.m (below 2.x the program reports old firmware)
//   PRG007_SIM_DEVICE     "<id>,<ver>,<subver>[,boot]": device behind the interface; unset: none
//   PRG007_SIM_BAUD       device baud rate, 1200 or 9600 (default 9600)
//   PRG007_SIM_AUX        "<moduleId>[,<fw>[,<hw>]]": aux module; unset: none
//   PRG007_SIM_LOG        log record format: event6 or block21; unset: block21 for HPA EVO (id 17),
//                         else event6
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using PRG007_V3;
using static PRG007_V3.MtBusCmd;

namespace HIDInterface
{
    public class HIDusb
    {
        public event EventHandler Connected;
        // Raised only by Replug.
        public event EventHandler Disconnected;
        public event EventHandler NewIncommingData;

        private const int _VID = 0x2047;
        private const int _PID = 0x0301;
        private const int _ConnectDelayMs = 50;
        private const int _ReplyDelayMs = 5;

        private static HIDusb _Live;                    // the last instance opened on VID/PID
        private volatile bool _IsConnected;
        private volatile SimInterface _Interface;
        private volatile BlockingCollection<byte[]> _Inbox;     // one per plug
        private readonly object _RxLock = new object();
        private byte[] _LastReport;

        public HIDusb(int vid, int pid)
        {
            if (vid != _VID || pid != _PID)
                return;
            _Live = this;
            Plug(SimConfig.FromEnvironment());
        }

        /// <summary>
        /// For tests: unplugs the interface of the live instance (Disconnected, if it was plugged),
        /// then plugs in the one the PRG007_SIM_* variables now describe, with a fresh device
        /// (Connected, unless they say no interface).
        /// </summary>
        internal static void Replug()
        {
            HIDusb usb = _Live;
            if (usb._IsConnected)
            {
                usb._IsConnected = false;
                usb._Inbox.CompleteAdding();
                if (usb.Disconnected != null)
                    usb.Disconnected(usb, EventArgs.Empty);
            }
            usb.Plug(SimConfig.FromEnvironment());
        }

        /// <summary>
        /// For tests: memory bank 'M' (EEPROM / parameters), 'B' (BLE) or 'T' (BT) of the device
        /// behind the live instance; null without one.
        /// </summary>
        internal static byte[] DeviceBank(char bank)
        {
            SimInterface itf = _Live == null ? null : _Live._Interface;
            return itf == null || itf.Device == null ? null : itf.Device.Bank(bank);
        }

        /// <summary>
        /// For tests: the log store (registers: the register store) of the device behind the live
        /// instance, live; null without one. event6: records [stamp LE32, order id, code]; block21:
        /// the log store holds one record [events 0..15, head, counters 0..3].
        /// </summary>
        internal static List<byte[]> DeviceLog(bool registers)
        {
            SimInterface itf = _Live == null ? null : _Live._Interface;
            return itf == null || itf.Device == null ? null : itf.Device.Log(registers);
        }

        /// <summary>
        /// For tests: a copy of the flash image (address to byte) of the device behind the live
        /// instance; null without one.
        /// </summary>
        internal static Dictionary<int, byte> DeviceFlash()
        {
            SimInterface itf = _Live == null ? null : _Live._Interface;
            return itf == null || itf.Device == null ? null : itf.Device.FlashImage();
        }

        private void Plug(SimConfig cfg)
        {
            if (!cfg.InterfacePresent)
                return;
            SimInterface itf = new SimInterface(cfg);
            BlockingCollection<byte[]> inbox = new BlockingCollection<byte[]>();
            _Interface = itf;
            _Inbox = inbox;
            _IsConnected = true;
            Thread worker = new Thread(() => Run(itf, inbox));
            worker.IsBackground = true;
            worker.Name = "HIDusb stand-in";
            worker.Start();
        }

        public bool IsConnected
        {
            get { return _IsConnected; }
        }

        public void write(byte[] data)
        {
            if (_IsConnected && data != null)
            {
                try { _Inbox.Add((byte[])data.Clone()); }
                catch (InvalidOperationException) { }   // unplugged meanwhile
            }
        }

        /// <summary>
        /// The report announced by the last NewIncommingData, as a new array; an older report that
        /// nobody read (reception disabled) is dropped. Empty when there is none.
        /// </summary>
        public byte[] readNext()
        {
            lock (_RxLock)
            {
                byte[] report = _LastReport ?? new byte[0];
                _LastReport = null;
                return report;
            }
        }

        /// <summary>
        /// Serves one plug until it is unplugged (its inbox completed).
        /// </summary>
        private void Run(SimInterface itf, BlockingCollection<byte[]> inbox)
        {
            Thread.Sleep(_ConnectDelayMs);
            if (inbox.IsAddingCompleted)
                return;
            if (Connected != null)
                Connected(this, EventArgs.Empty);

            while (true)
            {
                byte[] frame;
                bool got = inbox.TryTake(out frame, itf.MsToNextUnsolicited());
                if (got)
                    Thread.Sleep(_ReplyDelayMs);
                if (inbox.IsAddingCompleted)
                    return;
                Deliver(got ? itf.Handle(frame) : itf.TakeUnsolicited());
            }
        }

        private void Deliver(byte[] report)
        {
            if (report == null)
                return;
            lock (_RxLock)
                _LastReport = report;
            if (NewIncommingData != null)
                NewIncommingData(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Stand-in configuration, from the PRG007_SIM_* environment variables.
    /// </summary>
    internal sealed class SimConfig
    {
        public bool InterfacePresent;
        public byte InterfaceFwMajor = 2;
        public byte InterfaceFwMinor = 0;
        public bool DevicePresent;
        public byte DeviceId;
        public byte DeviceVersion;
        public byte DeviceSubVersion;
        public bool DeviceInBoot;
        public MtBusBaudRate DeviceBaud = MtBusBaudRate.MTB_BAUD_9600;
        public byte AuxModuleId;
        public byte AuxFw = 1;
        public byte AuxHw = 1;
        public bool LogBlock21;

        public static SimConfig FromEnvironment()
        {
            SimConfig cfg = new SimConfig();
            string[] f;

            string itf = Env("PRG007_SIM_INTERFACE");
            if (itf != null && itf != "0")
            {
                cfg.InterfacePresent = true;
                if (itf != "1")
                {
                    f = itf.Split('.');
                    if (f.Length != 2 || !byte.TryParse(f[0], out cfg.InterfaceFwMajor) || !byte.TryParse(f[1], out cfg.InterfaceFwMinor))
                    {
                        Invalid("PRG007_SIM_INTERFACE", itf);
                        cfg.InterfaceFwMajor = 2;
                        cfg.InterfaceFwMinor = 0;
                    }
                }
            }

            string dev = Env("PRG007_SIM_DEVICE");
            if (dev != null)
            {
                f = dev.Split(',');
                if (f.Length >= 3 && byte.TryParse(f[0].Trim(), out cfg.DeviceId) &&
                    byte.TryParse(f[1].Trim(), out cfg.DeviceVersion) && byte.TryParse(f[2].Trim(), out cfg.DeviceSubVersion) &&
                    (f.Length == 3 || (f.Length == 4 && f[3].Trim() == "boot")))
                {
                    cfg.DevicePresent = true;
                    cfg.DeviceInBoot = f.Length == 4;
                }
                else
                    Invalid("PRG007_SIM_DEVICE", dev);
            }

            string baud = Env("PRG007_SIM_BAUD");
            if (baud == "1200")
                cfg.DeviceBaud = MtBusBaudRate.MTB_BAUD_1200;
            else if (baud != null && baud != "9600")
                Invalid("PRG007_SIM_BAUD", baud);

            string aux = Env("PRG007_SIM_AUX");
            if (aux != null)
            {
                f = aux.Split(',');
                if (!byte.TryParse(f[0].Trim(), out cfg.AuxModuleId) ||
                    (f.Length > 1 && !byte.TryParse(f[1].Trim(), out cfg.AuxFw)) ||
                    (f.Length > 2 && !byte.TryParse(f[2].Trim(), out cfg.AuxHw)) || f.Length > 3)
                {
                    Invalid("PRG007_SIM_AUX", aux);
                    cfg.AuxModuleId = 0;
                }
            }

            // HPA EVO decodes one 21-byte block; the other devices with a log page 6-byte events
            string log = Env("PRG007_SIM_LOG");
            cfg.LogBlock21 = log == "block21" || (log == null && cfg.DeviceId == 17);
            if (log != null && log != "block21" && log != "event6")
                Invalid("PRG007_SIM_LOG", log);

            return cfg;
        }

        private static string Env(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? null : value.Trim();
        }

        private static void Invalid(string name, string value)
        {
            Console.Error.WriteLine("HIDusb stand-in: " + name + "=\"" + value + "\" is not valid, using the default.");
        }
    }

    /// <summary>
    /// The programming interface: answers the Interface_* commands itself and forwards the others
    /// over its serial link, when enabled, to the device (at the device's baud code) or to the aux
    /// module (any baud code). Runs on the HIDusb worker thread only.
    /// </summary>
    internal sealed class SimInterface
    {
        private const byte _InterfaceId = 0x01;

        private readonly SimConfig _Cfg;
        private readonly SimDevice _Device;
        private byte _Baud;
        private bool _SerialEnabled;
        private bool _LinkToModule;

        public SimInterface(SimConfig cfg)
        {
            _Cfg = cfg;
            if (cfg.DevicePresent)
                _Device = new SimDevice(cfg);
        }

        public SimDevice Device
        {
            get { return _Device; }
        }

        /// <summary>
        /// The reply frame, or null when nothing answers.
        /// </summary>
        public byte[] Handle(byte[] frame)
        {
            MtBusCmdStruct msg = ParseMsg(frame);
            if (!msg.IsValid)
                return null;

            switch ((MtBusCommands)((msg.SubOp << 8) | msg.Command))
            {
                case MtBusCommands.Interface_GetID:
                    return SimDevice.Reply(msg, 0, new byte[] { 0, _InterfaceId, _Cfg.InterfaceFwMajor, _Cfg.InterfaceFwMinor });

                case MtBusCommands.Interface_SetBaud:
                    if (msg.B5Bx_data.Length < 1)
                        return SimDevice.Reply(msg, STATUS_BAD_ARG, null);
                    _Baud = msg.B5Bx_data[0];
                    return SimDevice.Reply(msg, 0, new byte[] { _Baud });

                case MtBusCommands.Interface_EnSerial:
                    // No argument or 0: link to the device; 1: link to the aux module
                    _SerialEnabled = true;
                    _LinkToModule = msg.B5Bx_data.Length > 0 && msg.B5Bx_data[0] == 1;
                    return SimDevice.Reply(msg, 0, new byte[] { (byte)(_LinkToModule ? 1 : 0) });
            }

            if (!IsLinkUp())
                return null;
            return _Device.Handle(msg);
        }

        public int MsToNextUnsolicited()
        {
            return _Device == null ? Timeout.Infinite : _Device.MsToNextBeacon();
        }

        public byte[] TakeUnsolicited()
        {
            if (_Device == null)
                return null;
            byte[] beacon = _Device.TakeBeacon();
            return IsLinkUp() ? beacon : null;
        }

        private bool IsLinkUp()
        {
            if (!_SerialEnabled || _Device == null)
                return false;
            if (_LinkToModule)
                return _Cfg.AuxModuleId != 0;
            return _Baud == (byte)_Cfg.DeviceBaud;
        }
    }

    /// <summary>
    /// The device (with its aux module, if any): memory banks, log store, CAN slot table and
    /// protocol upload, PLIP setup, test mode, bootloader and flash image.
    /// </summary>
    internal sealed class SimDevice
    {
        private const int _BankSize = 0x10000;
        private const int _LogSlots = 16;
        private const int _EventRecordLen = 6;
        private const int _BlockRecordLen = 21;
        private const ushort _CrcSeed = 0xFFFF;         // seed of both host CRCs (CAN upload, FW update)
        // Bootloader beacons: two 200 ms apart (the host needs two), then one late spare in case
        // the host missed one; the host talks within about 0.5 s of the second, which stops them
        private static readonly int[] _BeaconDelaysMs = { 200, 200, 2000 };
        private const byte _RawQueryMac = 0x14;
        private const byte _RawQueryBleVersion = 0x28;
        private const byte _CustomTagMode = 0x18;       // BLE42 tag mode [mode, slot]
        private const byte _CustomRssi = 23;            // RSSI polling [on]
        private const byte _CustomEvoPairing = 41;      // EVO_CAN tag pairing polling [3]
        private const byte _CustomEvoTagMode = 49;      // EVO_CAN tag mode [mode, slot]
        private const byte _PairingPollB9 = 0x28;       // test command 6 argument: B9 detection

        private readonly SimConfig _Cfg;
        private readonly byte[] _BankM = new byte[_BankSize];   // EEPROM / parameters (13/14, 1, 242)
        private readonly byte[] _BankB = new byte[_BankSize];   // BLE bank (22/21)
        private readonly byte[] _BankT = new byte[_BankSize];   // BT bank (47/43)
        private readonly byte[] _BleVersion = { 1, 4, 2 };
        private bool _BootMode;

        // Log store: event6 keeps records [stamp LE32, order id, code]; block21 keeps one record in
        // _Logs, [events 0..15, head, counters 0..3]
        private readonly List<byte[]> _Logs = new List<byte[]>();
        private readonly List<byte[]> _Regs = new List<byte[]>();

        // CAN slot table, 1-based on the bus
        private readonly List<SimSlot> _Slots = new List<SimSlot>();
        private byte _SelectedIdx;
        private byte _ParB;
        private byte _ParC;
        private const byte _MaxParB = 8;
        private const byte _MaxParC = 4;
        private const byte _ProtectedId = 0;
        private const byte _ModuleLogNumber = 0;

        // CAN protocol upload
        private bool _CanFlashUnlocked;
        private readonly SortedDictionary<int, byte[]> _CanLines = new SortedDictionary<int, byte[]>();
        private bool _CanUploadVerified;
        private ushort _CanUploadCrc;

        private const int _PlipCfgAddress = 0x00F8;     // PLIP setup, 3 bytes in bank M
        private const int _BlePasswordAddress = 0x0580; // BLE42 password (id 48), 4 digit bytes in bank B

        // Test mode
        private byte _TestMode;
        private byte _PairingStep;
        private readonly byte[] _TagModes = new byte[5];
        private bool _RssiPolling;
        private int _RssiPolls;

        // Bootloader and flash image
        private readonly Dictionary<int, byte> _Flash = new Dictionary<int, byte>();
        private ushort _FwCrc = _CrcSeed;
        private bool _FwVerified;
        private int _BeaconsLeft;
        private readonly Stopwatch _Clock = Stopwatch.StartNew();
        private long _NextBeaconAt;

        public SimDevice(SimConfig cfg)
        {
            _Cfg = cfg;
            FillBank(_BankM, 0);
            // A valid PLIP setup (static command, positive command, negative inhibit polarity)
            Array.Copy(new byte[] { 1, 2, 3 }, 0, _BankM, _PlipCfgAddress, 3);
            FillBank(_BankB, 1);
            // The BLE42 password 4719, one digit per byte as the password prompt reads it
            Array.Copy(new byte[] { 4, 7, 1, 9 }, 0, _BankB, _BlePasswordAddress, 4);
            FillBank(_BankT, 2);
            InitLogs();
            InitSlots();
            _BootMode = cfg.DeviceInBoot;
        }

        public byte[] Bank(char bank)
        {
            return bank == 'M' ? _BankM : bank == 'B' ? _BankB : bank == 'T' ? _BankT : null;
        }

        public List<byte[]> Log(bool registers)
        {
            return registers ? _Regs : _Logs;
        }

        public Dictionary<int, byte> FlashImage()
        {
            return new Dictionary<int, byte>(_Flash);
        }

        public static byte[] Reply(MtBusCmdStruct req, byte status, byte[] data)
        {
            return BuildFrame(req.Command, req.SubOp, (byte)(STATUS_REPLY | status), data);
        }

        public byte[] Handle(MtBusCmdStruct msg)
        {
            // Any frame from the host stops the beacons of a bootloader
            _BeaconsLeft = 0;

            byte code = msg.Command;
            byte sub = msg.SubOp;
            bool isRaw = code == CMD_RAW || code == CMD_RAW_F1;
            if (isRaw)
            {
                // Raw message: its first byte ([4]) is the command code
                code = sub;
                sub = 0;
            }
            byte[] d = msg.B5Bx_data;
            MtBusCommands cmd = (MtBusCommands)((sub << 8) | code);

            if (cmd == MtBusCommands.No_Command && !isRaw)
            {
                // EEPROM reset request, sent with reception disabled: restore defaults, no answer
                FillBank(_BankM, 0);
                return null;
            }
            if (_BootMode && _FwVerified && cmd != MtBusCommands.Device_FW_CleanFlash_131 &&
                cmd != MtBusCommands.Device_FW_Update_130 && cmd != MtBusCommands.Device_Fw_VerifyCrc_127)
            {
                // The image passed its CRC check and the host has moved on: start the application
                _BootMode = false;
                _FwVerified = false;
            }
            if (_BootMode)
                return HandleBoot(msg, cmd, d);

            switch (cmd)
            {
                case MtBusCommands.Device_GetID:
                    return Reply(msg, 0, new byte[] { 0, _Cfg.DeviceId, _Cfg.DeviceVersion, _Cfg.DeviceSubVersion });

                case MtBusCommands.Device_GetAUX:
                    if (_Cfg.AuxModuleId == 0)
                        return Reply(msg, 0, new byte[5]);
                    return Reply(msg, 0, new byte[] { _Cfg.AuxHw, _Cfg.AuxModuleId, _Cfg.AuxFw, 0, _Cfg.AuxHw });

                case MtBusCommands.Device_EEpromBlockRead_ID_13:
                case MtBusCommands.Device_EEpromByteRead_ID_1:
                case MtBusCommands.Device_Read_EEPROM_242:
                    return ReadBank(msg, _BankM, d);
                case MtBusCommands.Device_EEpromBlockWrite_ID_14:
                    return WriteBank(msg, _BankM, d);
                case MtBusCommands.Device_EEpromBlockRead_ID_22:
                    return ReadBank(msg, _BankB, d);
                case MtBusCommands.Device_EEpromBlockWrite_ID_21:
                    return WriteBank(msg, _BankB, d);
                case MtBusCommands.Device_EEpromBlockRead_ID_47:
                    return ReadBank(msg, _BankT, d);
                case MtBusCommands.Device_EEpromBlockWrite_ID_43:
                    return WriteBank(msg, _BankT, d);

                case MtBusCommands.Device_EEreadLog_ID_121:
                    return Reply(msg, 0, LogRecord(_Logs, d, true));
                case MtBusCommands.Device_EEreadReg_ID_121:
                    return Reply(msg, 0, LogRecord(_Regs, d, false));
                case MtBusCommands.Device_EEclearLog_ID_121:
                    if (_Cfg.LogBlock21)
                        Array.Clear(_Logs[0], 0, 17);
                    else
                        _Logs.Clear();
                    return Reply(msg, 0, null);
                case MtBusCommands.Device_EEclearReg_ID_121:
                    if (_Cfg.LogBlock21)
                        Array.Clear(_Logs[0], 17, 4);
                    _Regs.Clear();
                    return Reply(msg, 0, null);

                case MtBusCommands.Device_Can_ActualSlot_Cfg_9:
                    SimSlot selected = _Slots[_SelectedIdx - 1];
                    return Reply(msg, 0, new byte[] { selected.Version, _SelectedIdx, _ParB, _ParC, (byte)_Slots.Count,
                        _MaxParB, _MaxParC, selected.DecodeType });
                case MtBusCommands.Device_Can_AllSlot_Cfg_10:
                    return Reply(msg, 0, new byte[] { (byte)_Slots.Count, _ProtectedId, _ModuleLogNumber });
                case MtBusCommands.Device_Can_SlotId_Info_11:
                case MtBusCommands.Device_Can_SlotId_Info_12:
                    return SlotInfo(msg, d);
                case MtBusCommands.Device_Can_NewSlotSetup_15:
                    return SlotSetup(msg, d);
                case MtBusCommands.Device_Can_UnlockFlash_126:
                    // Any unlock code is accepted
                    _CanFlashUnlocked = true;
                    _CanLines.Clear();
                    _CanUploadVerified = false;
                    return Reply(msg, 0, new byte[] { 1 });
                case MtBusCommands.Device_Fw_SendDataSlot_124:
                    return CanLine(msg, d);
                case MtBusCommands.Device_Fw_VerifyCrc_127:
                    return CanVerify(msg, d);

                case MtBusCommands.Device_ModulePlip_Setup_10:
                    // [command type, command polarity, inhibit polarity], kept in bank M
                    if (d.Length < 3)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    Array.Copy(d, 0, _BankM, _PlipCfgAddress, 3);
                    return Reply(msg, 0, new byte[] { d[0], d[1], d[2] });

                case MtBusCommands.Device_SetTestMode:
                    if (d.Length < 1)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    _TestMode = d[0];
                    return Reply(msg, 0, new byte[] { _TestMode });
                case MtBusCommands.Device_TestMode_Command_6:
                    if (d.Length < 1)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    if (d[0] == _PairingPollB9)
                        return Reply(msg, 0, new byte[] { _PairingPollB9, NextPairingStep() });
                    return Reply(msg, 0, new byte[] { d[0] });

                case MtBusCommands.Device_Boot_Request_120:
                    _BootMode = true;
                    _FwCrc = _CrcSeed;
                    StartBeacons();
                    return Reply(msg, 0, new byte[] { 1 });
            }

            switch (code)
            {
                case _RawQueryMac:
                    return Reply(msg, 0, new byte[] { 0x00, 0x1E, 0xC0, _Cfg.DeviceId, _Cfg.DeviceVersion, _Cfg.DeviceSubVersion });
                case _RawQueryBleVersion:
                    return Reply(msg, 0, new byte[] { 0, _BleVersion[0], _BleVersion[1], _BleVersion[2] });
                case _CustomTagMode:
                case _CustomEvoTagMode:
                    if (d.Length < 2 || d[1] < 1 || d[1] > _TagModes.Length)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    _TagModes[d[1] - 1] = d[0];
                    _PairingStep = 0;
                    return Reply(msg, 0, new byte[] { d[0], d[1] });
                case _CustomEvoPairing:
                    if (d.Length < 1)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    if (d[0] == 3)
                        return Reply(msg, 0, new byte[] { 3, NextPairingStep() });
                    return Reply(msg, 0, new byte[] { d[0] });
                case _CustomRssi:
                    if (d.Length < 1)
                        return Reply(msg, STATUS_BAD_ARG, null);
                    _RssiPolling = d[0] == 1;
                    return Reply(msg, 0, RssiReading());
            }

            return Reply(msg, STATUS_UNKNOWN_CMD, null);
        }

        public int MsToNextBeacon()
        {
            if (_BeaconsLeft <= 0)
                return Timeout.Infinite;
            return (int)Math.Max(0, _NextBeaconAt - _Clock.ElapsedMilliseconds);
        }

        /// <summary>
        /// Unsolicited bootloader frame: data [1].
        /// </summary>
        public byte[] TakeBeacon()
        {
            if (_BeaconsLeft <= 0 || !_BootMode)
                return null;
            _BeaconsLeft--;
            if (_BeaconsLeft > 0)
                _NextBeaconAt = _Clock.ElapsedMilliseconds + _BeaconDelaysMs[_BeaconDelaysMs.Length - _BeaconsLeft];
            return BuildFrame((byte)MtBusCommands.Device_Boot_Request_120, 0, STATUS_REPLY, new byte[] { 1 });
        }

        #region bootloader

        private byte[] HandleBoot(MtBusCmdStruct msg, MtBusCommands cmd, byte[] d)
        {
            if (cmd == MtBusCommands.Device_GetID)
            {
                StartBeacons();
                return Reply(msg, 0, new byte[] { 0, _Cfg.DeviceId, (byte)(_Cfg.DeviceVersion | 0x80), _Cfg.DeviceSubVersion });
            }
            if (cmd == MtBusCommands.Device_Boot_Request_120)
            {
                StartBeacons();
                return Reply(msg, 0, new byte[] { 1 });
            }

            switch (cmd)
            {
                case MtBusCommands.Device_FW_CleanFlash_131:
                    // Data: the device id as two ASCII hex digits
                    if (d.Length < 2 || HexDigit(d[0]) < 0 || HexDigit(d[1]) < 0 ||
                        (HexDigit(d[0]) << 4 | HexDigit(d[1])) != _Cfg.DeviceId)
                        return Reply(msg, STATUS_BAD_ARG, new byte[] { 0 });
                    _Flash.Clear();
                    _FwCrc = _CrcSeed;
                    _FwVerified = false;
                    return Reply(msg, 0, new byte[] { 1 });

                case MtBusCommands.Device_FW_Update_130:
                    // Data: address MSB, Mid, LSB, then 32 ASCII hex characters (zero padded)
                    if (d.Length < 35)
                        return Reply(msg, STATUS_BAD_ARG, new byte[] { 0 });
                    int address = (d[0] << 16) | (d[1] << 8) | d[2];
                    for (int i = 3; i + 1 < 35; i += 2)
                    {
                        int hi = HexDigit(d[i]);
                        int lo = HexDigit(d[i + 1]);
                        if (hi < 0 || lo < 0)
                            break;
                        _Flash[address++] = (byte)(hi << 4 | lo);
                    }
                    _FwCrc = HexFile.Crc16(d, 3, 32, _FwCrc);
                    _FwVerified = false;
                    return Reply(msg, 0, new byte[] { 1 });

                case MtBusCommands.Device_Fw_VerifyCrc_127:
                    // [crcHi, crcLo]: CRC of the 32 characters of every packet since the flash
                    // was erased, seeded 0xFFFF, as the host computes it
                    _FwVerified = d.Length >= 2 && (ushort)((d[0] << 8) | d[1]) == _FwCrc;
                    return Reply(msg, 0, new byte[] { (byte)(_FwVerified ? 1 : 0) });
            }
            return Reply(msg, STATUS_UNKNOWN_CMD, null);
        }

        private void StartBeacons()
        {
            _BeaconsLeft = _BeaconDelaysMs.Length;
            _NextBeaconAt = _Clock.ElapsedMilliseconds + _BeaconDelaysMs[0];
        }

        private static int HexDigit(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        #endregion

        #region memory banks

        /// <summary>
        /// Power-on content: a non-zero pattern of the address.
        /// </summary>
        private static void FillBank(byte[] bank, int salt)
        {
            for (int a = 0; a < bank.Length; a++)
                bank[a] = (byte)(1 + (a * 7 + (a >> 8) * 3 + salt * 13) % 100);
        }

        private static byte[] ReadBank(MtBusCmdStruct msg, byte[] bank, byte[] d)
        {
            // Data: addrHi, addrLo, size
            if (d.Length < 3)
                return Reply(msg, STATUS_BAD_ARG, null);
            int address = (d[0] << 8) | d[1];
            int size = d[2];
            if (address + size > bank.Length || size > FRAME_MAX_DATA)
                return Reply(msg, STATUS_BAD_ARG, null);
            byte[] data = new byte[size];
            Array.Copy(bank, address, data, 0, size);
            return Reply(msg, 0, data);
        }

        private static byte[] WriteBank(MtBusCmdStruct msg, byte[] bank, byte[] d)
        {
            // Data: addrHi, addrLo, size, bytes...
            if (d.Length < 3)
                return Reply(msg, STATUS_BAD_ARG, null);
            int address = (d[0] << 8) | d[1];
            int size = Math.Min(d[2], d.Length - 3);
            if (address + size > bank.Length)
                return Reply(msg, STATUS_BAD_ARG, null);
            Array.Copy(d, 3, bank, address, size);
            return Reply(msg, 0, null);
        }

        #endregion

        #region logs

        private void InitLogs()
        {
            if (_Cfg.LogBlock21)
            {
                // Events 2, 3, 5, 8, 13, 18, head 6, counters 3, 1, 2, 0
                byte[] block = new byte[_BlockRecordLen];
                byte[] events = { 0x02, 0x03, 0x05, 0x08, 0x0D, 0x12 };
                Array.Copy(events, block, events.Length);
                block[16] = (byte)events.Length;
                block[17] = 3;
                block[18] = 1;
                block[19] = 2;
                _Logs.Add(block);
                return;
            }
            for (int i = 0; i < 6; i++)
                _Logs.Add(EventRecord(36000u + (uint)i * 5400u, (byte)(i + 1), (byte)(1 + (i * 5) % 18)));
            for (int i = 0; i < 3; i++)
                _Regs.Add(EventRecord(30000u + (uint)i * 9000u, (byte)(i + 1), (byte)(1 + i % 4)));
        }

        private static byte[] EventRecord(uint stamp, byte orderId, byte code)
        {
            return new byte[] { (byte)stamp, (byte)(stamp >> 8), (byte)(stamp >> 16), (byte)(stamp >> 24), orderId, code };
        }

        /// <summary>
        /// event6: record n of the store, all zero (empty) past its end. block21: record 0 is
        /// [events 0..15, head, counters 0..3]; the log read gives events and counters, the
        /// register read only the counters; other records are zero.
        /// </summary>
        private byte[] LogRecord(List<byte[]> store, byte[] d, bool isLog)
        {
            int index = d.Length > 0 ? d[0] : 0;
            if (!_Cfg.LogBlock21)
            {
                if (index < store.Count && index < _LogSlots)
                    return (byte[])store[index].Clone();
                return new byte[_EventRecordLen];
            }

            byte[] rec = new byte[_BlockRecordLen];
            if (index == 0)
            {
                Array.Copy(_Logs[0], rec, _BlockRecordLen);
                if (!isLog)
                    Array.Clear(rec, 0, 17);
            }
            return rec;
        }

        #endregion

        #region CAN

        private sealed class SimSlot
        {
            public string Name;
            public char Revision;
            public byte Version;
            public byte DecodeType;
            public byte Group;
            public byte Enabled;
        }

        private void InitSlots()
        {
            AddSlot("CAN PROT 01", 'A', 1, 1, 1);
            AddSlot("CAN PROT 03", 'B', 2, 3, 2);
            AddSlot("CAN PROT 05", 'A', 3, 5, 2);
            AddSlot("CAN PROT 08", 'C', 1, 8, 3);
            _SelectedIdx = 2;
            _ParB = 1;
            _ParC = 0;
        }

        private void AddSlot(string name, char revision, byte version, byte decodeType, byte group)
        {
            SimSlot slot = new SimSlot();
            slot.Name = name;
            slot.Revision = revision;
            slot.Version = version;
            slot.DecodeType = decodeType;
            slot.Group = group;
            slot.Enabled = 1;
            _Slots.Add(slot);
        }

        /// <summary>
        /// [n, name x14, revision, version, decode type, group, enabled, 0x55 x3]; a slot number
        /// out of the table gives an empty slot (decode type 0).
        /// </summary>
        private byte[] SlotInfo(MtBusCmdStruct msg, byte[] d)
        {
            if (d.Length < 1)
                return Reply(msg, STATUS_BAD_ARG, null);
            int n = d[0];
            byte[] info = new byte[23];
            info[0] = (byte)n;
            info[20] = info[21] = info[22] = 0x55;
            if (n >= 1 && n <= _Slots.Count)
            {
                SimSlot slot = _Slots[n - 1];
                byte[] name = Encoding.ASCII.GetBytes(slot.Name.PadRight(14).Substring(0, 14));
                Array.Copy(name, 0, info, 1, 14);
                info[15] = (byte)slot.Revision;
                info[16] = slot.Version;
                info[17] = slot.DecodeType;
                info[18] = slot.Group;
                info[19] = slot.Enabled;
            }
            return Reply(msg, 0, info);
        }

        /// <summary>
        /// [decode type, ParB]: selects the slot with that decode type. A decode type not in the
        /// table is accepted only after a verified upload, which then becomes that slot.
        /// </summary>
        private byte[] SlotSetup(MtBusCmdStruct msg, byte[] d)
        {
            if (d.Length < 2)
                return Reply(msg, STATUS_BAD_ARG, null);
            int idx = _Slots.FindIndex(s => s.DecodeType == d[0]);
            if (idx < 0)
            {
                if (!_CanUploadVerified || d[0] == 0)
                    return Reply(msg, STATUS_BAD_ARG, null);
                AddSlot("EXT " + _CanUploadCrc.ToString("X4"), 'A', 1, d[0], 0);
                _CanUploadVerified = false;
                idx = _Slots.Count - 1;
            }
            _SelectedIdx = (byte)(idx + 1);
            _ParB = d[1];
            return Reply(msg, 0, new byte[] { d[0], d[1] });
        }

        /// <summary>
        /// [slot, line, bytes...]: stored by (slot, line), so a resent line replaces itself.
        /// Reply [slot, line, 1], or 0 when the flash is locked.
        /// </summary>
        private byte[] CanLine(MtBusCmdStruct msg, byte[] d)
        {
            if (d.Length < 2)
                return Reply(msg, STATUS_BAD_ARG, null);
            if (!_CanFlashUnlocked)
                return Reply(msg, 0, new byte[] { d[0], d[1], 0 });
            byte[] line = new byte[d.Length - 2];
            Array.Copy(d, 2, line, 0, line.Length);
            _CanLines[(d[0] << 8) | d[1]] = line;
            return Reply(msg, 0, new byte[] { d[0], d[1], 1 });
        }

        /// <summary>
        /// [crcHi, crcLo]: CRC of the stored lines in (slot, line) order, seeded 0xFFFF, as the
        /// host computes it. Reply [1] on match, else [0].
        /// </summary>
        private byte[] CanVerify(MtBusCmdStruct msg, byte[] d)
        {
            if (d.Length < 2)
                return Reply(msg, STATUS_BAD_ARG, null);
            ushort crc = _CrcSeed;
            foreach (byte[] line in _CanLines.Values)
                crc = HexFile.Crc16(line, 0, line.Length, crc);
            bool ok = _CanFlashUnlocked && _CanLines.Count > 0 && crc == (ushort)((d[0] << 8) | d[1]);
            if (ok)
            {
                _CanUploadVerified = true;
                _CanUploadCrc = crc;
            }
            _CanFlashUnlocked = false;
            return Reply(msg, 0, new byte[] { (byte)(ok ? 1 : 0) });
        }

        #endregion

        #region test mode

        /// <summary>
        /// Tag pairing progress, one step per poll: 1 (searching), 11..18, then 19 (done).
        /// </summary>
        private byte NextPairingStep()
        {
            if (_PairingStep == 0)
                _PairingStep = 1;
            byte step = _PairingStep;
            if (_PairingStep == 1)
                _PairingStep = 11;
            else if (_PairingStep < 19)
                _PairingStep++;
            else
                _PairingStep = 0;
            return step;
        }

        /// <summary>
        /// While polling is on: [1, rssi of tags 1..5], changing with each poll; else [0].
        /// </summary>
        private byte[] RssiReading()
        {
            if (!_RssiPolling)
                return new byte[] { 0 };
            byte[] r = new byte[6];
            r[0] = 1;
            for (int i = 0; i < 5; i++)
                r[i + 1] = (byte)(40 + 30 * i + (_RssiPolls * 17 + i * 11) % 60);
            _RssiPolls++;
            return r;
        }

        #endregion
    }
}
