// The report zip and the manual protocols update, run through the content manager's own GUI
// handlers (_CM_GUI_GenerateReport, _CM_GUI_ManualUpdate). The program's folders are moved into a
// scratch folder first; the GUI is created the way Init_GUI creates it, so an X display is needed.
// Paths are joined with backslashes as the program joins them, so these tests run with
// MONO_IOMAP=all (without it the report copies Protocols beside its temporary folder, not into it).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using Xunit;

namespace PRG007_V3.Tests
{
    [Collection("ContentManager statics")]
    public class UpdateAndReportTests : IDisposable
    {
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;

        // The statics moved into the scratch folder, put back afterwards.
        private static readonly string[] SystemCfgFolders = { "_PrivateExternFilePath", "_DesktopPath", "_ApplicationRootPath", "_TempFolder" };
        private static readonly string[] CmPaths = { "_ConfigPath", "_UpdatedDataPath", "_ProtocolsPath" };

        private readonly string _Root;
        private readonly string _ProtocolsDir;
        private readonly object[] _SystemCfgSaved;
        private readonly object[] _CmPathsSaved;

        public UpdateAndReportTests()
        {
            _Root = Path.Combine(Path.GetTempPath(), "prg007_update_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(_Root);
            _SystemCfgSaved = SystemCfgFolders.Select(f => GetStatic(typeof(SystemCfg), f)).ToArray();
            _CmPathsSaved = CmPaths.Select(f => GetStatic(typeof(ContentManager), f)).ToArray();

            // SystemCfg's folders, then the content manager paths derived from them.
            SetStatic(typeof(SystemCfg), "_PrivateExternFilePath", Path.Combine(_Root, "local"));
            SetStatic(typeof(SystemCfg), "_DesktopPath", Path.Combine(_Root, "desktop"));
            SetStatic(typeof(SystemCfg), "_ApplicationRootPath", Path.Combine(_Root, "app"));
            SetStatic(typeof(SystemCfg), "_TempFolder", Path.Combine(_Root, "temp") + Path.DirectorySeparatorChar);
            Directory.CreateDirectory(SystemCfg.DesktopPath);
            Directory.CreateDirectory(SystemCfg.UserTempFilePath);
            Directory.CreateDirectory(SystemCfg.UserLocalFilePath);

            SetStatic(typeof(ContentManager), "_ConfigPath", SystemCfg.UserLocalFilePath + '\\');
            SetStatic(typeof(ContentManager), "_UpdatedDataPath", SystemCfg.UserLocalFilePath + '\\');
            // As Init_ContentManager sets it; the manual update replaces this folder.
            SetStatic(typeof(ContentManager), "_ProtocolsPath", SystemCfg.ApplicationRootPath + GetStatic(typeof(ContentManager), "_ProtocolsDirectory"));
            _ProtocolsDir = (string)GetStatic(typeof(ContentManager), "_ProtocolsPath");

            // As Main sets it before anything else.
            GuiManager.UpdatePatchData patch = new GuiManager.UpdatePatchData();
            patch.ChangeLog = new StringBuilder();
            patch.ProtocolsVersion = String.Empty;
            SetStatic(typeof(ContentManager), "_UpdatePatchDataInfo", patch);

            // Devices.db is opened from the application folder (Init_SQLlite).
            Directory.CreateDirectory(SystemCfg.ApplicationRootPath + "\\DataBase");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DataBase", "Devices.db"),
                SystemCfg.ApplicationRootPath + "\\DataBase\\Devices.db");

            CreateGui();
        }

        public void Dispose()
        {
            GuiManager gui = (GuiManager)GetStatic(typeof(ContentManager), "_GUI");
            if (gui != null)
                gui.Dispose();
            SetStatic(typeof(ContentManager), "_GUI", null);
            for (int i = 0; i < SystemCfgFolders.Length; i++)
                SetStatic(typeof(SystemCfg), SystemCfgFolders[i], _SystemCfgSaved[i]);
            for (int i = 0; i < CmPaths.Length; i++)
                SetStatic(typeof(ContentManager), CmPaths[i], _CmPathsSaved[i]);
            try { Directory.Delete(_Root, true); } catch (IOException) { }
        }

        [Fact]
        public void Report_ZipsTheLogScreenUserFolderAndProtocols()
        {
            string userDir = SystemCfg.UserLocalFilePath;
            File.WriteAllText(Path.Combine(userDir, "User.log"), "user log");
            Directory.CreateDirectory(Path.Combine(userDir, "PatchData"));
            File.WriteAllText(Path.Combine(userDir, "PatchData", "Patch.txt"), "patch");

            // The report takes the Protocols folder from the application folder.
            string protocolsDir = Path.Combine(SystemCfg.ApplicationRootPath, "Protocols");
            Directory.CreateDirectory(Path.Combine(protocolsDir, "CAN"));
            File.WriteAllText(Path.Combine(protocolsDir, "ChangeLog.txt"), "1.0.0");
            File.WriteAllText(Path.Combine(protocolsDir, "CAN", "Can1.prt"), "can protocol");

            // The user folder is copied as it is when the report starts (Config.db included).
            List<string> expected = Directory.GetFiles(userDir).Select(Path.GetFileName).ToList();
            expected.AddRange(new[] { "PatchData.zip", "Protocols.zip", "PRG007V3_Report.rtf", "Screen.jpg" });

            string rtf = @"{\rtf1 report text}";
            RunGuarded(() => Invoke("_CM_GUI_GenerateReport", null, new PRG007_V3.FileStream(rtf)));

            string zipped = Path.Combine(SystemCfg.DesktopPath, "PRG007_Report.zip");
            Assert.True(File.Exists(zipped));
            using (ZipArchive zip = ZipFile.OpenRead(zipped))
            {
                Assert.Equal(expected.OrderBy(n => n), zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                Assert.Equal(rtf, ReadEntry(zip, "PRG007V3_Report.rtf"));
                Assert.Equal("user log", ReadEntry(zip, "User.log"));
                Assert.True(zip.GetEntry("Screen.jpg").Length > 0);

                using (ZipArchive patchData = OpenInner(zip, "PatchData.zip"))
                    Assert.Equal("patch", ReadEntry(patchData, "Patch.txt"));
                using (ZipArchive protocols = OpenInner(zip, "Protocols.zip"))
                {
                    Assert.Equal(new[] { "CAN.zip", "ChangeLog.txt" }, protocols.Entries.Select(e => e.FullName).OrderBy(n => n));
                    using (ZipArchive can = OpenInner(protocols, "CAN.zip"))
                        Assert.Equal("can protocol", ReadEntry(can, "Can1.prt"));
                }
            }

            // Nothing is left behind: no temporary folder, no zip in the user folder.
            Assert.False(Directory.Exists(SystemCfg.UserTempFilePath + "PRG007V3_Report"));
            Assert.False(File.Exists(Path.Combine(userDir, "PRG007V3_Report.zip")));
        }

        [Fact]
        public void ManualUpdate_NewerProtocols_ReplaceTheProtocolsFolder()
        {
            WriteOldProtocols();
            string source = WriteNewProtocols("10.0.1");

            RunGuarded(() => Invoke("_CM_GUI_ManualUpdate", null, new ManualUpdateData("Protocols.zip", source, "10.0.1")));

            // 1001 > 1000 (Config.db row 8): the new folder took the old one's place.
            Assert.Equal("10.0.1", File.ReadAllLines(Path.Combine(_ProtocolsDir, "ChangeLog.txt"))[0]);
            Assert.True(File.Exists(Path.Combine(_ProtocolsDir, "New.prt")));
            Assert.False(File.Exists(Path.Combine(_ProtocolsDir, "Old.prt")));
            Assert.False(Directory.Exists(Path.Combine(source, "Protocols")));

            GuiManager.UpdatePatchData patch = (GuiManager.UpdatePatchData)GetStatic(typeof(ContentManager), "_UpdatePatchDataInfo");
            Assert.True(patch.GUInotification_ProtocolsUpdated);
            Assert.True(patch.GUInotification_ChangeLogUpdated);
            Assert.Equal("10.0.1", patch.ProtocolsVersion);
            Assert.Contains("protocols 10.0.1", patch.ChangeLog.ToString());
        }

        [Fact]
        public void ManualUpdate_OlderProtocols_AreRefused()
        {
            WriteOldProtocols();
            string source = WriteNewProtocols("0.9.9");

            RunGuarded(() => Invoke("_CM_GUI_ManualUpdate", null, new ManualUpdateData("Protocols.zip", source, "0.9.9")));

            // 99 is not above 1000 (Config.db row 8): nothing moves and nothing is notified.
            Assert.True(File.Exists(Path.Combine(_ProtocolsDir, "Old.prt")));
            Assert.Equal("1.0.0", File.ReadAllLines(Path.Combine(_ProtocolsDir, "ChangeLog.txt"))[0]);
            Assert.True(File.Exists(Path.Combine(source, "Protocols", "New.prt")));

            GuiManager.UpdatePatchData patch = (GuiManager.UpdatePatchData)GetStatic(typeof(ContentManager), "_UpdatePatchDataInfo");
            Assert.False(patch.GUInotification_ProtocolsUpdated);
            Assert.False(patch.GUInotification_ChangeLogUpdated);
            Assert.Equal(String.Empty, patch.ProtocolsVersion);
            Assert.Equal(0, patch.ChangeLog.Length);
        }

        private void WriteOldProtocols()
        {
            Directory.CreateDirectory(_ProtocolsDir);
            File.WriteAllText(Path.Combine(_ProtocolsDir, "ChangeLog.txt"), "1.0.0\r\nprotocols 1.0.0");
            File.WriteAllText(Path.Combine(_ProtocolsDir, "Old.prt"), "old");
        }

        /// <summary>
        /// An extracted Protocols.zip: &lt;folder&gt;\Protocols with a change log whose first line is
        /// the version.
        /// </summary>
        private string WriteNewProtocols(string version)
        {
            string source = Path.Combine(_Root, "download");
            Directory.CreateDirectory(Path.Combine(source, "Protocols"));
            File.WriteAllText(Path.Combine(source, "Protocols", "ChangeLog.txt"), version + "\r\nprotocols " + version);
            File.WriteAllText(Path.Combine(source, "Protocols", "New.prt"), "new");
            return source;
        }

        /// <summary>
        /// Main's order: Init_USB and Init_SQLlite, then the GUI built with Init_GUI's arguments
        /// (no command-line arguments: no debug key, no superuser).
        /// </summary>
        private static void CreateGui()
        {
            Invoke("Init_USB");
            Invoke("Init_SQLlite");

            UsbManager usb = (UsbManager)GetStatic(typeof(ContentManager), "_USB");
            SqlLiteManager sql = (SqlLiteManager)GetStatic(typeof(ContentManager), "_SQL");
            byte[] cmVersion = (byte[])typeof(ContentManager).GetProperty("Version", Private).GetValue(null, null);

            GuiManager gui = new GuiManager(
                (bool)GetStatic(typeof(ContentManager), "_IsMSPROG"),
                (bool)GetStatic(typeof(ContentManager), "_IsBetaVersion"),
                (bool)GetStatic(typeof(ContentManager), "_IsAutoUpdate"),
                null, "",
                (int)GetStatic(typeof(ContentManager), "_MAX_PARAMETERS_PER_PANEL"),
                usb.Version, MtBusCmd.Version, cmVersion, sql.Version,
                (GuiManager.UpdatePatchData)GetStatic(typeof(ContentManager), "_UpdatePatchDataInfo"));
            SetStatic(typeof(ContentManager), "_GUI", gui);
        }

        /// <summary>
        /// Runs a handler off the GUI's thread: what it passes to the GUI (SetUpdateChange, which
        /// shows a modal window) is then only queued, and a failure that the report shows in a
        /// message box ends the test instead of hanging it.
        /// </summary>
        private static void RunGuarded(Action action)
        {
            Exception error = null;
            Thread worker = new Thread(() => { try { action(); } catch (Exception ex) { error = ex; } });
            worker.IsBackground = true;
            worker.Start();
            Assert.True(worker.Join(TimeSpan.FromSeconds(60)), "the handler did not finish (a message box is probably open)");
            if (error != null)
                throw new Exception("the handler failed", error);
        }

        private static string ReadEntry(ZipArchive zip, string name)
        {
            using (StreamReader reader = new StreamReader(zip.GetEntry(name).Open()))
                return reader.ReadToEnd();
        }

        private static ZipArchive OpenInner(ZipArchive zip, string name)
        {
            MemoryStream ms = new MemoryStream();
            using (Stream s = zip.GetEntry(name).Open())
                s.CopyTo(ms);
            ms.Position = 0;
            return new ZipArchive(ms, ZipArchiveMode.Read);
        }

        private static object Invoke(string method, params object[] args)
        {
            try
            {
                return typeof(ContentManager).GetMethod(method, Private).Invoke(null, args);
            }
            catch (TargetInvocationException ex)
            {
                throw new Exception(method + " failed", ex.InnerException);
            }
        }

        private static object GetStatic(Type type, string field)
        {
            return type.GetField(field, Private).GetValue(null);
        }

        private static void SetStatic(Type type, string field, object value)
        {
            type.GetField(field, Private).SetValue(null, value);
        }
    }
}
