/*
 * One short test a job of the sync engine (jobs 4 to 8), each through SyncEngine, DesktopApi and
 * the stubs/ server as MainWindow joins them, then the rules those jobs rest on.
 */
using System.Text.Json;
using ZentaVo.Models;

namespace ZentaVo.Tests;

public class SyncEngineTests
{
    [Fact] // Job 4
    public async Task NewFilesAndFoldersGoBothWays()
    {
        using var scope = new Scope();
        // With the 4-byte chunk size Scope gives the server, these ten bytes go up as (10 + 4 - 1)
        // / 4 = 3 chunks of 4, 4 and 2 bytes.
        Scope.Write(scope.Local("up/new.txt"), "0123456789");
        Directory.CreateDirectory(scope.Local("empty-up"));
        Scope.Write(scope.Remote("down/new.txt"), "from the cloud");
        Directory.CreateDirectory(scope.Remote("empty-down"));

        await scope.PassAsync();
        // The second pass checks that the first left both sides agreeing: a downloaded file is
        // given the server's mtime, so its signature matches the baseline and nothing travels
        // again.
        var next = await scope.PassAsync();

        Assert.Equal("0123456789", File.ReadAllText(scope.Remote("up/new.txt")));
        Assert.True(Directory.Exists(scope.Remote("empty-up")));
        Assert.Equal("from the cloud", File.ReadAllText(scope.Local("down/new.txt")));
        Assert.True(Directory.Exists(scope.Local("empty-down")));
        Assert.Equal((0, 0, 0, 0, 2), (next.Uploaded, next.Downloaded, next.Deleted, next.Conflicts, next.Unchanged));
    }

    [Fact]
    public async Task ChangedFilesTravelOnALaterPass()
    {
        using var scope = new Scope();
        Scope.Write(scope.Local("mine.txt"), "v1");
        Scope.Write(scope.Remote("theirs.txt"), "v1");
        await scope.PassAsync();
        // "version 2" is longer than "v1", so the local size changes and the size:mtime signature
        // differs even if the write lands on the same timestamp; on the server the ETag is a hash
        // of the bytes, so any new content is seen.
        Scope.Write(scope.Local("mine.txt"), "version 2");
        Scope.Write(scope.Remote("theirs.txt"), "version 2");

        var summary = await scope.PassAsync();

        Assert.Equal("version 2", File.ReadAllText(scope.Remote("mine.txt")));
        Assert.Equal("version 2", File.ReadAllText(scope.Local("theirs.txt")));
        // Each file changed on one side only since the baseline, so neither counts as a conflict.
        Assert.Equal((1, 1, 0), (summary.Uploaded, summary.Downloaded, summary.Conflicts));
    }

    [Fact]
    public async Task DeletionsTravelBothWays()
    {
        using var scope = new Scope();
        Scope.Write(scope.Local("gone-here.txt"), "a");
        Scope.Write(scope.Local("gone-here-dir/sub/f.txt"), "b");
        Scope.Write(scope.Local("gone-there.txt"), "c");
        Scope.Write(scope.Local("gone-there-dir/sub/f.txt"), "d");
        await scope.PassAsync();
        // A file and a nested folder tree are deleted on each side, after the first pass has
        // recorded all four in the manifest.
        File.Delete(scope.Local("gone-here.txt"));
        Directory.Delete(scope.Local("gone-here-dir"), true);
        File.Delete(scope.Remote("gone-there.txt"));
        Directory.Delete(scope.Remote("gone-there-dir"), true);

        await scope.PassAsync();

        // Local deletions reach the server as moves to its trash, which leaves the remote scope
        // empty; a moved folder keeps its own name after the guid prefix there.
        Assert.Empty(Directory.EnumerateFileSystemEntries(scope.Remote("")));
        Assert.Contains(Directory.EnumerateDirectories(Scope.Trash), path => path.EndsWith("-gone-here-dir"));
        // Remote deletions remove the local copies, but their bytes are kept under
        // .melsatec-conflicts, which is then the only local entry left.
        Assert.Equal([".melsatec-conflicts"], Directory.EnumerateFileSystemEntries(scope.Local("")).Select(Path.GetFileName));
        // The kept texts include the file from inside the deleted nested folder; Order makes the
        // check independent of enumeration order.
        Assert.Equal(["c", "d"], scope.Recovered("remote-deleted").Order());
        // Nothing comes back on the next pass.
        var next = await scope.PassAsync();
        // No uploads here shows that the copies kept under .melsatec-conflicts are not sent to the
        // server as new local files.
        Assert.Equal((0, 0), (next.Uploaded, next.Downloaded));
    }

    [Fact] // Job 5
    public async Task EditOnBothSidesKeepsTheLocalBytes()
    {
        using var scope = new Scope();
        Scope.Write(scope.Local("doc.txt"), "v1");
        await scope.PassAsync();
        Scope.Write(scope.Local("doc.txt"), "local edit");
        Scope.Write(scope.Remote("doc.txt"), "remote edit");

        // Both sides changed since the baseline: the server's version replaces the local file, the
        // local bytes are kept under local-conflicts, and one conflict is counted.
        var summary = await scope.PassAsync();

        Assert.Equal(1, summary.Conflicts);
        Assert.Equal("remote edit", File.ReadAllText(scope.Local("doc.txt")));
        Assert.Equal(["local edit"], scope.Recovered("local-conflicts"));
    }

    [Fact]
    public async Task FirstSyncDifferencesAndTypeClashesLetTheRemoteWin()
    {
        // With no manifest yet there is no baseline, so every path that differs between the sides
        // is treated as a first-sync difference.
        using var scope = new Scope();
        Scope.Write(scope.Local("both.txt"), "local");
        Scope.Write(scope.Remote("both.txt"), "remote!");
        Scope.Write(scope.Local("clash-a"), "local file");
        Scope.Write(scope.Remote("clash-a/inner.txt"), "remote folder");
        Scope.Write(scope.Local("clash-b/inner.txt"), "local folder");
        Scope.Write(scope.Remote("clash-b"), "remote file");

        var summary = await scope.PassAsync();

        // Three conflicts: both.txt with different contents, clash-a as a local file against a
        // remote folder, and clash-b as a local folder against a remote file.
        Assert.Equal(3, summary.Conflicts);
        Assert.Equal("remote!", File.ReadAllText(scope.Local("both.txt")));
        Assert.Equal("remote folder", File.ReadAllText(scope.Local("clash-a/inner.txt")));
        Assert.Equal("remote file", File.ReadAllText(scope.Local("clash-b")));
        Assert.Equal(["local"], scope.Recovered("local-conflicts"));
        // The replaced local file goes under type-conflicts, while the files inside the replaced
        // local folder go under remote-deleted.
        Assert.Equal(["local file"], scope.Recovered("type-conflicts"));
        Assert.Equal(["local folder"], scope.Recovered("remote-deleted"));
    }

    [Fact] // Job 6
    public async Task ReadOnlyShareUndoesLocalChanges()
    {
        // A share opened with CanWrite false: changes made locally are never written to the
        // server.
        using var scope = new Scope("team", canWrite: false);
        Scope.Write(scope.Remote("edited.txt"), "cloud");
        Scope.Write(scope.Remote("deleted.txt"), "cloud");
        await scope.PassAsync();
        Scope.Write(scope.Local("edited.txt"), "local edit");
        File.Delete(scope.Local("deleted.txt"));
        Scope.Write(scope.Local("local-only.txt"), "mine");

        await scope.PassAsync();

        // The local edit and the local deletion are both undone from the server's copy, and the
        // edited bytes are kept under local-conflicts.
        Assert.Equal("cloud", File.ReadAllText(scope.Local("edited.txt")));
        Assert.Equal("cloud", File.ReadAllText(scope.Local("deleted.txt")));
        Assert.Equal(["local edit"], scope.Recovered("local-conflicts"));
        Assert.Equal("mine", File.ReadAllText(scope.Local("local-only.txt")));
        Assert.False(File.Exists(scope.Remote("local-only.txt")));
        // A file that exists only locally stays on disk and never reaches the server; instead it
        // gets a status row with this state.
        Assert.Contains(scope.Rows, row => row.Path == "local-only.txt" && row.State == "فقط محلی");
    }

    [Fact] // Job 7
    public async Task PendingUploadResumesWithoutResendingHeldChunks()
    {
        // This builds the state an interrupted pass would leave behind: an upload session with
        // chunk 0 held by the server, and a manifest that records the session under
        // PendingUploads.
        using var scope = new Scope();
        Scope.Write(scope.Local("big.bin"), "AAAABBBBCC");
        var written = File.GetLastWriteTimeUtc(scope.Local("big.bin"));
        // This uses the same signature the engine computes: Size 10 and the mtime in nanoseconds,
        // which is the ticks since the Unix epoch times 100.
        var entry = new LocalEntry { Size = 10, MtimeNs = (written.Ticks - DateTime.UnixEpoch.Ticks) * TimeSpan.NanosecondsPerTick };
        // A null expected ETag starts the upload as a file new to the server; the stub answers
        // ChunkCount 3 for ten bytes.
        var session = await scope.Api.UploadInitAsync("big.bin", entry.Size, entry.MtimeNs, null, default);
        await scope.Api.UploadChunkAsync(session.UploadId, 0, "AAAA"u8.ToArray(), default);
        var manifest = new SyncManifest();
        manifest.PendingUploads["big.bin"] = new PendingUpload
        {
            UploadId = session.UploadId, LocalSignature = entry.Signature,
            ChunkSize = session.ChunkSize, ChunkCount = session.ChunkCount
        };
        // The manifest is written to the path the engine reads for this scope, so the next pass
        // finds the pending upload.
        File.WriteAllText(scope.ManifestPath, JsonSerializer.Serialize(manifest));
        // The first chunk changes on disk with size and time kept: only a resumed upload keeps the server's.
        File.WriteAllText(scope.Local("big.bin"), "XXXXBBBBCC");
        // Restoring the write time keeps the signature at size 10 and the same nanoseconds, so the
        // pending upload still matches the file.
        File.SetLastWriteTimeUtc(scope.Local("big.bin"), written);

        var summary = await scope.PassAsync();

        Assert.Equal(1, summary.Uploaded);
        // The server's copy begins with "AAAA", so chunk 0 was not sent again; only the chunks the
        // server lacked came from disk.
        Assert.Equal("AAAABBBBCC", File.ReadAllText(scope.Remote("big.bin")));
    }

    [Theory] // Job 8
    [InlineData("con.txt")]
    [InlineData("name.")]
    public async Task RemoteNameWindowsCannotHoldStopsThePass(string name)
    {
        using var scope = new Scope();
        Scope.Write(scope.Remote(name), "x");

        // Windows cannot hold either name: con.txt is a reserved device name, and a trailing dot
        // is not kept. The pass throws rather than download the file.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(scope.PassAsync);

        Assert.Equal($"نام «{name}» با قواعد نام‌گذاری فایل در Windows سازگار نیست.", error.Message);
        // The local folder stays empty, so the name check runs before anything is written.
        Assert.Empty(Directory.EnumerateFileSystemEntries(scope.Local("")));
    }

    [Fact]
    public async Task NamesDifferingOnlyInCaseStopThePassBeforeAnyChange()
    {
        // Each scope has a case clash on one side, plus other/new.txt, which would otherwise
        // travel.
        using var remoteCase = new Scope();
        Scope.Write(remoteCase.Remote("Doc.txt"), "1");
        Scope.Write(remoteCase.Remote("doc.txt"), "2");
        Scope.Write(remoteCase.Remote("other/new.txt"), "3");
        using var localCase = new Scope();
        Scope.Write(localCase.Local("A.txt"), "1");
        Scope.Write(localCase.Local("a.txt"), "2");
        Scope.Write(localCase.Local("other/new.txt"), "3");

        await Assert.ThrowsAsync<InvalidOperationException>(remoteCase.PassAsync);
        await Assert.ThrowsAsync<InvalidOperationException>(localCase.PassAsync);

        // Both opposite sides stay empty: the clash stops the pass before even the unrelated
        // other/new.txt is copied.
        Assert.Empty(Directory.EnumerateFileSystemEntries(remoteCase.Local("")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(localCase.Remote("")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ not json")]
    public async Task MissingOrBrokenManifestGivesFirstSyncRules(string? manifest)
    {
        using var scope = new Scope();
        Scope.Write(scope.Local("doc.txt"), "v1");
        await scope.PassAsync();
        Scope.Write(scope.Remote("doc.txt"), "remote edit");
        // Null removes the manifest file; the other case leaves JSON that cannot be parsed.
        if (manifest is null) File.Delete(scope.ManifestPath);
        else File.WriteAllText(scope.ManifestPath, manifest);

        var summary = await scope.PassAsync();

        Assert.Equal(1, summary.Conflicts);
        Assert.Equal(["v1"], scope.Recovered("local-conflicts"));
    }
}
