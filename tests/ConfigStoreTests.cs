/*
 * Job 10: the config file's server address and folders set what is synced; a missing file gives the
 * defaults.
 */
using ZentaVo.Services;

namespace ZentaVo.Tests;

public class ConfigStoreTests
{
    [Fact] // Job 10
    public async Task ConfigFileGivesTheServerAndFolders()
    {
        var local = Directory.CreateTempSubdirectory("zentavo-local-").FullName;
        var path = Path.GetTempFileName();
        // The JSON uses the classes' own property casing; the Web defaults in ConfigStore.Load
        // match names case-insensitively. A fresh remote path keeps earlier runs' files out of the
        // check.
        File.WriteAllText(path, $$"""
            {
              "ServerUrl": "{{Scope.ServerUrl}}",
              "Folders": [
                { "LocalPath": "{{local}}", "ShareId": "team", "CanWrite": true,
                  "RemoteName": "Team", "RemotePath": "from-config/{{Guid.NewGuid():N}}" }
              ]
            }
            """);

        var settings = ConfigStore.Load(path);
        // The scope is built from the loaded folder and server address rather than Scope's
        // defaults, so the pass goes where the config points.
        using var scope = new Scope(settings.Folders.Single(), settings.ServerUrl);
        Scope.Write(scope.Local("a.txt"), "from config");
        await scope.PassAsync();

        Assert.Equal("from config", File.ReadAllText(scope.Remote("a.txt")));
        // Every status row carries the folder's RemoteName from the config as its scope label.
        Assert.All(scope.Rows, row => Assert.Equal("Team", row.ScopeLabel));
        File.Delete(path);
    }

    [Fact]
    public void MissingConfigFileGivesTheDefaults()
    {
        // This file sits inside a directory that was never created, so it cannot exist.
        var settings = ConfigStore.Load(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "config.json"));

        Assert.Equal("http://127.0.0.1:5080", settings.ServerUrl);
        Assert.Empty(settings.Folders);
    }
}
