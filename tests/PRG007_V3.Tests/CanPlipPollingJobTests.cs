// The CAN protocol, PLIP and test command / polling jobs, run through the whole
// program (ProgramHarness) with the stand-in interface and device.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static PRG007_V3.Tests.ProgramHarness;
using CmState = PRG007_V3.ContentManager.ContentManager_State;

namespace PRG007_V3.Tests
{
    /// <summary>
    /// Drives the whole program through ProgramHarness: each test starts with Plug, waits for the
    /// tabs to draw, edits parameter rows by id, presses Load or Save, and then checks both the
    /// drawn rows and the Bank bytes or Sim fields. Protocol files are written into the Easy CAN
    /// protocols folder before Load so the protocol list picks them up. They are deleted in
    /// finally, so later tests see only the resident entries. The RSSI and tag tests also read the
    /// content manager's polling-thread state by reflection to see when the background polling
    /// stops.
    /// </summary>
    [Collection(ProgramHarness.Collection)]
    public class CanPlipPollingJobTests
    {
        [Fact]
        public void CanProtocol_ResidentChosenAndSaved_IsSelectedInTheDevice()
        {
            Plug("1", "99,1,0", null, "20");
            WaitDrawn();
            // Before any edit the CAN protocol row, id 54, shows resident protocol 003; its text
            // starts with the three-digit slot number.
            Assert.StartsWith("003", RowText(54));

            // Choosing 8 and saving must reach the device: DeviceSelectedSlot reads back the
            // decode type of the slot it selected, and the row is redrawn from it.
            Edit(54, "8");
            Click("_BtnSave");
            WaitIdle();
            Assert.Equal(8, DeviceSelectedSlot());
            Assert.StartsWith("008", RowText(54));
        }

        [Fact]
        public void CanProtocol_FileChosenAndSaved_IsFlashedWithItsCrcAndSelected()
        {
            Plug("1", "50,1,0", null, "20");
            WaitDrawn();
            // @SLOT, module 14 (hex), firmware 01, plain; name, revision 'A', version 1; type 9, group 1; data.
            string[] lines = { "@SLOT140100", Hex("EXT PROT 09   ") + "4101", "09010000000000000000000000000000", "0123456789ABCDEF0123456789ABCDEF" };
            string file = WriteProtocol("prot09.txt", lines);
            // This file is for another module, so Load must leave it out: nothing numbered 010,
            // its type 0x0A, may be listed.
            string other = WriteProtocol("other.txt", "@SLOT150100", Hex("OTHER MODULE  ") + "4101", "0A01");     // module 0x15
            try
            {
                // Load rescans the Protocols folder, so the file appears in row 86's list as 009,
                // with version 1 and revision 'A' taken from the bytes 41 and 01 after the name.
                Click("_BtnLoad");
                WaitIdle();
                Assert.Contains("009  EXT PROT 09  Ver. 1 Rev. A  (file)", Entries(86));
                Assert.DoesNotContain(Entries(86), e => e.StartsWith("010"));

                Edit(86, "9");
                Click("_BtnSave");
                // Saving a file entry sends it to the device: the options lock while it is sent
                // and must be unlocked again once the program is idle.
                WaitFor(() => Field<bool>("_OptionsLocked"), "the options to lock");
                WaitIdle();
                Assert.False(Field<bool>("_OptionsLocked"));

                // Every line after the header, CRC-16 seeded 0xFFFF: the device names the slot it
                // took after the CRC it checked.
                ushort crc = 0xFFFF;
                // The header line is skipped. Each later line's hex is turned into bytes and
                // chained into the running CRC; line.Length / 2 is its byte count, so 32
                // characters give 16 bytes.
                foreach (string line in lines.Skip(1))
                    crc = HexFile.Crc16(new HexFile().StringToByte(line), 0, line.Length / 2, crc);
                Assert.Equal(9, DeviceSelectedSlot());
                // The reloaded row shows type 009, EXT and then the CRC as four upper-case hex
                // digits.
                Assert.StartsWith("009  EXT " + crc.ToString("X4") + "  Ver. 1", RowText(86));
            }
            finally
            {
                File.Delete(file);
                File.Delete(other);
            }
        }

        [Fact]
        public void CanProtocol_FileWithEmptyRows_IsFlashedWithoutThem()
        {
            Plug("1", "50,1,0", null, "20");
            WaitDrawn();
            string empty = string.Concat(Enumerable.Repeat("B6", 16));          // byte sum 2912: an empty row
            string[] data = { Hex("EXT PROT 09   ") + "4101", "09010000000000000000000000000000", empty, "0123456789ABCDEF0123456789ABCDEF", empty };
            // The header line is put in front of the data rows, so the written file holds two
            // empty rows among them.
            string file = WriteProtocol("prot09e.txt", new[] { "@SLOT140100" }.Concat(data).ToArray());
            try
            {
                Click("_BtnLoad");
                WaitIdle();
                Edit(86, "9");
                Click("_BtnSave");
                WaitFor(() => Field<bool>("_OptionsLocked"), "the options to lock");
                WaitIdle();

                // The device's CRC covers the rows it took: the data rows only.
                ushort crc = 0xFFFF;
                // Only rows that differ from the empty row enter the reference CRC; if the empty
                // rows were sent, the device's CRC, and so the row text, would differ.
                foreach (string line in data.Where(l => l != empty))
                    crc = HexFile.Crc16(new HexFile().StringToByte(line), 0, line.Length / 2, crc);
                Assert.Equal(9, DeviceSelectedSlot());
                Assert.StartsWith("009  EXT " + crc.ToString("X4") + "  Ver. 1", RowText(86));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void CanProtocol_MalformedFile_ShowsTheParsingMessageAndIsNotListed()
        {
            Plug("1", "50,1,0", null, "20");
            WaitDrawn();
            string file = WriteProtocol("bad.txt", "@SLOT140100", Hex("CUT SHORT     ") + "4101");     // ends after the name
            try
            {
                Click("_BtnLoad");
                // The parse failure shows up as a dialog with this title, and Load must still
                // finish once the dialog is closed.
                Dialog("Protocol parsing Exception");
                Assert.Equal(new[] { "Protocol parsing Exception" }, CloseDialogs());
                WaitIdle();
                // The list keeps just the resident entries, so a file that fails to parse adds
                // nothing.
                Assert.Equal(new[] { "001", "003", "005", "008" }, Entries(86).Select(e => e.Substring(0, 3)));
            }
            finally
            {
                File.Delete(file);
            }
        }

        [Fact]
        public void Plip_ValidTrioSaved_IsSetUpAndTheDeviceReconnects()
        {
            Plug("1", "50,1,0", null, "31");
            WaitDrawn();
            Bank('M')[248] = 2;                                 // PSA, positive, negative
            Bank('M')[249] = 2;
            Bank('M')[250] = 3;
            Click("_BtnLoad");
            WaitIdle();

            Edit(248, "5");                                     // REN takes the same polarities
            Click("_BtnSave");
            // A valid PLIP trio makes Save reconnect the device, seen as the connecting state
            // before the program settles idle.
            WaitState(CmState.CM_STATE_DEVICE_CONNECTING);
            WaitIdle();
            // The three bytes at 248 to 250 now hold the new type with both polarities kept.
            Assert.Equal(new byte[] { 5, 2, 3 }, Bank('M').Skip(248).Take(3));
            Assert.Equal("5", RowText(248));

            Plug("1", "50,1,0", null, "31");                    // the reconnect's stored state is spent:
            WaitDrawn();                                        // a new connection draws the tabs
        }

        [Fact]
        public void Plip_InvalidPolarity_IsFlaggedAndNotSent()
        {
            Plug("1", "50,1,0", null, "47");
            WaitDrawn();
            Bank('M')[249] = 2;
            Bank('M')[250] = 3;
            Click("_BtnLoad");
            WaitIdle();

            Edit(249, "1");                                     // automatic: no command type takes it
            // The rejected value colours the input LightCoral. The row's value stays 2, Save is
            // disabled and the bank is untouched.
            Assert.Equal(Color.LightCoral, Ui(() => RowInput(249).BackColor));
            Assert.Equal("2", RowText(249));
            Assert.False(Ui(() => Field<Button>("_BtnSave").Enabled));
            Assert.Equal(new byte[] { 2, 3 }, Bank('M').Skip(249).Take(2));
        }

        [Fact]
        public void Rssi_SwitchedOn_UpdatesTheRowsLiveUntilSwitchedOff()
        {
            Plug("1", "42,46,3");
            WaitDrawn();
            // Row 59 is read before RSSI polling is on, so a changed text shows that a reading
            // arrived.
            string before = RowText(59);

            Edit(257, "True");
            Click("_BtnSave");
            WaitIdle();
            WaitFor(() => RowText(59) != before, "a first reading");
            string first = RowText(59);
            // Two successive changes are awaited, so a single refresh at save time cannot pass for
            // live updates.
            WaitFor(() => RowText(59) != first, "a second reading");
            Assert.True(Sim<bool>("_RssiPolling"));

            Edit(257, "False");
            Click("_BtnSave");
            WaitIdle();
            WaitFor(() => !Polling(), "the polling to stop");
            // The poll counter is sampled once polling has stopped; 3.5 s is longer than two 1.5 s
            // pauses, so any further poll would raise it.
            int polls = Sim<int>("_RssiPolls");
            Thread.Sleep(3500);                                 // two polling periods
            Assert.Equal(polls, Sim<int>("_RssiPolls"));
            Assert.False(Sim<bool>("_RssiPolling"));
        }

        [Fact]
        public void Rssi_SwitchedOffAndOnAgainAtOnce_KeepsPolling()
        {
            Plug("1", "42,46,3");
            WaitDrawn();
            Edit(257, "True");
            Click("_BtnSave");
            WaitIdle();
            string before = RowText(59);
            WaitFor(() => RowText(59) != before, "a first reading");

            // Right after a reading the polling worker pauses 1.5 s: off and on again within it.
            Edit(257, "False");
            Click("_BtnSave");
            WaitIdle();
            Edit(257, "True");
            Click("_BtnSave");
            WaitIdle();
            string again = RowText(59);
            // Up to 10 s is allowed, because the new reading can only come after the paused worker
            // resumes.
            WaitFor(() => RowText(59) != again, "a reading after the polling was switched on again", 10);
            // Polling must still be active after the quick off-and-on.
            Assert.True(Polling());

            // Polling is switched off at the end, so the next test starts without it.
            Edit(257, "False");
            Click("_BtnSave");
            WaitIdle();
            WaitFor(() => !Polling(), "the polling to stop");
        }

        [Fact]
        public void TagMode_ChangedAndSaved_RunsThePairingAndReportsIt()
        {
            Plug("1", "109,2,1");
            Bank('T')[327] = 0;                                 // tag 1 enabled, its mode (329) clear: the
            Bank('T')[329] = 0;                                 // tag page is read from the BT bank
            WaitDrawn();
            SetGuiDebugLevel(GuiManager.DebugLevel.DEBUG_LVL_1);     // the log shows texts
            try
            {
                Assert.Equal("False", RowText(328));
                Edit(328, "True");
                Click("_BtnSave");
                WaitIdle();
                Assert.Equal(1, Sim<byte[]>("_TagModes")[0]);   // test command 49 [mode, tag 1]

                // The pairing ends in a Device Info dialog and can take long, hence the 90 s
                // limit.
                WaitFor(() => Ui(() => Application.OpenForms.Cast<Form>().Any(f => f.Visible && f.Text == "Device Info")), "the end of the pairing", 90);
                Assert.Equal(new[] { "Device Info" }, CloseDialogs());
                // At debug level 1 the log holds message texts, so the device's success text can
                // be found there.
                Assert.Contains("COMANDO ATTIVAZIONE B9 AVVENUTA CON SUCCESSO", Ui(() => Field<RichTextBox>("_LogBox").Text));
                WaitFor(() => !Polling(), "the polling to stop");
            }
            finally
            {
                // Debug level 0 is set in finally, so it is reset even when an assert fails.
                SetGuiDebugLevel(GuiManager.DebugLevel.DEBUG_LVL_0);
            }
        }

        private static string Hex(string text)
        {
            // Gives each character's code as two hex digits, e.g. 'E' (69) gives "45", so a name
            // can be written as a protocol line.
            return string.Concat(text.Select(c => ((int)c).ToString("X2")));
        }

        /// <summary>
        /// A protocol file for the Easy CAN in the scratch Protocols folder.
        /// </summary>
        private static string WriteProtocol(string name, params string[] lines)
        {
            // The folder sits under ApplicationRootPath and is created if missing; the full file
            // path is returned so the test can delete it.
            string dir = SystemCfg.ApplicationRootPath + "\\Protocols\\Easy CAN";
            Directory.CreateDirectory(dir);
            File.WriteAllLines(dir + "\\" + name, lines);
            return dir + "\\" + name;
        }

        private static List<string> Entries(int id)
        {
            // The row's input is cast to ComboBox; its items become their display strings.
            return Ui(() => ((ComboBox)RowInput(id)).Items.Cast<object>().Select(i => i.ToString()).ToList());
        }

        /// <summary>
        /// The decode type of the slot the stand-in device has selected.
        /// </summary>
        private static int DeviceSelectedSlot()
        {
            // _SelectedIdx counts from 1, so a value of 1 picks the first slot in _Slots; the
            // slot's DecodeType field is then read by reflection.
            object slot = ((System.Collections.IList)Sim<object>("_Slots"))[Sim<byte>("_SelectedIdx") - 1];
            return (byte)slot.GetType().GetField("DecodeType").GetValue(slot);
        }

        private static bool Polling()
        {
            // Reads _CmData.State.PollingTh_State by reflection and compares the enum's name, so
            // only POLLING_TH_ACTIVE counts and a paused thread does not.
            object state = CmStatic("_CmData").GetType().GetField("State").GetValue(CmStatic("_CmData"));
            return state.GetType().GetField("PollingTh_State").GetValue(state).ToString() == "POLLING_TH_ACTIVE";
        }

        private static void SetGuiDebugLevel(GuiManager.DebugLevel level)
        {
            // _DebugLvl is a private instance field of the harness's GuiManager and is set
            // directly.
            typeof(GuiManager).GetField("_DebugLvl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ProgramHarness.Gui, level);
        }
    }
}
