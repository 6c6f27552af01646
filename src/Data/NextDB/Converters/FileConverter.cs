/*
 * Converts one tree file in place. Convert(file, action) opens the file through TreeFile and runs
 * REINDEX first when asked to fix. It stops if the integrity check fails, then runs the virtual
 * Convert(connection). Given a sync file, it then copies Citation, Relationship and Fact links
 * from the tree into that file. The base Convert(connection) is one version step: a transactional
 * UPDATE of FileInfo that must match exactly one row at Source. CompoundFileConverter chains steps
 * on the same connection, and CompactConverter replaces the step with VACUUM.
 */
using System.Data.SQLite;
using System.IO;
using FTM.Data.DB;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// Converts a tree file from Source to Target. A single step checks that the file stores its
    /// Source and stores its Target; what each version changed beyond that is not known here.
    /// </summary>
    public abstract class FileConverter
    {
        public enum ActionBeforeConvert
        {
            None,
            Fix
        }

        /// <summary>
        /// Leaves Source and Target null; a subclass that calls it sets both itself or overrides
        /// Convert(connection).
        /// </summary>
        protected FileConverter()
        {
        }

        /// <summary>
        /// The revision is always 0 here, so (20130101, 20130320) moves 20130101.000 to
        /// 20130320.000.
        /// </summary>
        protected FileConverter(int sourceVersion, int targetVersion)
        {
            Source = new FileDescriptor(sourceVersion, 0);
            Target = new FileDescriptor(targetVersion, 0);
        }

        public FileDescriptor Source { get; protected set; }
        public FileDescriptor Target { get; protected set; }

        /// <summary>
        /// A sync file whose Citation, Relationship and Fact links are set from the tree after the
        /// conversion.
        /// </summary>
        public string SyncFilename { get; set; }

        public void Convert(string file, ActionBeforeConvert action)
        {
            using (var tree = new TreeFile(file))
            {
                var connection = tree.Connection;
                // REINDEX runs before the check, so damaged indexes are rebuilt instead of
                // reported.
                if (action == ActionBeforeConvert.Fix)
                    Execute(connection, "REINDEX");
                using (var command = new SQLiteCommand("PRAGMA integrity_check", connection))
                {
                    if ((string)command.ExecuteScalar() != "ok")
                        throw new FileConverterIntegrityCheckFailedException();
                }

                Convert(connection);

                // Runs after the conversion, in the same open file. For each sync row the subquery
                // finds the tree row whose ID equals its FtmId. When no tree row matches, the
                // value is NULL, and the functions turn an id of 0 into NULL.
                if (!string.IsNullOrEmpty(SyncFilename))
                {
                    using (var command = new SQLiteCommand(
                        "ATTACH DATABASE @sync AS sync;" +
                        "UPDATE sync.Citation SET OwnerId = (SELECT SyncCitationOwnderIdFromFtmId(t.OwnerID) FROM main.Citation t WHERE t.ID = FtmId);" +
                        "UPDATE sync.Relationship SET PersonId = (SELECT SyncRelationshipPersonIdFromFtmId(t.PersonID) FROM main.Relationship t WHERE t.ID = FtmId)," +
                        " OwnerId = (SELECT SyncRelationshipOwnerIdFromFtmId(t.OwnerID) FROM main.Relationship t WHERE t.ID = FtmId);" +
                        "UPDATE sync.Fact SET OwnerId = (SELECT SyncFactOwnerIdFromFtmId(t.OwnerID) FROM main.Fact t WHERE t.ID = FtmId);" +
                        "DETACH DATABASE sync;", connection))
                    {
                        command.Parameters.AddWithValue("@sync", SyncFilename);
                        command.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>
        /// The step's own work on the open tree file, in a transaction.
        /// </summary>
        protected internal virtual void Convert(SQLiteConnection connection)
        {
            using (var transaction = connection.BeginTransaction())
            using (var command = new SQLiteCommand("UPDATE FileInfo SET FileVersion = @targetVersion, FileRevision = @targetRevision WHERE FileVersion = @sourceVersion AND FileRevision = @sourceRevision", connection, transaction))
            {
                command.Parameters.AddWithValue("@targetVersion", Target.FileVersion);
                command.Parameters.AddWithValue("@targetRevision", Target.FileRevision);
                command.Parameters.AddWithValue("@sourceVersion", Source.FileVersion);
                command.Parameters.AddWithValue("@sourceRevision", Source.FileRevision);
                // The WHERE clause guards the step. A file at any other version matches no row, so
                // nothing is committed and the transaction rolls back when disposed.
                if (command.ExecuteNonQuery() != 1)
                    throw new InvalidDataException($"The tree file does not store version {Source}");
                transaction.Commit();
            }
        }

        protected static void Execute(SQLiteConnection connection, string sql)
        {
            using (var command = new SQLiteCommand(sql, connection))
            {
                command.ExecuteNonQuery();
            }
        }
    }
}
