/*
 * Polls a LiteDB queue for image studies that have been pending and quiet for more than ten
 * seconds, and uploads each one to an HTTP ingest endpoint. StartAsync runs a pass every five
 * seconds. Each pass opens the database, picks the quiet items oldest first and hands them one by
 * one to ProcessItemAsync. ProcessItemAsync zips the study folder and calls UploadChunkedAsync,
 * which sends the zip in 5 MB pieces through SendChunkAsync and then closes the session with
 * CommitUploadSession. The item's status moves from Pending to Uploading and then to Synced or
 * Failed, and it is written back to the collection. The endpoint and device key are read from the
 * current config on every upload, so UpdateConfig takes effect on the next one.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;
using LiteDB;
using Connector.Shared.Data;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Serilog;
using Newtonsoft.Json;

namespace Connector.Service.Services
{
    public class QueueManager
    {
        private readonly ILogger _logger;
        private AppConfig _config;
        private readonly HttpClient _httpClient;
        private bool _isRunning;
        /// <summary>
        /// Upper bound for one chunk request body: 5,242,880 bytes. A 12 MB zip (12,582,912 bytes)
        /// goes out as chunks of 5,242,880, 5,242,880 and 2,097,152 bytes.
        /// </summary>
        private const int CHUNK_SIZE = 5 * 1024 * 1024; // 5MB Chunks

        public QueueManager(AppConfig config, ILogger log)
        {
            _config = config;
            _logger = log;
            _httpClient = HttpClientFactory.Instance;
            _httpClient.Timeout = TimeSpan.FromMinutes(60); // Long timeout for uploads
        }

        /// <summary>
        /// Swaps the whole config reference. No running upload is changed, because the device key
        /// and URL are read from _config when UploadChunkedAsync and each send or commit start.
        /// </summary>
        public void UpdateConfig(AppConfig config) => _config = config;

        /// <summary>
        /// Errors inside a pass are logged and the loop goes on to the next pass. The five-second
        /// delay takes the token, so cancelling during the wait ends it with a cancellation
        /// exception to the caller instead of a normal return.
        /// </summary>
        public async Task StartAsync(CancellationToken ct)
        {
            _isRunning = true;
            _logger.Information("QueueManager: Upload Service Started");

            while (_isRunning && !ct.IsCancellationRequested)
            {
                try
                {
                    await ProcessQueueAsync(ct);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error in QueueManager loop");
                }

                await Task.Delay(5000, ct);
            }
        }

        /// <summary>
        /// The database is opened and disposed on every pass. Connection=Shared lets other
        /// processes open the same connector.db file while this one holds it.
        /// </summary>
        private async Task ProcessQueueAsync(CancellationToken ct)
        {
            var dbPath = Path.Combine(Paths.AppData, "connector.db");
            using (var db = new LiteDatabase($"Filename={dbPath};Connection=Shared"))
            {
                var col = db.GetCollection<QueueItem>("queue");

                // Find studies that have gone quiet (last update > 10s ago)
                var quietThreshold = DateTime.UtcNow.AddSeconds(-10);
                
                // Only Pending items are chosen, so items that are Failed, Synced or Uploading are
                // never retried here. Sorting is done in memory after Find. Example: items last
                // updated 30 s and 15 s ago are both taken, the 30 s one first, while one updated
                // 5 s ago waits for a later pass.
                var pendingItems = col.Find(q => q.Type == QueueItemType.Image && 
                                                 q.Status == QueueItemStatus.Pending && 
                                                 q.LastUpdated < quietThreshold)
                                     .ToList()
                                     .OrderBy(q => q.LastUpdated)
                                     .ToList();

                foreach (var item in pendingItems)
                {
                    // Cancellation is only checked between studies here; the token is also passed
                    // down so requests in flight can be cancelled.
                    if (ct.IsCancellationRequested) break;
                    await ProcessItemAsync(item, col, ct);
                }
            }
        }

        /// <summary>
        /// Marking the item Uploading and saving it before any work means the item no longer
        /// matches the Pending query while its upload runs. Outcomes: a missing folder sets Failed;
        /// no .dcm files sets Synced with a note; an upload returning false sets Failed and raises
        /// RetryCount; an exception sets Failed with its message but leaves RetryCount unchanged.
        /// </summary>
        private async Task ProcessItemAsync(QueueItem item, ILiteCollection<QueueItem> col, CancellationToken ct)
        {
            _logger.Information("Processing Study Upload: {RunId}", item.RunId);
            item.Status = QueueItemStatus.Uploading;
            col.Update(item);

            string zipPath = null;

            try
            {
                if (!Directory.Exists(item.FilePath))
                {
                    _logger.Warning("Study folder missing: {Path}", item.FilePath);
                    item.Status = QueueItemStatus.Failed;
                    item.ErrorMessage = "Folder missing";
                    col.Update(item);
                    return;
                }

                // Verify content before zipping
                var files = Directory.GetFiles(item.FilePath, "*.dcm", SearchOption.AllDirectories);
                // Only files ending in .dcm anywhere under the folder are counted, but the zip
                // below takes every file in the folder.
                if (files.Length == 0)
                {
                    // Setting Synced rather than Failed takes an empty study out of the Pending
                    // queue for good.
                    item.Status = QueueItemStatus.Synced;
                    item.ErrorMessage = "Empty study (no files)";
                    col.Update(item);
                    return;
                }

                // 1. Zip
                var tempDir = Path.Combine(Paths.AppData, "Temp");
                Directory.CreateDirectory(tempDir);
                zipPath = Path.Combine(tempDir, $"{item.RunId}.zip");

                // ZipFile.CreateFromDirectory throws if the destination already exists, so a zip
                // left by an earlier attempt with the same RunId is removed first.
                if (File.Exists(zipPath)) File.Delete(zipPath);

                _logger.Information("Zipping {Count} files for study {RunId}...", files.Length, item.RunId);
                ZipFile.CreateFromDirectory(item.FilePath, zipPath);
                
                var zipInfo = new FileInfo(zipPath);
                // Size shown in MB with two decimals, e.g. 7,340,032 bytes gives "7.00".
                _logger.Information("Zip created: {Size} MB", (zipInfo.Length / 1024.0 / 1024.0).ToString("F2"));

                // 2. Upload Chunked
                bool success = await UploadChunkedAsync(zipPath, item.RunId, item.PayloadJson, ct);

                if (success)
                {
                    item.Status = QueueItemStatus.Synced;
                    item.ErrorMessage = null;
                    _logger.Information("Upload SUCCESS: Study {RunId}", item.RunId);

                    // Cleanup
                    File.Delete(zipPath);
                    // The source folder is deleted only after the server has accepted the commit.
                    // A failed delete leaves the item Synced and its files on disk.
                    try 
                    { 
                        Directory.Delete(item.FilePath, true); 
                    } 
                    catch { /* Non-critical if delete fails */ }
                }
                else
                {
                    item.Status = QueueItemStatus.Failed;
                    item.RetryCount++;
                    item.ErrorMessage = "Upload failed";
                    _logger.Warning("Upload FAILED: Study {RunId}", item.RunId);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Exception during processing of {RunId}", item.RunId);
                item.Status = QueueItemStatus.Failed;
                item.ErrorMessage = ex.Message;
            }
            finally
            {
                // Every path saves the item here, including the early returns that already saved
                // it; saving the same state twice is harmless.
                col.Update(item);
                // Covers the failure and exception paths; on success the zip is already gone, so
                // File.Exists is false.
                if (zipPath != null && File.Exists(zipPath))
                {
                    try { File.Delete(zipPath); } catch { /* Cleanup attempt */ }
                }
            }
        }

        /// <summary>
        /// Uses the first configured device with a non-empty ConnectorKey as the bearer token for
        /// every request. Chunks go out one after another with indexes 0, 1, 2 and so on. The first
        /// failed chunk returns false without a commit, and only a full run of chunks reaches the
        /// commit. studyUid carries the queue item's RunId.
        /// </summary>
        private async Task<bool> UploadChunkedAsync(string filePath, string studyUid, string payloadJson, CancellationToken ct)
        {
            var device = _config.Devices.FirstOrDefault(d => !string.IsNullOrEmpty(d.ConnectorKey));
            if (device == null)
            {
                _logger.Error("No device configuration found with ConnectorKey");
                return false;
            }

            using (var fs = File.OpenRead(filePath))
            {
                long totalBytes = fs.Length;
                byte[] buffer = new byte[CHUNK_SIZE];
                int chunkIndex = 0;

                // Logged estimate: totalBytes / CHUNK_SIZE + 1, e.g. 12,582,912 / 5,242,880 = 2,
                // plus 1 gives 3.
                _logger.Information("Starting chunked upload: {Total} bytes, {Chunks} chunks expected", totalBytes, (totalBytes / CHUNK_SIZE) + 1);

                int bytesRead;
                // ReadAsync returns 0 at end of file, which ends the loop.
                while ((bytesRead = await fs.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    // Prepare chunk buffer (handle partial reads at end)
                    byte[] content = buffer;
                    // A full read sends the reused buffer as it is. A shorter final read is copied
                    // into an array of exact size so stale bytes from the previous chunk are not
                    // sent.
                    if (bytesRead < CHUNK_SIZE)
                    {
                        content = new byte[bytesRead];
                        Array.Copy(buffer, content, bytesRead);
                    }

                    // The send is awaited before the next ReadAsync because the next read writes
                    // over the same buffer.
                    bool chunkSuccess = await SendChunkAsync(content, studyUid, chunkIndex, totalBytes, device.ConnectorKey, ct);
                    
                    if (!chunkSuccess)
                    {
                        _logger.Error("Chunk {Index} failed to upload. Aborting.", chunkIndex);
                        return false;
                    }

                    chunkIndex++;
                }
            }

            // Commit
            return await CommitUploadSession(studyUid, payloadJson, device.ConnectorKey, ct);
        }

        /// <summary>
        /// Posts raw bytes to the DicomIngest base URL plus "/chunk". The study, chunk index and
        /// full zip size go in headers. Any 2xx counts as success; network errors and timeouts are
        /// thrown to ProcessItemAsync's catch.
        /// </summary>
        private async Task<bool> SendChunkAsync(byte[] data, string studyUid, int index, long totalSize, string key, CancellationToken ct)
        {
            var url = _config.Api.DicomIngest + "/chunk";

            using (var content = new ByteArrayContent(data))
            {
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");

                var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Headers.Add("Authorization", $"Bearer {key}");
                request.Headers.Add("X-Study-UID", studyUid);
                request.Headers.Add("X-Chunk-Index", index.ToString());
                request.Headers.Add("X-Total-Size", totalSize.ToString());
                request.Content = content;

                var response = await _httpClient.SendAsync(request, ct);
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Posts to "/commit" with no body. The optional PatientId and PatientName from the queued
        /// payload JSON are sent as headers when they are present.
        /// </summary>
        private async Task<bool> CommitUploadSession(string studyUid, string payloadJson, string key, CancellationToken ct)
        {
            var url = _config.Api.DicomIngest + "/commit";

            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Headers.Add("Authorization", $"Bearer {key}");
            request.Headers.Add("X-Study-UID", studyUid);

            // Try to extract Patient metadata from payload
            if (!string.IsNullOrEmpty(payloadJson))
            {
                // Any exception from parsing or from adding the headers is swallowed, so the
                // commit still goes out, just without patient headers.
                try 
                {
                    dynamic json = JsonConvert.DeserializeObject(payloadJson);
                    if (json != null)
                    {
                        // A property missing from the parsed JSON object reads as null and its
                        // header is skipped.
                        string pid = json.PatientId;
                        string pname = json.PatientName;
                        if (!string.IsNullOrEmpty(pid)) request.Headers.Add("X-Patient-ID", pid);
                        if (!string.IsNullOrEmpty(pname)) request.Headers.Add("X-Patient-Name", pname);
                    }
                }
                catch { /* Ignore metadata extraction failures */ }
            }

            var response = await _httpClient.SendAsync(request, ct);
            if (response.IsSuccessStatusCode)
            {
                _logger.Information("Commit successful for {Study}", studyUid);
                return true;
            }
            
            _logger.Error("Commit failed for {Study}: {Code}", studyUid, response.StatusCode);
            return false;
        }
    }
}
