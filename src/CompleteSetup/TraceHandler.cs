/*
 * Callback signatures for reporting event-log-typed trace messages and plain log-file lines.
 */
namespace ValneTec.CompleteSetup
{
    public delegate void TraceHandler(string message, System.Diagnostics.EventLogEntryType type);

    public delegate void WriteInLogFileHandler(string message);
}
