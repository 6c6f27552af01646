using System;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// SQLite's integrity check found the tree file damaged before its conversion.
    /// </summary>
    public class FileConverterIntegrityCheckFailedException : Exception
    {
    }
}
