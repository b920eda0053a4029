// Rules of the device pages (GuiManager.Pages.cs) that need no window: the firmware file check done
// before the main loop gets the file, the GUI form of edited values as the devices' WriteParameters
// read it, and the EEPROM selection sent with ClickOnLoadCfg.
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using Xunit;
using static PRG007_V3.GuiManager;

namespace PRG007_V3.Tests
{
    public class GuiPagesTests
    {
        #region Firmware file check

        /// <summary>
        /// An Intel-HEX record with its checksum.
        /// </summary>
        private static string Record(int offset, int type, params byte[] data)
        {
            StringBuilder sb = new StringBuilder(":");
            int sum = data.Length + (offset >> 8) + (offset & 0xFF) + type;
            sb.Append(data.Length.ToString("X2")).Append(offset.ToString("X4")).Append(type.ToString("X2"));
            foreach (byte b in data)
            {
                sb.Append(b.ToString("X2"));
                sum += b;
            }
            sb.Append(((-sum) & 0xFF).ToString("X2"));
            return sb.ToString();
        }

        private static byte[] Data(int count)
        {
            byte[] data = new byte[count];
            for (int i = 0; i < count; i++) data[i] = (byte)(0xA0 + i);
            return data;
        }

        private static string File(params string[] lines)
        {
            return string.Join("\r\n", lines) + "\r\n";
        }

        private static string ValidFile()
        {
            return File("ID:12345",
                        Record(0, 0x02, 0x10, 0x00),
                        Record(0x0100, 0x00, Data(16)),
                        Record(0x0110, 0x00, Data(4)),
                        "WAIT:123456",
                        Record(0, 0x03, 0x00, 0x00, 0x38, 0x00),
                        ":00000001FF");
        }

        [Fact]
        public void HexFile_TheRecordsTheMainLoopReadsAreAccepted()
        {
            Assert.True(IsFwHexFileValid(ValidFile()));
            // The end record may close the file without a line end, and empty lines may follow it.
            Assert.True(IsFwHexFileValid(File(Record(0, 0x00, Data(16))) + ":00000001FF"));
            Assert.True(IsFwHexFileValid(ValidFile() + "\r\n\r\n"));
        }

        [Fact]
        public void HexFile_LineEndsOtherThanCrLfAreRefused()
        {
            // The main loop skips 2 characters after each record.
            Assert.False(IsFwHexFileValid(ValidFile().Replace("\r\n", "\n")));
            Assert.False(IsFwHexFileValid(ValidFile().Replace("\r\n", "\r")));
            Assert.False(IsFwHexFileValid(File(Record(0, 0x00, Data(16))) + "\r\n" + ":00000001FF\r\n"));
        }

        [Fact]
        public void HexFile_BrokenRecordsAreRefused()
        {
            string data = Record(0x0100, 0x00, Data(16));
            string badSum = data.Substring(0, data.Length - 2) + "00";
            Assert.False(IsFwHexFileValid(File(badSum, ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(data.Substring(0, data.Length - 2), ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(data.ToLowerInvariant(), ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(data, ":00000001FF").Replace(":10", "10")));
        }

        [Fact]
        public void HexFile_RecordsTheMainLoopCannotReadAreRefused()
        {
            // More than 16 data bytes overflow the 32-character packet.
            Assert.False(IsFwHexFileValid(File(Record(0, 0x00, Data(17)), ":00000001FF")));
            // Type 04 (extended linear address) and 05 are not handled.
            Assert.False(IsFwHexFileValid(File(Record(0, 0x04, 0x00, 0x01), Record(0, 0x00, Data(16)), ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(Record(0, 0x00, Data(16)), Record(0, 0x05, 0, 0, 0, 0), ":00000001FF")));
            // A segment record is recognised only with 2 data bytes, a start record only with 4.
            Assert.False(IsFwHexFileValid(File(Record(0, 0x02, 0x10, 0x00, 0x00), Record(0, 0x00, Data(16)), ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(Record(0, 0x00, Data(16)), Record(0, 0x03, 0x00, 0x38), ":00000001FF")));
            // The only end record is :00000001FF.
            Assert.False(IsFwHexFileValid(File(Record(0, 0x00, Data(16)), Record(0x0100, 0x01))));
        }

        [Fact]
        public void HexFile_TokensMustHaveTheLengthsTheMainLoopSkips()
        {
            string data = Record(0x0100, 0x00, Data(16));
            Assert.False(IsFwHexFileValid(File("ID:1234", data, ":00000001FF")));
            Assert.False(IsFwHexFileValid(File(data, "WAIT:12345", ":00000001FF")));
            // "00" at characters 7-8 would make the token read as a data record.
            Assert.False(IsFwHexFileValid(File(data, "WAIT:120056", ":00000001FF")));
        }

        [Fact]
        public void HexFile_EndRecordLastAndSomeDataNeeded()
        {
            string data = Record(0x0100, 0x00, Data(16));
            Assert.False(IsFwHexFileValid(File(data)));
            Assert.False(IsFwHexFileValid(File(data, ":00000001FF", data)));
            Assert.False(IsFwHexFileValid(File(":00000001FF")));
            Assert.False(IsFwHexFileValid(""));
            Assert.False(IsFwHexFileValid(null));
        }

        #endregion

        #region Values in GUI form

        [Fact]
        public void TextBox_DecimalNumbersAndDigitsFromTheDevice()
        {
            // A raw byte shown on Size digits (ActivePark offsets: Size 2).
            Assert.Equal("45", ValueToText(new byte[] { 45 }, 2, TextBoxMode.TXTBX_MODE_dec, false));
            Assert.Equal("05", ValueToText(new byte[] { 5 }, 2, TextBoxMode.TXTBX_MODE_dec, false));
            // Bytes the device put high byte first (ActivePark 0xEB: 12345, Size 5).
            Assert.Equal("12345", ValueToText(new byte[] { 0x30, 0x39 }, 5, TextBoxMode.TXTBX_MODE_dec, false));
            // Digits a device already made (BLE42 RSSI threshold: 1,3,7 with Size 3).
            Assert.Equal("137", ValueToText(new byte[] { 1, 3, 7 }, 3, TextBoxMode.TXTBX_MODE_dec, false));
            Assert.Equal("", ValueToText(null, 3, TextBoxMode.TXTBX_MODE_dec, false));
        }

        [Fact]
        public void TextBox_HexAndDigitModes()
        {
            // Hex: two digits per byte of Size (BLE42 address rows, M327 code key).
            Assert.Equal("12AB34", ValueToText(new byte[] { 0x12, 0xAB, 0x34, 0, 0 }, 3, TextBoxMode.TXTBX_MODE_hex, false));
            Assert.Equal(6, TextLength(new byte[5], 3, TextBoxMode.TXTBX_MODE_hex));
            // 0_9: one digit per byte, the first Size bytes (override code of 3 out of 5).
            Assert.Equal("123", ValueToText(new byte[] { 1, 2, 3, 4, 5 }, 3, TextBoxMode.TXTBX_MODE_0_9, false));
            Assert.Equal("3 - 10 - 0", ValueToText(new byte[] { 3, 10, 0 }, 3, TextBoxMode.TXTBX_MODE_0_9, true));
        }

        [Fact]
        public void TextBox_SendsOneBytePerDigitOrNibble()
        {
            Assert.Equal(new byte[] { 4, 2 }, TextToDigits("42", 2, TextBoxMode.TXTBX_MODE_dec));
            Assert.Equal(new byte[] { 0, 0, 7 }, TextToDigits("7", 3, TextBoxMode.TXTBX_MODE_dec));
            Assert.Equal(new byte[] { 1, 2, 0xA, 0xB, 3, 4 }, TextToDigits("12ab34", 6, TextBoxMode.TXTBX_MODE_hex));
            Assert.Null(TextToDigits("123", 2, TextBoxMode.TXTBX_MODE_dec));
            Assert.Null(TextToDigits("1G", 2, TextBoxMode.TXTBX_MODE_hex));
            // A code must be typed in full.
            Assert.Null(TextToDigits("12", 3, TextBoxMode.TXTBX_MODE_0_9));
            Assert.Equal("12AB34", DigitsToText(new byte[] { 1, 2, 0xA, 0xB, 3, 4 }, TextBoxMode.TXTBX_MODE_hex));
        }

        [Fact]
        public void TextBox_Limits()
        {
            Assert.True(TextInLimits("20", TextBoxMode.TXTBX_MODE_dec, 20, 90));
            Assert.False(TextInLimits("19", TextBoxMode.TXTBX_MODE_dec, 20, 90));
            Assert.False(TextInLimits("91", TextBoxMode.TXTBX_MODE_dec, 20, 90));
            Assert.False(TextInLimits("5A", TextBoxMode.TXTBX_MODE_hex, 0, 0x50));
            // No limits set.
            Assert.True(TextInLimits("999", TextBoxMode.TXTBX_MODE_dec, 0, 0));
        }

        [Fact]
        public void ComboAndCheckBox_BigEndianOfSize()
        {
            // Devices reverse Size bytes: {0x12, 0x34} is sent as 0x34, 0x12 (the device order).
            Assert.Equal(new byte[] { 0x12, 0x34 }, BigEndian(0x1234, 2));
            Assert.Equal(0x1234, RawValue(new byte[] { 0x34, 0x12 }));

            // A check box on one bit keeps the other bits of the byte.
            Assert.Equal(new byte[] { 0x85 }, CheckBoxValue(0x81, 0x04, 1, true));
            Assert.Equal(new byte[] { 0x01 }, CheckBoxValue(0x05, 0x04, 1, false));
            Assert.True(IsChecked(0x84, 0x04, 1));
            Assert.False(IsChecked(0x80, 0x04, 1));
            // A check box over the whole byte is 1 or 0 (BLE42 row 257 tests for 1).
            Assert.Equal(new byte[] { 0x01 }, CheckBoxValue(0x00, 0xFF, 1, true));
            Assert.Equal(new byte[] { 0x00, 0x00 }, CheckBoxValue(0x1234, 0, 2, false));
        }

        #endregion

        #region EEPROM selection

        [Fact]
        public void EEprom_SelectionIsSentAsRunsAndNeverEmpty()
        {
            List<EEpromSelectedCells> all = SelectedRuns(new List<Point>(), 16);
            Assert.Single(all);
            Assert.True(all[0].ReadAllCells);

            // Row 1 columns 2-4 and 7, row 0 column 15: address order, one run per gap.
            List<Point> cells = new List<Point> { new Point(4, 1), new Point(2, 1), new Point(3, 1), new Point(7, 1), new Point(15, 0) };
            List<EEpromSelectedCells> runs = SelectedRuns(cells, 16);
            Assert.Equal(3, runs.Count);
            Assert.Equal(15, runs[0].StartAddress);
            Assert.Equal(1, runs[0].Lenght);
            Assert.Equal(18, runs[1].StartAddress);
            Assert.Equal(3, runs[1].Lenght);
            Assert.Equal(23, runs[2].StartAddress);
            Assert.Equal(1, runs[2].Lenght);
            Assert.DoesNotContain(runs, r => r.ReadAllCells);
        }

        #endregion
    }
}
