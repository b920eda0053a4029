// The firmware update, manual bus message, report and manual update jobs, run
// from the GUI's menus through the whole program (ProgramHarness) with the stand-in device.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static PRG007_V3.Tests.ProgramHarness;
using CmState = PRG007_V3.ContentManager.ContentManager_State;

namespace PRG007_V3.Tests
{
    [Collection(ProgramHarness.Collection)]
    public class FirmwareAndToolsJobTests
    {
        /// <summary>
        /// Code holds 0xA0 to 0xAF and Tail holds 1 to 8. AssertFlashed looks for these at their
        /// hex addresses.
        /// </summary>
        private static readonly byte[] Code = Enumerable.Range(0, 16).Select(i => (byte)(0xA0 + i)).ToArray();
        private static readonly byte[] Tail = { 1, 2, 3, 4, 5, 6, 7, 8 };

        [Fact]
        public void FirmwareUpdate_FromTheMenu_FlashesTheDeviceAndReconnects()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            string hex = WriteHex("fw.hex", "\r\n");

            // Clicked without waiting, because the menu opens modal file and confirmation dialogs.
            UiAsync(() => Menu("_MiFwUpdate").PerformClick());
            ChooseFile("Firmware update", hex);
            Answer("Confirm", "Yes");

            // Boot request, beacons, flash erase, packets and CRC check, then the reconnect draws
            // the tabs anew; the device left its bootloader because the CRC matched.
            WaitFor(() => !Field<bool>("_TablesDrawn"), "the reconnect after the update");
            WaitDrawn();
            Assert.Equal("M8299", Text("_ProductLabel").Split(' ')[0]);
            AssertFlashed();
        }

        [Fact]
        public void BootModeDevice_AsksForTheFirmware_FlashesItAndReconnects()
        {
            // A device in boot mode makes the program ask for firmware by itself, with no menu
            // click.
            Plug("1", "99,1,0,boot");
            string hex = WriteHex("boot.hex", "\r\n");

            ChooseFile("Device in boot mode: choose the firmware", hex);

            WaitDrawn();
            Assert.Equal("M8299", Text("_ProductLabel").Split(' ')[0]);     // not M8299_BOOT
            AssertFlashed();
        }

        [Fact]
        public void FirmwareUpdate_HexFileWithoutCrLf_IsRejectedAndNothingSent()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            string hex = WriteHex("lf.hex", "\n");

            UiAsync(() => Menu("_MiFwUpdate").PerformClick());
            ChooseFile("Firmware update", hex);

            WaitFor(() => Text("_StatusLabel") == "Wrong hex file format", "the GUI's check to refuse the file", 10);
            // The file never reached the update data, so no part of the flash sequence can have
            // run.
            Assert.Null(((ContentManager.FwUpdateStruct)CmStatic("_FwUpdateData")).HexFile);
            Assert.Empty(HIDInterface.HIDusb.DeviceFlash());
            Assert.Equal(CmState.CM_STATE_DEVICE_CONNECTED, State);
        }

        [Fact]
        public void ManualMessage_OfferedFromIntermediateDebugLevel_LogsRequestAndReply()
        {
            Plug("1", "99,1,0");
            WaitDrawn();
            // At debug level 0 the manual message menu is not available.
            Assert.False(Ui(() => Menu("_MiManualMsg").Available));

            // The finally block puts level 0 back, because the level is written straight into the
            // program's fields and nothing else here resets it.
            SetDebugLevel(GuiManager.DebugLevel.DEBUG_LVL_2);
            try
            {
                Plug("1", "99,1,0");
                WaitDrawn();
                UiAsync(() => Menu("_MiManualMsg").PerformClick());
                Form dialog = Dialog("Manual bus message");
                Ui(() =>
                {
                    // The dialog has exactly one text box and one check box, and Single fails the
                    // test if that changes.
                    dialog.Controls.OfType<TextBox>().Single().Text = "14";
                    dialog.Controls.OfType<CheckBox>().Single().Checked = true;
                    dialog.Controls.OfType<Button>().Single(b => b.Text == "Send").PerformClick();
                });
                WaitIdle();

                string log = Ui(() => Field<RichTextBox>("_LogBox").Text);
                Assert.Contains("Manual message", log);
                // The request is logged with status 0x00 and no data. The reply that follows has
                // status 0x80 and six data bytes.
                Assert.Contains("[RAW_F1 cmd=0xF1 sub=0x14 st=0x00 len=0", log);
                Assert.Contains("[RAW_F1 cmd=0xF1 sub=0x14 st=0x80 len=6 data=00 1E C0 63 01 00", log);     // the device's MAC
            }
            finally
            {
                SetDebugLevel(GuiManager.DebugLevel.DEBUG_LVL_0);
            }
        }

        [Fact]
        public void Report_ZipsTheLogScreenUserFolderAndProtocols()
        {
            Plug("0");
            // A subfolder is included to check that folders inside Protocols go into the report as
            // nested zips.
            string protocols = Path.Combine(SystemCfg.ApplicationRootPath, "Protocols");
            Directory.CreateDirectory(Path.Combine(protocols, "CAN"));
            File.WriteAllText(Path.Combine(protocols, "Report.txt"), "protocols");
            File.WriteAllText(Path.Combine(protocols, "CAN", "Can1.prt"), "can protocol");

            // The log's RTF is read and the report started in one UI call, so nothing can add to
            // the log between the two.
            string rtf = Ui(() =>
            {
                string shown = Field<RichTextBox>("_LogBox").Rtf;
                Menu("_MiReport").PerformClick();
                return shown;
            });
            Dialog("Report");
            CloseDialogs();

            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(SystemCfg.DesktopPath, "PRG007_Report.zip")))
            {
                Assert.Equal(rtf, ReadEntry(zip, "PRG007V3_Report.rtf"));
                Assert.True(zip.GetEntry("Screen.jpg").Length > 0);
                Assert.NotNull(zip.GetEntry("Config.db"));                  // the user folder
                using (ZipArchive inner = OpenInner(zip, "Protocols.zip"))
                {
                    Assert.Equal("protocols", ReadEntry(inner, "Report.txt"));
                    using (ZipArchive can = OpenInner(inner, "CAN.zip"))
                        Assert.Equal("can protocol", ReadEntry(can, "Can1.prt"));
                }
            }
            // The scratch folder used to assemble the report has been removed once the zip is
            // written.
            Assert.False(Directory.Exists(SystemCfg.UserTempFilePath + "PRG007V3_Report"));
        }

        [Fact]
        public void ManualUpdate_NewerProtocols_ReplaceTheFolderAndStoreTheVersion()
        {
            Plug("0");
            string installed = WriteOldProtocols();
            string source = WriteNewProtocols("99.9.9");

            ManualUpdate(source, "99.9.9");

            Form shown = Dialog("Update");
            Assert.Equal("CAN protocols updated to version 99.9.9.", Ui(() => shown.Controls.OfType<Label>().Single().Text));
            Assert.Contains("protocols 99.9.9", Ui(() => shown.Controls.OfType<TextBox>().Single().Text));
            CloseDialogs();
            // Row 8 stores the version with its dots dropped, read as a number: "99.9.9" becomes
            // 9999.
            Assert.Equal(9999, ProtocolsVersionRow());
            Assert.True(File.Exists(Path.Combine(installed, "New.prt")));
            Assert.False(File.Exists(Path.Combine(installed, "Old.prt")));
            // The update moved the source's Protocols folder into place and did not copy it.
            Assert.False(Directory.Exists(Path.Combine(source, "Protocols")));
        }

        [Fact]
        public void ManualUpdate_AfterAnAppliedOne_ProtocolsNotNewer_AreRefusedAndReportedSo()
        {
            Plug("0");
            WriteOldProtocols();
            // One above the stored version, so the first update is always newer. Its version
            // string has no dots, for example "1001".
            int applied = ProtocolsVersionRow() + 1;
            ManualUpdate(WriteNewProtocols(applied.ToString()), applied.ToString());
            CloseDialogs();
            string source = WriteNewProtocols("0.9.9");

            ManualUpdate(source, "0.9.9");

            // 99 is not above row 8: nothing moves, nothing is stored, and the second update reports
            // its own result, not the first one's.
            Assert.Equal(new List<string> { "Manual update" }, CloseDialogs());
            // The refused source folder has not moved.
            Assert.True(File.Exists(Path.Combine(source, "Protocols", "New.prt")));
            Assert.Equal(applied, ProtocolsVersionRow());
        }

        #region Firmware
        private static void AssertFlashed()
        {
            Dictionary<int, byte> flash = HIDInterface.HIDusb.DeviceFlash();
            Assert.Equal(Code.Length + Tail.Length, flash.Count);       // the erased-flash record was not sent
            // A type 2 record with data 10 00 sets the segment base to 0x1000*16 = 0x10000. The 16
            // code bytes sit at offset 0 from that base and the tail at 0x20, which is 0x10020.
            Assert.Equal(Code, Enumerable.Range(0x10000, 16).Select(a => flash[a]));
            Assert.Equal(Tail, Enumerable.Range(0x10020, 8).Select(a => flash[a]));
        }

        /// <summary>
        /// A firmware file in the scratch folder: an ID line, a segment (base 0x10000), 16 bytes at
        /// 0, a record of erased flash, 8 bytes at 0x20, a CRC check, the entry point and the end.
        /// </summary>
        private static string WriteHex(string name, string lineEnd)
        {
            // The ID and WAIT lines are not hex records. They sit between records in the order the
            // summary gives.
            string[] lines =
            {
                "ID:99010",
                Record(2, 0, 0x10, 0x00),
                Record(0, 0x0000, Code),
                Record(0, 0x0010, Enumerable.Repeat((byte)0xFF, 16).ToArray()),
                Record(0, 0x0020, Tail),
                "WAIT:123456",
                Record(3, 0, 0x00, 0x00, 0x38, 0x00),
                ":00000001FF",
            };
            string path = Path.Combine(Root, name);
            // The line end also follows the last line, so every line in the file ends the same
            // way.
            File.WriteAllText(path, string.Join(lineEnd, lines) + lineEnd);
            return path;
        }

        private static string Record(byte type, int offset, params byte[] data)
        {
            // Intel HEX layout: byte count, offset high byte, offset low byte, record type, then
            // the data.
            List<byte> bytes = new List<byte> { (byte)data.Length, (byte)(offset >> 8), (byte)offset, type };
            bytes.AddRange(data);
            // Subtraction binds tighter than &, so the checksum is (0x100 - sum) & 0xFF. For the
            // end record 00 00 00 01 the sum is 1, which gives FF as in ":00000001FF".
            bytes.Add((byte)(0x100 - bytes.Sum(b => b) & 0xFF));
            return ":" + string.Concat(bytes.Select(b => b.ToString("X2")));
        }
        #endregion Firmware

        #region Tools
        /// <summary>
        /// The debug level as Config.db row 4 would give it at start (the GUI's, and the content
        /// manager's copy of it); changed with the interface unplugged, while the main loop rests.
        /// </summary>
        private static void SetDebugLevel(GuiManager.DebugLevel level)
        {
            Plug("0");
            // Sets the GUI's own level field through reflection, because the test has no setter to
            // call.
            typeof(GuiManager).GetField("_DebugLvl", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ProgramHarness.Gui, level);
            FieldInfo cmData = typeof(ContentManager).GetField("_CmData", BindingFlags.NonPublic | BindingFlags.Static);
            object data = cmData.GetValue(null);
            // The content manager's copy is changed on the object GetValue returned and then
            // written back. A struct field needs that write-back, because GetValue hands out a
            // boxed copy.
            data.GetType().GetField("DebugLevel").SetValue(data, level);
            cmData.SetValue(null, data);
            // Rebuilds the menus so items such as the manual message appear or hide for the new
            // level.
            Call("UpdateMenus");
        }

        /// <summary>
        /// The manual update dialog filled in for a Protocols.zip already extracted into folder.
        /// </summary>
        private static void ManualUpdate(string folder, string version)
        {
            UiAsync(() => Menu("_MiManualUpdate").PerformClick());
            Form dialog = Dialog("Manual update");
            Ui(() =>
            {
                // The first box takes the folder and the second the version, in control order.
                List<TextBox> boxes = dialog.Controls.OfType<TextBox>().ToList();
                boxes[0].Text = folder;
                boxes[1].Text = version;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Update").PerformClick();
            });
            // A _BlockingCount of zero marks the update as handled. FlushUi then lets the UI show
            // any result dialog before the test looks for it.
            WaitFor(() => Field<int>("_BlockingCount") == 0, "the update to be handled");
            FlushUi();
        }

        private static string WriteOldProtocols()
        {
            string installed = Path.Combine(SystemCfg.ApplicationRootPath, "Protocols");
            // Starts from an empty folder, so files from earlier tests cannot skew the checks on
            // Old.prt and New.prt.
            if (Directory.Exists(installed)) Directory.Delete(installed, true);
            Directory.CreateDirectory(installed);
            File.WriteAllText(Path.Combine(installed, "ChangeLog.txt"), "1.0.0\r\nprotocols 1.0.0");
            File.WriteAllText(Path.Combine(installed, "Old.prt"), "old");
            return installed;
        }

        /// <summary>
        /// An extracted Protocols.zip: folder\Protocols with a change log whose first line is the
        /// version.
        /// </summary>
        private static string WriteNewProtocols(string version)
        {
            // The folder name carries the version, so two sources in one test do not collide.
            string source = Path.Combine(Root, "download_" + version);
            Directory.CreateDirectory(Path.Combine(source, "Protocols"));
            File.WriteAllText(Path.Combine(source, "Protocols", "ChangeLog.txt"), version + "\r\nprotocols " + version);
            File.WriteAllText(Path.Combine(source, "Protocols", "New.prt"), "new");
            return source;
        }

        private static int ProtocolsVersionRow()
        {
            SqlLiteManager config = Field<SqlLiteManager>("_GuiConfig");
            // Locks the manager itself, which serialises this read with any other code that locks
            // the same object.
            lock (config) return config.Query_GetGUIConfig()[8].Value;
        }

        private static string ReadEntry(ZipArchive zip, string name)
        {
            // GetEntry returns null for a missing entry, so a missing file fails the test with an
            // exception.
            using (StreamReader reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        private static ZipArchive OpenInner(ZipArchive zip, string name)
        {
            // The inner zip is copied into memory so it stays readable after the entry stream
            // closes. The returned archive owns this stream.
            MemoryStream ms = new MemoryStream();
            using (Stream s = zip.GetEntry(name).Open())
                s.CopyTo(ms);
            // Rewinds after the copy, so reading the archive starts at its first byte and not at
            // the end.
            ms.Position = 0;
            return new ZipArchive(ms, ZipArchiveMode.Read);
        }
        #endregion Tools

        private static ToolStripMenuItem Menu(string name)
        {
            return Field<ToolStripMenuItem>(name);
        }

        private static string Text(string label)
        {
            return Ui(() => Field<Label>(label).Text);
        }
    }
}
