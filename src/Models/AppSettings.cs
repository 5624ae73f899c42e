/*
 * What the config file holds: the cloud server's address and the folders to sync.
 */
namespace ZentaVo.Models;

public sealed class AppSettings
{
    public string ServerUrl { get; set; } = "http://127.0.0.1:5080";
    public List<SyncFolderConfig> Folders { get; set; } = new();
}
