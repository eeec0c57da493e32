/*
 * Builds one Serilog logger that writes each event twice, as a plain-text line log and as a
 * compact JSON event log, both in the logs directory, then points fo-dicom's own logging at that
 * same logger. SerilogManager gives each named fo-dicom logger a SerilogLogger tagged with that
 * name, and SerilogLogger turns fo-dicom levels into the matching Serilog calls. RedactToken masks
 * a token before it is logged.
 */
using Serilog;
using Serilog.Formatting.Compact;
using System;
using System.IO;

namespace Connector.Shared.Utils;

public static class LogFactory
{
    public static ILogger CreateLogger()
    {
        var logDir = Paths.LogsDir();
        // Creates the logs directory and its sibling directories before the file sinks are
        // configured.
        Paths.EnsureDirectoriesExist();
        
        // Both sinks start a new file each day and keep 31 files. Because rollOnFileSizeLimit is
        // false, once a day's file reaches 1 GiB (1,073,741,824 bytes), further events for that
        // day are dropped rather than moved to a new file. The shared flag lets several processes
        // write to the same files.
        var logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                path: Path.Combine(logDir, "connector-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1_073_741_824L,
                rollOnFileSizeLimit: false,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .WriteTo.File(
                new CompactJsonFormatter(),
                path: Path.Combine(logDir, "events-.jsonl"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 31,
                fileSizeLimitBytes: 1_073_741_824L,
                rollOnFileSizeLimit: false,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1))
            .CreateLogger();

        // Register the fo-dicom Serilog bridge so it uses the SAME logger
        // instance as the rest of the application.
        try
        {
            Dicom.Log.LogManager.SetImplementation(new SerilogManager(logger));
        }
        catch (Exception ex)
        {
            // A failed bridge registration is only logged, so the caller still gets a working
            // logger.
            logger.Error(ex, "Failed to register fo-dicom Serilog bridge");
        }

        return logger;
    }

    public static string RedactToken(string token)
    {
        // Tokens of six characters or fewer are fully masked. For example, "abcdefghij" becomes
        // "xxxx…efghij", which keeps only the last six characters.
        if (string.IsNullOrEmpty(token) || token.Length <= 6) return "****";
        return "xxxx…" + token.Substring(token.Length - 6);
    }
}

/// <summary>
/// Implements Dicom.Log.LogManager to redirect all fo-dicom library logs to Serilog.
/// This ensures native fo-dicom debug events flow into the connector's log files.
/// </summary>
public class SerilogManager : Dicom.Log.LogManager
{
    private readonly Serilog.ILogger _logger;

    public SerilogManager(Serilog.ILogger logger)
    {
        _logger = logger;
    }

    protected override Dicom.Log.Logger GetLoggerImpl(string name)
    {
        // The fo-dicom logger name becomes the SourceContext property on every event it writes.
        return new SerilogLogger(_logger.ForContext("SourceContext", name));
    }
}

/// <summary>
/// Implements Dicom.Log.Logger abstract class to relay fo-dicom native log calls to Serilog ILogger.
/// </summary>
public class SerilogLogger : Dicom.Log.Logger
{
    private readonly Serilog.ILogger _logger;

    public SerilogLogger(Serilog.ILogger logger)
    {
        _logger = logger;
    }

    public override void Log(Dicom.Log.LogLevel level, string msg, params object[] args)
    {
        switch (level)
        {
            case Dicom.Log.LogLevel.Debug:
                _logger.Debug(msg, args);
                break;
            case Dicom.Log.LogLevel.Info:
                _logger.Information(msg, args);
                break;
            case Dicom.Log.LogLevel.Warning:
                _logger.Warning(msg, args);
                break;
            case Dicom.Log.LogLevel.Error:
                _logger.Error(msg, args);
                break;
            case Dicom.Log.LogLevel.Fatal:
                _logger.Fatal(msg, args);
                break;
            // Any fo-dicom level not listed above is logged as Information.
            default:
                _logger.Information(msg, args);
                break;
        }
    }
}
