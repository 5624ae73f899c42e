/*
 * The main window: loads the settings, then for each configured folder creates a DesktopApi and a
 * SyncEngine and runs a pass of every folder, round after round with a fixed pause, until the window
 * closes or Windows ends the session. It lists the engines' status rows, one per scope label and
 * path, and each folder's last summary or error.
 */
using System.Collections.ObjectModel;
using System.Windows;
using ZentaVo.Models;
using ZentaVo.Services;
using ZentaVo.Sync;

namespace ZentaVo;

public partial class MainWindow : Window
{
    public sealed record FolderState(string Label, string Text);

    private static readonly TimeSpan Pause = TimeSpan.FromSeconds(30);

    private readonly ObservableCollection<FileSyncStatus> _rows = new();
    /// <summary>
    /// Position in _rows of each scope label and path, so a newer status replaces the older row.
    /// </summary>
    private readonly Dictionary<string, int> _rowIndex = new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<FolderState> _folders = new();
    /// <summary>
    /// Cancelled when the window closes or the session ends; the running pass takes its token.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    public MainWindow(bool startInBackground)
    {
        InitializeComponent();
        StatusList.ItemsSource = _rows;
        FolderList.ItemsSource = _folders;
        if (startInBackground)
        {
            // App still calls Show: the window opens minimized, without taking the focus.
            WindowState = WindowState.Minimized;
            ShowActivated = false;
        }
        Closed += (_, _) => _stop.Cancel();
        RunRounds();
    }

    /// <summary>
    /// Cancels the running pass, whose upload is then aborted with the manifest kept, and starts no
    /// new round.
    /// </summary>
    public void PrepareForSystemShutdown() => _stop.Cancel();

    private void ShowStatus(FileSyncStatus status)
    {
        var key = $"{status.ScopeLabel}|{status.Path}";
        if (_rowIndex.TryGetValue(key, out var index)) _rows[index] = status;
        else
        {
            _rowIndex[key] = _rows.Count;
            _rows.Add(status);
        }
    }

    private async void RunRounds()
    {
        AppSettings settings;
        try { settings = ConfigStore.Load(ConfigStore.ConfigPath); }
        catch (Exception ex)
        {
            _folders.Add(new FolderState(ConfigStore.ConfigPath, $"خطا در خواندن تنظیمات: {ex.Message}"));
            return;
        }
        var engines = new SyncEngine?[settings.Folders.Count];
        foreach (var folder in settings.Folders) _folders.Add(new FolderState(folder.RemoteName, "در انتظار همگام‌سازی"));

        while (!_stop.IsCancellationRequested)
        {
            for (var i = 0; i < engines.Length; i++)
            {
                var folder = settings.Folders[i];
                try
                {
                    // Created on the first round and kept; one that failed to start is tried again.
                    var engine = engines[i] ??= new SyncEngine(new DesktopApi(settings.ServerUrl, folder), folder,
                        status => Dispatcher.InvokeAsync(() => ShowStatus(status)));
                    // The pass runs off the UI thread; its status rows come back through the dispatcher.
                    var summary = await Task.Run(() => engine.SyncOnceAsync(_stop.Token));
                    _folders[i] = new FolderState(folder.RemoteName,
                        $"{DateTime.Now:HH:mm:ss} — آپلود {summary.Uploaded}، دانلود {summary.Downloaded}، حذف {summary.Deleted}، تعارض {summary.Conflicts}، بدون تغییر {summary.Unchanged}");
                }
                catch (Exception) when (_stop.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    // One folder's error is shown for it and stops neither the others nor the next round.
                    _folders[i] = new FolderState(folder.RemoteName, $"{DateTime.Now:HH:mm:ss} — خطا: {ex.Message}");
                }
            }
            try { await Task.Delay(Pause, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }
}
