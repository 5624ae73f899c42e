/*
 * Test harness: starts the stubs/ server once on 127.0.0.1 with a 4-byte chunk size, and gives each
 * test a scope of its own (a temporary local folder and a remote path), synced by a SyncEngine
 * joined to a DesktopApi as MainWindow joins them. Remote changes of "another client" are written
 * straight into the server's data folder.
 */
using System.Security.Cryptography;
using System.Text;
using ZentaVo.Models;
using ZentaVo.Services;
using ZentaVo.Stubs;
using ZentaVo.Sync;

namespace ZentaVo.Tests;

public sealed class Scope : IDisposable
{
    private static readonly Lazy<(string Url, string Data)> Server = new(() =>
    {
        var data = Directory.CreateTempSubdirectory("zentavo-stub-").FullName;
        var app = CloudServer.Build(["--port", "0", "--data", data, "--chunk-size", "4", "--Logging:LogLevel:Default", "Warning"]);
        app.StartAsync().GetAwaiter().GetResult();
        return (app.Urls.Single(), data);
    });

    private readonly SyncEngine _engine;

    public static string ServerUrl => Server.Value.Url;
    public static string Trash => Path.Combine(Server.Value.Data, "trash");
    public SyncFolderConfig Config { get; }
    public DesktopApi Api { get; }
    public List<FileSyncStatus> Rows { get; } = new();

    public Scope(string? shareId = null, bool canWrite = true) : this(new SyncFolderConfig
    {
        LocalPath = Directory.CreateTempSubdirectory("zentavo-local-").FullName,
        ShareId = shareId,
        CanWrite = canWrite,
        RemoteName = "test",
        RemotePath = "sync/" + Guid.NewGuid().ToString("N")
    }, ServerUrl) { }

    public Scope(SyncFolderConfig config, string serverUrl)
    {
        Config = config;
        Api = new DesktopApi(serverUrl, config);
        _engine = new SyncEngine(Api, config, Rows.Add);
    }

    public Task<SyncSummary> PassAsync() => _engine.SyncOnceAsync();

    public string Local(string relative) => Path.Combine(Config.LocalPath, relative);

    public string Remote(string relative) => Path.Combine(Server.Value.Data,
        Config.ShareId is null ? "drive" : Path.Combine("shares", Config.ShareId), Config.RemotePath, relative);

    /// <summary>
    /// The texts of every file kept under .melsatec-conflicts/label.
    /// </summary>
    public string[] Recovered(string label) => Directory
        .EnumerateFiles(Local(Path.Combine(".melsatec-conflicts", label)), "*", SearchOption.AllDirectories)
        .Select(File.ReadAllText).ToArray();

    public string ManifestPath
    {
        get
        {
            var key = $"{Path.GetFullPath(Config.LocalPath)}|{Config.ShareId ?? "my_drive"}|{Config.RemotePath}";
            var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).ToLowerInvariant()[..28];
            return Path.Combine(ConfigStore.ManifestDirectory, $"sync-manifest-{name}.json");
        }
    }

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public void Dispose()
    {
        Directory.Delete(Config.LocalPath, true);
        File.Delete(ManifestPath);
    }
}
