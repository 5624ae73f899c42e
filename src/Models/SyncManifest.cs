/*
 * The baseline manifest the sync engine saves as JSON after each pass: what each path looked like
 * on both sides when last in sync, and the uploads still in flight so a later pass can resume them.
 */
namespace ZentaVo.Models;

public sealed class SyncManifest
{
    public Dictionary<string, BaselineEntry> Entries { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, PendingUpload> PendingUploads { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}

public sealed class BaselineEntry
{
    public string LocalSignature { get; set; } = "";
    public string RemoteETag { get; set; } = "";
    public bool IsDirectory { get; set; }
}

public sealed class PendingUpload
{
    public string UploadId { get; set; } = "";
    public string LocalSignature { get; set; } = "";
    /// <summary>
    /// The ETag the upload expects to replace; null for a file new to the server.
    /// </summary>
    public string? RemoteETag { get; set; }
    public int ChunkSize { get; set; }
    public int ChunkCount { get; set; }
}
