// The EEPROM and log jobs, run through the whole program (ProgramHarness) with the
// stand-in interface and device: the EEPROM grid (debug level 1 and up) and the log tab of the four
// device classes that have one.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static PRG007_V3.Tests.ProgramHarness;

namespace PRG007_V3.Tests
{
    [Collection(ProgramHarness.Collection)]
    public class EepromAndLogJobTests : IDisposable
    {
        public void Dispose()
        {
            if (Root != null) DebugLevel(GuiManager.DebugLevel.DEBUG_LVL_0);
        }

        /// <summary>
        /// Takes the selected cells as their own runs of addresses and reads only those. Each grid
        /// row holds 16 bytes, so row r, column c shows address r*16+c: row 127, column 0 is 0x7F0,
        /// and row 2, column 5 is 0x25.
        /// </summary>
        [Fact]
        public void Eeprom_LoadReadsTheSelectedCellsOrElseTheWholePage()
        {
            ConnectAtDebugLevel1("99,1,0");
            SelectTab("EEprom");
            Assert.Equal(Bank('M')[0x7F0].ToString("X2"), Cell(127, 0));
            // The bank is changed after the grid's first read, so the new values can only show up
            // through the Load below.
            Bank('M')[0x25] = 0xAB;
            Bank('M')[0x26] = 0xAC;
            Bank('M')[0x40] = 0xCD;
            Bank('M')[0x50] = 0xEF;

            // Two runs of cells, 0x25-0x26 and 0x40
            Ui(() =>
            {
                Grid().ClearSelection();
                // These three cells are addresses 0x25, 0x26 and 0x40, which makes two runs.
                // Address 0x50 (row 5, column 0) stays unselected.
                Grid().Rows[2].Cells[5].Selected = Grid().Rows[2].Cells[6].Selected = Grid().Rows[4].Cells[0].Selected = true;
            });
            Click("_BtnLoad");
            WaitIdle();
            Assert.Equal(new[] { "AB", "AC", "CD" }, new[] { Cell(2, 5), Cell(2, 6), Cell(4, 0) });
            Assert.NotEqual("EF", Cell(5, 0));                  // not selected, not read

            // With nothing selected, Load falls back to reading the whole page, so 0x50 now shows
            // EF.
            Ui(() => Grid().ClearSelection());
            Click("_BtnLoad");
            WaitIdle();
            Assert.Equal("EF", Cell(5, 0));
        }

        [Fact]
        public void Eeprom_WholeLoadWithTheCanModule_LeavesEachParameterRowItsOwnValue()
        {
            // Unplugs first, so the debug level changes while nothing is connected and the next
            // plug draws the tabs at level 1.
            Plug("0");
            DebugLevel(GuiManager.DebugLevel.DEBUG_LVL_1);
            Plug("1", "109,2,1", null, "20");
            WaitDrawn();
            // Snapshot of every parameter row's text before the EEPROM load. The assertion at the
            // end checks that the load left each row with its own value.
            List<string> before = RowIds().Select(RowText).ToList();
            SelectTab("EEprom");
            // 0x7F0 is the last grid row, column 0 (127*16), so seeing EF there shows the whole
            // page was read.
            Bank('M')[0x7F0] = 0xEF;

            Ui(() => Grid().ClearSelection());
            Click("_BtnLoad");
            WaitIdle();
            Assert.Equal("EF", Cell(127, 0));
            Assert.Equal(before, RowIds().Select(RowText).ToList());
        }

        [Fact]
        public void Eeprom_SaveWritesTheEditedRows()
        {
            ConnectAtDebugLevel1("99,1,0");
            SelectTab("EEprom");
            Assert.False(Ui(() => Field<Button>("_BtnReset").Enabled));     // no device enables the EEPROM reset
            // The byte after the edited one is kept to prove that Save writes only the edited
            // cell.
            byte next = Bank('M')[0x32];

            // Row 3, column 1 is address 0x31 (3*16+1).
            EditCell(3, 1, "5A");
            Click("_BtnSave");
            WaitIdle();
            Assert.Equal(0x5A, Bank('M')[0x31]);
            Assert.Equal(next, Bank('M')[0x32]);
            Assert.False(Ui(() => Field<Button>("_BtnSave").Enabled));      // nothing left to write
        }

        // M8299, HPA_Evo, HPA_Evo_NoUS, EasyCan_EVO_PSA
        public static IEnumerable<object[]> LogDevices()
        {
            // Each entry is a device string plus the name of its log tab. M8299 names the tab
            // "Logs" and the other three call it "Log".
            yield return new object[] { "99,1,0", "Logs" };
            yield return new object[] { "17,1,30", "Log" };
            yield return new object[] { "17,2,30", "Log" };
            yield return new object[] { "108,1,0", "Log" };
        }

        [Theory]
        [MemberData(nameof(LogDevices))]
        public void Log_LoadShowsTheDeviceRecordsWithTheirLabels(string device, string tab)
        {
            // No debug level is set here, so the EEPROM tab must be absent. Dispose puts the level
            // back to 0 after every test.
            ConnectToLogTab(device, tab);
            Assert.False(Ui(() => Field<TabControl>("_TabPages").TabPages.Cast<TabPage>().Any(t => t.Text == "EEprom")));  // debug level 0

            // A newer record: Ultrasound (device code 5) at 360.1 s
            List<byte[]> log = HIDInterface.HIDusb.DeviceLog(false);
            // Block devices keep their log as one array. Byte 16 holds the event count and the
            // event codes sit before it. The new code goes in at the old count, which then grows
            // by one: with a count of 3, code 5 lands at index 3 and the count becomes 4.
            if (IsBlock(device))
                log[0][log[0][16]++] = 5;
            else
                log.Add(new byte[] { 0x11, 0x0E, 0, 0, 0x7F, 5 });
            Click("_BtnLoad");
            WaitIdle();

            string first = LogText(0).Split(new[] { "\r\n" }, StringSplitOptions.None)[1];
            // A block record has no timestamp, so its line holds only the number and the label.
            Assert.Equal(IsBlock(device) ? "    1\t\t   Ultrasound" : "    1  0\\00  00:06.00,1\t\t   Ultrasound", first);
        }

        [Theory]
        [MemberData(nameof(LogDevices))]
        public void Log_ResetEmptiesTheLog(string device, string tab)
        {
            ConnectToLogTab(device, tab);
            // The registers text is kept to check that resetting the events leaves the registers
            // alone.
            string registers = LogText(1);

            ClickConfirmed("_BtnReset");
            List<byte[]> log = HIDInterface.HIDusb.DeviceLog(false);
            // On a block device the 16 event bytes and the count at byte 16 must be zero. On other
            // devices the record list must be empty.
            Assert.True(IsBlock(device) ? log[0].Take(17).All(b => b == 0) : log.Count == 0);
            Assert.Equal("Log memory empty", LogText(0));
            Assert.Equal(registers, LogText(1));
        }

        [Theory]
        [MemberData(nameof(LogDevices))]
        public void Log_ResetRegistersEmptiesTheRegisters(string device, string tab)
        {
            ConnectToLogTab(device, tab);
            string events = LogText(0);

            ClickConfirmed("_BtnResetReg");
            if (IsBlock(device))
            {
                // Everything after byte 16 of the block is register data, and after the reset all
                // of it must be zero.
                Assert.True(HIDInterface.HIDusb.DeviceLog(false)[0].Skip(17).All(b => b == 0));
                Assert.Contains("WDG_ARM :  0 ", LogText(1));
                Assert.Contains("PSO_ARM :  0 ", LogText(1));
            }
            else
            {
                // On non-block devices DeviceLog(true) is the register record list, and the
                // registers box then reads like an empty log.
                Assert.Empty(HIDInterface.HIDusb.DeviceLog(true));
                Assert.Equal("Log memory empty", LogText(1));
            }
            Assert.Equal(events, LogText(0));
        }

        /// <summary>
        /// Per the LogDevices list, the two HPA_Evo classes are the ones whose device strings start
        /// with "17,".
        /// </summary>
        private static bool IsBlock(string device)
        {
            return device.StartsWith("17,");
        }

        private static void ConnectAtDebugLevel1(string device)
        {
            Plug("0");
            DebugLevel(GuiManager.DebugLevel.DEBUG_LVL_1);
            Plug("1", device);
            WaitDrawn();
        }

        private static void ConnectToLogTab(string device, string tab)
        {
            Plug("1", device);
            WaitDrawn();
            SelectTab(tab);
        }

        /// <summary>
        /// Clicks a button that asks "Confirm" first, answers Yes and waits for the job.
        /// </summary>
        private static void ClickConfirmed(string button)
        {
            Assert.True(Ui(() => Field<Button>(button).Enabled), button + " is not enabled");
            // Clicked without waiting, because the confirmation is modal and would block a
            // synchronous UI call until it is answered.
            UiAsync(() => Field<Button>(button).PerformClick());
            Answer("Confirm", "Yes");
            // Done only once no visible form other than the main GUI is left, so WaitIdle does not
            // start while the question is still closing.
            WaitFor(() => Ui(() => !Application.OpenForms.Cast<Form>().Any(f => f != ProgramHarness.Gui && f.Visible)), "the question to close");
            WaitIdle();
        }

        /// <summary>
        /// The events (0) or registers (1) text of the selected log tab.
        /// </summary>
        private static string LogText(int box)
        {
            // The tab's first control holds the two text boxes. Index 0 or 1 follows their order
            // among its controls.
            return Ui(() => Field<TabControl>("_TabPages").SelectedTab.Controls[0].Controls.OfType<TextBox>().ElementAt(box).Text);
        }

        /// <summary>
        /// The grid of the selected EEPROM tab (UI thread only).
        /// </summary>
        private static DataGridView Grid()
        {
            // Single fails the test if the selected tab holds no grid or more than one.
            return Field<TabControl>("_TabPages").SelectedTab.Controls.OfType<DataGridView>().Single();
        }

        private static string Cell(int row, int column)
        {
            return Ui(() => (string)Grid().Rows[row].Cells[column].Value);
        }

        /// <summary>
        /// Types a cell as the user does: edit, text, leave.
        /// </summary>
        private static void EditCell(int row, int column, string text)
        {
            Ui(() =>
            {
                DataGridView g = Grid();
                g.CurrentCell = g.Rows[row].Cells[column];
                // BeginEdit returns false on a read-only cell, so a cell that cannot be edited
                // fails here and not at Save.
                Assert.True(g.BeginEdit(true), "the cell cannot be edited");
                g.EditingControl.Text = text;
                // Ends the edit the way leaving the cell would, which commits the value and makes
                // the row count as edited for Save.
                g.EndEdit();
            });
        }
    }
}
