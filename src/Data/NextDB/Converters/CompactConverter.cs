using System.Data.SQLite;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// Compacts the tree file and leaves its version as it is.
    /// </summary>
    public class CompactConverter : FileConverter
    {
        protected internal override void Convert(SQLiteConnection connection)
        {
            Execute(connection, "VACUUM");
        }
    }
}
