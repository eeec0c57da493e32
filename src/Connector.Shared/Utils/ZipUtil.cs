using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Connector.Shared.Utils;

/// <summary>
/// Utility for zipping log files for diagnostics bundles
/// </summary>
public static class ZipUtil
{
    /// <summary>
    /// Creates a ZIP file containing log files from the last N days
    /// </summary>
    /// <param name="sourceDirs">Directories to scan for logs</param>
    /// <param name="outPath">Output ZIP file path</param>
    /// <param name="days">Number of days of logs to include (default: 7)</param>
    /// <returns>Path to created ZIP file</returns>
    public static string ZipLastDays(string[] sourceDirs, string outPath, int days = 7)
    {
        // Both sides are UTC. With days = 7, files written within the last 7×24 hours are kept.
        var cutoffDate = DateTime.UtcNow.AddDays(-days);
        
        // Create mode requires outPath not to exist; an existing file makes Open throw.
        using var zip = ZipFile.Open(outPath, ZipArchiveMode.Create);
        
        foreach (var dir in sourceDirs)
        {
            // Missing directories are skipped without error.
            if (!Directory.Exists(dir)) continue;
            
            var dirName = Path.GetFileName(dir);
            var files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            
            foreach (var file in files)
            {
                var fileInfo = new FileInfo(file);
                
                // Only include files modified within retention period
                if (fileInfo.LastWriteTimeUtc < cutoffDate)
                    continue;
                
                // Calculate relative path
                var fileUri = new Uri(file);
                // The trailing separator makes the URI a folder. Without it, MakeRelativeUri would
                // drop the last segment and repeat it in the relative path.
                var dirUri = new Uri(dir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar);
                // Unescaping restores characters such as spaces that the URI percent-encoded.
                var relativePath = Uri.UnescapeDataString(
                    dirUri.MakeRelativeUri(fileUri).ToString().Replace('/', Path.DirectorySeparatorChar));
                // Entries are prefixed with the source folder's own name and use forward slashes
                // as ZIP paths expect.
                var entryName = Path.Combine(dirName, relativePath).Replace('\\', '/');
                
                // Share read/write so log files still held open by the logger can be read
                using var sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var entry = zip.CreateEntry(entryName);
                // The entry takes the file's local write time.
                entry.LastWriteTime = fileInfo.LastWriteTime;
                using var entryStream = entry.Open();
                sourceStream.CopyTo(entryStream);
            }
        }
        
        // Also include config if it exists
        var configPath = Paths.ConfigPath();
        if (File.Exists(configPath))
        {
            // The config file lies outside sourceDirs and is added at the archive root with no age
            // check.
            zip.CreateEntryFromFile(configPath, "config.json");
        }
        
        return outPath;
    }
}
