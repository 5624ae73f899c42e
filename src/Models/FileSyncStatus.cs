/*
 * One status row the sync engine records for a path: its scope label, what happened and when.
 */
namespace ZentaVo.Models;

public sealed class FileSyncStatus
{
    public string ScopeLabel { get; set; } = "";
    public string Path { get; set; } = "";
    public string State { get; set; } = "";
    public string Detail { get; set; } = "";
    public DateTime UpdatedAt { get; set; }
}
