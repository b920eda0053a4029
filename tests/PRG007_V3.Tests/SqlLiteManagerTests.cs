/*
 * Exercises SqlLiteManager against the shipped device and log-label databases, which are opened
 * without creation, and against a Config.db created in a temporary folder. xUnit builds a new
 * instance of the class for every test, so each test gets its own unique config folder, and
 * Dispose removes it afterwards. Some tests also open the files directly with SQLiteConnection,
 * either to check rows the manager never returns or to damage the config table before reopening
 * it. The constructor flag is true everywhere except the final read-only check, where a write
 * through a manager built with false leaves the stored value unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using Xunit;

namespace PRG007_V3.Tests
{
    /// <summary>
    /// SqlLiteManager on the shipped DataBase\Devices.db and DataBase\LOG_Labels.db of the test output,
    /// and on a Config.db it creates in a temporary folder. Paths are joined with backslashes as the
    /// program joins them, so the tests run with MONO_IOMAP=all (see README).
    /// </summary>
    public class SqlLiteManagerTests : IDisposable
    {
        /// <summary>
        /// Trimming any trailing separator makes the joined path contain exactly one backslash
        /// before DataBase.
        /// </summary>
        static readonly string DataBaseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + "\\DataBase\\";
        static readonly string[] Languages = { "German", "English", "Spanish", "French", "Italian" };
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes. The folder is not created here,
        /// because Connect with its second argument true must create it along with the file.
        /// </summary>
        readonly string _configDir = Path.Combine(Path.GetTempPath(), "prg007_config_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The folder only exists for tests that opened the config, hence the check before the
            // recursive delete.
            if (Directory.Exists(_configDir)) Directory.Delete(_configDir, true);
        }

        static SqlLiteManager Open(string dbFile)
        {
            SqlLiteManager sql = new SqlLiteManager(true);
            // Passing false makes a missing file an error instead of creating an empty database,
            // as Connect_MissingDataBase_Throws shows.
            sql.Connect(DataBaseDir + dbFile, false);
            return sql;
        }

        SqlLiteManager OpenConfig()
        {
            SqlLiteManager sql = new SqlLiteManager(true);
            // Passing true creates the folder and a Config.db filled with default rows when the
            // file is absent.
            sql.Connect(_configDir + "\\Config.db", true);
            return sql;
        }

        [Fact]
        public void Connect_MissingDataBase_Throws()
        {
            // Assert.Throws needs the thrown type to be exactly Exception, not a subclass of it.
            Assert.Throws<Exception>(() => new SqlLiteManager(true).Connect(DataBaseDir + "Missing.db", false));
        }

        [Fact]
        public void GetDevices_KeyZeroIsDeviceZero_OthersInNameOrder()
        {
            SqlLiteManager sql = Open("Devices.db");
            // Without an argument only enabled devices come back; passing false also includes
            // disabled rows such as device 111.
            Dictionary<int, SqlLiteManager.DeviceDescriptor> enabled = sql.Query_GetDevices();
            Dictionary<int, SqlLiteManager.DeviceDescriptor> all = sql.Query_GetDevices(false);

            foreach (Dictionary<int, SqlLiteManager.DeviceDescriptor> list in new[] { enabled, all })
            {
                // Keys must run without gaps from 0 to Count - 1.
                Assert.Equal(Enumerable.Range(0, list.Count), list.Keys.OrderBy(k => k));
                Assert.Equal(0, list[0].DevId);
                // The loop starts at 2 because entry 0 is device 0, which sits outside the name
                // order. From index 1 on, names must be strictly ascending by ordinal comparison,
                // which also rules out duplicate names.
                for (int i = 2; i < list.Count; i++)
                    Assert.True(string.CompareOrdinal(list[i - 1].Name, list[i].Name) < 0);
            }
            // Device 111 is the one disabled row.
            Assert.Equal(enabled.Count + 1, all.Count);
            Assert.DoesNotContain(enabled.Values, d => d.DevId == 111);
            Assert.Contains(all.Values, d => d.DevId == 111);

            foreach (string name in new[] { "HPA EVO", "BLE42", "M8299", "Easy CAN", "HPA 3", "M327/325", "ActivePark", "Test_Cap461" })
                Assert.Contains(enabled.Values, d => d.Name == name && (d.BaudRate == 1200 || d.BaudRate == 9600));
            foreach (int id in new[] { 108, 109, 110 })
                Assert.Contains(enabled.Values, d => d.DevId == id && d.BaudRate == 9600);
        }

        [Fact]
        public void GetDeviceInfo_KnownUnknownAndDisabled()
        {
            SqlLiteManager sql = Open("Devices.db");

            // Device 50 points at module 20, whose name "CAN" comes from the same module table
            // that Query_GetModuleInfo(20) reads below.
            SqlLiteManager.DeviceInfo easyCan = sql.Query_GetDeviceInfo(50);
            Assert.Equal("Easy CAN", easyCan.Name);
            Assert.Equal(20, easyCan.ModuleId);
            Assert.Equal("CAN", easyCan.ModuleName);

            SqlLiteManager.DeviceInfo evo = sql.Query_GetDeviceInfo(17);
            Assert.Equal("HPA EVO", evo.Name);
            // A device without a module gives ModuleId 0 and an empty ModuleName, not null.
            Assert.Equal(0, evo.ModuleId);
            Assert.Equal("", evo.ModuleName);

            // An unknown id gives an empty Name rather than throwing.
            SqlLiteManager.DeviceInfo unknown = sql.Query_GetDeviceInfo(77);
            Assert.Equal("", unknown.Name);
            Assert.Equal(0, unknown.ModuleId);

            // Device 111 is hidden by default and only found when false is passed.
            Assert.Equal("", sql.Query_GetDeviceInfo(111).Name);
            Assert.Equal("Unused", sql.Query_GetDeviceInfo(111, false).Name);
        }

        [Fact]
        public void GetModuleInfo_KnownAndUnknown()
        {
            SqlLiteManager sql = Open("Devices.db");

            SqlLiteManager.ModuleInfo plip = sql.Query_GetModuleInfo(31);
            Assert.Equal("PLIP", plip.Name);
            Assert.Equal(3, plip.SpeedId);
            Assert.Equal(256, plip.BytePerSlot);
            Assert.Equal("SLI", sql.Query_GetModuleInfo(47).Name);
            Assert.Equal("CAN", sql.Query_GetModuleInfo(20).Name);

            SqlLiteManager.ModuleInfo unknown = sql.Query_GetModuleInfo(5);
            // An unknown module leaves Name null, unlike the empty strings Query_GetDeviceInfo
            // returns for an unknown device.
            Assert.Null(unknown.Name);
            Assert.Equal(0, unknown.SpeedId);
        }

        [Fact]
        public void GetDeviceParameters_RowsAndHexColumns()
        {
            SqlLiteManager sql = Open("Devices.db");

            Dictionary<int, SqlLiteManager.DeviceRowMetaData> m327 = sql.Query_GetDeviceParameters(25);
            // No OrderBy is applied here, so the keys must also enumerate in ascending order.
            Assert.Equal(Enumerable.Range(0, m327.Count), m327.Keys);
            Assert.Equal(123, m327[0].Parameter_Id);
            // Single requires parameter 140 to appear exactly once for device 25.
            SqlLiteManager.DeviceRowMetaData codeKey = m327.Values.Single(r => r.Parameter_Id == 140);
            Assert.Equal(0x7B, codeKey.Address);
            Assert.Equal(8, codeKey.Size);
            Assert.Equal(0xFF, codeKey.BitMask);
            SqlLiteManager.DeviceRowMetaData learning = m327.Values.Single(r => r.Parameter_Id == 170);
            Assert.Equal(1, learning.Type);
            Assert.Equal(0x01, learning.BitMask);
            // Parameter 258 is nested under parameter 170, the learning parameter checked just
            // above.
            Assert.Equal(170, m327.Values.Single(r => r.Parameter_Id == 258).HiddenUnder_ParId);

            // A combo parameter comes as one row per value, in value order.
            List<SqlLiteManager.DeviceRowMetaData> level = sql.Query_GetDeviceParameters(99).Values.Where(r => r.Parameter_Id == 12).ToList();
            // Values 0 to 8 pair with ValLang ids 12000 to 12008, which is parameter × 1000 +
            // value; for example 12005 is value 5, whose text is "5" in
            // LanguageTexts_EveryLanguageColumn.
            Assert.Equal(Enumerable.Range(0, 9), level.Select(r => r.Value));
            Assert.Equal(Enumerable.Range(12000, 9), level.Select(r => r.ValLang_id));
            Assert.All(level, r => Assert.Equal(0, r.Type));

            SqlLiteManager.DeviceRowMetaData defcomLock = sql.Query_GetDeviceParameters(110).Values.Single(r => r.Parameter_Id == 315);
            Assert.Equal(0x10, defcomLock.BitMask);
            // An address of 0x13B shows that addresses are not limited to one byte.
            Assert.Equal(0x13B, defcomLock.Address);

            // An unknown device gives an empty dictionary, not null.
            Assert.Empty(sql.Query_GetDeviceParameters(77));
        }

        [Fact]
        public void GetDeviceParameters_EveryDeviceAssemblesAndHasLanguageTexts()
        {
            SqlLiteManager sql = Open("Devices.db");
            foreach (SqlLiteManager.DeviceDescriptor device in sql.Query_GetDevices().Values.Where(d => d.DevId != 0))
            {
                // The cast to byte relies on every device id fitting in a byte.
                List<SqlLiteManager.DeviceRowMetaData> rows = sql.Query_GetDeviceParameters((byte)device.DevId).Values.ToList();
                Assert.NotEmpty(rows);
                // DeviceBase.AssembleDBData: (parameter, value id) unique, every parent a parameter of the device.
                Assert.Equal(rows.Count, rows.Select(r => r.Parameter_Id * 100000L + r.ValLang_id).Distinct().Count());
                Assert.All(rows.Where(r => r.HiddenUnder_ParId != 0), r => Assert.Contains(rows, p => p.Parameter_Id == r.HiddenUnder_ParId));
                // Only the rows that overlay others on purpose (code keys, merged PLIP) share bytes.
                List<SqlLiteManager.DeviceRowMetaData> own = rows.Where(r => r.ValLang_id % 1000 == 0 && !new[] { 121, 122, 140, 255 }.Contains(r.Parameter_Id)).ToList();
                foreach (SqlLiteManager.DeviceRowMetaData a in own)
                    Assert.DoesNotContain(own, b => b.Parameter_Id != a.Parameter_Id && b.Address < a.Address + a.Size && a.Address < b.Address + b.Size);

                // Each query opens the keyed file again, which is slow: texts of the first row and of the combo rows.
                Assert.Equal("P" + rows[0].Parameter_Id + " long", sql.Query_GetParameterLanguage(rows[0].ParLang_id, "English").LongDescription);
                // (The CAN protocols combo, SpecialType 1, lists the device's slots, not values.)
                foreach (SqlLiteManager.DeviceRowMetaData row in rows.Where(r => r.Type == 0 && r.SpecialType != 1))
                    Assert.Equal(row.Value.ToString(), sql.Query_GetValueLanguage(row.ValLang_id, "English"));
            }

            // Every ParLang_Id and ValLang_Id has its text row.
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + DataBaseDir + "Devices.db;Password=<database-password>;"))
            {
                // This opens the file directly because checking the language foreign keys needs a
                // query that SqlLiteManager does not offer.
                con.Open();
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT count(*) FROM v_GetDeviceParameters p " +
                    "WHERE p.ParLang_Id NOT IN (SELECT ParLang_Id FROM Tb_ParametersLanguage) OR p.ValLang_Id NOT IN (SELECT ValLang_Id FROM Tb_ValuesLanguage);", con))
                    Assert.Equal(0L, (long)cmd.ExecuteScalar());
            }
        }

        [Fact]
        public void LanguageTexts_EveryLanguageColumn()
        {
            SqlLiteManager sql = Open("Devices.db");
            foreach (string language in Languages)
            {
                // Parameter 12 has the same text in every language column, so this test proves
                // each column is read, not that it is translated.
                SqlLiteManager.RowLanguageData text = sql.Query_GetParameterLanguage(12, language);
                Assert.Equal("P12 short", text.ShortDescription);
                Assert.Equal("P12 long", text.LongDescription);
                Assert.Equal("5", sql.Query_GetValueLanguage(12005, language));
                // Value id 0 has no text and must give an empty string.
                Assert.Equal("", sql.Query_GetValueLanguage(0, language));
            }
        }

        [Fact]
        public void GetLogInfo_TextForEveryLogDecoded()
        {
            SqlLiteManager.LogStrings strings = Open("LOG_Labels.db").Query_GetLogInfo();
            foreach (Dictionary<SqlLiteManager.LogDecoded, string> language in new[] { strings.German, strings.English, strings.Spanish, strings.French, strings.Italian })
            {
                // Each language dictionary must hold exactly one entry for every LogDecoded
                // member, no more and no fewer.
                Assert.Equal(Enum.GetValues(typeof(SqlLiteManager.LogDecoded)).Cast<SqlLiteManager.LogDecoded>().OrderBy(v => v), language.Keys.OrderBy(v => v));
                Assert.Equal("Log memory empty", language[SqlLiteManager.LogDecoded.LOG_EMPTY_LOGMEM]);
            }
        }

        [Fact]
        public void ConfigDb_CreatedWithEightRows_WhenMissing()
        {
            Dictionary<int, SqlLiteManager.GuiConfig> config = OpenConfig().Query_GetGUIConfig();
            Assert.True(File.Exists(Path.Combine(_configDir, "Config.db")));
            // A newly created config has parameter ids 1 to 8, with defaults such as 1000 for id 8
            // and 0 for id 4.
            Assert.Equal(Enumerable.Range(1, 8), config.Keys.OrderBy(k => k));
            Assert.Equal(1000, config[8].Value);
            Assert.Equal(0, config[4].Value);
        }

        [Fact]
        public void ConfigDb_BareName_CreatedInTheCurrentDirectory()
        {
            // The bare file name resolves against the current directory, so that directory must
            // exist before the current directory is switched to it.
            Directory.CreateDirectory(_configDir);
            string current = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _configDir;
            try
            {
                SqlLiteManager sql = new SqlLiteManager(true);
                sql.Connect("Config.db", true);
                Assert.Equal(8, sql.Query_GetGUIConfig().Count);
                Assert.True(File.Exists(Path.Combine(_configDir, "Config.db")));
            }
            finally
            {
                // The current directory is process-wide, so it is restored in finally even when an
                // assertion fails.
                Environment.CurrentDirectory = current;
            }
        }

        [Fact]
        public void ConfigDb_Recreated_WhenRowCountIsNotEight()
        {
            // Setting id 4 to 3 first makes the rebuild visible, because after the rebuild the
            // value is back at its default of 0.
            OpenConfig().Query_SetGUIConfig(4, 3);
            using (SQLiteConnection con = new SQLiteConnection("Data Source=" + Path.Combine(_configDir, "Config.db") + ";Password=<database-password>;"))
            {
                con.Open();
                // Removing exactly one row leaves seven, which is what makes the next open rebuild
                // the table.
                using (SQLiteCommand cmd = new SQLiteCommand("DELETE FROM Tb_GUIcfg WHERE Parameter_Id = 7;", con))
                    Assert.Equal(1, cmd.ExecuteNonQuery());
            }

            Dictionary<int, SqlLiteManager.GuiConfig> config = OpenConfig().Query_GetGUIConfig();
            Assert.Equal(8, config.Count);
            Assert.Equal(0, config[4].Value);
        }

        [Fact]
        public void ConfigDb_SetAndGet()
        {
            SqlLiteManager sql = OpenConfig();
            sql.Query_SetGUIConfig(4, 2);
            sql.Query_SetGUIConfig(8, 1005);
            // Query_GetDebugLvLConfig returns the value stored under id 4, which was just set to
            // 2.
            Assert.Equal(2, sql.Query_GetDebugLvLConfig());

            // A second manager reads the values back, showing that the writes reached the file.
            Dictionary<int, SqlLiteManager.GuiConfig> config = OpenConfig().Query_GetGUIConfig();
            Assert.Equal(2, config[4].Value);
            Assert.Equal(1005, config[8].Value);
            Assert.Equal("Protocols version", config[8].Description);

            // A manager built with false does not store the write, so id 4 keeps its value of 2.
            SqlLiteManager readOnly = new SqlLiteManager(false);
            readOnly.Connect(_configDir + "\\Config.db", true);
            readOnly.Query_SetGUIConfig(4, 1);
            Assert.Equal(2, readOnly.Query_GetDebugLvLConfig());
        }
    }
}
