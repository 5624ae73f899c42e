/*
 * One item of each side's tree as the sync engine compares them, and the counters of one pass.
 * Paths are relative to the synced folder and '/'-separated.
 */
namespace ZentaVo.Models;

public sealed class LocalEntry
{
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
    public long MtimeNs { get; set; }
    /// <summary>
    /// Size and modification time alone: a change to either counts as a local edit.
    /// </summary>
    public string Signature => $"{Size}:{MtimeNs}";
}

public sealed class RemoteEntry
{
    public string Path { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long SizeBytes { get; set; }
    public long MtimeNs { get; set; }
    public string ETag { get; set; } = "";
}

public sealed class SyncSummary
{
    public int Uploaded { get; set; }
    public int Downloaded { get; set; }
    public int Deleted { get; set; }
    public int Conflicts { get; set; }
    public int Unchanged { get; set; }
}
