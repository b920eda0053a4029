using System;
using System.Text;

namespace PRG007_V3
{
    /// <summary>
    /// MtBus frame layer: builds the frames sent to the interface and to the device behind it,
    /// and parses the frames that come back.
    ///
    /// Frame layout (requests, replies and unsolicited frames alike):
    ///   [0]          0xA5, start of frame
    ///   [1]          command code: low byte of the MtBusCommands value, or a custom code;
    ///                0xF0 for a raw message, 0xF1 when the host marks a raw message as F1
    ///   [2]          N, number of data bytes (0..44)
    ///   [3]          status: 0x00 in a request; a reply sets bit 7, low bits 0 = OK,
    ///                1 = unknown command, 2 = bad argument
    ///   [4]          sub-op: high byte of the MtBusCommands value (tells apart commands that share
    ///                a code, e.g. the four _121 log commands), or the first byte of a raw message.
    ///                A reply echoes [1] and [4] of its request.
    ///   [5..5+N-1]   data (B5Bx_data)
    ///   [5+N]        checksum: XOR of bytes [2] .. [4+N] ([1] is left out because the host
    ///                may overwrite it with 0xF1 after building)
    /// A frame is N + 6 bytes, so it fits the 50-byte USB report; bytes after it are ignored.
    ///
    /// Data per GetCommand form:
    ///   (cmd)                        none
    ///   (cmd, b0, b1, ...)           b0, b1, ...
    ///   (cmd, size, address)         addrHi, addrLo, size
    ///   (cmd, size, address, data)   addrHi, addrLo, size, data...
    ///   (cmd, first[], second[])     first ++ second
    ///   (cmd, UInt16 v)              vHi, vLo
    ///   (code, data[])               data, with [1] = code
    ///   (raw[])                      [1] = 0xF0, [4] = raw[0], data = raw[1..]
    /// </summary>
    public static class MtBusCmd
    {
        private static byte classVersion = 1;
        private static byte classSubVersion = 0;

        internal const byte FRAME_SOF = 0xA5;
        internal const byte FRAME_OVERHEAD = 6;
        internal const byte FRAME_MAX_DATA = 44;
        internal const byte CMD_RAW = 0xF0;
        internal const byte CMD_RAW_F1 = 0xF1;
        internal const byte STATUS_REPLY = 0x80;
        internal const byte STATUS_UNKNOWN_CMD = 0x01;
        internal const byte STATUS_BAD_ARG = 0x02;

        public static byte[] Version
        {
            get
            {
                byte[] version = { classVersion, classSubVersion };
                return version;
            }
        }

        /// <summary>
        /// Low byte = command code on the wire ([1]); high byte = sub-op ([4]).
        /// </summary>
        public enum MtBusCommands
        {
            No_Command = 0x000,

            Device_EEpromByteRead_ID_1 = 0x001,
            Device_GetID = 0x002,
            Device_GetAUX = 0x003,
            Device_SetTestMode = 0x005,
            Device_TestMode_Command_6 = 0x006,
            Device_Can_ActualSlot_Cfg_9 = 0x009,
            Device_Can_AllSlot_Cfg_10 = 0x00A,
            Device_ModulePlip_Setup_10 = 0x10A,
            Device_Can_SlotId_Info_11 = 0x00B,
            Device_Can_SlotId_Info_12 = 0x00C,
            Device_EEpromBlockRead_ID_13 = 0x00D,
            Device_EEpromBlockWrite_ID_14 = 0x00E,
            Device_Can_NewSlotSetup_15 = 0x00F,
            Device_EEpromBlockWrite_ID_21 = 0x015,
            Device_EEpromBlockRead_ID_22 = 0x016,
            Device_EEpromBlockWrite_ID_43 = 0x02B,
            Device_EEpromBlockRead_ID_47 = 0x02F,
            Device_Boot_Request_120 = 0x078,
            Device_EEreadLog_ID_121 = 0x079,
            Device_EEreadReg_ID_121 = 0x179,
            Device_EEclearLog_ID_121 = 0x279,
            Device_EEclearReg_ID_121 = 0x379,
            Device_Fw_SendDataSlot_124 = 0x07C,
            Device_Can_UnlockFlash_126 = 0x07E,
            Device_Fw_VerifyCrc_127 = 0x07F,
            Device_FW_Update_130 = 0x082,
            Device_FW_CleanFlash_131 = 0x083,
            Device_Read_EEPROM_242 = 0x0F2,

            // Answered by the interface itself, not forwarded to the device
            Interface_GetID = 0x0E0,
            Interface_SetBaud = 0x0E1,
            Interface_EnSerial = 0x0E2,
        }

        /// <summary>
        /// The byte value is the code sent with Interface_SetBaud.
        /// </summary>
        public enum MtBusBaudRate
        {
            MTB_BAUD_NONE = 0,
            MTB_BAUD_1200,
            MTB_BAUD_9600,
            MTB_TOT
        }

        public struct MtBusCmdStruct
        {
            public bool IsValid;
            public byte Command;
            public byte Status;
            public byte SubOp;
            public byte[] B5Bx_data;
            public byte Checksum;
        }

        public static byte[] GetCommand(MtBusCommands cmd)
        {
            return BuildFrame((byte)cmd, SubOp(cmd), 0, null);
        }

        public static byte[] GetCommand(MtBusCommands cmd, params byte[] data)
        {
            return BuildFrame((byte)cmd, SubOp(cmd), 0, data);
        }

        public static byte[] GetCommand(MtBusCommands cmd, int size, int address)
        {
            return BuildFrame((byte)cmd, SubOp(cmd), 0, AddressField(size, address, null));
        }

        public static byte[] GetCommand(MtBusCommands cmd, int size, int address, byte[] data)
        {
            return BuildFrame((byte)cmd, SubOp(cmd), 0, AddressField(size, address, data));
        }

        public static byte[] GetCommand(MtBusCommands cmd, byte[] first, byte[] second)
        {
            byte[] data = new byte[first.Length + second.Length];
            Array.Copy(first, data, first.Length);
            Array.Copy(second, 0, data, first.Length, second.Length);
            return BuildFrame((byte)cmd, SubOp(cmd), 0, data);
        }

        public static byte[] GetCommand(MtBusCommands cmd, UInt16 value)
        {
            return BuildFrame((byte)cmd, SubOp(cmd), 0, new byte[] { (byte)(value >> 8), (byte)value });
        }

        /// <summary>
        /// Custom command id of a test command (e.g. 23, 41, 0x18).
        /// </summary>
        public static byte[] GetCommand(int customCommandId, byte[] data)
        {
            return BuildFrame((byte)customCommandId, 0, 0, data);
        }

        public static byte[] GetCommand(byte[] rawCmd)
        {
            byte first = 0;
            byte[] data = new byte[0];
            if (rawCmd.Length > 0)
            {
                first = rawCmd[0];
                data = new byte[rawCmd.Length - 1];
                Array.Copy(rawCmd, 1, data, 0, data.Length);
            }
            return BuildFrame(CMD_RAW, first, 0, data);
        }

        /// <summary>
        /// Accepts null, short frames and frames followed by stale bytes. B5Bx_data is never null:
        /// it is empty unless the frame is valid.
        /// </summary>
        public static MtBusCmdStruct ParseMsg(byte[] raw)
        {
            MtBusCmdStruct msg = new MtBusCmdStruct();
            msg.B5Bx_data = new byte[0];

            if (raw == null || raw.Length < FRAME_OVERHEAD || raw[0] != FRAME_SOF)
                return msg;

            int len = raw[2];
            if (raw.Length < len + FRAME_OVERHEAD)
                return msg;

            msg.Command = raw[1];
            msg.Status = raw[3];
            msg.SubOp = raw[4];
            msg.Checksum = raw[5 + len];
            if (Checksum(raw, len) != msg.Checksum)
                return msg;

            msg.B5Bx_data = new byte[len];
            Array.Copy(raw, 5, msg.B5Bx_data, 0, len);
            msg.IsValid = true;
            return msg;
        }

        public static StringBuilder PrintMsg(MtBusCmdStruct msg)
        {
            StringBuilder sb = new StringBuilder();
            if (!msg.IsValid)
            {
                sb.Append("[no valid MtBus frame]");
                return sb;
            }

            sb.Append("[");
            sb.Append(CommandName(msg.Command, msg.SubOp));
            sb.Append(" cmd=0x").Append(msg.Command.ToString("X2"));
            sb.Append(" sub=0x").Append(msg.SubOp.ToString("X2"));
            sb.Append(" st=0x").Append(msg.Status.ToString("X2"));
            sb.Append(" len=").Append(msg.B5Bx_data.Length);
            if (msg.B5Bx_data.Length > 0)
            {
                sb.Append(" data=");
                sb.Append(BitConverter.ToString(msg.B5Bx_data).Replace('-', ' '));
            }
            sb.Append(" ck=0x").Append(msg.Checksum.ToString("X2"));
            sb.Append("]");
            return sb;
        }

        /// <summary>
        /// Builds one frame of the layout above; the device stand-in uses it for its replies too.
        /// </summary>
        internal static byte[] BuildFrame(byte code, byte subOp, byte status, byte[] data)
        {
            int len = (data == null) ? 0 : data.Length;
            if (len > FRAME_MAX_DATA)
                throw new ArgumentOutOfRangeException("data", "MtBus frame data longer than " + FRAME_MAX_DATA + " bytes");

            byte[] frame = new byte[len + FRAME_OVERHEAD];
            frame[0] = FRAME_SOF;
            frame[1] = code;
            frame[2] = (byte)len;
            frame[3] = status;
            frame[4] = subOp;
            if (len > 0)
                Array.Copy(data, 0, frame, 5, len);
            frame[5 + len] = Checksum(frame, len);
            return frame;
        }

        private static byte Checksum(byte[] frame, int len)
        {
            byte ck = 0;
            for (int i = 2; i < 5 + len; i++)
                ck ^= frame[i];
            return ck;
        }

        private static byte SubOp(MtBusCommands cmd)
        {
            return (byte)((int)cmd >> 8);
        }

        private static byte[] AddressField(int size, int address, byte[] data)
        {
            if (size < 0 || size > 0xFF || address < 0 || address > 0xFFFF)
                throw new ArgumentOutOfRangeException("size/address", "MtBus address is 16 bits and size 8 bits");

            int dataLen = (data == null) ? 0 : data.Length;
            byte[] field = new byte[3 + dataLen];
            field[0] = (byte)(address >> 8);
            field[1] = (byte)address;
            field[2] = (byte)size;
            if (dataLen > 0)
                Array.Copy(data, 0, field, 3, dataLen);
            return field;
        }

        private static string CommandName(byte code, byte subOp)
        {
            if (code == CMD_RAW) return "RAW";
            if (code == CMD_RAW_F1) return "RAW_F1";
            int value = (subOp << 8) | code;
            if (Enum.IsDefined(typeof(MtBusCommands), value))
                return ((MtBusCommands)value).ToString();
            return "Custom_" + code.ToString();
        }
    }
}
