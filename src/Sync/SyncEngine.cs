/*
 * Runs one two-way sync pass between a local root folder and a remote scope reached through
 * DesktopApi. SyncOnceAsync compares three views of each path: a fresh walk of the disk, the
 * remote tree, and a JSON baseline manifest saved at the end of the previous pass. It handles type
 * clashes and missing folders first, then files by three-way comparison, then folder deletions
 * deepest first, and finally rebuilds the baseline from the final trees. Local data that would be
 * overwritten or removed is copied or moved into labelled recovery subfolders. Uploads are
 * chunked, and their in-flight state lives in the manifest so a later pass can resume them.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZentaVo.Models;
using ZentaVo.Services;

namespace ZentaVo.Sync;

public sealed class SyncEngine
{
    /// <summary>
    /// Indentation only affects how SaveManifest writes the manifest; reading ignores it.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// These names are matched case-insensitively at any depth in LocalSnapshot, and matching
    /// folders are not descended into. The list includes the engine's own recovery and trash
    /// folders so recovered copies are never synced back.
    /// </summary>
    private static readonly HashSet<string> IgnoredNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".trash", ".melsatec-conflicts", ".melsatec-local-trash", ".DS_Store", ".Spotlight-V100",
        ".Trashes", ".fseventsd", "__MACOSX", "desktop.ini", "Thumbs.db",
        "System Volume Information", "$RECYCLE.BIN"
    };

    private readonly DesktopApi _api;
    private readonly string _root;
    private readonly string _manifestPath;
    /// <summary>
    /// True only when the scope is a share and the config denies writing. When it is set, the pass
    /// skips uploads, remote folder creation and remote deletes.
    /// </summary>
    private readonly bool _readOnly;
    private readonly string _scopeLabel;
    private readonly Action<FileSyncStatus> _record;

    public SyncEngine(DesktopApi api, SyncFolderConfig config, Action<FileSyncStatus> record)
    {
        _api = api;
        // Normalised to an absolute path because LocalPath's containment check and the manifest
        // key below both compare against this exact string.
        _root = Path.GetFullPath(config.LocalPath);
        _readOnly = config.ShareId is not null && !config.CanWrite;
        _scopeLabel = config.RemoteName;
        _record = record;
        Directory.CreateDirectory(_root);
        Directory.CreateDirectory(ConfigStore.ManifestDirectory);
        // The key joins the absolute local root, the share id (or "my_drive"), and the remote
        // path. Pointing the same local folder at a different remote scope therefore gets its own
        // manifest.
        var scopeKey = $"{_root}|{config.ShareId ?? "my_drive"}|{config.RemotePath}";
        // Uses the first 28 lowercase hex characters of the SHA-256 of that key as the file name.
        var manifestName = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scopeKey))).ToLowerInvariant()[..28];
        _manifestPath = Path.Combine(ConfigStore.ManifestDirectory, $"sync-manifest-{manifestName}.json");
    }

    /// <summary>
    /// Any missing, unreadable or unparsable manifest yields an empty one. The next pass then
    /// treats every file as having no baseline and applies first-sync rules.
    /// </summary>
    private SyncManifest LoadManifest()
    {
        try
        {
            if (!File.Exists(_manifestPath)) return new SyncManifest();
            var manifest = JsonSerializer.Deserialize<SyncManifest>(File.ReadAllText(_manifestPath));
            if (manifest is null) return new SyncManifest();
            // Both dictionaries are rebuilt with a case-insensitive comparer, since
            // deserialization yields default comparers; null collections become empty ones.
            manifest.Entries = new Dictionary<string, BaselineEntry>(
                manifest.Entries ?? new(),
                StringComparer.OrdinalIgnoreCase);
            manifest.PendingUploads = new Dictionary<string, PendingUpload>(
                manifest.PendingUploads ?? new(),
                StringComparer.OrdinalIgnoreCase);
            return manifest;
        }
        catch
        {
            return new SyncManifest();
        }
    }

    private void SaveManifest(SyncManifest manifest)
    {
        // The manifest is written to a side file and then moved over the real one. An interrupted
        // write therefore leaves the previous manifest intact instead of truncated JSON.
        var temporary = _manifestPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(manifest, JsonOptions));
        File.Move(temporary, _manifestPath, true);
    }

    /// <summary>
    /// Turns a slash-separated relative path, local or from the remote tree, into an absolute path
    /// under the root, throwing InvalidOperationException on anything unacceptable. For example,
    /// "a\b/" is normalised to "a/b" before any check.
    /// </summary>
    private string LocalPath(string relative)
    {
        var normalized = relative.Replace('\\', '/').Trim('/');
        var parts = normalized.Split('/');
        // Empty, rooted, or containing an empty, "." or ".." segment are all rejected. For
        // example, "a//b" splits into an empty middle part.
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized)
            || parts.Any(part => part is "" or "." or ".."))
            throw new InvalidOperationException("مسیر فایل دریافتی از فضای ابری امن نیست.");

        var invalidChars = Path.GetInvalidFileNameChars();
        foreach (var part in parts)
        {
            // The stem is the text before the first dot with trailing spaces and dots removed,
            // uppercased. "com1.txt" gives COM1, which is reserved; "COM0" and "CONSOLE" are not.
            var stem = part.Split('.', 2)[0].TrimEnd(' ', '.').ToUpperInvariant();
            var reserved = stem is "CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$"
                || (stem.Length == 4
                    && (stem.StartsWith("COM", StringComparison.Ordinal)
                        || stem.StartsWith("LPT", StringComparison.Ordinal))
                    && stem[3] is >= '1' and <= '9');
            // Control characters below space and names ending in a space or dot are also rejected,
            // because Windows would silently alter them.
            if (part.Any(c => invalidChars.Contains(c) || c < ' ') || part.EndsWith(' ')
                || part.EndsWith('.') || reserved)
                throw new InvalidOperationException(
                    $"نام «{part}» با قواعد نام‌گذاری فایل در Windows سازگار نیست.");
        }

        var full = Path.GetFullPath(Path.Combine(_root, normalized.Replace('/', Path.DirectorySeparatorChar)));
        // Comparing against the root plus a separator stops a sibling such as C:\Sync2 from
        // passing as inside C:\Sync.
        var rootWithSeparator = _root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("مسیر فایل خارج از پوشه همگام‌سازی است.");
        return full;
    }

    private static long MtimeNs(DateTime utc)
    {
        // DateTime ticks are 100 ns, so the tick difference times 100 is nanoseconds since the
        // Unix epoch. One second after the epoch is 10,000,000 ticks, giving 1,000,000,000.
        // Pre-1970 times clamp to 0.
        var unixNs = (utc.ToUniversalTime().Ticks - DateTime.UnixEpoch.Ticks) * TimeSpan.NanosecondsPerTick;
        return Math.Max(0, unixNs);
    }

    /// <summary>
    /// Walks the tree iteratively with an explicit stack, keyed by root-relative paths with forward
    /// slashes and compared case-insensitively.
    /// </summary>
    private Dictionary<string, LocalEntry> LocalSnapshot()
    {
        var result = new Dictionary<string, LocalEntry>(StringComparer.OrdinalIgnoreCase);
        var folders = new Stack<string>();
        folders.Push(_root);
        while (folders.Count > 0)
        {
            var folder = folders.Pop();
            foreach (var path in Directory.EnumerateFileSystemEntries(folder))
            {
                var name = Path.GetFileName(path);
                // Temporary resumable-transfer files are excluded by prefix, in addition to the
                // fixed ignore list.
                if (IgnoredNames.Contains(name) || name.StartsWith(".melsatec-resumable-", StringComparison.OrdinalIgnoreCase)) continue;
                var attributes = File.GetAttributes(path);
                // Reparse points such as symlinks and junctions are neither recorded nor
                // descended, so the walk never leaves the root through a link.
                if ((attributes & FileAttributes.ReparsePoint) != 0) continue;
                var isDirectory = (attributes & FileAttributes.Directory) != 0;
                var relative = Path.GetRelativePath(_root, path).Replace('\\', '/');
                FileSystemInfo info = isDirectory ? new DirectoryInfo(path) : new FileInfo(path);
                info.Refresh();
                var entry = new LocalEntry
                {
                    Path = relative,
                    IsDirectory = isDirectory,
                    Size = isDirectory ? 0 : ((FileInfo)info).Length,
                    MtimeNs = MtimeNs(info.LastWriteTimeUtc)
                };
                // Two entries differing only in letter case throw, aborting the whole pass before
                // anything is changed.
                if (!result.TryAdd(relative, entry))
                    throw new InvalidOperationException(
                        $"در ویندوز نمی‌توان دو فایل با نام‌های متفاوت فقط از نظر حروف بزرگ و کوچک را همگام کرد: {relative}");
                if (isDirectory) folders.Push(path);
            }
        }
        return result;
    }

    /// <summary>
    /// Builds a recovery path under the conflicts folder, then the label, then the item's original
    /// relative directory. The name gets a UTC timestamp with milliseconds inserted before the
    /// extension, so "docs/a.txt" keeps ".txt" and lands under "docs". The extension split also
    /// applies to folder names.
    /// </summary>
    private string ConflictPath(string relative, string label)
    {
        var directory = Path.GetDirectoryName(relative.Replace('/', Path.DirectorySeparatorChar)) ?? "";
        var fileName = Path.GetFileName(relative);
        var extension = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff");
        var conflictName = string.IsNullOrEmpty(extension)
            ? $"{stem} (MELSATEC conflict {timestamp})"
            : $"{stem} (MELSATEC conflict {timestamp}){extension}";
        var destinationDirectory = Path.Combine(_root, ".melsatec-conflicts", label, directory);
        Directory.CreateDirectory(destinationDirectory);
        return Path.Combine(destinationDirectory, conflictName);
    }

    /// <summary>
    /// Copies recursively, overwriting same-named files and skipping reparse-point files and
    /// folders at every level.
    /// </summary>
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.EnumerateFiles(source))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
            var target = Path.Combine(destination, Path.GetFileName(file));
            File.Copy(file, target, true);
        }
        foreach (var folder in Directory.EnumerateDirectories(source))
        {
            if ((File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0) continue;
            CopyDirectory(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// Copies rather than moves, so the original stays in place for the caller to overwrite with a
    /// download. Does nothing if the path no longer exists.
    /// </summary>
    private void PreserveLocal(string relative, string label = "local-conflicts")
    {
        var localPath = LocalPath(relative);
        if (!File.Exists(localPath) && !Directory.Exists(localPath)) return;
        var conflictPath = ConflictPath(relative, label);
        if (Directory.Exists(localPath)) CopyDirectory(localPath, conflictPath);
        else File.Copy(localPath, conflictPath, true);
    }

    /// <summary>
    /// Moves the item out, so the local path is empty afterwards and will not be seen by later
    /// snapshots.
    /// </summary>
    private void QuarantineLocal(string relative)
    {
        var localPath = LocalPath(relative);
        if (!File.Exists(localPath) && !Directory.Exists(localPath)) return;
        var conflictPath = ConflictPath(relative, "remote-deleted");
        if (Directory.Exists(localPath)) Directory.Move(localPath, conflictPath);
        else File.Move(localPath, conflictPath, true);
    }

    private void MakeLocalFolder(string relative) => Directory.CreateDirectory(LocalPath(relative));

    /// <summary>
    /// Each status row is stamped with local time and the scope label, then handed to the callback.
    /// </summary>
    private void Record(string path, string state, string detail = "") => _record(new FileSyncStatus
    {
        ScopeLabel = _scopeLabel,
        Path = path,
        State = state,
        Detail = detail,
        UpdatedAt = DateTime.Now
    });

    /// <summary>
    /// Mutates and returns the same manifest instance; callers reassign it to keep one reference.
    /// The expected remote ETag is null for a new file or the baseline ETag for an update.
    /// </summary>
    private async Task<SyncManifest> UploadFileAsync(
        LocalEntry entry,
        string? remoteETag,
        SyncManifest manifest,
        CancellationToken ct)
    {
        var localPath = LocalPath(entry.Path);
        PendingUpload pending;
        // A saved upload is reused only if the local signature and the expected remote ETag both
        // match. Otherwise the bytes or the target changed and the old chunks are useless.
        if (manifest.PendingUploads.TryGetValue(entry.Path, out var saved)
            && saved.LocalSignature == entry.Signature
            && saved.RemoteETag == remoteETag)
        {
            try
            {
                // The status probe confirms the server still knows the upload id. If it throws,
                // the old id is aborted and a fresh upload is initialised.
                await _api.UploadStatusAsync(saved.UploadId, ct);
                pending = saved;
            }
            catch
            {
                await _api.AbortUploadAsync(saved.UploadId);
                manifest.PendingUploads.Remove(entry.Path);
                var initialized = await _api.UploadInitAsync(entry.Path, entry.Size, entry.MtimeNs, remoteETag, ct);
                pending = new PendingUpload
                {
                    UploadId = initialized.UploadId,
                    LocalSignature = entry.Signature,
                    RemoteETag = remoteETag,
                    ChunkSize = initialized.ChunkSize,
                    ChunkCount = initialized.ChunkCount
                };
                manifest.PendingUploads[entry.Path] = pending;
                SaveManifest(manifest);
            }
        }
        else
        {
            // A stale pending upload for this path is aborted before a new one replaces it in the
            // dictionary.
            if (manifest.PendingUploads.TryGetValue(entry.Path, out var stale))
                await _api.AbortUploadAsync(stale.UploadId);
            var initialized = await _api.UploadInitAsync(entry.Path, entry.Size, entry.MtimeNs, remoteETag, ct);
            pending = new PendingUpload
            {
                UploadId = initialized.UploadId,
                LocalSignature = entry.Signature,
                RemoteETag = remoteETag,
                ChunkSize = initialized.ChunkSize,
                ChunkCount = initialized.ChunkCount
            };
            manifest.PendingUploads[entry.Path] = pending;
            // Saved right after init so that, if the process dies mid-transfer, the next pass
            // finds the id and can resume.
            SaveManifest(manifest);
        }

        try
        {
            var status = await _api.UploadStatusAsync(pending.UploadId, ct);
            // Chunk indices the server already holds are skipped, which is what makes a resumed
            // upload send only the rest.
            var received = status.Received.ToHashSet();
            await using var input = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024, true);
            for (var index = 0; index < pending.ChunkCount; index++)
            {
                ct.ThrowIfCancellationRequested();
                if (received.Contains(index)) continue;
                // With a 4 MiB chunk size, index 2 starts at 8 MiB. For a 10 MiB file that chunk's
                // count is min(4, 10−8) = 2 MiB. Max(0, …) keeps the count from going negative if
                // the offset passes the size.
                var offset = (long)index * pending.ChunkSize;
                input.Seek(offset, SeekOrigin.Begin);
                var count = (int)Math.Min(pending.ChunkSize, Math.Max(0, entry.Size - offset));
                var buffer = new byte[count];
                var totalRead = 0;
                // ReadAsync may return fewer bytes than asked, so this loops until the chunk is
                // full. A zero read means the file shrank since the snapshot.
                while (totalRead < count)
                {
                    var read = await input.ReadAsync(buffer.AsMemory(totalRead, count - totalRead), ct);
                    if (read == 0)
                        throw new EndOfStreamException("فایل محلی هنگام آپلود کوتاه‌تر از مقدار ثبت‌شده شد.");
                    totalRead += read;
                }
                await _api.UploadChunkAsync(pending.UploadId, index, buffer, ct);
            }
            await _api.UploadCompleteAsync(pending.UploadId, ct);
            // The pending record is cleared only after the server confirms completion.
            manifest.PendingUploads.Remove(entry.Path);
            SaveManifest(manifest);
            return manifest;
        }
        catch
        {
            // Any failure here, including cancellation, aborts the upload and drops its record
            // before rethrowing. An upload that fails this way is started fresh next time rather
            // than resumed.
            await _api.AbortUploadAsync(pending.UploadId);
            manifest.PendingUploads.Remove(entry.Path);
            SaveManifest(manifest);
            throw;
        }
    }

    /// <summary>
    /// Lists the remote tree; a case-only duplicate there throws, just as one does locally.
    /// </summary>
    public async Task<SyncSummary> SyncOnceAsync(CancellationToken ct = default)
    {
        var summary = new SyncSummary();
        var manifest = LoadManifest();
        await _api.EnsureRemotePathAsync(ct);
        var remoteEntries = await _api.TreeAsync(ct);
        var remote = new Dictionary<string, RemoteEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in remoteEntries)
            if (!remote.TryAdd(item.Path, item))
                throw new InvalidOperationException(
                    $"فضای ابری شامل دو نام است که در ویندوز فقط از نظر حروف بزرگ و کوچک تفاوت دارند: {item.Path}");
        var local = LocalSnapshot();

        // Handles a path that is a folder on one side and a file on the other; the remote kind
        // wins. A local folder is moved out whole, while a local file is copied and then deleted.
        foreach (var path in local.Keys.Intersect(remote.Keys, StringComparer.OrdinalIgnoreCase).ToList())
        {
            var localItem = local[path];
            var remoteItem = remote[path];
            if (localItem.IsDirectory == remoteItem.IsDirectory) continue;
            if (localItem.IsDirectory) QuarantineLocal(path);
            else
            {
                PreserveLocal(path, "type-conflicts");
                File.Delete(LocalPath(path));
            }
            if (remoteItem.IsDirectory) MakeLocalFolder(path);
            else await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
            summary.Conflicts++; summary.Downloaded++;
            Record(path, "تعارض نوع", "نسخه محلی در پوشه بازیابی نگهداری شد");
            // The snapshot is retaken after each fix because the local tree just changed shape.
            local = LocalSnapshot();
        }

        // Creates missing remote folders locally, shallowest first by slash count, so parents
        // exist before children. A baseline folder that one side lacks was deleted there, so
        // neither loop recreates it; the folder pass below settles it.
        foreach (var item in remoteEntries.Where(x => x.IsDirectory).OrderBy(x => x.Path.Count(c => c == '/')))
        {
            if (local.ContainsKey(item.Path) || manifest.Entries.ContainsKey(item.Path)) continue;
            MakeLocalFolder(item.Path);
            summary.Downloaded++;
            Record(item.Path, "دانلود پوشه");
        }
        if (!_readOnly)
        foreach (var item in local.Values.Where(x => x.IsDirectory).OrderBy(x => x.Path.Count(c => c == '/')))
        {
            if (remote.ContainsKey(item.Path) || manifest.Entries.ContainsKey(item.Path)) continue;
            await _api.CreateFolderAsync(item.Path, ct);
            summary.Uploaded++;
            Record(item.Path, "آپلود پوشه");
        }

        // Candidate files are the union of remote, local and baseline files. A file deleted on
        // both sides is still visited; it matches no branch and drops out of the rebuilt baseline.
        var paths = remote.Where(x => !x.Value.IsDirectory).Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        paths.UnionWith(local.Where(x => !x.Value.IsDirectory).Select(x => x.Key));
        paths.UnionWith(manifest.Entries.Where(x => !x.Value.IsDirectory).Select(x => x.Key));

        foreach (var path in paths.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            local.TryGetValue(path, out var localItem);
            remote.TryGetValue(path, out var remoteItem);
            manifest.Entries.TryGetValue(path, out var baseline);

            if (baseline is null)
            {
                if (localItem is not null && remoteItem is not null)
                {
                    // Without a baseline, files count as identical when sizes match and mtimes
                    // agree at 100-ns granularity. For example, 1,000,000,050 and 1,000,000,099 ns
                    // both divide to 10,000,000.
                    if (localItem.Size == remoteItem.SizeBytes
                        && localItem.MtimeNs / TimeSpan.NanosecondsPerTick == remoteItem.MtimeNs / TimeSpan.NanosecondsPerTick)
                    {
                        summary.Unchanged++;
                        Record(path, "همگام");
                    }
                    else
                    {
                        // Otherwise the remote copy wins and the local bytes are kept in recovery.
                        PreserveLocal(path);
                        await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                        summary.Conflicts++; summary.Downloaded++;
                        Record(path, "تعارض اولیه", "نسخه محلی حفظ و نسخه فضای ابری دریافت شد");
                    }
                }
                else if (localItem is not null)
                {
                    // A local-only file on a read-only share is never uploaded. It also never
                    // gains a baseline, so every pass reports it the same way.
                    if (_readOnly)
                    {
                        summary.Unchanged++;
                        Record(path, "فقط محلی", "این اشتراک فقط خواندنی است");
                        continue;
                    }
                    manifest = await UploadFileAsync(localItem, null, manifest, ct);
                    summary.Uploaded++;
                    Record(path, "آپلود شد");
                }
                else if (remoteItem is not null)
                {
                    await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                    summary.Downloaded++;
                    Record(path, "دانلود شد");
                }
                continue;
            }

            if (localItem is not null && remoteItem is not null)
            {
                // Changes are judged against the baseline: the local signature for this side and
                // the ETag for the remote side.
                var localChanged = localItem.Signature != baseline.LocalSignature;
                var remoteChanged = remoteItem.ETag != baseline.RemoteETag;
                if (localChanged && remoteChanged)
                {
                    PreserveLocal(path);
                    await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                    summary.Conflicts++; summary.Downloaded++;
                    Record(path, "تعارض", "هر دو نسخه تغییر کرده بودند؛ نسخه محلی در بازیابی نگهداری شد");
                }
                else if (localChanged && _readOnly)
                {
                    PreserveLocal(path);
                    await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                    summary.Conflicts++; summary.Downloaded++;
                    Record(path, "تعارض دسترسی", "اشتراک فقط خواندنی است؛ تغییر محلی در بازیابی نگهداری شد");
                }
                else if (localChanged)
                {
                    manifest = await UploadFileAsync(localItem, baseline.RemoteETag, manifest, ct);
                    summary.Uploaded++;
                    Record(path, "آپلود شد");
                }
                else if (remoteChanged)
                {
                    await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                    summary.Downloaded++;
                    Record(path, "دانلود شد");
                }
                else { summary.Unchanged++; Record(path, "همگام"); }
                continue;
            }

            if (localItem is null && remoteItem is not null)
            {
                // A file missing locally is restored if the remote changed since the baseline or
                // the share is read-only. Otherwise the local deletion is sent, with the current
                // ETag as a precondition.
                if (remoteItem.ETag != baseline.RemoteETag || _readOnly)
                {
                    await _api.DownloadAsync(remoteItem, LocalPath(path), ct);
                    summary.Downloaded++;
                    Record(path, "بازیابی شد",
                        _readOnly ? "حذف محلی به فضای اشتراکی منتقل نمی‌شود" : "نسخه جدید فضای ابری دریافت شد");
                }
                else
                {
                    await _api.DeleteRemoteAsync(path, remoteItem.ETag, ct);
                    summary.Deleted++;
                    Record(path, "به زباله‌دان منتقل شد");
                }
                continue;
            }

            if (localItem is not null && remoteItem is null)
            {
                // Preserve local bytes even for a remotely planned deletion.
                // Never move a modified file into .melsatec-local-trash implicitly.
                QuarantineLocal(path);
                // The file was already moved to recovery above; the signature check only decides
                // whether this counts as a conflict or a deletion.
                if (localItem.Signature != baseline.LocalSignature)
                {
                    summary.Conflicts++;
                    Record(path, "تعارض حذف", "فایل محلی در پوشه بازیابی نگهداری شد");
                }
                else { summary.Deleted++; Record(path, "حذف از ابر"); }
            }
        }

        // Folder candidates are the union of remote, local and baseline folders, checked against
        // fresh trees because the file pass changed both sides.
        var directoryPaths = remote.Where(x => x.Value.IsDirectory).Select(x => x.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        directoryPaths.UnionWith(local.Where(x => x.Value.IsDirectory).Select(x => x.Key));
        directoryPaths.UnionWith(manifest.Entries.Where(x => x.Value.IsDirectory).Select(x => x.Key));
        var afterFileLocal = LocalSnapshot();
        var afterFileRemote = (await _api.TreeAsync(ct)).ToDictionary(x => x.Path, StringComparer.OrdinalIgnoreCase);
        // Deepest first, so child folders are settled before their parents are considered.
        foreach (var path in directoryPaths.OrderByDescending(x => x.Count(c => c == '/')))
        {
            afterFileLocal.TryGetValue(path, out var localItem);
            afterFileRemote.TryGetValue(path, out var remoteItem);
            var wasKnown = manifest.Entries.ContainsKey(path);
            if (wasKnown && localItem is null && remoteItem is not null
                && remoteItem.IsDirectory)
            {
                if (_readOnly)
                {
                    MakeLocalFolder(path);
                    summary.Downloaded++;
                    Record(path, "بازیابی پوشه", "اشتراک فقط خواندنی است");
                    continue;
                }
                // A known folder deleted locally is removed remotely only once nothing remains
                // beneath it in the refreshed remote tree, less the child folders removed here.
                if (!afterFileRemote.Keys.Any(x => x.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    await _api.DeleteRemoteAsync(path, remoteItem.ETag, ct);
                    afterFileRemote.Remove(path);
                    summary.Deleted++;
                    Record(path, "پوشه به زباله‌دان منتقل شد");
                }
            }
            else if (wasKnown && localItem is not null && remoteItem is null && localItem.IsDirectory)
            {
                QuarantineLocal(path);
                summary.Conflicts++;
                Record(path, "تعارض حذف پوشه", "پوشه محلی در بازیابی نگهداری شد");
            }
        }

        var finalRemote = await _api.TreeAsync(ct);
        var finalLocal = LocalSnapshot();
        // The new baseline holds only paths present on both sides in the final trees. Anything
        // else is treated as having no baseline on the next pass.
        var finalManifest = new Dictionary<string, BaselineEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var remoteItem in finalRemote)
            if (finalLocal.TryGetValue(remoteItem.Path, out var localItem))
                finalManifest[remoteItem.Path] = new BaselineEntry
                {
                    LocalSignature = localItem.Signature,
                    RemoteETag = remoteItem.ETag,
                    IsDirectory = remoteItem.IsDirectory
                };
        manifest.Entries = finalManifest;
        SaveManifest(manifest);
        return summary;
    }
}
