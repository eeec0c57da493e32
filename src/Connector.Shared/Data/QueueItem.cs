using System;

namespace Connector.Shared.Data;

public enum QueueItemType
{
    Image
}

public enum QueueItemStatus
{
    Pending,
    Uploading,
    Synced,
    Failed
}

/// <summary>
/// A row of the upload queue in connector.db (one per received DICOM study)
/// </summary>
public class QueueItem
{
    public int Id { get; set; }
    public string RunId { get; set; } = "";
    public QueueItemType Type { get; set; }
    public QueueItemStatus Status { get; set; }
    public string FilePath { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string, never null, for a new row.
    /// </summary>
    public string PayloadJson { get; set; } = "";
    public int RetryCount { get; set; }
    /// <summary>
    /// Null while no error has been recorded.
    /// </summary>
    public string? ErrorMessage { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime LastUpdated { get; set; }
}
