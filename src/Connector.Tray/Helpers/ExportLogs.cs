/*
 * Builds a diagnostics zip. Recent files from the log and queue folders are copied into a
 * temporary folder, and the config is copied with credential values replaced. That folder is
 * zipped into the destination, and the temporary copy is then deleted. Redaction scans the JSON
 * text directly instead of parsing it, so the rest of the file is kept as written, apart from
 * whitespace between a matched key's colon and a string or null value.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Connector.Tray.Helpers
{
    public static class ExportLogs
    {
        private const string LogsSubdir = "logs";
        private const string QueueSubdir = "queue";

        /// <summary>
        /// Returns the full zip path. A missing source folder or config file is skipped, so the zip
        /// may hold only some sections or none; the temporary folder is removed in finally whether
        /// zipping succeeds or throws.
        /// </summary>
        public static string Export(
            string destinationFolder,
            string logsDir,
            string queueDir,
            string configPath,
            int retentionDays = 7
        )
        {
            Directory.CreateDirectory(destinationFolder);

            // Local time to the second, in yyyyMMdd_HHmmss form, names both the zip and the
            // temporary folder, so two exports in the same second share both names.
            var ts = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, TimeZoneInfo.Local);
            var stamp = ts.ToString("yyyyMMdd_HHmmss");
            var zipPath = Path.Combine(destinationFolder, $"connector_diag_{stamp}.zip");

            var tmpDir = Path.Combine(Path.GetTempPath(), $"connector_diag_{stamp}");
            Directory.CreateDirectory(tmpDir);

            try
            {
                // Collect logs
                if (Directory.Exists(logsDir))
                {
                    CollectRecent(logsDir, Path.Combine(tmpDir, LogsSubdir), retentionDays);
                }

                // Collect dead letter queue
                if (Directory.Exists(queueDir))
                {
                    CollectRecent(queueDir, Path.Combine(tmpDir, QueueSubdir), retentionDays);
                }

                // Redact and include config
                if (File.Exists(configPath))
                {
                    try
                    {
                        var configContent = File.ReadAllText(configPath);
                        var redactedConfig = RedactConfig(configContent);
                        File.WriteAllText(Path.Combine(tmpDir, "config.redacted.json"), redactedConfig);
                    }
                    catch
                    {
                        // Skip if can't read/process config
                    }
                }

                // Create zip (an export from the same second is replaced)
                File.Delete(zipPath);
                ZipFile.CreateFromDirectory(tmpDir, zipPath);
                return zipPath;
            }
            finally
            {
                // Cleanup temp directory
                try
                {
                    Directory.Delete(tmpDir, recursive: true);
                }
                catch
                {
                    // Ignore cleanup errors
                }
            }
        }

        private static void CollectRecent(string inputDir, string outputDir, int retentionDays)
        {
            Directory.CreateDirectory(outputDir);
            // The cutoff is retentionDays before now; with 7, only files written within the last
            // seven days are kept. Both sides of the comparison below are UTC, so the local time
            // zone does not shift it.
            var cutoff = DateTimeOffset.UtcNow.AddDays(-retentionDays);

            foreach (var file in Directory.EnumerateFiles(inputDir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var lastWrite = File.GetLastWriteTimeUtc(file);
                    if (lastWrite < cutoff.UtcDateTime)
                    {
                        continue;
                    }

                    // Rebuilds the subfolder layout. For example, inputDir C:\data\logs and file
                    // C:\data\logs\sub\a.log leave \sub\a.log, and trimming the separator gives
                    // sub\a.log.
                    var relative = file.Substring(inputDir.Length).TrimStart(Path.DirectorySeparatorChar);
                    var outDest = Path.Combine(outputDir, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(outDest) ?? "");
                    File.Copy(file, outDest, overwrite: true);
                }
                catch
                {
                    // Skip files we can't read/copy
                }
            }
        }

        /// <summary>
        /// Runs three single-key passes and then the device pass, in sequence. Each pass rescans
        /// the whole text and matches its key at any nesting depth, so a value hit by more than one
        /// pass is simply replaced again with the same placeholder.
        /// </summary>
        private static string RedactConfig(string jsonContent)
        {
            var result = jsonContent;

            // Top-level tokens: ingestToken, bearerToken
            result = RedactJsonProperty(result, "ingestToken", "[REDACTED]");
            result = RedactJsonProperty(result, "bearerToken", "[REDACTED]");
            result = RedactJsonProperty(result, "ConnectorKey", "[REDACTED]");

            // Nested device tokens: devices[].token and devices[].ingestToken
            result = RedactDeviceTokens(result);

            return result;
        }

        /// <summary>
        /// Copies text up to each quoted, case-insensitive match of the key, then the key and
        /// everything up to its colon. A string value becomes the quoted replacement and null stays
        /// null; any other value is left in place as scanning resumes after the colon. Example:
        /// {"ingestToken": "abc"} becomes {"ingestToken":"[REDACTED]"}, dropping the space after
        /// the colon.
        /// </summary>
        private static string RedactJsonProperty(string json, string propertyName, string replacement)
        {
            var sb = new StringBuilder();
            var i = 0;

            while (i < json.Length)
            {
                var idx = json.IndexOf($"\"{propertyName}\"", i, StringComparison.OrdinalIgnoreCase);
                if (idx == -1)
                {
                    sb.Append(json.Substring(i));
                    break;
                }

                sb.Append(json.Substring(i, idx - i));
                // Copies the key from the source so its original casing is kept;
                // propertyName.Length + 2 covers the name and its two quotes.
                sb.Append(json.Substring(idx, propertyName.Length + 2));

                var colon = json.IndexOf(':', idx + propertyName.Length + 2);
                if (colon == -1)
                {
                    sb.Append(json.Substring(idx + propertyName.Length + 2));
                    break;
                }

                sb.Append(json.Substring(idx + propertyName.Length + 2, colon - (idx + propertyName.Length + 2)));
                sb.Append(':');

                // Check if value is null
                var nextNonWhitespace = SkipWhitespace(json, colon + 1);
                // The +3 bound checks that four characters remain before taking the substring, so
                // a value cut off at the end of the text falls through instead of throwing.
                if (nextNonWhitespace + 3 < json.Length && json.Substring(nextNonWhitespace, 4) == "null")
                {
                    sb.Append("null");
                    i = nextNonWhitespace + 4;
                    continue;
                }

                // Must be a string value; find the full string
                if (nextNonWhitespace < json.Length && json[nextNonWhitespace] == '"')
                {
                    sb.Append($"\"{replacement}\"");
                    // Resumes one past the closing quote; for an unterminated string
                    // FindEndOfString returns the last index, so i reaches the length and the loop
                    // ends.
                    i = FindEndOfString(json, nextNonWhitespace + 1) + 1;
                    continue;
                }

                // Fallback: just append the colon and continue
                i = colon + 1;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same scanner as RedactJsonProperty but for two keys at once, always writing [REDACTED].
        /// Taking the earlier of the two hits keeps the output in text order, and the leading quote
        /// in "token" stops it from matching inside "ingestToken".
        /// </summary>
        private static string RedactDeviceTokens(string json)
        {
            var sb = new StringBuilder();
            var i = 0;

            while (i < json.Length)
            {
                var idx1 = json.IndexOf("\"token\"", i, StringComparison.OrdinalIgnoreCase);
                var idx2 = json.IndexOf("\"ingestToken\"", i, StringComparison.OrdinalIgnoreCase);

                var idx = idx1 != -1 && (idx2 == -1 || idx1 < idx2) ? idx1 : idx2;
                if (idx == -1)
                {
                    sb.Append(json.Substring(i));
                    break;
                }

                var propName = idx == idx1 ? "token" : "ingestToken";
                sb.Append(json.Substring(i, idx - i));
                sb.Append(json.Substring(idx, propName.Length + 2));

                var colon = json.IndexOf(':', idx + propName.Length + 2);
                if (colon == -1)
                {
                    sb.Append(json.Substring(idx + propName.Length + 2));
                    break;
                }

                sb.Append(json.Substring(idx + propName.Length + 2, colon - (idx + propName.Length + 2)));
                sb.Append(':');

                var nextNonWhitespace = SkipWhitespace(json, colon + 1);
                if (nextNonWhitespace + 3 < json.Length && json.Substring(nextNonWhitespace, 4) == "null")
                {
                    sb.Append("null");
                    i = nextNonWhitespace + 4;
                    continue;
                }

                if (nextNonWhitespace < json.Length && json[nextNonWhitespace] == '"')
                {
                    sb.Append("\"[REDACTED]\"");
                    i = FindEndOfString(json, nextNonWhitespace + 1) + 1;
                    continue;
                }

                i = colon + 1;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Skips only space, tab, newline and carriage return, the whitespace characters JSON
        /// allows between tokens.
        /// </summary>
        private static int SkipWhitespace(string str, int startIdx)
        {
            var idx = startIdx;
            while (idx < str.Length && (str[idx] == ' ' || str[idx] == '\t' || str[idx] == '\n' || str[idx] == '\r'))
            {
                idx++;
            }
            return idx;
        }

        /// <summary>
        /// Starts just after an opening quote and returns the index of the closing one, skipping
        /// any character after a backslash, so an escaped quote inside the value does not end it.
        /// </summary>
        private static int FindEndOfString(string str, int startIdx)
        {
            var idx = startIdx;
            var escaped = false;

            while (idx < str.Length)
            {
                if (escaped)
                {
                    escaped = false;
                }
                else if (str[idx] == '\\')
                {
                    escaped = true;
                }
                else if (str[idx] == '"')
                {
                    return idx;
                }
                idx++;
            }

            return str.Length - 1;
        }
    }
}
