// MtBusCmd: each GetCommand form builds the frame the layout in MtBusCmd.cs describes
// (A5, code, N, status, sub-op, data, checksum) and ParseMsg reads it back; PrintMsg.
using System;
using System.Linq;
using Xunit;
using static PRG007_V3.MtBusCmd;

namespace PRG007_V3.Tests
{
    public class MtBusCmdTests
    {
        /// <summary>
        /// Checks a frame from both ends. It first reads the raw bytes at fixed positions, then
        /// parses the frame with ParseMsg and compares the result. Callers pass the expected code,
        /// sub-op and data bytes, and status is always expected to be zero.
        /// </summary>
        private static void AssertFrame(byte[] frame, byte code, byte subOp, params byte[] data)
        {
            // The frame holds five header bytes, the data, and one trailing checksum byte, so one
            // data byte gives a 7-byte frame.
            Assert.Equal(data.Length + 6, frame.Length);
            Assert.Equal(0xA5, frame[0]);
            Assert.Equal(code, frame[1]);
            Assert.Equal(data.Length, frame[2]);
            Assert.Equal(0, frame[3]);
            Assert.Equal(subOp, frame[4]);
            Assert.Equal(data, frame.Skip(5).Take(data.Length).ToArray());

            // The checksum byte is never compared directly, so this round trip is what proves
            // GetCommand and ParseMsg agree on it.
            MtBusCmdStruct msg = ParseMsg(frame);
            Assert.True(msg.IsValid);
            Assert.Equal(code, msg.Command);
            Assert.Equal(subOp, msg.SubOp);
            Assert.Equal(data, msg.B5Bx_data);
        }

        [Fact]
        public void CommandOnly_HasNoData()
        {
            // With a sub-op of 0 and no data bytes, the frame must be exactly six bytes long and
            // have N = 0.
            AssertFrame(GetCommand(MtBusCommands.Device_GetID), (byte)MtBusCommands.Device_GetID, 0);
        }

        [Fact]
        public void ByteArguments_AreTheData()
        {
            // The int literal and the two bytes must bind to the byte form, not to (size, address)
            AssertFrame(GetCommand(MtBusCommands.Interface_EnSerial, 1), (byte)MtBusCommands.Interface_EnSerial, 0, 1);
            // The expected code is written as a literal, so the test also pins the numeric value
            // of the enum member.
            AssertFrame(GetCommand(MtBusCommands.Device_Can_NewSlotSetup_15, (byte)5, (byte)2), 15, 0, 5, 2);
            // This command gets sub-op 1 even though its data is passed the same way, so the
            // sub-op comes from the command and not from the argument form.
            AssertFrame(GetCommand(MtBusCommands.Device_ModulePlip_Setup_10, (byte)1, (byte)2, (byte)3), 10, 1, 1, 2, 3);
        }

        [Fact]
        public void CommandsSharingACode_DifferBySubOp()
        {
            // These four commands all put 121 in the code byte and differ only by sub-ops 0 to 3.
            AssertFrame(GetCommand(MtBusCommands.Device_EEreadLog_ID_121, (byte)4), 121, 0, 4);
            AssertFrame(GetCommand(MtBusCommands.Device_EEreadReg_ID_121, (byte)4), 121, 1, 4);
            AssertFrame(GetCommand(MtBusCommands.Device_EEclearLog_ID_121), 121, 2);
            AssertFrame(GetCommand(MtBusCommands.Device_EEclearReg_ID_121), 121, 3);
            // This is another code-10 command, but with sub-op 0, unlike the Plip setup above
            // which uses sub-op 1.
            AssertFrame(GetCommand(MtBusCommands.Device_Can_AllSlot_Cfg_10, (byte)0), 10, 0, 0);
        }

        [Fact]
        public void ReadForm_IsAddressAndSize()
        {
            // Size is passed first, but the data comes out as address high byte, address low byte,
            // then size: 0x0130 and 16 become 01 30 10.
            AssertFrame(GetCommand(MtBusCommands.Device_EEpromBlockRead_ID_13, 16, 0x0130), 13, 0, 0x01, 0x30, 16);
        }

        [Fact]
        public void WriteForm_IsAddressSizeAndData()
        {
            // The three-byte address and size prefix (02 05 02) is followed by the payload 9 8, so
            // N = 5 and the frame is 11 bytes.
            AssertFrame(GetCommand(MtBusCommands.Device_EEpromBlockWrite_ID_14, 2, 0x0205, new byte[] { 9, 8 }), 14, 0, 0x02, 0x05, 2, 9, 8);
        }

        [Fact]
        public void TwoArrayForm_IsTheirConcatenation()
        {
            // The 3 header bytes plus 32 filler bytes give 35 data bytes, which is accepted, while
            // 45 bytes are rejected further down.
            byte[] hexData = Enumerable.Repeat((byte)'A', 32).ToArray();
            byte[] frame = GetCommand(MtBusCommands.Device_FW_Update_130, new byte[] { 1, 2, 3 }, hexData);
            AssertFrame(frame, 130, 0, new byte[] { 1, 2, 3 }.Concat(hexData).ToArray());
        }

        [Fact]
        public void UInt16Form_IsHighThenLowByte()
        {
            // 0xBEEF must come out as BE then EF, in big-endian order.
            AssertFrame(GetCommand(MtBusCommands.Device_Fw_VerifyCrc_127, (UInt16)0xBEEF), 127, 0, 0xBE, 0xEF);
        }

        [Fact]
        public void CustomIdForm_CarriesTheIdAsCode()
        {
            byte customId = 23;
            // A plain byte id picks the custom overload, and its value 23 lands unchanged in
            // frame[1] with sub-op 0.
            AssertFrame(GetCommand(customId, new byte[] { 1 }), 23, 0, 1);
        }

        [Fact]
        public void RawForm_PutsFirstByteInSubOp_AndStaysValidWhenMarkedF1()
        {
            // The raw form writes code 0xF0 and moves the array's first byte 0x14 into the sub-op,
            // leaving 7 as the only data byte.
            byte[] frame = GetCommand(new byte[] { 0x14, 7 });
            AssertFrame(frame, 0xF0, 0x14, 7);

            // The checksum is not recomputed after the code byte is changed, yet the frame must
            // still parse as valid with Command 0xF1.
            frame[1] = 0xF1;
            MtBusCmdStruct msg = ParseMsg(frame);
            Assert.True(msg.IsValid);
            Assert.Equal(0xF1, msg.Command);
        }

        [Fact]
        public void ParseMsg_IgnoresStaleBytesAfterTheFrame()
        {
            // The 50-byte buffer of 0xEE stands in for a receive buffer longer than the frame, so
            // ParseMsg has to stop at the length given in byte 2.
            byte[] buffer = Enumerable.Repeat((byte)0xEE, 50).ToArray();
            byte[] frame = GetCommand(MtBusCommands.Device_SetTestMode, (byte)5);
            Array.Copy(frame, buffer, frame.Length);

            Assert.Equal(new byte[] { 5 }, ParseMsg(buffer).B5Bx_data);
        }

        [Fact]
        public void ParseMsg_GivesEmptyDataForNullShortOrCorruptFrames()
        {
            // Flipping every bit of the data byte (5 becomes 0xFA) leaves the header intact, so
            // only the checksum check can reject this frame.
            byte[] corrupt = GetCommand(MtBusCommands.Device_SetTestMode, (byte)5);
            corrupt[5] ^= 0xFF;

            // The cases are null, empty, a two-byte fragment, 50 zero bytes with no A5 start byte,
            // and a bad checksum; each must give an empty data array, not null.
            foreach (byte[] raw in new[] { null, new byte[0], new byte[] { 0xA5, 2 }, new byte[50], corrupt })
            {
                MtBusCmdStruct msg = ParseMsg(raw);
                Assert.False(msg.IsValid);
                Assert.Empty(msg.B5Bx_data);
            }
        }

        [Fact]
        public void DataLongerThanTheUsbReport_IsRejected()
        {
            // 45 data bytes throw, while the 35 bytes in the two-array test pass, so the limit
            // lies in between.
            Assert.Throws<ArgumentOutOfRangeException>(() => GetCommand(0x17, new byte[45]));
        }

        [Fact]
        public void PrintMsg_NamesTheCommandAndShowsTheData()
        {
            // Code 121 with sub-op 1 must be named EEreadReg rather than EEreadLog, and the data
            // is printed as two-digit uppercase hex.
            string text = PrintMsg(ParseMsg(GetCommand(MtBusCommands.Device_EEreadReg_ID_121, (byte)0x0A))).ToString();

            Assert.Contains("Device_EEreadReg_ID_121", text);
            Assert.Contains("data=0A", text);
            // Printing the result of parsing null gives a message instead of throwing.
            Assert.Contains("no valid", PrintMsg(ParseMsg(null)).ToString());
        }

        [Fact]
        public void EnumValues_MeetWhatTheCallersRelyOn()
        {
            int[] values = Enum.GetValues(typeof(MtBusCommands)).Cast<int>().ToArray();
            // Members that share a frame code, such as the four code-121 commands, must still have
            // distinct int values, so the code sent cannot be the whole int value for all of them.
            Assert.Equal(values.Length, values.Distinct().Count());
            Assert.Equal(0, (int)MtBusCommands.No_Command);
            Assert.Equal(242, (byte)MtBusCommands.Device_Read_EEPROM_242);

            Assert.Equal(0, (int)MtBusBaudRate.MTB_BAUD_NONE);
            Assert.True(MtBusBaudRate.MTB_BAUD_1200 < MtBusBaudRate.MTB_BAUD_9600);
            // MTB_TOT sits one past the last rate, so it can serve as the number of entries
            // starting from MTB_BAUD_NONE at zero.
            Assert.Equal(MtBusBaudRate.MTB_BAUD_9600 + 1, MtBusBaudRate.MTB_TOT);
        }
    }
}
