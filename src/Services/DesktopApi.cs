/*
 * Talks to the cloud server for one configured folder: its share (or the user's own drive) and its
 * remote path. Every path it takes or returns is relative to that remote path, '/'-separated. The
 * protocol is JSON over HTTP; share is empty for the user's own drive and path is from the scope's
 * root:
 *   GET    tree?share=&path=          every file and folder below path, as RemoteEntry
 *   POST   folders?share=&path=       creates a folder, parents included
 *   GET    files?share=&path=         a file's bytes
 *   DELETE items?share=&path=&etag=   moves an item to the trash; 412 when its ETag is another
 *   POST   uploads                    {share, path, size, mtimeNs, expectedETag} gives
 *                                     {uploadId, chunkSize, chunkCount}; 412 when expectedETag is
 *                                     not the file's current one (null: the file must not exist)
 *   GET    uploads/{id}               {received: [chunk indices]}; 404 for an unknown id
 *   PUT    uploads/{id}/{index}       one chunk's bytes
 *   POST   uploads/{id}/complete      writes the file with the mtime given at init, new ETag
 *   DELETE uploads/{id}               drops the upload
 * A refused or failed request throws, which ends the engine's pass with that error.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using ZentaVo.Models;

namespace ZentaVo.Services;

public sealed class DesktopApi
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string? _shareId;
    private readonly string _remotePath;

    public DesktopApi(string serverUrl, SyncFolderConfig config)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/") };
        _shareId = config.ShareId;
        _remotePath = config.RemotePath.Replace('\\', '/').Trim('/');
    }

    /// <summary>
    /// The path from the scope's root of a path relative to the remote path.
    /// </summary>
    private string ScopePath(string relative) =>
        string.Join('/', new[] { _remotePath, relative.Trim('/') }.Where(part => part != ""));

    private string Query(string relative) =>
        $"share={Uri.EscapeDataString(_shareId ?? "")}&path={Uri.EscapeDataString(ScopePath(relative))}";

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        var response = await _http.SendAsync(
            new HttpRequestMessage(method, url) { Content = content }, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
            throw new HttpRequestException(
                $"فضای ابری درخواست را نپذیرفت ({(int)response.StatusCode}): {await response.Content.ReadAsStringAsync(ct)}",
                null, response.StatusCode);
    }

    private async Task<T> ReadAsync<T>(HttpMethod method, string url, HttpContent? content, CancellationToken ct)
    {
        using var response = await SendAsync(method, url, content, ct);
        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct))!;
    }

    private async Task SendOnlyAsync(HttpMethod method, string url, HttpContent? content, CancellationToken ct) =>
        (await SendAsync(method, url, content, ct)).Dispose();

    public Task EnsureRemotePathAsync(CancellationToken ct) => CreateFolderAsync("", ct);

    public Task<List<RemoteEntry>> TreeAsync(CancellationToken ct) =>
        ReadAsync<List<RemoteEntry>>(HttpMethod.Get, "tree?" + Query(""), null, ct);

    public Task CreateFolderAsync(string path, CancellationToken ct) =>
        SendOnlyAsync(HttpMethod.Post, "folders?" + Query(path), null, ct);

    public Task DeleteRemoteAsync(string path, string etag, CancellationToken ct) =>
        SendOnlyAsync(HttpMethod.Delete, $"items?{Query(path)}&etag={Uri.EscapeDataString(etag)}", null, ct);

    /// <summary>
    /// Writes to a temporary file beside the target, whose prefix the engine's walk skips, then moves
    /// it over the target with the entry's mtime, so the file counts as equal on both sides.
    /// </summary>
    public async Task DownloadAsync(RemoteEntry entry, string localPath, CancellationToken ct)
    {
        var folder = Path.GetDirectoryName(localPath)!;
        Directory.CreateDirectory(folder);
        var temporary = Path.Combine(folder, $".melsatec-resumable-{Guid.NewGuid():N}");
        try
        {
            using (var response = await SendAsync(HttpMethod.Get, "files?" + Query(entry.Path), null, ct))
            await using (var output = File.Create(temporary))
                await response.Content.CopyToAsync(output, ct);
            File.SetLastWriteTimeUtc(temporary, DateTime.UnixEpoch.AddTicks(entry.MtimeNs / TimeSpan.NanosecondsPerTick));
            File.Move(temporary, localPath, true);
        }
        catch
        {
            File.Delete(temporary);
            throw;
        }
    }

    public Task<UploadSession> UploadInitAsync(string path, long size, long mtimeNs, string? expectedETag, CancellationToken ct) =>
        ReadAsync<UploadSession>(HttpMethod.Post, "uploads", JsonContent.Create(
            new { share = _shareId, path = ScopePath(path), size, mtimeNs, expectedETag }, options: JsonOptions), ct);

    public Task<UploadStatus> UploadStatusAsync(string uploadId, CancellationToken ct) =>
        ReadAsync<UploadStatus>(HttpMethod.Get, $"uploads/{uploadId}", null, ct);

    public Task UploadChunkAsync(string uploadId, int index, byte[] bytes, CancellationToken ct) =>
        SendOnlyAsync(HttpMethod.Put, $"uploads/{uploadId}/{index}", new ByteArrayContent(bytes), ct);

    public Task UploadCompleteAsync(string uploadId, CancellationToken ct) =>
        SendOnlyAsync(HttpMethod.Post, $"uploads/{uploadId}/complete", null, ct);

    /// <summary>
    /// Best effort and never throws: the engine calls it from its catch blocks.
    /// </summary>
    public async Task AbortUploadAsync(string uploadId)
    {
        try { await SendOnlyAsync(HttpMethod.Delete, $"uploads/{uploadId}", null, CancellationToken.None); }
        catch { }
    }
}

public sealed record UploadSession(string UploadId, int ChunkSize, int ChunkCount);

public sealed record UploadStatus(List<int> Received);
