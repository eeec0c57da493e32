using System.Diagnostics;
using Connector.Shared.Data;
using Connector.Shared.Utils;
using LiteDB;
using Xunit;

namespace Connector.Tests;

[Collection("Service")]
public class DicomTests(ServiceFixture fx)
{
    /// <summary>
    /// Fails the test when the exit code differs from exitCode, with the tool's combined output in
    /// the message. The second test expects 1 from a store that fails.
    /// </summary>
    private static string Run(string tool, string args, int exitCode = 0)
    {
        using var process = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardError = true, RedirectStandardOutput = true })!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == exitCode, $"{tool} {args}: {output}");
        return output;
    }

    private static string Image(string study, string sop, string patientId, string patientName)
    {
        // Writes a DCMTK dump (one tag, VR and value a line) and converts it. The series UID is
        // the study UID plus ".1", and the patient fields reach the cloud as X-Patient-ID and
        // X-Patient-Name.
        var dump = Path.Combine(Path.GetTempPath(), $"galvoro-{sop}.dump");
        File.WriteAllText(dump, $"""
            (0008,0016) UI =SecondaryCaptureImageStorage
            (0008,0018) UI [{sop}]
            (0010,0010) PN [{patientName}]
            (0010,0020) LO [{patientId}]
            (0020,000d) UI [{study}]
            (0020,000e) UI [{study}.1]
            (7fe0,0010) OB 01\02\03\04
            """);
        var file = Path.ChangeExtension(dump, ".dcm");
        Run("dump2dcm", $"+te {dump} {file}");
        return file;
    }

    /// <summary>
    /// Sends all files in one association to the called AE title GALVORO_SCP, which matches the
    /// Dicom device's AeTitle.
    /// </summary>
    private static void Store(params string[] files) =>
        Run("storescu", $"-aec GALVORO_SCP 127.0.0.1 {ServiceFixture.DicomPort} {string.Join(' ', files)}");

    private static QueueItem? Row(string study)
    {
        // Shared mode opens connector.db only for each operation, so the test can read the queue
        // while the service uses it. RunId holds the study UID.
        using var db = new LiteDatabase($"Filename={Path.Combine(Paths.AppData, "connector.db")};Connection=Shared");
        return db.GetCollection<QueueItem>("queue").FindOne(q => q.RunId == study);
    }

    /// <summary>Adds the DICOM device to the running service's config.json, as the tray does</summary>
    private async Task ConfigureDeviceAsync()
    {
        var config = ConfigStore.Load();
        // Both tests call this and either may run first, so the device is added only once.
        if (config.Devices.Any(d => d.Id == fx.Dicom.Id)) return;
        config.Api.DicomIngest = $"http://127.0.0.1:{ServiceFixture.CloudPort}/dicom";
        config.Devices.Add(fx.Dicom);
        // Waits out ConfigWatcher's debounce so this save isn't ignored as coming too soon after
        // an earlier change.
        await Task.Delay(ServiceFixture.ConfigDebounce);
        ConfigStore.Save(config);
        await ServiceFixture.Until(() => ServiceFixture.Log().Contains("Started listener for device: Imaging analyzer"));
    }

    private string Uploaded(string study) => Path.Combine(fx.CloudDir, "dicom", study + ".json");

    [Fact]
    public async Task StoredStudies_AreSavedQueuedZippedUploadedAndRemoved()
    {
        const string a = "1.2.826.0.1.3680043.10.99.11", b = "1.2.826.0.1.3680043.10.99.12";
        await ConfigureDeviceAsync();
        Run("echoscu", $"-aec GALVORO_SCP 127.0.0.1 {ServiceFixture.DicomPort}");

        Store(Image(a, a + ".1.1", "PAT011", "DOE^JANE"), Image(a, a + ".1.2", "PAT011", "DOE^JANE"), Image(b, b + ".1.1", "PAT012", "ROE^RICHARD"));

        var received = Path.Combine(Paths.AppData, "Received");
        // These hold as soon as storescu returns: the files are on disk and a Pending row exists
        // for each study.
        Assert.Equal(2, Directory.GetFiles(Path.Combine(received, a), "*.dcm").Length);
        Assert.True(File.Exists(Path.Combine(received, b, b + ".1.1.dcm")));
        Assert.Equal(QueueItemStatus.Pending, Row(a)!.Status);
        Assert.Equal(QueueItemStatus.Pending, Row(b)!.Status);
        // A DICOM Part 10 file has "DICM" in bytes 128 to 131, after its preamble, so this shows
        // the image was saved in that format.
        Assert.Equal("DICM", File.ReadAllText(Path.Combine(received, b, b + ".1.1.dcm"))[128..132]);

        await ServiceFixture.Until(() => File.Exists(Uploaded(a)) && File.Exists(Uploaded(b)), 60);
        Assert.Equal("{\"PatientID\":\"PAT011\",\"PatientName\":\"DOE^JANE\"}", File.ReadAllText(Uploaded(a)));
        Assert.Contains("\"PatientID\":\"PAT012\"", File.ReadAllText(Uploaded(b)));
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.ChangeExtension(Uploaded(a), ".zip")))
            Assert.Equal(new[] { a + ".1.1.dcm", a + ".1.2.dcm" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        await ServiceFixture.Until(() => Row(a)!.Status == QueueItemStatus.Synced && Row(b)!.Status == QueueItemStatus.Synced);   // set after the commit
        Assert.False(Directory.Exists(Path.Combine(received, a)));
    }

    [Fact]
    public async Task FailedUpload_EndsFailedAndIsUploadedWhenTheStudyIsSentAgain()
    {
        const string c = "1.2.826.0.1.3680043.10.99.13";
        var image = Image(c, c + ".1.1", "PAT013", "POE^EDGAR");
        await ConfigureDeviceAsync();
        fx.Cloud.Stop();
        try
        {
            Store(image);
            await ServiceFixture.Until(() => Row(c)?.Status == QueueItemStatus.Failed, 60);
        }
        finally
        {
            fx.Restart();
        }
        Assert.False(string.IsNullOrEmpty(Row(c)!.ErrorMessage));
        Assert.False(File.Exists(Uploaded(c)));

        Store(image);
        await ServiceFixture.Until(() => File.Exists(Uploaded(c)) && Row(c)!.Status == QueueItemStatus.Synced, 60);

        // An image that can't be queued fails its C-STORE, and is queued when it is sent again
        const string d = "1.2.826.0.1.3680043.10.99.14";
        var second = Image(d, d + ".1.1", "PAT014", "DOE^JOHN");
        var db = Path.Combine(Paths.AppData, "connector.db");
        // A directory in place of connector.db keeps the service from writing the queue row, so
        // the store has to fail.
        File.Move(db, db + ".held");
        Directory.CreateDirectory(db);
        try
        {
            Run("storescu", $"-aec GALVORO_SCP 127.0.0.1 {ServiceFixture.DicomPort} {second}", exitCode: 1);
        }
        finally
        {
            Directory.Delete(db);
            File.Move(db + ".held", db);
        }
        Store(second);
        Assert.NotNull(Row(d));
    }
}
