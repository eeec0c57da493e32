/*
 * Checks the tray side of the connector. ApiClient logs in with a connector key against the cloud
 * stub in the shared ServiceFixture, passing for a configured key and throwing
 * InvalidOperationException with a readable message for a refused key or an unreachable cloud.
 * ExportLogs zips recent logs, the queue and a redacted copy of the config.
 */
using System.IO.Compression;
using Connector.Shared.Models;
using Connector.Tray.Helpers;
using Connector.Tray.Services;
using Newtonsoft.Json;
using Xunit;

namespace Connector.Tests;

/// <summary>
/// Tests in this collection share one ServiceFixture, received through the primary constructor.
/// </summary>
[Collection("Service")]
public class TrayKeyCheckTests(ServiceFixture fx)
{
    [Fact]
    public async Task KeyCheck_PassesAKnownKeyAndThrowsWithTheReasonForARefusedOne()
    {
        var api = new ApiClient();

        // The first configured device's key is accepted; the call simply returns without throwing.
        await api.LoginWithConnectorKeyAsync(fx.Config.Devices[0].ConnectorKey);

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginWithConnectorKeyAsync("unknown-key-000"));
        // The message carries the HTTP status the cloud refused with.
        Assert.Contains("401", refused.Message);
    }

    [Fact]
    public async Task KeyCheck_ThrowsReadablyWhenTheCloudCannotBeReached()
    {
        // Stopping the cloud stub makes the connection itself fail; the finally block restarts the
        // fixture so later tests in the collection find it running.
        fx.Cloud.Stop();
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => new ApiClient().LoginWithConnectorKeyAsync("key"));
            Assert.StartsWith("Cannot reach the cloud:", error.Message);
        }
        finally
        {
            fx.Restart();
        }
    }
}

public class TrayExportLogsTests
{
    [Fact]
    public void ExportLogs_ZipsRecentLogsQueueAndARedactedConfig()
    {
        // A fresh temporary root that is deleted in the finally block, whatever the outcome.
        var root = Directory.CreateTempSubdirectory("galvoro-export-").FullName;
        try
        {
            var logs = Directory.CreateDirectory(Path.Combine(root, "logs")).FullName;
            var queue = Directory.CreateDirectory(Path.Combine(root, "queue")).FullName;
            File.WriteAllText(Path.Combine(logs, "connector-20261210.log"), "recent");
            File.WriteAllText(Path.Combine(logs, "connector-20261001.log"), "old");
            // Twenty days old, this log falls outside the 7-day retention and must not be
            // exported.
            File.SetLastWriteTimeUtc(Path.Combine(logs, "connector-20261001.log"), DateTime.UtcNow.AddDays(-20));
            File.WriteAllText(Path.Combine(queue, "frame1.json"), "{}");
            var config = Path.Combine(root, "config.json");
            var appConfig = new AppConfig { Devices = { new DeviceProfile { Name = "A", ConnectorKey = "top-secret-key-1" } } };
            File.WriteAllText(config, JsonConvert.SerializeObject(appConfig, Formatting.Indented));   // as ConfigStore.Save writes it

            var zipPath = ExportLogs.Export(Path.Combine(root, "desktop"), logs, queue, config, retentionDays: 7);

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                Assert.Equal(new[] { "config.redacted.json", "logs/connector-20261210.log", "queue/frame1.json" },
                    zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                var redacted = new StreamReader(zip.GetEntry("config.redacted.json")!.Open()).ReadToEnd();
                Assert.DoesNotContain("top-secret", redacted);
                // The key is written without a space after the colon while other fields keep the
                // indented spacing, so only the key's value changes and the rest of the text keeps
                // its formatting.
                Assert.Contains("\"ConnectorKey\":\"[REDACTED]\"", redacted);
                Assert.Contains("\"Name\": \"A\"", redacted);
            }

            // Exported again at once, from a config that spells the key its own way
            File.WriteAllText(config, "{ \"devices\": [ { \"connectorKey\": \"top-secret-key-2\" } ] }");
            // Runs straight after the first export into the same desktop folder; the path returned
            // is opened for its own content.
            using var again = ZipFile.OpenRead(ExportLogs.Export(Path.Combine(root, "desktop"), logs, queue, config, retentionDays: 7));
            // A camelCase connectorKey is matched too, and only its value changes while the
            // surrounding text stays exactly as written.
            Assert.Equal("{ \"devices\": [ { \"connectorKey\":\"[REDACTED]\" } ] }",
                new StreamReader(again.GetEntry("config.redacted.json")!.Open()).ReadToEnd());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}
