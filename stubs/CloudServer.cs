/*
 * STAND-IN for the cloud server, which can't be had here: a small working replacement that speaks
 * DesktopApi's protocol (see the comment at the top of src/Services/DesktopApi.cs) on 127.0.0.1.
 * It keeps the user's drive in <data>/drive and each share in <data>/shares/<id>, as plain folders
 * on disk; a file's ETag is a hash of its bytes. Deleted items go to <data>/trash, which no tree
 * lists, and uploads are held in memory, chunk by chunk, until completed or aborted.
 * Start options: --port (5080), --data (stub-data), --chunk-size (4 MiB).
 */
using System.Security.Cryptography;

namespace ZentaVo.Stubs;

public static class CloudServer
{
    private sealed record UploadRequest(string? Share, string Path, long Size, long MtimeNs, string? ExpectedETag);

    private sealed record Upload(UploadRequest Request, byte[]?[] Chunks);

    public static Task Main(string[] args) => Build(args).RunAsync();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var data = Path.GetFullPath(builder.Configuration["data"] ?? "stub-data");
        var chunkSize = int.Parse(builder.Configuration["chunk-size"] ?? "4194304");
        var app = builder.Build();
        app.Urls.Add($"http://127.0.0.1:{builder.Configuration["port"] ?? "5080"}");

        // One lock over the disk and the uploads keeps the stub simple.
        var gate = new object();
        var uploads = new Dictionary<string, Upload>();

        string Full(string? share, string? path) => Path.Combine(
            string.IsNullOrEmpty(share) ? Path.Combine(data, "drive") : Path.Combine(data, "shares", share),
            path ?? "");
        string ETag(string full)
        {
            if (Directory.Exists(full)) return "folder";
            using var input = File.OpenRead(full);
            return Convert.ToHexString(SHA256.HashData(input))[..32];
        }
        long MtimeNs(FileSystemInfo info) => (info.LastWriteTimeUtc.Ticks - DateTime.UnixEpoch.Ticks) * TimeSpan.NanosecondsPerTick;

        app.MapGet("/tree", (string? share, string? path) =>
        {
            var top = Full(share, path);
            lock (gate)
                return Results.Ok(new DirectoryInfo(top).EnumerateFileSystemInfos("*", SearchOption.AllDirectories)
                    .Select(info => new
                    {
                        Path = Path.GetRelativePath(top, info.FullName).Replace('\\', '/'),
                        IsDirectory = info is DirectoryInfo,
                        SizeBytes = info is FileInfo file ? file.Length : 0,
                        MtimeNs = MtimeNs(info),
                        ETag = ETag(info.FullName)
                    }).ToList());
        });

        app.MapPost("/folders", (string? share, string? path) =>
        {
            lock (gate) Directory.CreateDirectory(Full(share, path));
            return Results.Ok();
        });

        app.MapGet("/files", (string? share, string path) =>
        {
            var full = Full(share, path);
            return File.Exists(full) ? Results.File(File.ReadAllBytes(full)) : Results.NotFound();
        });

        app.MapDelete("/items", (string? share, string path, string? etag) =>
        {
            lock (gate)
            {
                var full = Full(share, path);
                if (!File.Exists(full) && !Directory.Exists(full)) return Results.NotFound("no such item");
                if (ETag(full) != etag) return Results.Text("the item has changed", statusCode: 412);
                var trash = Directory.CreateDirectory(Path.Combine(data, "trash")).FullName;
                var target = Path.Combine(trash, $"{Guid.NewGuid():N}-{Path.GetFileName(full)}");
                if (Directory.Exists(full)) Directory.Move(full, target);
                else File.Move(full, target);
                return Results.Ok();
            }
        });

        app.MapPost("/uploads", (UploadRequest request) =>
        {
            lock (gate)
            {
                var full = Full(request.Share, request.Path);
                if (request.ExpectedETag != (File.Exists(full) ? ETag(full) : null))
                    return Results.Text("the file is not the expected version", statusCode: 412);
                var id = Guid.NewGuid().ToString("N");
                var count = (int)((request.Size + chunkSize - 1) / chunkSize);
                uploads[id] = new Upload(request, new byte[]?[count]);
                return Results.Ok(new { UploadId = id, ChunkSize = chunkSize, ChunkCount = count });
            }
        });

        app.MapGet("/uploads/{id}", (string id) =>
        {
            lock (gate)
                return uploads.TryGetValue(id, out var upload)
                    ? Results.Ok(new { Received = Enumerable.Range(0, upload.Chunks.Length).Where(i => upload.Chunks[i] is not null) })
                    : Results.NotFound("no such upload");
        });

        app.MapPut("/uploads/{id}/{index:int}", async (string id, int index, HttpRequest http) =>
        {
            using var body = new MemoryStream();
            await http.Body.CopyToAsync(body);
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound("no such upload");
                if (index < 0 || index >= upload.Chunks.Length) return Results.BadRequest("no such chunk");
                upload.Chunks[index] = body.ToArray();
                return Results.Ok();
            }
        });

        app.MapPost("/uploads/{id}/complete", (string id) =>
        {
            lock (gate)
            {
                if (!uploads.TryGetValue(id, out var upload)) return Results.NotFound("no such upload");
                if (upload.Chunks.Any(chunk => chunk is null)
                    || upload.Chunks.Sum(chunk => chunk!.LongLength) != upload.Request.Size)
                    return Results.Conflict("the upload is incomplete");
                var full = Full(upload.Request.Share, upload.Request.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(full)!);
                File.WriteAllBytes(full, upload.Chunks.SelectMany(chunk => chunk!).ToArray());
                File.SetLastWriteTimeUtc(full, DateTime.UnixEpoch.AddTicks(upload.Request.MtimeNs / TimeSpan.NanosecondsPerTick));
                uploads.Remove(id);
                return Results.Ok();
            }
        });

        app.MapDelete("/uploads/{id}", (string id) =>
        {
            lock (gate) uploads.Remove(id);
            return Results.Ok();
        });

        return app;
    }
}
