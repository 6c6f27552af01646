using System.Globalization;
using System.Text.RegularExpressions;

namespace FTM.Data.NextDB
{
    /// <summary>
    /// The version of a tree file's layout, written as XXXXXXXX.XXX (version.revision). Two
    /// descriptors with the same version and revision are equal, so each version is one vertex of
    /// the graph; the platform that wrote a file makes no other version.
    /// </summary>
    public class FileDescriptor
    {
        public static readonly FileDescriptor IllegalVersion = new FileDescriptor(0, 0);

        public FileDescriptor(int fileVersion, int fileRevision)
        {
            FileVersion = fileVersion;
            FileRevision = fileRevision;
        }

        public int FileVersion { get; }
        public int FileRevision { get; }
        public int Platform { get; set; }

        public static bool TryParse(string s, out FileDescriptor fd)
        {
            var match = Regex.Match(s ?? string.Empty, @"^(\d{8})\.(\d{3})$");
            fd = match.Success
                ? new FileDescriptor(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture))
                : null;
            return match.Success;
        }

        public override string ToString() => FileVersion.ToString("D8", CultureInfo.InvariantCulture) + "." + FileRevision.ToString("D3", CultureInfo.InvariantCulture);

        public override bool Equals(object obj) => obj is FileDescriptor other && other.FileVersion == FileVersion && other.FileRevision == FileRevision;

        public override int GetHashCode() => FileVersion * 1000 + FileRevision;
    }
}
