using System;
using System.IO;
using Connector.Shared.Models;
using Newtonsoft.Json;

namespace Connector.Shared.Utils;

public static class ConfigStore
{
    public static string BaseDir() => Paths.BaseDir();
    public static string ConfigPath() => Paths.ConfigPath();
    public static string LogsDir() => Paths.LogsDir();
    public static string QueueDir() => Paths.QueueDir();

    public static AppConfig Load()
    {
        // Directories are ensured before every read, as in Save.
        Paths.EnsureDirectoriesExist();
        var path = ConfigPath();
        // When the file is missing, the defaults are written so it exists afterwards. A failure in
        // Save propagates out of Load.
        if (!File.Exists(path))
        {
            var cfg = new AppConfig();       // default on first boot
            Save(cfg);
            return cfg;
        }
        try
        {
            var json = File.ReadAllText(path);
            // A file holding only "null" yields defaults. Any read or parse error becomes
            // InvalidDataException naming the path, with the original error as the inner
            // exception.
            return JsonConvert.DeserializeObject<AppConfig>(json) ?? new AppConfig();
        }
        catch (Exception ex) { throw new InvalidDataException($"Cannot read {path}: {ex.Message}", ex); }
    }

    public static void Save(AppConfig cfg)
    {
        Paths.EnsureDirectoriesExist();
        var path = ConfigPath();
        var json = JsonConvert.SerializeObject(cfg, Formatting.Indented);
        
        try
        {
            File.WriteAllText(path, json);
        }
        catch (UnauthorizedAccessException)
        {
            // If permission denied, try to fix permissions by granting WRITE permission to BUILTIN\Users
            // This helps when the file was created by admin and tray app runs as regular user
            try
            {
                // Permissions are repaired only on Windows. Every failure in this block, including
                // the rethrow on other platforms, is replaced by the exception below, without the
                // original as the inner exception.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    FixFilePermissions(path);
                    // Retry write
                    File.WriteAllText(path, json);
                }
                else
                {
                    throw;
                }
            }
            catch
            {
                throw new UnauthorizedAccessException(
                    $"Failed to save configuration file. Please run the application as administrator once to fix permissions, " +
                    $"or manually grant write permissions to: {path}");
            }
        }
    }

    /// <summary>
    /// Adds an allow rule for BUILTIN\Users to the file's existing ACL, and the existing rules
    /// stay. This needs the right to change the ACL, otherwise it throws. A missing file is left
    /// untouched.
    /// </summary>
    private static void FixFilePermissions(string filePath)
    {
        if (!File.Exists(filePath))
            return;

        try
        {
            var fileInfo = new FileInfo(filePath);
            var fileSecurity = fileInfo.GetAccessControl();
            // Grant WRITE permission (with FullControl to include all write operations) to BUILTIN\Users
            // This allows the tray app (running as regular user) to save config changes
            var accessRule = new System.Security.AccessControl.FileSystemAccessRule(
                new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.BuiltinUsersSid, null),
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow);
            fileSecurity.AddAccessRule(accessRule);
            fileInfo.SetAccessControl(fileSecurity);
        }
        catch
        {
            // The user will need to run as admin once to fix the permissions
            throw; // Re-throw to be caught by Save() method
        }
    }
}
