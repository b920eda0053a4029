// Stand-in for the maker's auto-update library and its update server, which are not here. Only the
// members the program calls. There is no server to ask, so an update run ends at once, finding no
// update (the result the program logs as SKIP).
using System.Collections.Generic;
using System.IO;

namespace MetaSystemAutoupdater
{
    public static class ConstFile
    {
        public enum ExitResult
        {
            SUCCESS
        }

        public enum ErrorCode
        {
            NONE,
            NONE_IS_RECENT
        }
    }

    /// <summary>
    /// One file of an update: its name, its version and the folder it is stored in.
    /// </summary>
    public class DownloadFileInfo
    {
        public readonly string Name;
        public readonly string LastVer;
        public readonly string StoringPath;

        // The program passes "" as the first argument and 0 as the size and reads neither back.
        public DownloadFileInfo(string source, string name, string lastVer, long size, string storingPath)
        {
            Name = name;
            LastVer = lastVer;
            StoringPath = storingPath;
        }

        /// <summary>
        /// The full path of the stored file.
        /// </summary>
        public string FilePath
        {
            get { return Path.Combine(StoringPath, Name); }
        }
    }

    public class AutoUpdater
    {
        public class UpdaterCFG
        {
            public bool HiddenMode;
            public bool RollBackEnabled;
            public string ConfigPath;
            public string StoringPath;
            public string Password;
            public string User;
            public string LoginUrl;

            // Nothing to load: the stand-in has no configuration of its own.
            public void Init()
            {
            }
        }

        // The settings are not needed: there is no server to log in to.
        public AutoUpdater(UpdaterCFG cfg)
        {
        }

        // Never true: nothing is ever downloaded.
        public bool RestartApplication
        {
            get { return false; }
        }

        // Nothing to restart: RestartApplication is never true, so the program does not call this.
        public void Restart()
        {
        }

        // No server to contact: the run is over as soon as it starts.
        public void Update()
        {
        }

        public bool IsUpdateEnd()
        {
            return true;
        }

        public ConstFile.ExitResult ExitState()
        {
            return ConstFile.ExitResult.SUCCESS;
        }

        public ConstFile.ErrorCode ExitMessage()
        {
            return ConstFile.ErrorCode.NONE_IS_RECENT;
        }

        public List<DownloadFileInfo> ExitModifiedFiles()
        {
            return new List<DownloadFileInfo>();
        }
    }
}
