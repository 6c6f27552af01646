/*
 * Converts a database file between format versions from the command line, either in this process
 * or by launching convert_32bit.exe for the steps that need 32-bit libraries. Main parses the
 * arguments into static fields, then picks a route from the input and output versions. Versions at
 * or below the VistaDB threshold go through the 32-bit helper. SQLite versions go through a chain
 * of converters, found as a shortest path in a graph that the static constructor builds once.
 * Mixed routes run both halves in turn and rewrite the static version and file fields between
 * them, so each step reads the state the previous one left. The chosen step's ReturnCode value
 * becomes the exit code.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using FTM.Data.DB;
using FTM.Data.DB.SQLite;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;
using FTM.Converter.Properties;
using QuikGraph;
using QuikGraph.Algorithms;
using System.Security.AccessControl;

namespace FTM.Converter
{
    static class Program
    {
        /// <summary>
        /// Headers for databases after this version are correct.  Should be set to
        /// 1 order of magnitude greater than newest revision.
        /// </summary>
        private const int CORRECT_HEADER_TRESHOLD = 20160500;
        private const int WRITE_TO_READONLY_DATABASE_ERROR = (int)SQLiteErrorCode.ReadOnly;
        private const int DISK_FULL_ERROR = (int)SQLiteErrorCode.Full;

        /// <summary>
        /// Directed graph whose vertices are file versions and whose edges each carry the converter
        /// for one step; GetConverter searches it to chain steps together.
        /// </summary>
        private static readonly AdjacencyGraph<FileDescriptor, TaggedEdge<FileDescriptor, FileConverter>> ConversionGraph;
        /// <summary>
        /// VistaDbOperationRequested treats any version at or below this one as needing the 32-bit
        /// helper.
        /// </summary>
        private static readonly FileDescriptor VistaDbThresholdVersion;
        /// <summary>
        /// Boundary where the 32-bit and 64-bit halves meet: mixed conversions pass through it, and
        /// RunConvert32bit clamps its versions to at most this value.
        /// </summary>
        private static readonly FileDescriptor SqliteStartingVersion;

        /// <summary>
        /// The input, output and sync file paths are the first three positional arguments, in that
        /// order.
        /// </summary>
        private static string _inFile;
        private static string _outFile;
        private static string _syncFile;
        /// <summary>
        /// Both versions start as FileDescriptor.IllegalVersion and are replaced only by /iv and
        /// /ov.
        /// </summary>
        private static FileDescriptor _inVersion;
        private static FileDescriptor _outVersion;
        private static bool _validateOnly;
        private static bool _fileDescriptorRequested;
        private static bool _fileInfoRequested;
        private static bool _fileProjectIDRequested;
        private static bool _fixBeforeConvert;
        private static bool _compactConverter;

        /// <summary>
        /// True for any of /pid, /fd or /fi; Main sends these requests straight to the 32-bit
        /// helper.
        /// </summary>
        private static bool PidOrDescriptorRequested => _fileProjectIDRequested || _fileDescriptorRequested || _fileInfoRequested;

        /// <summary>
        /// Lifted comparisons on a null descriptor evaluate false, so a missing version never
        /// counts as VistaDB by itself.
        /// </summary>
        private static bool VistaDbOperationRequested => !PidOrDescriptorRequested &&
                                                         (_inVersion?.FileVersion <= VistaDbThresholdVersion.FileVersion ||
                                                          _outVersion?.FileVersion <= VistaDbThresholdVersion.FileVersion);

        /// <summary>
        /// False when either version is null or both are equal, which sends such calls down the
        /// non-forward branches of Main.
        /// </summary>
        private static bool IsForwardConversion => _inVersion?.FileVersion < _outVersion?.FileVersion;

        /// <summary>
        /// Each converter becomes one directed edge, so a downgrade path exists only where a
        /// converter for that direction is listed.
        /// </summary>
        static readonly List<FileConverter> Converters = new List<FileConverter>
        {
            new FileConverter20130101To20130320(),
            new FileConverter20130320To20130328(),
            new FileConverter20130328To20130717(),
            new FileConverter20130429To20130717(),
            new FileConverter20130717To20140204(),
            new FileConverter20140204To20160222(),
            new FileConverter20160222To20160317(),
            new FileConverter20160317To20160500(),
            new FileConverter20160500To20160921(),
            new FileConverter20160921To20170413(),
            new FileConverter20170413To20170505(),
            new FileConverter20170505To20170913(),
            new FileConverter20170913To20180117(),
            new FileConverter20180117To20180213(),
            new FileConverter20180213To20190522(),
            new FileConverter20190522To20190614(),
            new FileConverter20170913To20190614(),
            new FileConverter20190614To20190708(),
            new FileConverter20160500To20160317(),
            new FileConverter20160317To20160222(),
            new FileConverter20160222To20140204(),
            new FileConverter20140204To20130717(),
            new FileConverter20130717To20130328(),
            new FileConverter20130328To20130320(),
            new FileConverter20130320To20130101(),
            new FileConverter20160921To20160500(),
            new FileConverter20170413To20160921(),
            new FileConverter20170505To20170413(),
            new FileConverter20170913To20170505(),
            new FileConverter20180117To20170913(),
            new FileConverter20180213To20180117(),
            new FileConverter20190522To20180213(),
            new FileConverter20190614To20190522(),
            new FileConverter20190614To20170913(),
            new FileConverter20190708To20190614()
        };

        static Program()
        {
            VistaDbThresholdVersion = new FileDescriptor(20110721, 1);
            SqliteStartingVersion = new FileDescriptor(20130101, 0);
            _inVersion = FileDescriptor.IllegalVersion;
            _outVersion = FileDescriptor.IllegalVersion;

            // The false argument makes the graph disallow parallel edges between one pair of
            // versions.
            ConversionGraph = new AdjacencyGraph<FileDescriptor, TaggedEdge<FileDescriptor, FileConverter>>(false);
            // Adds each version once as a vertex. Edges hold their converter's own descriptors, so
            // this relies on FileDescriptor equality rather than reference identity.
            var vertices = new Dictionary<FileDescriptor, FileDescriptor>();
            foreach (var c in Converters)
            {
                var v_source = c.Source;
                var v_target = c.Target;

                if (!vertices.ContainsKey(v_source))
                {
                    vertices.Add(v_source, v_source);
                    ConversionGraph.AddVertex(v_source);
                }

                if (!vertices.ContainsKey(v_target))
                {
                    vertices.Add(v_target, v_target);
                    ConversionGraph.AddVertex(v_target);
                }

                ConversionGraph.AddEdge(new TaggedEdge<FileDescriptor, FileConverter>(v_source, v_target, c));
            }
        }

        /// <summary>
        /// Routes the request by mode and versions. Example: input at the VistaDB threshold and
        /// output above the SQLite start is a forward job that requests VistaDB work. It is not
        /// vistaDbToSqlite, because the input is not below the threshold. So the 32-bit helper
        /// brings the file to the SQLite start, and RunConvert64bit finishes from there.
        /// </summary>
        static int Main(string[] args)
        {
            ParseCmdLine(args);

            // Compaction runs in this process and skips all the version routing below.
            if (_compactConverter)
            {
                // Known special case, 64bit
                return RunConvert64bit();
            }

            // VistaDB input with a target no later than the SQLite start, which the 32-bit helper
            // completes on its own.
            var vistaDbToSqlite = _inVersion?.FileVersion < VistaDbThresholdVersion.FileVersion &&
                                  _outVersion?.FileVersion <= SqliteStartingVersion.FileVersion;
            // Both ends are SQLite versions, so only in-process converters are needed.
            var sqliteToSqlite = _inVersion?.FileVersion >= SqliteStartingVersion.FileVersion &&
                                 _outVersion?.FileVersion >= SqliteStartingVersion.FileVersion;

            // If we are requesting the PID or FileDescriptor from a VistaDB file, assume the client will already have
            // upgraded the VistaDB file.  Run convert_32bit.exe with the destination version.
            if (PidOrDescriptorRequested)
            {
                return RunConvert32bit();
            }

            if (IsForwardConversion)
            {
                if (VistaDbOperationRequested)
                {
                    // Before shuttling the file off to 64bit land, we need to upgrade it with
                    // 32bit VistaDB DLLs. A distinct output file is first made a copy of the input,
                    // and only the copy is upgraded.
                    if (!_validateOnly && !string.IsNullOrEmpty(_outFile) && !_outFile.Equals(_inFile))
                    {
                        try
                        {
                            // A failed copy returns Error before the helper is ever started.
                            File.Copy(_inFile, _outFile, true);
                        }
                        catch (Exception e)
                        {
                            Trace.Fail("Conversion failed", e.ToString());
                            return (int)ReturnCode.Error;
                        }
                        // From here both halves work on the copy, leaving the original input
                        // untouched.
                        _inFile = _outFile;
                    }
                    var status = RunConvert32bit();
                    // A failed helper or a finished VistaDB-to-SQLite job ends here; otherwise the
                    // file now sits at the SQLite start for the remaining steps.
                    if (status != 0 || vistaDbToSqlite)
                        return status;
                    // After a 32bit conversion from VistaDB to Sqlite, we may need to convert
                    // the rest with 64bit
                    _inVersion = SqliteStartingVersion;
                }
                return RunConvert64bit();
            }

            if (sqliteToSqlite)
            {
                // Some SQLite integrity operation
                return RunConvert64bit();
            }

            // Backwards conversion to deal with VistaDB files.
            if (VistaDbOperationRequested)
            {
                var savedOutVersion = _outVersion;
                _outVersion = SqliteStartingVersion;
                // go from XXXXXX.XXX -> 201301010000
                var status = RunConvert64bit();
                if (status != 0)
                    return status;
                // go from 201301010000 -> XXXXXX.XXX (with 32bit DLLs), on the file the 64bit step wrote
                _inFile = _outFile;
                // _outVersion still holds the SQLite start here, which becomes the input version
                // of the 32-bit step.
                _inVersion = _outVersion;
                _outVersion = savedOutVersion;
            }
            return RunConvert32bit();
        }

        /// <summary>
        /// Runs the converter chain from _inVersion to _outVersion in this process on _outFile,
        /// copying the input there first when a distinct output is named, then writes the header
        /// byte. An integrity failure, a SQLite error (through MapErrorCode) and any other
        /// exception each end in a return code instead of propagating.
        /// </summary>
        private static int RunConvert64bit()
        {
            // Register Sync functions
            SQLiteFunction.RegisterFunction(typeof(SyncCitationOwnderIdFromFtmId));
            SQLiteFunction.RegisterFunction(typeof(SyncRelationshipPersonIdFromFtmId));
            SQLiteFunction.RegisterFunction(typeof(SyncRelationshipOwnerIdFromFtmId));
            SQLiteFunction.RegisterFunction(typeof(SyncFactOwnerIdFromFtmId));

            try
            {
                var converter = GetConverter(_inVersion, _outVersion);
                // Compaction falls back to CompactConverter only when the graph yields no path
                // between the two versions.
                if (converter == null && _compactConverter)
                {
                    converter = new CompactConverter();
                }

                if (converter == null)
                {
                    Trace.WriteLine(Resources.ErrorNoConversion);
                    Console.WriteLine(Resources.ErrorNoConversion);
                    return (int)ReturnCode.NoConverter;
                }

                // In validate-only mode nothing is copied or converted; finding a converter is
                // enough to return Success.
                if (!_validateOnly)
                {
                    // No output path, or the same path, means converting in place; _outFile is
                    // then set to the input so later steps and Main use it.
                    if (string.IsNullOrEmpty(_outFile) || _outFile.Equals(_inFile))
                    {
                        _outFile = _inFile;
                    }
                    else
                    {
                        // Overwrites any existing output file; the converter then works only on
                        // this copy.
                        File.Copy(_inFile, _outFile, true);
                    }

                    if (!string.IsNullOrEmpty(_syncFile))
                    {
                        converter.SyncFilename = _syncFile;
                    }

                    var stopWatch = Stopwatch.StartNew();

                    Trace.WriteLine(string.Format("Conversion starting at {3} for file '{0}' from version {1} to version {2}", Path.GetFileName(_inFile), _inVersion, _outVersion, DateTime.Now));
                    // Fix asks the converter to act on the file before converting; it is set only
                    // by /fix.
                    var action = _fixBeforeConvert ? FileConverter.ActionBeforeConvert.Fix : FileConverter.ActionBeforeConvert.None;
                    converter.Convert(_outFile, action);
                    Trace.WriteLine(string.Format("Conversion complete for file '{0}'", Path.GetFileName(_inFile)));

                    stopWatch.Stop();
                    
                    Trace.WriteLine(string.Format("Conversion took {0:c} seconds", stopWatch.Elapsed));
                }

                // The header byte is written only after a real conversion, never for compaction or
                // validation.
                if (!_compactConverter && !_validateOnly)
                {
                    CorrectDbHeader();
                }
                return (int)ReturnCode.Success;
            }
            catch (FileConverterIntegrityCheckFailedException)
            {
                Trace.Fail("Integrity check failed");
                return (int)ReturnCode.IntegrityCheckFailed;
            }
            catch (SQLiteException e)
            {
                Trace.Fail("Conversion failed", e.ToString());
                return MapErrorCode(e.ErrorCode);
            }
            catch (Exception e)
            {
                Trace.Fail("Conversion failed", e.ToString());
                return (int)ReturnCode.Error;
            }
        }

        /// <summary>
        /// Runs convert_32bit.exe with arguments built from the current fields and waits for it to
        /// exit. Versions past the SQLite start are clamped to it, so the helper never receives a
        /// version beyond that boundary. Example: a forward job from the VistaDB threshold to a
        /// later SQLite version passes the threshold as /iv and the SQLite start as /ov.
        /// </summary>
        private static int RunConvert32bit()
        {
            string strConverterParam;

            var outVersion = SqliteStartingVersion;

            // IllegalVersion is excluded, so an unset version also falls back to the SQLite start.
            if (_outVersion != FileDescriptor.IllegalVersion && _outVersion.FileVersion <= SqliteStartingVersion.FileVersion)
                outVersion = _outVersion;

            var inVersion = SqliteStartingVersion;
            if (_inVersion != FileDescriptor.IllegalVersion && _inVersion.FileVersion <= SqliteStartingVersion.FileVersion)
                inVersion = _inVersion;

            if (PidOrDescriptorRequested)
            {
                // Only one request is passed on: /pid takes precedence over /fi, then /fd.
                strConverterParam = (_fileProjectIDRequested ? "/pid" : _fileInfoRequested ? "/fi" : "/fd") + " " + QuoteArgument(_inFile);
            }
            else if (!string.IsNullOrEmpty(_syncFile))
            {
                // Sync jobs pass the input path twice, as source and destination, followed by the
                // sync file.
                strConverterParam = $"/iv {inVersion} /ov {outVersion} {QuoteArgument(_inFile)} {QuoteArgument(_inFile)} {QuoteArgument(_syncFile)}";
            }
            else if (_compactConverter)
            {
                strConverterParam = "/compact " + QuoteArgument(_inFile);
            }
            else
            {
                // Validation passes /v in place of the file path.
                strConverterParam = $"/iv {inVersion} /ov {outVersion} {(_validateOnly ? "/v" : QuoteArgument(_inFile))}";
            }

            // /fix, when requested, goes before every other argument.
            var strParam = _fixBeforeConvert ? "/fix " + strConverterParam : strConverterParam;

            // The helper is looked up beside this executable and runs hidden, without a shell.
            var processStartInfo = new ProcessStartInfo(Path.Combine(Application.StartupPath, "convert_32bit.exe"), strParam)
            {
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                CreateNoWindow = true
            };
            var proc = Process.Start(processStartInfo);
            proc.WaitForExit();

            // If we were dealing with actual FTM code, immediately return the result. Otherwise we are dealing with
            // Vista code and we need to check the result for correct behavior for the 64bit processing step that is
            // forthcoming.
            if (PidOrDescriptorRequested || (_outVersion?.FileVersion ?? 0) < SqliteStartingVersion.FileVersion)
            {
                return proc.ExitCode;
            }

            // Main's forward path stops on any nonzero code returned from here and continues to
            // the 64-bit step only on Success.
            switch (proc.ExitCode)
            {
                case (int)ReturnCode.Success:
                case (int)ReturnCode.NoConverter:
                case (int)ReturnCode.IntegrityCheckFailed:
                case (int)ReturnCode.Error:
                case (int)ReturnCode.SecurityException:
                case (int)ReturnCode.DiscFull:
                    return proc.ExitCode;
            }

            // Any exit code outside ReturnCode ends in an exception rather than a status.
            throw new Exception("Unknown error " + proc.ExitCode + " converting file");
        }

        /// <summary>
        /// Wraps a value in double quotes and escapes embedded quotes with a backslash; null
        /// becomes an empty quoted argument. Example: a"b becomes "a\"b".
        /// </summary>
        private static string QuoteArgument(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Turns a SQLiteException error code into an exit code: read-only database gives
        /// SecurityException (-4), disk full gives DiscFull (-5), and anything else gives Error
        /// (-1).
        /// </summary>
        private static int MapErrorCode(int errorCode)
        {
            switch (errorCode)
            {
                case WRITE_TO_READONLY_DATABASE_ERROR:
                    return (int)ReturnCode.SecurityException;
                case DISK_FULL_ERROR:
                    return (int)ReturnCode.DiscFull;
                default:
                    return (int)ReturnCode.Error;
            }
        }

        /// <summary>
        /// Chooses one of two header byte values from the target version. Example: a target of
        /// 20160500 or later takes the 0x20 branch, and an earlier target takes the 0x40 branch.
        /// </summary>
        private static void CorrectDbHeader()
        {
            if(_outVersion.FileVersion >= CORRECT_HEADER_TRESHOLD)
            {
                WriteByte(0x20);
            }
            else
            {
                //Header for databases at this version is incorrect
                WriteByte(0x40);
            }
        }

        /// <summary>
        /// Overwrites the single byte at offset 21 of _outFile, opening the file for writing only
        /// and without sharing. Any failure is swallowed, so the header step never changes the
        /// conversion's result.
        /// </summary>
        private static void WriteByte(byte val)
        {
            //Offset for header is 21
            try
            {
                using (var fs = new FileStream(_outFile, FileMode.Open, FileSystemRights.WriteData, FileShare.None, 22, FileOptions.SequentialScan))
                {
                    fs.Seek(21, SeekOrigin.Begin);
                    fs.WriteByte(val);
                    fs.Close();
                }
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Fills the static fields from the arguments in one pass. Options start with / or - and
        /// are matched case-insensitively; /iv and /ov take the next argument as a version. Other
        /// arguments fill the input, output and sync file in that order, and a fourth one ends the
        /// process with usage text. Options that match none of these are passed over.
        /// </summary>
        private static void ParseCmdLine(IReadOnlyList<string> args)
        {
            for(var i = 0; i < args.Count; i++)
            {
                if (args[i][0] == '/' || args[i][0] == '-')
                {
                    var param = args[i].Substring(1).ToLower();
                    if (param == "ov") _outVersion = ParseVersion(args[++i]);
                    if (param == "iv") _inVersion = ParseVersion(args[++i]);
                    if (param == "v")
                    {
                        i++;
                        _validateOnly = true;
                    }
                    if (param == "compact") _compactConverter = true;
                    if (param == "fix") _fixBeforeConvert = true;
                    if (param == "fd")
                    {
                        _fileDescriptorRequested = true;
                        // Each descriptor, info or project ID request deletes the existing
                        // convert.log.
                        ClearTraceLog();
                    }
                    if (param == "fi")
                    {
                        _fileInfoRequested = true;
                        ClearTraceLog();
                    }
                    if (param == "pid")
                    {
                        _fileProjectIDRequested = true;
                        ClearTraceLog();
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(_inFile))
                    {
                        _inFile = args[i];
                    }
                    else if (string.IsNullOrEmpty(_outFile))
                    {
                        _outFile = args[i];
                    }
                    else if (string.IsNullOrEmpty(_syncFile))
                    {
                        _syncFile = args[i];
                    }
                    else
                    {
                        Trace.TraceInformation("Error Parsing command line: {0}", string.Join(" ", args));
                        EmitUsage(string.Format(Resources.ErrorUnrecognizedInput, args[i]));
                    }
                }
            }
            Trace.TraceInformation("Parsed command line: {0}", string.Join(" ", args));
        }

        /// <summary>
        /// EmitUsage ends the process, so a version string that fails to parse never returns to the
        /// caller.
        /// </summary>
        private static FileDescriptor ParseVersion(string s)
        {
            FileDescriptor fd;
            if (FileDescriptor.TryParse(s, out fd))
            {
                return fd;
            }
            EmitUsage(string.Format(Resources.ErrorVersionFormat, s));
            return null;
        }

        /// <summary>
        /// Logs and prints the error and the usage text, then exits the process with Error (-1);
        /// the caller does not resume.
        /// </summary>
        private static void EmitUsage(string errorMsg)
        {
            Trace.TraceError(Resources.ErrorMsg, errorMsg);
            Console.WriteLine(Resources.ErrorMsg, errorMsg);
            Console.WriteLine(Resources.Usage);
            Environment.Exit((int)ReturnCode.Error);
        }

        /// <summary>
        /// Finds the route with the fewest converter steps from source to target, since every edge
        /// costs 1, and chains those steps in path order into one CompoundFileConverter. Example:
        /// with converters A to B, B to C and A to C, the direct A to C edge wins. Returns null
        /// when no path exists or the search throws.
        /// </summary>
        public static FileConverter GetConverter(FileDescriptor source, FileDescriptor target)
        {
            FileConverter result = null;

            try
            {
                // Create a dijkistra function with a static cost function of 1 for each edge, and try to find the
                // shortest distance between a source and a target.
                var compoundConverter = new CompoundFileConverter(Array.Empty<FileConverter>());
                IEnumerable<TaggedEdge<FileDescriptor, FileConverter>> path;
                // The returned delegate yields the edges in path order from source to target.
                if (ConversionGraph.ShortestPathsDijkstra(e => 1, source)(target, out path))
                {
                    foreach (var fc in path)
                    {
                        compoundConverter.AddConverter(fc.Tag);
                    }
                    result = compoundConverter;
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Deletes convert.log beside the running assembly; any failure is ignored.
        /// </summary>
        private static void ClearTraceLog()
        {
            try
            {
                var filepath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "convert.log");
                if (File.Exists(filepath))
                {
                    File.Delete(filepath);
                }
            }
            catch
            {
                // ignored
            }
        }

        private static void GetDdaProjectID(string filename)
        {
            var id = DbProviderFactory.Default.GetProjectID(filename);
            try
            {
                using (var stream = MemoryMappedFile.OpenExisting("ftmconvert"))
                {
                    using (var acc = stream.CreateViewStream(0, 0))
                    {
                        var w = new BinaryWriter(acc);
                        w.Write(id.ToString());
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Trace.TraceError("Memory-mapped file does not exist. Run from FTM");
                Console.WriteLine(@"Memory-mapped file does not exist. Run from FTM");
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                throw;
            }
        }

        private static void GetDdaFileDescriptor(string filename)
        {
            var fileDescriptor = DbProviderFactory.Default.GetFileDescriptor(filename);
            try
            {
                using (var stream = MemoryMappedFile.OpenExisting("ftmconvert"))
                {
                    using (var acc = stream.CreateViewStream(0, 0))
                    {
                        var w = new BinaryWriter(acc);
                        w.Write(fileDescriptor.FileVersion);
                        w.Write(fileDescriptor.FileRevision);
                        w.Write(fileDescriptor.Platform);
                    }
                }
            }
            catch (FileNotFoundException)
            {
                Trace.TraceError("Memory-mapped file does not exist. Run from FTM");
                Console.WriteLine(@"Memory-mapped file does not exist. Run from FTM");
                throw;
            }
            catch (Exception ex)
            {
                Trace.TraceError(ex.Message);
                throw;
            }
        }
    }
}
