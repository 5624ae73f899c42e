/*
 * One folder the client keeps in sync, as the config file gives it: the local folder, the share it
 * is bound to (null for the user's own drive), whether the share may be written, the label shown on
 * status rows, and the path inside the remote scope.
 */
namespace ZentaVo.Models;

public sealed class SyncFolderConfig
{
    public string LocalPath { get; set; } = "";
    public string? ShareId { get; set; }
    public bool CanWrite { get; set; }
    public string RemoteName { get; set; } = "";
    public string RemotePath { get; set; } = "";
}
