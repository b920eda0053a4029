using System;

namespace PRG007_V3
{
    /// <summary>
    /// Helpers for Intel-HEX firmware files and hex-text protocol files.
    /// An Intel-HEX record reads ":LLAAAATT[data]CC" (LL data bytes, AAAA offset, TT type, CC checksum).
    /// </summary>
    internal class HexFile
    {
        // Record fields in bytes. The ':' start code counts as one byte, so a record is
        // (data + markers) * 2 - 1 characters long.
        public readonly int MARKER_RECORD_LEN = 1;
        public readonly int MARKER_RECLEN_LEN = 1;
        public readonly int MARKER_OFFSET_LEN = 2;
        public readonly int MARKER_RECTYP_LEN = 1;
        public readonly int MARKER_CHECKSUM_LEN = 1;

        private const string _HexDigits = "0123456789ABCDEF";

        /// <summary>
        /// Hex text to bytes, two characters a byte; each byte is XORed with decryption (0 = plain).
        /// </summary>
        public byte[] StringToByte(string text, byte decryption = 0)
        {
            byte[] result = new byte[text.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = (byte)(Convert.ToByte(text.Substring(i * 2, 2), 16) ^ decryption);
            return result;
        }

        /// <summary>
        /// Hex text to characters, two hex characters a character (see StringToByte).
        /// </summary>
        public char[] StringToAscii(string text, byte decryption)
        {
            byte[] bytes = StringToByte(text, decryption);
            char[] result = new char[bytes.Length];
            for (int i = 0; i < bytes.Length; i++)
                result[i] = (char)bytes[i];
            return result;
        }

        /// <summary>
        /// Nibble (0..15) to its hex digit character.
        /// </summary>
        public char IntToAscii(char value)
        {
            return _HexDigits[value & 0x0F];
        }

        /// <summary>
        /// CRC-16/CCITT (polynomial 0x1021, MSB first) of data[start .. start+length-1], continued
        /// from crc (0xFFFF to start).
        /// </summary>
        public ushort CRC(byte[] data, int start, int length, ushort crc)
        {
            return Crc16(data, start, length, crc);
        }

        /// <summary>
        /// Same as CRC, for code that holds no HexFile (the device stand-in).
        /// </summary>
        public static ushort Crc16(byte[] data, int start, int length, ushort crc)
        {
            for (int i = start; i < start + length; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 0x8000) != 0)
                        crc = (ushort)((crc << 1) ^ 0x1021);
                    else
                        crc = (ushort)(crc << 1);
                }
            }
            return crc;
        }

        /// <summary>
        /// Data byte count (LL) of a record, or of its first 3 characters; 0 when it is not a
        /// record (e.g. the "ID:" and "WAIT:" tokens).
        /// </summary>
        public int EvalRecordDataLen(string record)
        {
            return HexValue(record, 1, 2);
        }

        /// <summary>
        /// Load offset (AAAA) of a data record or, for an extended segment address record, the
        /// segment value in its data field.
        /// </summary>
        public int EvalRecordDataOffset(string record, bool isOffsetRecord)
        {
            if (isOffsetRecord)
                return HexValue(record, 9, 4);
            return HexValue(record, 3, 4);
        }

        /// <summary>
        /// Data field of a start segment address record (CS then IP), as text.
        /// </summary>
        public string EvalRecordEntryPoint(string record, int recordLenChars)
        {
            // The data field runs from character 9 up to the 2 checksum characters.
            return "0x" + record.Substring(9, recordLenChars - 11);
        }

        private static int HexValue(string text, int start, int length)
        {
            int value = 0;
            for (int i = start; i < start + length; i++)
            {
                if (i >= text.Length)
                    return 0;
                int digit = _HexDigits.IndexOf(char.ToUpperInvariant(text[i]));
                if (digit < 0)
                    return 0;
                value = (value << 4) | digit;
            }
            return value;
        }
    }
}
