// Stand-in for the GalvoRo cloud API (the real one is not reachable here), on localhost.
// POST /frames          frame ingest: stores the frame with its device headers; answers an HL7 query (QRY) with a
//                       DSR^Q03 built from it (its control id in MSA, its QRD echoed, sender and receiver swapped)
// GET  /auth            key check: 2xx for a known key
// POST /dicom/chunk     appends a chunk of a study's zip (X-Study-UID, X-Chunk-Index, X-Total-Size)
// POST /dicom/commit    checks the assembled size, then keeps the zip with the X-Patient-ID / X-Patient-Name it got
// Every call needs "Authorization: Bearer <known key>", else 401.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Cloud;

public sealed class CloudStub
{
    private static readonly JsonSerializerOptions Json = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    private readonly HttpListener _listener = new();
    private readonly string _folder;
    private readonly HashSet<string> _keys;
    private readonly ConcurrentDictionary<string, long> _totalSizes = new();
    private int _count;

    public CloudStub(int port, string folder, IEnumerable<string> keys)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _folder = folder;
        _keys = keys.ToHashSet();
    }

    public void Start()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "frames"));
        Directory.CreateDirectory(Path.Combine(_folder, "dicom"));
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public void Stop() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { await HandleAsync(context.Request, context.Response); }
            catch (Exception ex) { context.Response.StatusCode = 500; Console.WriteLine(ex.Message); }
            finally { context.Response.Close(); }
        }
    }

    private async Task HandleAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var path = request.Url!.AbsolutePath;
        var key = request.Headers["Authorization"]?.Replace("Bearer ", "");
        Console.WriteLine($"{request.HttpMethod} {path}");
        if (key == null || !_keys.Contains(key))
        {
            response.StatusCode = 401;
            return;
        }

        var body = new MemoryStream();
        await request.InputStream.CopyToAsync(body);
        var study = Path.GetFileName(request.Headers["X-Study-UID"] ?? "");
        var part = Path.Combine(_folder, "dicom", study + ".part");
        switch (path)
        {
            case "/auth":
                return;
            case "/frames":
                var frame = new Dictionary<string, string?> { ["Frame"] = Encoding.UTF8.GetString(body.ToArray()) };
                foreach (var header in request.Headers.AllKeys.Where(h => h!.StartsWith("X-")))
                    frame[header!] = request.Headers[header];
                var name = $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Interlocked.Increment(ref _count)}.json";
                File.WriteAllText(Path.Combine(_folder, "frames", name), JsonSerializer.Serialize(frame, Json));
                var reply = QueryResponse(frame["Frame"]!);
                if (reply != null)
                    await response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(reply));
                return;
            case "/dicom/chunk":
                _totalSizes[study] = long.Parse(request.Headers["X-Total-Size"] ?? "0");
                using (var fs = new FileStream(part, request.Headers["X-Chunk-Index"] == "0" ? FileMode.Create : FileMode.Append))
                    body.WriteTo(fs);
                return;
            case "/dicom/commit":
                if (!File.Exists(part) || !_totalSizes.TryGetValue(study, out var total) || new FileInfo(part).Length != total)
                {
                    response.StatusCode = 400;
                    return;
                }
                File.Move(part, Path.Combine(_folder, "dicom", study + ".zip"), true);
                File.WriteAllText(Path.Combine(_folder, "dicom", study + ".json"), JsonSerializer.Serialize(new
                {
                    PatientID = request.Headers["X-Patient-ID"],
                    PatientName = request.Headers["X-Patient-Name"]
                }));
                return;
            default:
                response.StatusCode = 404;
                return;
        }
    }

    private static string? QueryResponse(string hl7)
    {
        var segments = hl7.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var msh = segments.FirstOrDefault(s => s.StartsWith("MSH|"))?.Split('|');
        if (msh == null || msh.Length < 12 || !msh[8].StartsWith("QRY"))
            return null;
        var qrd = segments.FirstOrDefault(s => s.StartsWith("QRD|"));
        return $"MSH|{msh[1]}|{msh[4]}|{msh[5]}|{msh[2]}|{msh[3]}|{DateTime.UtcNow:yyyyMMddHHmmss}||DSR^Q03|{msh[9]}R|P|{msh[11]}\r" +
               $"MSA|AA|{msh[9]}\r" + (qrd == null ? "" : qrd + "\r");
    }
}
