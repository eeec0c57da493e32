// Stand-in for fo-dicom's Dicom.Log (fo-dicom is not served): the log members the connector calls.
namespace Dicom.Log;

public enum LogLevel
{
    Debug,
    Info,
    Warning,
    Error,
    Fatal
}

public abstract class Logger
{
    public abstract void Log(LogLevel level, string msg, params object[] args);
}

public abstract class LogManager
{
    private static LogManager? _implementation;

    public static void SetImplementation(LogManager implementation) => _implementation = implementation;

    public static Logger GetLogger(string name) => _implementation?.GetLoggerImpl(name) ?? new NullLogger();

    protected abstract Logger GetLoggerImpl(string name);

    private sealed class NullLogger : Logger
    {
        public override void Log(LogLevel level, string msg, params object[] args) { }
    }
}
