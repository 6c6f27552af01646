/*
 * Process exit codes: zero means success, each negative value names a failure.
 */
namespace FTM.Converter
{
    public enum ReturnCode : int
    {
        Success = 0,
        Error = -1,
        NoConverter = -2,
        IntegrityCheckFailed = -3,
        SecurityException = -4,
        DiscFull = -5,
    }
}
