using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Newtonsoft.Json;
using Serilog;

namespace Connector.Service.Services;

/// <summary>
/// Hands each analyzer frame to the cloud; frames the cloud doesn't take wait in the queue folder
/// (dead-letter queue) and are re-sent by DrainQueueAsync after their backoff delay
/// </summary>
public sealed class Uploader
{
    private readonly ILogger _logger;
    private AppConfig _config;

    public Uploader(AppConfig config, ILogger logger)
    {
        _config = config;
        _logger = logger;
    }

    public void UpdateConfig(AppConfig config) => _config = config;

    /// <summary>
    /// Posts the frame; returns the cloud's reply for the analyzer, or null (no reply, or queued)
    /// </summary>
    public async Task<string?> ProcessUnifiedAsync(string rawFrame, DeviceProfile device, CancellationToken ct)
    {
        // null means the cloud did not take the frame. "" means it took it and sent no reply.
        var reply = await SendAsync(rawFrame, device, ct);
        if (reply == null)
        {
            var item = new QueuedFrame { DeviceId = device.Id, Frame = rawFrame, LastAttempt = DateTime.UtcNow };
            // The name starts with a 17-digit UTC timestamp to the millisecond, so sorting names
            // in DrainQueueAsync sends the oldest first. The GUID keeps two frames from the same
            // millisecond apart.
            var path = Path.Combine(Paths.QueueDir(), $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Guid.NewGuid():N}.json");
            Directory.CreateDirectory(Paths.QueueDir());
            File.WriteAllText(path, JsonConvert.SerializeObject(item));
            _logger.Warning("Frame from {Device} queued for retry: {File}", device.Name, Path.GetFileName(path));
        }
        // "" becomes null too, so the listener falls back to its protocol ACK. A queued frame is
        // therefore still acknowledged to the analyzer and is retried from disk.
        return string.IsNullOrEmpty(reply) ? null : reply;
    }

    /// <summary>
    /// Re-sends each queued frame whose backoff delay has passed; removes those the cloud takes
    /// </summary>
    public async Task DrainQueueAsync(CancellationToken ct)
    {
        if (!Directory.Exists(Paths.QueueDir())) return;

        // The order is oldest first by file name. Delivered files are deleted inside the loop,
        // which is fine because GetFiles already returned a fixed array.
        foreach (var file in Directory.GetFiles(Paths.QueueDir(), "*.json").OrderBy(f => f))
        {
            QueuedFrame? item;
            try
            {
                item = JsonConvert.DeserializeObject<QueuedFrame>(File.ReadAllText(file));
            }
            catch (JsonException ex)
            {
                // A file that can't be read (e.g. cut short by a crash) is skipped, and the others are still sent
                _logger.Warning("Queued frame {File} can't be read: {Error}", Path.GetFileName(file), ex.Message);
                continue;
            }
            // A new item has Attempts 0 and LastAttempt set when it was queued, so its first retry
            // waits GetDelay(0).
            if (item == null || DateTime.UtcNow - item.LastAttempt < BackoffPolicy.GetDelay(item.Attempts))
                continue;

            // A frame whose device is no longer configured stays queued, and its attempt count
            // keeps growing.
            var device = _config.Devices.FirstOrDefault(d => d.Id == item.DeviceId);
            if (device != null && await SendAsync(item.Frame, device, ct) != null)
            {
                File.Delete(file);
                _logger.Information("Queued frame {File} delivered", Path.GetFileName(file));
                continue;
            }

            // The file is rewritten in place so the next drain backs off further.
            item.Attempts++;
            item.LastAttempt = DateTime.UtcNow;
            File.WriteAllText(file, JsonConvert.SerializeObject(item));
        }
    }

    /// <summary>
    /// Returns the reply body ("" when none) when the cloud took the frame, else null
    /// </summary>
    private async Task<string?> SendAsync(string rawFrame, DeviceProfile device, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _config.Api.FrameIngest);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", device.ConnectorKey);
            request.Headers.Add("X-Device-Id", device.Id.ToString());
            request.Headers.Add("X-Device-Name", device.Name);
            request.Headers.Add("X-Protocol", device.Protocol);
            request.Headers.Add("X-Machine", device.Machine);
            request.Content = new StringContent(rawFrame, Encoding.UTF8, "text/plain");

            using var response = await HttpClientFactory.Instance.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                _logger.Information("Frame from {Device} uploaded (key {Key})", device.Name, LogFactory.RedactToken(device.ConnectorKey));
                return await response.Content.ReadAsStringAsync(ct);
            }
            _logger.Warning("Cloud refused frame from {Device} (key {Key}): {Status}",
                device.Name, LogFactory.RedactToken(device.ConnectorKey), (int)response.StatusCode);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.Warning("Cloud unreachable for frame from {Device}: {Error}", device.Name, ex.Message);
        }
        return null;
    }

    /// <summary>
    /// Serialized as JSON into the queue folder. Renaming a property leaves files already queued
    /// without that value.
    /// </summary>
    private sealed class QueuedFrame
    {
        public Guid DeviceId { get; set; }
        public string Frame { get; set; } = "";
        public int Attempts { get; set; }
        public DateTime LastAttempt { get; set; }
    }
}
