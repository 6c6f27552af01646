using System.Collections.Generic;
using System.Data.SQLite;

namespace FTM.Data.NextDB.Converters
{
    /// <summary>
    /// Runs its steps in the order they were added, on one open tree file.
    /// </summary>
    public class CompoundFileConverter : FileConverter
    {
        private readonly List<FileConverter> _converters;

        public CompoundFileConverter(FileConverter[] converters)
        {
            _converters = new List<FileConverter>(converters);
        }

        public void AddConverter(FileConverter converter)
        {
            _converters.Add(converter);
        }

        protected internal override void Convert(SQLiteConnection connection)
        {
            foreach (var converter in _converters)
                converter.Convert(connection);
        }
    }
}
