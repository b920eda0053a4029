/*
 * Works out the application's folder locations once, in static field initializers, from the
 * environment (local application data, desktop, current directory, temp folder, product name) and
 * hands them out through read-only static properties. The per-user folder is local application
 * data with a fixed subpath appended, and the patch-data folder sits under it. Test writes one
 * byte to a file in that folder's DataBase subfolder, deletes it again and shows any exception in
 * a message box.
 */
using System;
using System.Linq;
using System.IO;


namespace PRG007_V3
{
    class SystemCfg
    {
        private static string _PrivateExternFilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        private static string _DesktopPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Desktop);
        /// <summary>
        /// Read once when the class is first used, so a later change of the process's current
        /// directory is not reflected in ApplicationRootPath.
        /// </summary>
        private static string _ApplicationRootPath = System.Environment.CurrentDirectory;
        private static string _ApplicationName = System.Windows.Forms.Application.ProductName;

        private static string _TempFolder = Path.GetTempPath();
        /// <summary>
        /// Starts with a backslash because it is joined to local application data by plain
        /// concatenation rather than Path.Combine.
        /// </summary>
        private static string _ProgamFolderPath = "\\Northwind Devices\\PRG007 V3";

        public static string PatchDataPath
        {
            get { return Path.Combine(UserLocalFilePath, "PatchData"); }
        }

        public static string SylanixFilePath
        {
            get
            {
                return _PrivateExternFilePath + "\\Northwind Devices";
            }
        }

        public static string UserLocalFilePath
        {
            get
            {
                return _PrivateExternFilePath + _ProgamFolderPath;
            }
        }

        public static string UserTempFilePath
        {
            get { return _TempFolder; }
        }

        public static string DesktopPath
        {
            get { return _DesktopPath; }
        }

        public static string ApplicationRootPath
        {
            get { return _ApplicationRootPath; }
        }

        public static string ApplicationName
        {
            get { return _ApplicationName; }
        }

        public static void Test(string className)
        {
            Console.WriteLine("\r\n" + className.ToUpper().ToString() + "\r\n");

            try
            {
                #region Open/Delete file test
                Console.WriteLine("\r\n OpenFile: " + UserLocalFilePath + "\\DataBase\\File.txt" + "\r\n");
                // FileMode.Append creates File.txt if it is missing, but not the DataBase folder,
                // so a missing folder throws and ends up in the message box below.
                System.IO.FileStream fs1 = File.Open(UserLocalFilePath + "\\DataBase\\File.txt", FileMode.Append);
                fs1.WriteByte(0x1F);
                fs1.Close();

                Console.WriteLine("\r\n DeleteFile: " + UserLocalFilePath + "\\DataBase\\File.txt" + "\r\n");
                File.Delete(UserLocalFilePath + "\\DataBase\\File.txt");
                #endregion Open/Delete test

            }
            catch(System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(ex.Message, "WriteFileError", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Hand);
            }
        }
    }
}
