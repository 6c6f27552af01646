/*
 * Reads a tree file's project id, and its version, revision and platform, from the first row of
 * FileInfo. Each call opens the file through TreeFile, so header byte 21 is set for SQLite only
 * while the query runs and is put back when the file closes.
 */
using System;
using System.Data.SQLite;
using FTM.Data.NextDB;

namespace FTM.Data.DB
{
    /// <summary>
    /// Reads a tree file's identity from its one-row FileInfo table.
    /// </summary>
    public class DbProviderFactory
    {
        public static DbProviderFactory Default { get; } = new DbProviderFactory();

        public Guid GetProjectID(string file)
        {
            using (var tree = new TreeFile(file))
            using (var command = new SQLiteCommand("SELECT ProjectID FROM FileInfo", tree.Connection))
            {
                // An empty FileInfo makes ExecuteScalar return null, and Guid.Parse then throws.
                return Guid.Parse((string)command.ExecuteScalar());
            }
        }

        public FileDescriptor GetFileDescriptor(string file)
        {
            using (var tree = new TreeFile(file))
            using (var command = new SQLiteCommand("SELECT FileVersion, FileRevision, Platform FROM FileInfo", tree.Connection))
            using (var reader = command.ExecuteReader())
            {
                if (!reader.Read())
                    throw new InvalidOperationException("The tree file stores no FileDescriptor");
                return new FileDescriptor(reader.GetInt32(0), reader.GetInt32(1)) { Platform = reader.GetInt32(2) };
            }
        }
    }
}
