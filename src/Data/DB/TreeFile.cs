using System;
using System.Data.SQLite;
using System.IO;

namespace FTM.Data.DB
{
    /// <summary>
    /// The one place that opens tree files. Stock SQLite refuses a file whose header byte 21 is
    /// not 0x40, and the converter writes 0x20 there for newer versions, so 0x40 stands there
    /// while the file is open and the byte that was found is written back when it closes.
    /// </summary>
    public sealed class TreeFile : IDisposable
    {
        private const int HeaderOffset = 21;
        private const int SqliteHeaderByte = 0x40;

        private readonly string _path;
        private readonly int _foundHeaderByte;

        public TreeFile(string path)
        {
            _path = path;
            _foundHeaderByte = SwapHeaderByte(SqliteHeaderByte);
            Connection = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = path, FailIfMissing = true }.ToString());
            Connection.Open();
        }

        public SQLiteConnection Connection { get; }

        public void Dispose()
        {
            Connection.Dispose();
            if (_foundHeaderByte >= 0)
                SwapHeaderByte(_foundHeaderByte);
        }

        /// <summary>
        /// Writes the byte unless it is already there, and returns the byte that was found, or -1
        /// for a file too short to have a header.
        /// </summary>
        private int SwapHeaderByte(int value)
        {
            int found;
            using (var fs = File.OpenRead(_path))
            {
                fs.Seek(HeaderOffset, SeekOrigin.Begin);
                found = fs.ReadByte();
            }
            if (found >= 0 && found != value)
            {
                using (var fs = new FileStream(_path, FileMode.Open, FileAccess.Write))
                {
                    fs.Seek(HeaderOffset, SeekOrigin.Begin);
                    fs.WriteByte((byte)value);
                }
            }
            return found;
        }
    }
}
