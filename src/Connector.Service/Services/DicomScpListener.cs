/*
 * Receives images from analyzers over the DICOM network protocol and hands them to the upload
 * queue. DicomScpListener opens a DICOM server on the device's port. For each association the
 * library builds a GalvoRoDicomService, which reads the expected AE title and the logger from the
 * listener's static properties. A C-STORE saves the dataset as Received/<study UID>/<SOP UID>.dcm
 * under AppData and then inserts or refreshes one LiteDB queue item per study; the reply status is
 * success only if both steps finished. C-ECHO is always answered with success.
 */
using System;
using System.Threading.Tasks;
using Connector.Shared.Data;
using Connector.Shared.Models;
using Connector.Shared.Utils;
using Dicom;
using Dicom.Network;
using Serilog;

namespace Connector.Service.Services;

/// <summary>
/// Listener für DICOM Storage SCP (Service Class Provider).
/// Empfängt Bilder über das DICOM-Netzwerkprotokoll.
/// </summary>
public class DicomScpListener : IConnectorListener
{
    private ILogger? _logger;
    private IDicomServer? _server;
    private AppConfig? _config;
    private DeviceProfile? _profile;
    
    /// <summary>
    /// Static so that GalvoRoDicomService, whose constructor only gets a stream, an encoding and a
    /// library logger, can read it; with several DICOM devices, every association sees the value
    /// from the most recent Start.
    /// </summary>
    public static string? AllowedAeTitle { get; private set; }
    public static ILogger? StaticLogger { get; private set; }

    public event Func<string, Task<string?>>? OnFrame; // Not used by DICOM

    public void Start(DeviceProfile profile, AppConfig config, ILogger log)
    {
        _logger = log;
        StaticLogger = log;
        _config = config;
        _profile = profile;
        AllowedAeTitle = profile.Network.AeTitle;
        
        var port = profile.Network.Port;
        // A port of 0 means unset, so the standard DICOM port 11112 is used instead.
        if (port == 0) port = 11112; // Default DICOM port

        // The server starts listening here; the rethrow lets Worker.SyncListeners log the failure
        // and keep this device out of its listener map.
        try
        {
            // Create DICOM Server
            _server = DicomServer.Create<GalvoRoDicomService>(port);
            
            _logger?.Information("DICOM SCP Listener started on port {Port}, AE Title: {AeTitle}", port, profile.Network.AeTitle);
        }
        catch (Exception ex)
        {
            _logger?.Error(ex, "Failed to start DICOM server");
            throw;
        }
    }

    public void Stop()
    {
        // Nulling the field makes a second Stop, such as the one from Dispose, do nothing beyond
        // logging.
        _server?.Dispose();
        _server = null;
        _logger?.Information("DICOM SCP Listener stopped");
    }

    public void Dispose()
    {
        Stop();
    }
}

/// <summary>
/// Built by the server for each association; it keeps no state of its own and writes straight to
/// disk and to the queue database on each C-STORE.
/// </summary>
public class GalvoRoDicomService : DicomService, IDicomCStoreProvider, IDicomCEchoProvider
{
    public GalvoRoDicomService(INetworkStream stream, System.Text.Encoding fallbackEncoding, Dicom.Log.Logger log)
        : base(stream, fallbackEncoding, log)
    {
    }

    public Task OnReceiveAssociationRequestAsync(DicomAssociation association)
    {
        var calledAe = association.CalledAE;
        var allowedAe = DicomScpListener.AllowedAeTitle;

        DicomScpListener.StaticLogger?.Information("Association Received from {CallingAE} to {CalledAE}", association.CallingAE, calledAe);


        // The comparison ignores case, so 'Galvo' matches 'GALVO'. A real mismatch is only logged
        // and the association still proceeds, and an empty configured title skips the comparison.
        if (!string.IsNullOrEmpty(allowedAe) && !string.Equals(calledAe, allowedAe, StringComparison.OrdinalIgnoreCase))
        {
            DicomScpListener.StaticLogger?.Warning("Association AE Title Mismatch: Expected '{Allowed}', Got '{Called}'. ACCEPTING anyway for compatibility.", allowedAe, calledAe);
        }

        foreach (var pc in association.PresentationContexts)
        {
            if (pc.AbstractSyntax == DicomUID.Verification)
            {
                pc.AcceptTransferSyntaxes(DicomTransferSyntax.ImplicitVRLittleEndian, DicomTransferSyntax.ExplicitVRLittleEndian);
                DicomScpListener.StaticLogger?.Debug("Negotiated Presentation Context: Verification (C-ECHO)");
            }
            else
            {
                // Accept almost anything for storage (maximize compatibility with haematology analyzers)
                pc.AcceptTransferSyntaxes(
                    DicomTransferSyntax.ExplicitVRLittleEndian,
                    DicomTransferSyntax.ImplicitVRLittleEndian,
                    DicomTransferSyntax.ExplicitVRBigEndian,
                    DicomTransferSyntax.JPEGProcess1,
                    DicomTransferSyntax.JPEGProcess14,
                    DicomTransferSyntax.JPEGProcess14SV1,
                    DicomTransferSyntax.JPEG2000Lossless,
                    DicomTransferSyntax.JPEG2000Lossy,
                    DicomTransferSyntax.RLELossless,
                    DicomTransferSyntax.DeflatedExplicitVRLittleEndian
                );
                // A context counts as accepted only if the analyzer proposed at least one of the
                // listed syntaxes; the others stay unaccepted and are not logged.
                if (pc.Result == DicomPresentationContextResult.Accept)
                {
                     DicomScpListener.StaticLogger?.Debug("Negotiated Presentation Context: {AbstractSyntax}", pc.AbstractSyntax.Name);
                }
            }
        }

        DicomScpListener.StaticLogger?.Information("Association Acknowledged (Max Send PDV: {MaxPdu})", association.MaximumPDULength);
        return SendAssociationAcceptAsync(association);
    }

    public Task OnReceiveAssociationReleaseRequestAsync()
    {
        DicomScpListener.StaticLogger?.Information("Association Release Requested");
        return SendAssociationReleaseResponseAsync();
    }

    public void OnReceiveAbort(DicomAbortSource source, DicomAbortReason reason)
    {
        DicomScpListener.StaticLogger?.Warning("Association ABORTED: Source={Source}, Reason={Reason}", source, reason);
    }

    public void OnConnectionClosed(Exception exception)
    {
        if (exception != null)
        {
             DicomScpListener.StaticLogger?.Error(exception, "Connection closed with error");
        }
    }

    /// <summary>
    /// Any exception from saving or queuing becomes a ProcessingFailure status rather than an
    /// abort, so the analyzer learns that only this image was not taken.
    /// </summary>
    public DicomCStoreResponse OnCStoreRequest(DicomCStoreRequest request)
    {
        DicomScpListener.StaticLogger?.Information("Received C-STORE Request (MsgID {MsgId})", request.MessageID);
        try 
        {
            SaveDicomFile(request.File);
            return new DicomCStoreResponse(request, DicomStatus.Success);
        }
        catch (Exception ex)
        {
            DicomScpListener.StaticLogger?.Error(ex, "Error processing C-STORE Request");
            return new DicomCStoreResponse(request, DicomStatus.ProcessingFailure);
        }
    }

    public void OnCStoreRequestException(string tempFileName, Exception e)
    {
        DicomScpListener.StaticLogger?.Error(e, "C-STORE Request Exception for temp file {File}", tempFileName);
    }

    public DicomCEchoResponse OnCEchoRequest(DicomCEchoRequest request)
    {
        DicomScpListener.StaticLogger?.Information("Received C-ECHO (Ping) Request (MsgID {MsgId})", request.MessageID);
        return new DicomCEchoResponse(request, DicomStatus.Success);
    }

    private void SaveDicomFile(DicomFile file)
    {
        var ds = file.Dataset;
        // Missing study or series UIDs fall back to fixed placeholders, so all images without a
        // study UID share one UNKNOWN_STUDY folder and queue item. A missing SOP UID gets a fresh
        // GUID, so such an image gets a new file name on every delivery.
        var studyUid = ds.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, "UNKNOWN_STUDY");
        var seriesUid = ds.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, "UNKNOWN_SERIES");
        var sopUid = ds.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, Guid.NewGuid().ToString());
        var patientId = ds.GetSingleValueOrDefault(DicomTag.PatientID, string.Empty);
        var patientName = ds.GetSingleValueOrDefault(DicomTag.PatientName, string.Empty);

        var received = System.IO.Path.GetFullPath(System.IO.Path.Combine(Paths.AppData, "Received"));
        var folder = System.IO.Path.GetFullPath(System.IO.Path.Combine(received, studyUid));
        var filename = System.IO.Path.GetFullPath(System.IO.Path.Combine(folder, $"{sopUid}.dcm"));
        // GetFullPath resolves '..' and separators inside the UIDs. The check demands that the
        // study folder sits directly in Received and the file directly in that folder, so a study
        // UID of '..' or one containing a separator throws and the C-STORE returns
        // ProcessingFailure.
        if (System.IO.Path.GetDirectoryName(folder) != received || System.IO.Path.GetDirectoryName(filename) != folder)
            throw new InvalidOperationException($"Study {studyUid} / SOP {sopUid} is not a folder and file in Received");

        System.IO.Directory.CreateDirectory(folder);
        // The file is written before the queue update, so after a failed update the analyzer's
        // resend overwrites the same <SOP UID>.dcm instead of adding a copy.
        file.Save(filename);

        DicomScpListener.StaticLogger?.Information("Stored DICOM File: {Filename} (Study: {Study})", System.IO.Path.GetFileName(filename), studyUid);

        UpdateQueue(studyUid, folder, patientId, patientName);
    }

    /// <summary>
    /// Keeps one Image queue item per study UID, pointing at the study folder rather than at single
    /// files, so every image of a study is covered by one upload entry.
    /// </summary>
    private void UpdateQueue(string studyUid, string path, string patientId, string patientName)
    {
        try
        {
            var dbPath = System.IO.Path.Combine(Paths.AppData, "connector.db");
            // In shared mode, other processes can open the same database file; here it is opened
            // and closed on every C-STORE.
            var connStr = $"Filename={dbPath};Connection=Shared";
            
            using var db = new LiteDB.LiteDatabase(connStr);
            var col = db.GetCollection<QueueItem>("queue");
            col.EnsureIndex(x => x.RunId);
            col.EnsureIndex(x => x.Status);

            var existing = col.FindOne(x => x.RunId == studyUid && x.Type == QueueItemType.Image);
            
            var payload = new { PatientId = patientId, PatientName = patientName };
            var payloadJson = Newtonsoft.Json.JsonConvert.SerializeObject(payload);

            if (existing == null)
            {
                existing = new QueueItem
                {
                    RunId = studyUid,
                    Type = QueueItemType.Image,
                    Status = QueueItemStatus.Pending,
                    FilePath = path,
                    CreatedAt = DateTime.UtcNow,
                    RetryCount = 0,
                    PayloadJson = payloadJson
                };
                col.Insert(existing);
            }
            else
            {
                // Overwritten with the newest image's patient fields, so the item carries whatever
                // the latest file of the study held.
                existing.PayloadJson = payloadJson;
                // Reset state if needed
                if (existing.Status == QueueItemStatus.Synced || existing.Status == QueueItemStatus.Failed)
                {
                    // A study that was already Synced or Failed goes back to Pending with its
                    // error and retry count cleared, so images arriving later get uploaded; other
                    // states are left as they are.
                    existing.Status = QueueItemStatus.Pending;
                    existing.ErrorMessage = null;
                    existing.RetryCount = 0;
                }
            }
            existing.LastUpdated = DateTime.UtcNow;
            col.Update(existing);
        }
        catch (Exception ex)
        {
            DicomScpListener.StaticLogger?.Error(ex, "Failed to update internal queue DB");
            throw;   // the image isn't queued for upload: the C-STORE fails, and the analyzer sends it again
        }
    }
}
