/*
 * Drives the converter executable under Mono, one process per call, on tree files built fresh for
 * each test. Each test gets a temporary folder, which the constructor creates and Dispose deletes.
 * Tree writes a minimal file holding only FileInfo plus any extra SQL, and Run starts the process
 * with that folder as its working directory. Query reads results from a copy with header byte 21
 * reset, so stock SQLite opens it. Tests check exit codes, printed output, stored versions, header
 * byte 21, and that input files left in place keep their exact bytes.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace FTM.Converter.Tests
{
    /// <summary>
    /// Runs convert64.exe under Mono, as its users do, on tree files that each test makes in its
    /// own folder. Files are named relative to that folder, since convert64 reads an argument that
    /// starts with '/' as an option.
    /// </summary>
    public class ConvertTests : IDisposable
    {
        private const string ProjectId = "6f1c2a55-1d3e-4b7a-9c1e-2f3a4b5c6d7e";
        /// <summary>
        /// A new Guid per instance keeps each test's files apart, since xUnit builds one instance
        /// per test.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "convert64-" + Guid.NewGuid());

        public ConvertTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        private (int Code, string Output) Run(params string[] args)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "convert64.exe");
            // Arguments are joined unquoted, so file names must have no spaces; GUID names and
            // fixed names like out.ftm fit.
            var info = new ProcessStartInfo("mono", $"\"{exe}\" {string.Join(" ", args)}")
            {
                WorkingDirectory = _dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
            using (var process = Process.Start(info))
            {
                // Reading all output before WaitForExit keeps a full pipe from blocking the child
                // process.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        private string Tree(int version, string sql = "")
        {
            var name = Guid.NewGuid() + ".ftm";
            // Every tree stores revision 0 and platform 1, and the extra SQL runs in the same
            // batch. Stock SQLite writes 0x40 at byte 21.
            Sql(name, "CREATE TABLE FileInfo(FileVersion INTEGER, FileRevision INTEGER, Platform INTEGER, ProjectID TEXT);" +
                      $"INSERT INTO FileInfo VALUES({version}, 0, 1, '{ProjectId}');" + sql);
            return name;
        }

        private string Full(string name) => Path.Combine(_dir, name);

        private void Sql(string name, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Full(name)))
            {
                connection.Open();
                new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reads a copy of the tree with header byte 21 set back to 0x40, which stock SQLite needs.
        /// </summary>
        private string Query(string name, string sql)
        {
            var copy = Full("copy");
            File.Copy(Full(name), copy, true);
            using (var fs = new FileStream(copy, FileMode.Open))
            {
                fs.Seek(21, SeekOrigin.Begin);
                fs.WriteByte(0x40);
            }
            using (var connection = new SQLiteConnection("Data Source=" + copy))
            {
                connection.Open();
                return Convert.ToString(new SQLiteCommand(sql, connection).ExecuteScalar());
            }
        }

        /// <summary>
        /// Concatenating integers drops the padding, so 20190708.000 reads as 20190708.0.
        /// </summary>
        private string Stored(string name) => Query(name, "SELECT FileVersion || '.' || FileRevision FROM FileInfo");

        private byte[] Bytes(string name) => File.ReadAllBytes(Full(name));

        [Fact]
        public void UpgradeInPlaceStoresTargetAndMarksHeader()
        {
            var tree = Tree(20130101);
            Assert.Equal(0, Run("/iv", "20130101.000", "/ov", "20190708.000", tree).Code);
            Assert.Equal("20190708.0", Stored(tree));
            // After an upgrade to 20190708 the byte stays 0x20 rather than going back to 0x40.
            Assert.Equal(0x20, Bytes(tree)[21]);
        }

        [Fact]
        public void DowngradeToOutputFileLeavesInputAsItWas()
        {
            var tree = Tree(20190708);
            var before = Bytes(tree);
            var output = "out.ftm";
            // With an output name, the input keeps every byte and the output holds the result; at
            // 20160317 its byte 21 is 0x40.
            Assert.Equal(0, Run("/iv", "20190708.000", "/ov", "20160317.000", tree, output).Code);
            Assert.Equal(before, Bytes(tree));
            Assert.Equal("20160317.0", Stored(output));
            Assert.Equal(0x40, Bytes(output)[21]);
        }

        [Fact]
        public void ValidateTellsWhetherAChainExists()
        {
            // File x does not exist, so /v answers from the versions alone. No step has 20150101
            // as a version, which gives 254 and the message.
            Assert.Equal(0, Run("/iv", "20190708.000", "/ov", "20130101.000", "/v", "x").Code);
            var (code, output) = Run("/iv", "20130101.000", "/ov", "20150101.000", "/v", "x");
            Assert.Equal(254, code);
            Assert.Contains("Unable to convert file", output);
        }

        [Fact]
        public void BrokenIndexFailsIntegrityCheckUnlessFixed()
        {
            // The index is built on a, then the schema text is rewritten to say b. Entries 1 and 2
            // no longer match values 9 and 8, so the integrity check fails (253). With /fix,
            // REINDEX rebuilds the index from the rewritten text.
            var tree = Tree(20130101, "CREATE TABLE t(a, b); CREATE INDEX i ON t(a); INSERT INTO t VALUES(1, 9), (2, 8);" +
                                      "PRAGMA writable_schema = ON; UPDATE sqlite_master SET sql = 'CREATE INDEX i ON t(b)' WHERE name = 'i';");
            Assert.Equal(253, Run("/iv", "20130101.000", "/ov", "20130320.000", tree).Code);
            Assert.Equal(0, Run("/fix", "/iv", "20130101.000", "/ov", "20130320.000", tree).Code);
            Assert.Equal("ok", Query(tree, "PRAGMA integrity_check"));
        }

        [Fact]
        public void CompactLeavesAConvertedFileReadable()
        {
            var tree = Tree(20130101);
            Run("/iv", "20130101.000", "/ov", "20190708.000", tree);
            Assert.Equal(0, Run("/compact", tree).Code);
            Assert.Equal(0, Run("/iv", "20190708.000", "/ov", "20190614.000", tree).Code);
            Assert.Equal("20190614.0", Stored(tree));
        }

        [Fact]
        public void SyncSetsLinksFromTreeWithZeroAsNull()
        {
            var tree = Tree(20130101, "CREATE TABLE Citation(ID, OwnerID); CREATE TABLE Relationship(ID, PersonID, OwnerID); CREATE TABLE Fact(ID, OwnerID);" +
                                      "INSERT INTO Citation VALUES(1, 5); INSERT INTO Relationship VALUES(1, 7, 0); INSERT INTO Fact VALUES(1, 0);");
            var sync = "sync.db";
            Sql(sync, "CREATE TABLE Citation(FtmId, OwnerId); CREATE TABLE Relationship(FtmId, PersonId, OwnerId); CREATE TABLE Fact(FtmId, OwnerId);" +
                      "INSERT INTO Citation VALUES(1, 1); INSERT INTO Relationship VALUES(1, 1, 1); INSERT INTO Fact VALUES(1, 1);");
            // The tree is passed twice, as input and output, followed by the sync file. Owner 5
            // and person 7 stay, while both owner ids of 0 become NULL. The sync rows start at 1,
            // so a NULL shows they were rewritten.
            Assert.Equal(0, Run("/iv", "20130101.000", "/ov", "20130320.000", tree, tree, sync).Code);
            // IFNULL is needed because concatenating a NULL makes the whole string NULL.
            Assert.Equal("5|7|NULL|NULL", Query(sync,
                "SELECT c.OwnerId || '|' || r.PersonId || '|' || IFNULL(r.OwnerId, 'NULL') || '|' || IFNULL(f.OwnerId, 'NULL') FROM Citation c, Relationship r, Fact f"));
        }

        [Fact]
        public void ReadOnlyFileAndWrongStoredVersionFail()
        {
            var readOnly = Tree(20130101);
            var bytes = Bytes(readOnly);
            // Write version 3 in header byte 18 makes SQLite open the file read-only, which is
            // expected to give 252.
            bytes[18] = 3;
            File.WriteAllBytes(Full(readOnly), bytes);
            Assert.Equal(252, Run("/iv", "20130101.000", "/ov", "20130320.000", readOnly).Code);
            // The file stores 20130101 but /iv claims 20130320, giving 255.
            Assert.Equal(255, Run("/iv", "20130320.000", "/ov", "20130328.000", Tree(20130101)).Code);
        }

        [Theory]
        [InlineData("/iv", "2013", "a.ftm")]
        [InlineData("a.ftm", "b.ftm", "c.db", "d")]
        public void BadCommandLinePrintsUsage(params string[] args)
        {
            var (code, output) = Run(args);
            Assert.Equal(255, code);
            Assert.StartsWith("Error: ", output);
            Assert.Contains("Usage: convert64", output);
        }

        [Fact]
        public void UpgradeFromVistaDbEraGoesThroughHelper()
        {
            // 20100101 is older than any version in StepConverters, so the route must go through
            // the helper the test names; in place it still ends with 0x20.
            var tree = Tree(20100101);
            Assert.Equal(0, Run("/iv", "20100101.000", "/ov", "20190708.000", tree).Code);
            Assert.Equal("20190708.0", Stored(tree));
            Assert.Equal(0x20, Bytes(tree)[21]);

            var original = Tree(20100101);
            var before = Bytes(original);
            Assert.Equal(0, Run("/iv", "20100101.000", "/ov", "20130101.000", original, "out.ftm").Code);
            Assert.Equal(before, Bytes(original));
            Assert.Equal("20130101.0", Stored("out.ftm"));
        }

        [Fact]
        public void DowngradeIntoVistaDbEraGoesThroughHelper()
        {
            var tree = Tree(20190708);
            Assert.Equal(0, Run("/iv", "20190708.000", "/ov", "20100101.000", tree).Code);
            Assert.Equal("20100101.0", Stored(tree));

            var original = Tree(20190708);
            // The input keeps its stored version when an output is given.
            Assert.Equal(0, Run("/iv", "20190708.000", "/ov", "20100101.000", original, "out.ftm").Code);
            Assert.Equal("20190708.0", Stored(original));
            Assert.Equal("20100101.0", Stored("out.ftm"));
        }

        [Fact]
        public void IdentityQueriesPrintWhatTheFileStores()
        {
            var tree = Tree(20130101);
            // The file is upgraded first so its byte 21 is 0x20; comparing bytes afterwards shows
            // the queries put it back.
            Run("/iv", "20130101.000", "/ov", "20190708.000", tree);
            var before = Bytes(tree);
            Assert.Equal((0, ProjectId), Trim(Run("/pid", tree)));
            Assert.Equal((0, "20190708.000 1"), Trim(Run("/fd", tree)));
            // /fi prints the padded descriptor and platform 1, then the project id.
            Assert.Equal((0, "20190708.000 1\n" + ProjectId), Trim(Run("/fi", tree)));
            Assert.Equal(before, Bytes(tree));
            // missing.ftm is never created in the folder, so the query must fail.
            Assert.NotEqual(0, Run("/fd", "missing.ftm").Code);
        }

        private static (int, string) Trim((int Code, string Output) result) => (result.Code, result.Output.Trim());
    }
}
