/*
 * Derives every connector directory and the config file path from one base folder under the
 * machine-wide common application data folder, and creates those directories on demand.
 */
using System.IO;
using System;

namespace Connector.Shared.Utils;

public static class Paths
{
    public static string BaseDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "GalvoRo", "connector");
    
    public static string AppData => BaseDir();  // Alias for Router
    public static string ConfigPath() => Path.Combine(BaseDir(), "config.json");
    public static string LogsDir() => Path.Combine(BaseDir(), "logs");
    public static string QueueDir() => Path.Combine(BaseDir(), "queue");
    public static string TmpDir() => Path.Combine(BaseDir(), "tmp");

    /// <summary>
    /// Directory.CreateDirectory does nothing for folders that already exist, so this is safe to
    /// call on every load, save or logger setup.
    /// </summary>
    public static void EnsureDirectoriesExist()
    {
        Directory.CreateDirectory(BaseDir());
        Directory.CreateDirectory(LogsDir());
        Directory.CreateDirectory(QueueDir());
        Directory.CreateDirectory(TmpDir());
    }
}
