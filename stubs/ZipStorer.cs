// Stand-in for ZipStorer, a third-party single-file zip class, which is not here. Only the members
// the program calls, written over System.IO.Compression.ZipArchive. Zip comments are not stored.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public enum Compression : ushort
        {
            // The zip method id of deflate.
            Deflate = 8
        }

        public struct ZipFileEntry
        {
            public string FilenameInZip;
        }

        private ZipArchive _Archive;

        public ZipStorer()
        {
        }

        public static ZipStorer Create(string filename, string comment)
        {
            ZipStorer zip = new ZipStorer();
            zip._Archive = new ZipArchive(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite), ZipArchiveMode.Create);
            return zip;
        }

        public static ZipStorer Open(string filename, FileAccess access)
        {
            ZipStorer zip = new ZipStorer();
            ZipArchiveMode mode = access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update;
            FileAccess fileAccess = mode == ZipArchiveMode.Read ? FileAccess.Read : FileAccess.ReadWrite;
            zip._Archive = new ZipArchive(new FileStream(filename, FileMode.Open, fileAccess), mode);
            return zip;
        }

        /// <summary>
        /// Adds the file at pathname as filenameInZip, keeping its modification time. Every entry
        /// is deflated, the only method the program asks for.
        /// </summary>
        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            ZipArchiveEntry entry = _Archive.CreateEntry(filenameInZip, CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(pathname);
            using (FileStream source = new FileStream(pathname, FileMode.Open, FileAccess.Read))
            using (Stream target = entry.Open())
                source.CopyTo(target);
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            List<ZipFileEntry> entries = new List<ZipFileEntry>();
            foreach (ZipArchiveEntry e in _Archive.Entries)
                entries.Add(new ZipFileEntry { FilenameInZip = e.FullName });
            return entries;
        }

        /// <summary>
        /// Writes the entry to filename, creating its folder and overwriting an existing file. A
        /// folder entry (name ending in '/') only creates the folder. Returns false if the archive
        /// has no such entry.
        /// </summary>
        public bool ExtractFile(ZipFileEntry zfe, string filename)
        {
            ZipArchiveEntry entry = _Archive.GetEntry(zfe.FilenameInZip);
            if (entry == null)
                return false;

            if (zfe.FilenameInZip.EndsWith("/"))
            {
                Directory.CreateDirectory(filename);
                return true;
            }

            string dir = Path.GetDirectoryName(filename);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            using (Stream source = entry.Open())
            using (FileStream target = new FileStream(filename, FileMode.Create, FileAccess.Write))
                source.CopyTo(target);
            File.SetLastWriteTime(filename, entry.LastWriteTime.DateTime);
            return true;
        }

        /// <summary>
        /// Writes the central directory of a created archive and releases the file.
        /// </summary>
        public void Close()
        {
            _Archive.Dispose();
        }
    }
}
