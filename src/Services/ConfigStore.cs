/*
 * Where the client keeps its files, under the user's local application data folder in one named for
 * the maker, and the reading of its config file: the server address and the folders to sync. A
 * missing file gives the defaults and no folders.
 */
using System.IO;
using System.Text.Json;
using ZentaVo.Models;

namespace ZentaVo.Services;

public static class ConfigStore
{
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MELSATEC");

    public static string ConfigPath { get; } = Path.Combine(Root, "config.json");
    public static string ManifestDirectory { get; } = Path.Combine(Root, "manifests");

    public static AppSettings Load(string path) => File.Exists(path)
        ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new AppSettings()
        : new AppSettings();
}
