// Stand-in for convert_32bit.exe, the product's 32-bit helper built on the VistaDB engine, which
// no registry serves and which is not rebuilt here. It takes the command lines that convert64's
// RunConvert32bit builds and stands a VistaDB-era file in with a tree file of convert64's own
// layout, read and written through convert64's own code. A step only checks that the file stores
// /iv and stores /ov; nothing of VistaDB is converted.
using System;
using FTM.Converter;
using FTM.Data.DB;
using FTM.Data.NextDB;
using FTM.Data.NextDB.Converters;

namespace FTM.Converter32
{
    static class Program
    {
        static int Main(string[] args)
        {
            FileDescriptor inVersion = null, outVersion = null;
            string query = null, file = null, syncFile = null;
            bool fix = false, validateOnly = false;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "/fix": fix = true; break;
                    case "/v": validateOnly = true; break;
                    case "/iv": FileDescriptor.TryParse(args[++i], out inVersion); break;
                    case "/ov": FileDescriptor.TryParse(args[++i], out outVersion); break;
                    case "/pid":
                    case "/fi":
                    case "/fd": query = args[i]; break;
                    default:
                        if (file == null) file = args[i];
                        else syncFile = args[i];
                        break;
                }
            }

            try
            {
                if (query != null)
                {
                    if (query != "/pid")
                    {
                        var fd = DbProviderFactory.Default.GetFileDescriptor(file);
                        Console.WriteLine("{0} {1}", fd, fd.Platform);
                    }
                    if (query != "/fd")
                        Console.WriteLine(DbProviderFactory.Default.GetProjectID(file));
                    return (int)ReturnCode.Success;
                }
                if (validateOnly)
                    return (int)ReturnCode.Success;
                if (inVersion == null || outVersion == null || !inVersion.Equals(DbProviderFactory.Default.GetFileDescriptor(file)))
                    return (int)ReturnCode.NoConverter;

                // The output file that RunConvert32bit passes is always the input file itself.
                var converter = new VistaDbStep(inVersion, outVersion) { SyncFilename = syncFile };
                converter.Convert(file, fix ? FileConverter.ActionBeforeConvert.Fix : FileConverter.ActionBeforeConvert.None);
                return (int)ReturnCode.Success;
            }
            catch (FileConverterIntegrityCheckFailedException)
            {
                return (int)ReturnCode.IntegrityCheckFailed;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return (int)ReturnCode.Error;
            }
        }

        private class VistaDbStep : FileConverter
        {
            public VistaDbStep(FileDescriptor source, FileDescriptor target)
            {
                Source = source;
                Target = target;
            }
        }
    }
}
