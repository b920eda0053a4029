/*
 * Wraps an encrypted SQLite database through one shared connection. It offers typed reads of
 * language texts, devices, modules, device parameters, GUI settings and log event texts, plus
 * routines that save and reload parameter sets. Connect must run first: it resolves the file in
 * the current directory, can create Config.db with default settings, and rebuilds that file when
 * its settings table lacks the expected row count. Each query then opens the shared connection,
 * runs a command built by string concatenation, copies the rows into structs or dictionaries and
 * closes it again, so calls must not overlap. The public update and save methods do nothing when
 * write permission was switched off in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace PRG007_V3
{
    public class SqlLiteManager
    {
        /// <summary>
        /// Shared connection used by every query. Connect and Create_ConfigDB replace it; queries
        /// open it at the start and close it at the end.
        /// </summary>
        SQLiteConnection Sql_con;
        /// <summary>
        /// Holds the most recently created command, which every query overwrites; Dispose releases
        /// only this last one.
        /// </summary>
        SQLiteCommand Sql_cmd;
        string _DbName;

        /// <summary>
        /// Builds a new two-byte array on each read, as {major, minor} from the fields below,
        /// giving {2, 4} here.
        /// </summary>
        public byte[] Version
        {
            get
            {
                byte[] ver = new Byte[2];
                ver[0] = classVersion;
                ver[1] = classSubVersion;
                return ver;
            }
        }

        #region Class Constructor
        byte classVersion = 2;
        byte classSubVersion = 4;
        /// <summary>
        /// Appended to every connection string this class builds, so all files it creates or opens
        /// share this password.
        /// </summary>
        private string _password = "<database-password>";
        /// <summary>
        /// When false, the update and save methods return without touching the database. Reads and
        /// the Config.db rebuild in Connect are not gated.
        /// </summary>
        private bool _WritePermissionActive = true;
        /// <summary>
        /// Expected row count of Tb_GUIcfg. It must match the eight default rows inserted by
        /// Create_ConfigDB, or every Connect deletes and recreates Config.db.
        /// </summary>
        int _MaxConfigRows = 8;
        public SqlLiteManager(bool isWritePermissionActive = true)
        {
            _WritePermissionActive = isWritePermissionActive;
        }

        #endregion Class Constructor

        #region Connections
        /// <summary>
        /// Prepares Sql_con for dbName without opening it. A missing file is created only when
        /// forceCreation is set and the name matches Config.db; any other missing file throws.
        /// </summary>
        public void Connect(string dbName, bool forceCreation = false)
        {
            Console.WriteLine("socket : " + dbName + "\r\n");
            // The existence check looks in the current directory, while the connection string
            // below uses dbName as given.
            string filePath = Path.Combine(Environment.CurrentDirectory, dbName);

            if (!File.Exists(filePath))
            {
                // With forceCreation false a missing file ends here, so the following if always
                // sees forceCreation true.
                if (!forceCreation) throw new Exception("SQliteManager: DataBase " + dbName + " does not exist!");
                if (forceCreation)
                {
                    // IsMatch searches anywhere in the name and treats the dot as any character,
                    // so names such as "MyConfig.db" also take this branch.
                    if (Regex.IsMatch(dbName, "Config.db"))
                    {
                        try
                        {
                            // Strips the trailing "\Config.db" (or "/Config.db") from the full path
                            // so that only the folder part is passed to Create_ConfigDB, the
                            // current directory for a bare name. The pattern is a regex, so the
                            // dot in "Config.db" matches any character.
                            string path = Regex.Replace(filePath, "[\\\\/]" + "Config.db", "");
                            // Create_ConfigDB leaves Sql_con pointing at its disposed temporary
                            // connection, which the assignment below replaces.
                            Create_ConfigDB(path, "Config.db");
                        }
                        catch (Exception ex)
                        {
                            throw new Exception("SQliteManager: DataBase Creation " + dbName + " error " + ex.Message);
                        }
                    }
                    else throw new Exception("SQliteManager: DataBase Creation " + dbName + " not managed!!");
                } 
            }

            // The connection is only constructed here. Check_ConfigDB and each query open and
            // close it themselves.
            Sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;Password=" + _password + ";");
            
            if (Regex.IsMatch(dbName, "Config.db"))
            {
                // Check_ConfigDB opens and closes the connection to count rows. If Tb_GUIcfg is
                // missing, that count throws out of Connect. Any count other than _MaxConfigRows,
                // such as 7 rows from an older file, triggers a rebuild with default values, and
                // previous settings are lost.
                if (Check_ConfigDB() != _MaxConfigRows)
                {
                    Console.WriteLine("\t\tConfig.db Old Version: DELETING");
                    Sql_con.Close();
                    // Closes, then waits half a second before deleting the file it just used.
                    Thread.Sleep(500);
                    File.Delete(filePath);

                    string path = Regex.Replace(filePath, "[\\\\/]" + "Config.db", "");
                    Create_ConfigDB(path, "Config.db");
                    // Needed because Create_ConfigDB disposed the connection it stored in Sql_con.
                    Sql_con = new SQLiteConnection("Data Source=" + dbName + ";Version=3;New=False;Compress=True;Password=" + _password + ";");
                }
            }
            // Set only once the connection is ready, so a throw above leaves the previous name in
            // place.
            _DbName = dbName;
        }
        #endregion Connections

        #region Internal Functions
        /// <summary>
        /// Counts the rows of Tb_GUIcfg on the shared connection, opening and closing it around the
        /// single read.
        /// </summary>
        private int Check_ConfigDB()
        {
            int rows;
            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            string CommandText = "SELECT Count(*) FROM Tb_GUIcfg";

            Sql_cmd.CommandText = CommandText;           
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            sqlite_datareader.Read();
            rows = sqlite_datareader.GetInt32(0);
            Sql_cmd.Dispose();
            sqlite_datareader.Close();

            Sql_con.Close();
            return rows;
        }

        /// <summary>
        /// Creates the folder if needed, then the database file at path + "\" + dbName, and fills
        /// it with the settings table and its defaults.
        /// </summary>
        private void Create_ConfigDB(string path, string dbName)
        {
            string filePath;

            if (!Directory.Exists(path))
            {
                Console.WriteLine("\t\tCreate Directories: " + path);
                Directory.CreateDirectory(path);
            }
            filePath = path + "\\" + dbName;

            Console.WriteLine("\t\tCreate DataBase: " + dbName);
            // CreateFile makes an empty database file at filePath before the schema is written.
            SQLiteConnection.CreateFile(filePath);

            // The using block disposes the connection that is also stored in Sql_con, so
            // afterwards Sql_con refers to a disposed object until a caller assigns a new one.
            using (SQLiteConnection tmpConn = Sql_con = new SQLiteConnection("Data Source=" + filePath + ";Version=3;New=False;Compress=True;Password=" + _password + ";"))
            {
                Console.WriteLine("\t\twrite");

                Sql_con.Open();
                // One transaction creates Tb_GUIcfg and inserts eight rows with fixed ids 1 to 8.
                // The count must stay equal to _MaxConfigRows. Query_GetDebugLvLConfig reads id 4.
                string sql = @"BEGIN TRANSACTION;
                                CREATE TABLE IF NOT EXISTS `Tb_GUIcfg` (
	                                `Parameter_Id`	INTEGER NOT NULL DEFAULT 0 PRIMARY KEY AUTOINCREMENT UNIQUE,
	                                `Description`	TEXT NOT NULL DEFAULT 'Tbd',
	                                `Value`	INTEGER NOT NULL DEFAULT 0
                                );

                                INSERT INTO `Tb_GUIcfg` (Parameter_Id, Description, Value) VALUES
                                 (1, 'Autoconnection', 1),
                                 (2,'Last DeviceIdx',0),
                                 (3,'LanguageIdx: 0 = ger, 1 = eng, 2 = spa, 3 = fra, 4 = ita',1),
                                 (4,'DebugLevel: 0=user, 1=serialcom, 2= serialcom+EEprom, 3=serial+EE+debugButtons ',0),
                                 (5,'OptionState 1= active',1),
                                 (6,'USB monitor attivo = 1',0),
                                 (7,'SecretCode DebugLevel Unlock, first start = 0',0),
                                 (8,'Protocols version',1000);

                                COMMIT; ";

                SQLiteCommand createCommand = new SQLiteCommand(sql, Sql_con);
                createCommand.ExecuteNonQuery();

                // Pauses two seconds after the insert before the connection is closed.
                Thread.Sleep(2000);

                Sql_con.Close();
            }
        }
        #endregion Internal Functions

        #region Query
        /// <summary>
        /// Returns TAG_ID texts from one language column, keyed by guiTag plus the id. With guiTag
        /// "lbl" and TAG_ID 12 the key is "lbl12". Column and table names go into the SQL verbatim.
        /// A repeated TAG_ID makes Dictionary.Add throw.
        /// </summary>
        public Dictionary<string, string> Query_GetTagLanguage(string languageColumn, string tabName, string guiTag)
        {
            Dictionary<string, string> languageDesc = new Dictionary<string, string>();

            string sql = "Select TAG_ID," + languageColumn + " From " + tabName;
            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                languageDesc.Add(guiTag + sqlite_datareader.GetInt32(0).ToString(), sqlite_datareader.GetString(1));
            }
            Sql_con.Close();

            return languageDesc;
        }

        public struct RowLanguageData
        {
            public string ShortDescription;
            public string LongDescription;
        }

        /// <summary>
        /// Reads the columns named language + "_Short" and language + "_Long" for one ParLang_Id.
        /// The first row is read without checking Read's result, so a missing id makes the
        /// GetString calls fail.
        /// </summary>
        public RowLanguageData Query_GetParameterLanguage(int parameterId, string language)
        {
            RowLanguageData rData = new RowLanguageData();

            string sql = "SELECT " + language + "_Short, " + language + "_Long FROM Tb_ParametersLanguage WHERE ParLang_Id = " + parameterId.ToString() + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            sqlite_datareader.Read();
            rData.ShortDescription      = sqlite_datareader.GetString(0);
            rData.LongDescription       = sqlite_datareader.GetString(1);

            Sql_con.Close();
            return rData;
        }

        /// <summary>
        /// Reads the text in the column named by language for one ValLang_Id. As above, only the
        /// first row is used, and a missing id makes GetString fail.
        /// </summary>
        public string Query_GetValueLanguage(int valueId, string language)
        {
            string data;

            string sql = "SELECT " + language + " FROM Tb_ValuesLanguage WHERE ValLang_Id = " + valueId.ToString() + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            sqlite_datareader.Read();
            data = sqlite_datareader.GetString(0);

            Sql_con.Close();
            return data;
        }

        public struct DeviceDescriptor
        {
            public int DevId;
            public string Name;
            public int BaudRate;
        }

        /// <summary>
        /// Returns devices in ascending Name order. Device_Id 0 is stored under key 0, and every
        /// other device gets keys 1, 2, 3 in read order. For example, rows A(id 7), B(id 0), C(id
        /// 3) give {1:A, 0:B, 2:C}. Two rows with id 0 make Add throw.
        /// </summary>
        public Dictionary<int, DeviceDescriptor> Query_GetDevices(bool getOnlyEnabled = true)
        {
            Dictionary<int, DeviceDescriptor> DeviceList = new Dictionary<int, DeviceDescriptor>();
            int lastIndex = 1;
            string filter;
            if (getOnlyEnabled)
            {
                filter = "SELECT Device_Id, Name, BaudRate FROM Tb_Devices WHERE Enabled = 1 ORDER BY Name ASC;";
            }
            else
            {
                filter = "SELECT Device_Id, Name, BaudRate FROM Tb_Devices ORDER BY Name ASC;";
            }

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = filter;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                DeviceDescriptor DeviceDescriptor;
                DeviceDescriptor.DevId = sqlite_datareader.GetInt32(0);
                DeviceDescriptor.Name = sqlite_datareader.GetString(1);

                DeviceDescriptor.BaudRate = sqlite_datareader.GetInt32(2);

                if (DeviceDescriptor.DevId == 0) DeviceList.Add(0, DeviceDescriptor);
                else DeviceList.Add(lastIndex++, DeviceDescriptor);
            }
            Sql_con.Close();

            return DeviceList;
        }

        public struct DeviceInfo
        {
            public string Name;
            public string ModuleName;
            public int ModuleId;
        }

        /// <summary>
        /// [0] Device Name [1] module ID [2] Module description.
        /// </summary>
        public DeviceInfo Query_GetDeviceInfo(int devId, bool getOnlyEnabled = true)
        {
            // These defaults are returned unchanged when no row matches.
            DeviceInfo data = new DeviceInfo();
            data.ModuleName = "";
            data.Name = "";
            data.ModuleId = 0;

            string sql;
            // "D2" pads the id to two digits, so 5 becomes 05, which SQLite still reads as the
            // number 5.
            if (getOnlyEnabled) sql = "SELECT Name, Module_Id, Module_Name FROM v_GetDeviceInfo WHERE Device_Id = " + devId.ToString("D2") + " AND Enabled = 1;";
            else sql = "SELECT Name, Module_Id, Module_Name FROM v_GetDeviceInfo WHERE Device_Id = " + devId.ToString("D2") + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                // APPLICATIVE_NAME, MODULE_ID, MODULE_NAME
                data.Name = sqlite_datareader.GetString(0);
                data.ModuleId = sqlite_datareader.GetInt32(1);
                data.ModuleName = sqlite_datareader.GetString(2);
                // Only the first matching row is used.
                break;
            }
            Sql_con.Close();

            return data;
        }

        public struct ModuleInfo
        {
            public byte SpeedId;
            public string Name;
            public byte UnlockFlashCode;
            public int BytePerSlot;
            public byte SlotPerBlock;
        }

        /// <summary>
        /// [0] Freq Band [1] Module name [2] Unlock Code [3] BytePerSlot [4] SlotPerBlock 
        /// </summary>
        public ModuleInfo Query_GetModuleInfo(byte modId)
        {
            // SELECT * is read by position. Column 0 is skipped, and columns 1 to 5 must keep the
            // order SpeedId, Name, UnlockFlashCode, BytePerSlot, SlotPerBlock. When no row
            // matches, a default struct with a null Name is returned.
            ModuleInfo data = new ModuleInfo();
            string sql = "SELECT * FROM Tb_Modules WHERE Module_Id = " + modId.ToString("D2") + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                data.SpeedId = sqlite_datareader.GetByte(1);
                data.Name = sqlite_datareader.GetString(2);
                data.UnlockFlashCode = sqlite_datareader.GetByte(3);
                data.BytePerSlot = sqlite_datareader.GetInt32(4);
                data.SlotPerBlock = sqlite_datareader.GetByte(5);

                break;
            }
            Sql_con.Close();

            return data;
        }
        public struct parametersCfg
        {
            public bool Enabled;
            public int Page;
        }

        /// <summary>
        /// Returns Enabled and Page per Parameter_Id for one device. A Parameter_Id listed twice
        /// for the device makes Add throw.
        /// </summary>
        public  Dictionary<int, parametersCfg> Query_GetProductGuiCfg(byte devId)
        {
            Dictionary<int, parametersCfg> data = new Dictionary<int, parametersCfg>();
            string sql = "SELECT Parameter_Id, Enabled, Page FROM Rl_ProductGuiCfg WHERE Device_Id = " + devId.ToString("D2") + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                parametersCfg values = new parametersCfg();
                values.Enabled = sqlite_datareader.GetBoolean(1);
                values.Page = sqlite_datareader.GetInt32(2);
                data.Add(sqlite_datareader.GetInt32(0), values);
            }
            Sql_con.Close();

            return data;

        }

        public struct DeviceRowMetaData
        {
            public int Parameter_Id;
            public int Type;
            public int SpecialType;
            public int HiddenUnder_ParId;
            public bool Enabled;
            public int Page;
            public int Address;
            public int Size;
            public int BitMask;
            public int ParLang_id;
            public int Value;
            public int ValLang_id;
        }

        /// <summary>
        /// Returns one entry per view row for the device. The keys are sequential read positions 0,
        /// 1, 2 rather than Parameter_Id, and the view's column order must match the indexes below.
        /// </summary>
        public Dictionary<int, DeviceRowMetaData> Query_GetDeviceParameters(byte devId)
        {
            Dictionary<int, DeviceRowMetaData> parameters = new Dictionary<int, DeviceRowMetaData>();

            
            int lastIndex = 0;
            string sql = "SELECT * FROM v_GetDeviceParameters WHERE Device_Id = " + devId.ToString() + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                DeviceRowMetaData data = new DeviceRowMetaData();

                data.Parameter_Id = sqlite_datareader.GetInt32(1);
                data.Type = sqlite_datareader.GetInt32(2);
                data.SpecialType = sqlite_datareader.GetInt32(3);
                data.HiddenUnder_ParId = sqlite_datareader.GetInt32(4);

                // Page is always 0 here, since this view carries no page information.
                data.Page = 0;
                data.Enabled = true; // Enabled tutti i parametri esitenti per il dispositivo selezionato
                // Address and BitMask are stored as hexadecimal text and parsed in base 16, so
                // "1A" becomes 26. Text that is not hex throws FormatException.
                data.Address = Convert.ToInt32(sqlite_datareader.GetString(5), 16);
                data.Size = sqlite_datareader.GetInt32(6);
                data.BitMask = Convert.ToInt32(sqlite_datareader.GetString(7), 16);
                data.ParLang_id = sqlite_datareader.GetInt32(8);
                data.Value = sqlite_datareader.GetInt32(9);
                data.ValLang_id = sqlite_datareader.GetInt32(10);
                parameters.Add(lastIndex++, data);
            }

            Sql_con.Close();

            return parameters;
        }

        public int Query_GetDebugLvLConfig()
        {
            int debugLevel = 0;
            // Row 4 holds the debug level in the defaults created by Create_ConfigDB. SQLite table
            // names ignore case, so Tb_Guicfg finds Tb_GUIcfg. If the row is missing, the method
            // returns 0.
            string sql = "SELECT Value FROM Tb_Guicfg WHERE Parameter_Id = 4;";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();
            while (sqlite_datareader.Read()) debugLevel = sqlite_datareader.GetInt32(0);

            Sql_con.Close();

            return debugLevel;
        }

        public struct GuiConfig
        {
            public string Description;
            public int Value;
            /// <summary>
            /// Resets both fields to Value 0 and an empty Description.
            /// </summary>
            public void Int()
            {
                Value = 0;
                Description = "";
            }
        }

        /// <summary>
        /// Returns every Tb_GUIcfg row keyed by Parameter_Id, read positionally as id, description
        /// and value.
        /// </summary>
        public Dictionary<int, GuiConfig> Query_GetGUIConfig()
        {
            Dictionary<int, GuiConfig> GUIConfigs = new Dictionary<int, GuiConfig>();
            string sql = "SELECT * FROM Tb_Guicfg ;";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                int parId;
                GuiConfig gui = new GuiConfig();
                gui.Int();
                parId = sqlite_datareader.GetInt32(0);
                gui.Description = sqlite_datareader.GetString(1);
                gui.Value = sqlite_datareader.GetInt32(2);
                GUIConfigs.Add(parId, gui);
            }
            Sql_con.Close();

            return GUIConfigs;
        }

        /// <summary>
        /// Does nothing when write permission is off. An id with no row matches nothing and changes
        /// nothing.
        /// </summary>
        public void Query_SetGUIConfig(int parameterId, int newVal)
        {
            if (_WritePermissionActive)
            {
                string sql = "UPDATE Tb_GUIcfg SET Value = " + newVal.ToString() + " WHERE Parameter_Id = " + parameterId.ToString() + ";";

                Sql_con.Open();
                Sql_cmd = Sql_con.CreateCommand();
                Sql_cmd.CommandText = sql;
                Sql_cmd.ExecuteNonQuery();
                Sql_con.Close();
            }
        }
        #region Save
        /// <summary>
        /// Creates a new database file at dbPath holding only an empty Tb_SaveInfo. It uses a local
        /// connection that hides the Sql_con field, so the shared connection is left unchanged.
        /// </summary>
        public void Create_CreateNewDb(string dbPath)
        {
            if (_WritePermissionActive)
            {
                SQLiteConnection.CreateFile(dbPath);
                SQLiteConnection Sql_con = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;Password=" + _password);
                Sql_con.Open();
                string sql = "CREATE TABLE Tb_SaveInfo( Device_ID INTEGER NOT NULL, DebugLevl INTEGER NOT NULL, PRIMARY KEY (Device_ID))";
                SQLiteCommand createCommand = new SQLiteCommand(sql, Sql_con);
                createCommand.ExecuteNonQuery();

                Sql_con.Close();

            }
        }

        /// <summary>
        /// Creates the file at dbPath anew, drops the save tables if present and recreates an empty
        /// Tb_SaveInfo. It also uses a local connection instead of the field.
        /// </summary>
        public void Delete_AllTables(string dbPath)
        {
            if (_WritePermissionActive)
            {
                SQLiteConnection.CreateFile(dbPath);
                SQLiteConnection Sql_con = new SQLiteConnection("Data Source=" + dbPath + ";Version=3;New=False;Compress=True;Password=" + _password);
                Sql_con.Open();
                string sql = "DROP TABLE IF EXISTS Tb_SaveInfo";
                SQLiteCommand createCommand = new SQLiteCommand(sql, Sql_con);
                createCommand.ExecuteNonQuery();

                sql = "DROP TABLE IF EXISTS Tb_SaveData";
                createCommand = new SQLiteCommand(sql, Sql_con);
                createCommand.ExecuteNonQuery();

                sql = "CREATE TABLE Tb_SaveInfo( Device_ID INTEGER NOT NULL, DebugLevl INTEGER NOT NULL, PRIMARY KEY (Device_ID))";
                createCommand = new SQLiteCommand(sql, Sql_con);
                createCommand.ExecuteNonQuery();

                Sql_con.Close();

            }
        }

        public struct SaveDescriptor
        {
            public int Table_Index;
            public string FileName;
        }
        /// <summary>
        /// Lists Table_ID and FileName entries from Tb_SaveList for one device, in the order SQLite
        /// returns them.
        /// </summary>
        public List<SaveDescriptor> Query_GetSavedTable(int devId)
        {
            List<SaveDescriptor> data = new List<SaveDescriptor>();
            string sql = "SELECT Table_ID, FileName FROM Tb_SaveList WHERE Device_ID = " + devId + ";";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                SaveDescriptor desc;

                desc.Table_Index = sqlite_datareader.GetInt32(0);
                desc.FileName = sqlite_datareader.GetString(1);
                data.Add(desc);
            }
            Sql_con.Close();

            return data;
        }

        /// <summary>
        /// Works on the database opened by Connect. It records devId and debugLevel in Tb_SaveInfo,
        /// where Device_ID is the primary key, and then creates tb_SavedData. It returns that
        /// table's name, or an empty string when writing is disabled. A second call on the same
        /// file throws, because the table already exists or the id repeats.
        /// </summary>
        public string Query_CreatedNew_SaveTable(int devId, int debugLevel)
        {
            string subFileName = "";
            if (_WritePermissionActive)
            {
                Sql_con.Open();
                string sql = "INSERT INTO `Tb_SaveInfo` (Device_ID, DebugLevl) VALUES( "
                + devId + "," + debugLevel + ");";
                Sql_cmd = Sql_con.CreateCommand();
                Sql_cmd.CommandText = sql;
                Sql_cmd.ExecuteScalar();
                Sql_con.Close();

                Sql_con.Open();
                subFileName = "tb_SavedData";
                string parameters = "CREATE TABLE `" + subFileName + "` (`TabPage_Idx` INTEGER NOT NULL,`Parameter_Id` INTEGER NOT NULL, `Value`	INTEGER NOT NULL, PRIMARY KEY(`Parameter_Id`));";
                Sql_cmd = Sql_con.CreateCommand();
                Sql_cmd.CommandText = parameters;
                Sql_cmd.ExecuteScalar();
                Sql_con.Close();
            }
            return subFileName;
        }

        /// <summary>
        /// Stores each parameter's byte array as one integer, with the first byte lowest. For
        /// example, {0x34, 0x12} becomes 0x1234 = 4660. Parameter_Id is the table's primary key, so
        /// an id already saved under another tab index makes the insert throw.
        /// </summary>
        public void Query_Save_Parameters(string tabName, int tabIndex, Dictionary<int, byte[]> ParametersList)
        {
            if (_WritePermissionActive)
            {
                string sql;
                int[] keys = new int[ParametersList.Count];
                // The keys are copied into an array so the loop can index them by position.
                ParametersList.Keys.CopyTo(keys, 0);

                for (int t = 0; t < ParametersList.Count; t++)
                {
                    int parId = keys[t];
                    long value = 0;
                    for (int t2 = 0; t2 < ParametersList[parId].Length; t2++)
                    {
                        long t3 = ParametersList[parId][t2];
                        value += t3 << (t2 * 8);
                    }

                    // Each parameter opens the connection, inserts one row and closes it again.
                    Sql_con.Open();
                    sql = "INSERT INTO `" + tabName + "` (TabPage_Idx,Parameter_Id,Value) VALUES ("
                    + tabIndex + ","
                    + parId + ","
                    + value + ");";
                    Sql_cmd = Sql_con.CreateCommand();
                    Sql_cmd.CommandText = sql;
                    Sql_cmd.ExecuteScalar();
                    Sql_con.Close();
                }
            }
        }
        #endregion

        #region Load
        /// <summary>
        /// Reads Device_ID and DebugLevl from the first Tb_SaveInfo row. If the query itself fails,
        /// for example because the table does not exist, the connection is closed and the error is
        /// rethrown with the method name in front.
        /// </summary>
        public void Query_Load_GetFileID(ref int devId, ref int debgLevel)
        {
            string sql = "Select * From Tb_SaveInfo";
            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader;
            try
            {
                sqlite_datareader = Sql_cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                Sql_con.Close();
                throw new Exception("Query_Load_GetFileID : " + ex.Message);
            }

            sqlite_datareader.Read();
            devId = sqlite_datareader.GetInt32(0);
            debgLevel = sqlite_datareader.GetInt32(1);
            Sql_con.Close();
        }

        public struct LoadParameter
        {
            public int Parameter_Id;
            public Byte[] Value;
        }

        /// <returns>ParametersList.TabIndex, parametersTable <parameterTemp.Parameter_Id, parameterTemp.Value>></returns>
        public Dictionary<int, List<LoadParameter>> Query_Load_Parameters(int deviceIdx, int debugLevel)
        {
            // Loads the saved parameters only when the file's device and debug level both equal
            // the arguments. Otherwise it returns an empty dictionary.
            int fileDevId = 0;
            int fileDebugLvl = 0;
            Dictionary<int, List<LoadParameter>> data = new Dictionary<int, List<LoadParameter>>();
            List<LoadParameter> parameterTemp;

            Query_Load_GetFileID(ref fileDevId, ref fileDebugLvl);
            if (deviceIdx == fileDevId && debugLevel == fileDebugLvl)
            {
                Sql_con.Open();
                parameterTemp = new List<LoadParameter>();
                string parameters = "SELECT * FROM Tb_SavedData ORDER BY TabPage_Idx ASC;";
                Sql_cmd = Sql_con.CreateCommand();
                Sql_cmd.CommandText = parameters;
                SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

                // Groups the rows, already sorted by TabPage_Idx, into one list per tab. lastIndex
                // starts at 0, so tabs 0,0,1 give {0:[a,b], 1:[c]}, while tabs 1,1 give {0:[],
                // 1:[a,b]}. With no rows the result is {0:[]}.
                int lastIndex = 0;
                while (sqlite_datareader.Read())
                {
                    LoadParameter parameter;
                    int tabIndex = sqlite_datareader.GetInt32(0);
                    parameter.Parameter_Id = sqlite_datareader.GetInt32(1);
                    // BitConverter turns the stored long back into bytes in machine byte order,
                    // always eight of them. On a little-endian machine 4660 becomes {0x34, 0x12,
                    // 0, 0, 0, 0, 0, 0}, reversing Query_Save_Parameters.
                    parameter.Value = BitConverter.GetBytes(sqlite_datareader.GetInt64(2));

                    if (lastIndex == tabIndex)
                    {
                        parameterTemp.Add(parameter);
                    }
                    else
                    {
                        data.Add(lastIndex, parameterTemp);
                        lastIndex = tabIndex;
                        parameterTemp = new List<LoadParameter>();
                        parameterTemp.Add(parameter);
                    }
                }
                data.Add(lastIndex, parameterTemp);
                Sql_con.Close();
            }
            return data;
        }
        #endregion
        #endregion

        #region Status
        /// <summary>
        /// Holds one lookup of log texts per language. Init must run before use, because a default
        /// struct leaves all five dictionaries null.
        /// </summary>
        public struct LogStrings
        {
            public Dictionary<LogDecoded, string> German;
            public Dictionary<LogDecoded, string> English;
            public Dictionary<LogDecoded, string> Spanish;
            public Dictionary<LogDecoded, string> French;
            public Dictionary<LogDecoded, string> Italian;

            public void Init()
            {
                German = new Dictionary<LogDecoded, string>();
                English = new Dictionary<LogDecoded, string>();
                Spanish = new Dictionary<LogDecoded, string>();
                French = new Dictionary<LogDecoded, string>();
                Italian = new Dictionary<LogDecoded, string>();
            }
        }

        /// <summary>
        /// Values are the ids in the first column of Tb_LogEvents. The cast in Query_GetLogInfo
        /// also accepts ids that are not listed here.
        /// </summary>
        public enum LogDecoded
        {
            LOG_NOT_DECODED     = 0,
            LOG_EMPTY           = 1,
            LOG_UNKNOW          = 2,
            LOG_DOORS           = 3,
            LOG_TRUNK           = 4,
            LOG_BONNET          = 5,
            LOG_US              = 6,
            LOG_AUX             = 7,
            LOG_TOFF            = 8,
            LOG_BOOT            = 9,
            LOG_RESET           = 10,
            //--Not in logData------------
            LOG_WIM_WARNING     = 11,
            LOG_WIM_FAIL        = 12,
            LOG_WCUT            = 13,
            LOG_DEV_PAIRED      = 14,
            LOG_PAIRING_START   = 15,
            LOG_PAIRING_END     = 16,
            LOG_JAMM_DETECTED   = 17,
            LOG_JAMM_DISABLED   = 18,
            LOG_ACCELEROMETER   = 19,
            LOG_KEY             = 20,
            //----------------------------
            LOG_EMPTY_LOGMEM    = 21,
            LOG_WD_ARMED        = 22,
            LOG_WD_DISARMED     = 23,
            LOG_PSO_ARMED       = 24,
            LOG_PSO_DISARMED    = 25,
        }

        /// <summary>
        /// Fills the five language dictionaries from columns 1 to 5, in the order German, English,
        /// Spanish, French, Italian. A repeated event id makes Add throw.
        /// </summary>
        public LogStrings Query_GetLogInfo()
        {
            LogStrings strings = new LogStrings();
            strings.Init();

            string sql = "SELECT * FROM Tb_LogEvents ;";

            Sql_con.Open();
            Sql_cmd = Sql_con.CreateCommand();
            Sql_cmd.CommandText = sql;
            SQLiteDataReader sqlite_datareader = Sql_cmd.ExecuteReader();

            while (sqlite_datareader.Read())
            {
                LogDecoded LogDecoded = (LogDecoded)sqlite_datareader.GetInt32(0);
                strings.German.Add(LogDecoded, sqlite_datareader.GetString(1));
                strings.English.Add(LogDecoded, sqlite_datareader.GetString(2));
                strings.Spanish.Add(LogDecoded, sqlite_datareader.GetString(3));
                strings.French.Add(LogDecoded, sqlite_datareader.GetString(4));
                strings.Italian.Add(LogDecoded, sqlite_datareader.GetString(5));
            }
            Sql_con.Close();

            return strings;
        }
        #endregion

        /// <summary>
        /// Both fields start null, so this call needs Connect and at least one query to have run
        /// first.
        /// </summary>
        public void Dispose()
        {
            Sql_con.Dispose();
            Sql_cmd.Dispose();
            GC.Collect();
        }
    }
}
