using System;
using System.Diagnostics;
using System.IO;

namespace FTM.Converter
{
    /// <summary>
    /// Writes the trace log beside the executable, where ClearTraceLog deletes it, whatever the
    /// current folder is.
    /// </summary>
    public class ConvertLogTraceListener : TextWriterTraceListener
    {
        public ConvertLogTraceListener(string fileName)
            : base(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName))
        {
        }
    }
}
