/*
 * Backs a support window that opens donation and mail links through the Windows shell, copies the
 * support address, and runs a Velopack update check, download and apply-on-restart cycle. Two
 * fields carry the update state: ready holds a downloaded release, and download is non-null only
 * while a check or download is running. Those two fields and the editor's processing flag decide
 * whether Restart is enabled, and the editor calls SetMediaBusy when processing starts or stops.
 * Closing the window cancels a running download.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using Velopack;

namespace VideoTempo;

public partial class SupportWindow : Window
{
    internal const string UpdateFeed = "https://valmero.com/updates/video-tempo/";
    const string Address = "video-tempo-support@valmero.com";
    readonly MainWindow editor;
    readonly UpdateManager updates = new(UpdateFeed);
    VelopackAsset? ready;
    /// <summary>
    /// Besides cancelling, a non-null value blocks a second check and disables Restart.
    /// </summary>
    CancellationTokenSource? download;

    public SupportWindow(MainWindow editor)
    {
        InitializeComponent();
        App.ThemeTitleBar(this);
        this.editor = editor;
        var version = Assembly.GetExecutingAssembly().GetName().Version!;
        var friendly = updates.CurrentVersion?.ToString() ?? $"{version.Major}.{version.Minor}.{version.Build}";
        VersionLabel.Text = "Version " + friendly + " · Windows";
        // Picks up a release downloaded in an earlier session, so Restart can be enabled without a
        // new check.
        ready = updates.UpdatePendingRestart;
        if (ready != null) UpdateFeedback.Text = $"Version {ready.Version} is ready. Restart & Install when your work is finished.";
        SetMediaBusy(editor.IsProcessing);
    }

    /// <summary>
    /// Restart needs a downloaded release, no check in progress, and an editor that is not
    /// processing.
    /// </summary>
    internal void SetMediaBusy(bool busy) => RestartButton.IsEnabled = ready != null && download == null && !busy;

    void Open(string uri)
    {
        // UseShellExecute lets Windows choose the app registered for the link's scheme, such as a
        // browser or mail client.
        try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); Feedback.Text = "Sent to Windows. Choose an app if prompted. This support panel remains available."; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception || ex is InvalidOperationException) { Feedback.Text = "Couldn't open an app. Copy the address or try again. " + ex.Message; }
    }
    void DonateClicked(object s, RoutedEventArgs e) => Open("https://ko-fi.com/valmero");
    void ContactClicked(object s, RoutedEventArgs e) => Open("mailto:" + Address);
    void CopyClicked(object s, RoutedEventArgs e)
    {
        try { Clipboard.SetText(Address); Feedback.Text = "Support address copied."; }
        catch (ExternalException) { Feedback.Text = "Clipboard is busy. Select and copy the address, or try again."; }
    }

    async void CheckClicked(object s, RoutedEventArgs e)
    {
        if (download != null) return;
        if (!updates.IsInstalled)
        {
            UpdateFeedback.Text = "Use the packaged Video Tempo installer or portable build to enable updates.";
            return;
        }
        download = new();
        CheckButton.IsEnabled = RestartButton.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.IsIndeterminate = true;
        UpdateFeedback.Text = "Checking for updates…";
        try
        {
            var update = await updates.CheckForUpdatesAsync();
            // The window may have closed during the await, and closing cancels download, so the
            // controls are left alone; the finally block still resets state.
            if (!IsLoaded || download.IsCancellationRequested) return;
            if (update == null) { UpdateFeedback.Text = "You're up to date."; return; }
            UpdateProgress.IsIndeterminate = false;
            UpdateProgress.Value = 0;
            var progress = new Progress<int>(value =>
            {
                // Reports can arrive after the finally block has cleared download, and are dropped
                // then.
                if (download == null || !IsLoaded) return;
                UpdateProgress.Value = value;
                UpdateFeedback.Text = $"Downloading version {update.TargetFullRelease.Version}… {value}%";
            });
            // The cast exposes Report, which Progress<T> implements explicitly, so it can be
            // passed as a delegate.
            await updates.DownloadUpdatesAsync(update, ((IProgress<int>)progress).Report, download.Token);
            if (!IsLoaded) return;
            ready = update.TargetFullRelease;
            UpdateFeedback.Text = $"Version {ready.Version} is ready. Restart & Install when your work is finished.";
        }
        catch (OperationCanceledException) { UpdateFeedback.Text = "Update download cancelled. Your current version is unchanged."; }
        catch (Exception ex) { UpdateFeedback.Text = "Couldn't get updates. Try again later. " + ex.Message; }
        finally
        {
            // Runs on every path, early returns included, so another check can start afterwards.
            download.Dispose(); download = null;
            UpdateProgress.IsIndeterminate = false; UpdateProgress.Visibility = Visibility.Collapsed;
            CheckButton.IsEnabled = true; SetMediaBusy(editor.IsProcessing);
        }
    }

    void RestartClicked(object s, RoutedEventArgs e)
    {
        if (ready == null || download != null) return;
        var args = editor.UpdateRestartArgs;
        // A false result means the editor is still processing, so nothing is applied.
        if (!editor.PrepareForUpdate()) { UpdateFeedback.Text = "Finish or cancel video processing before installing the update."; return; }
        try { updates.ApplyUpdatesAndRestart(ready, args); }
        catch (Exception ex) { UpdateFeedback.Text = "Couldn't install the update. Your current version remains available. " + ex.Message; }
    }

    /// <summary>
    /// Cancels the token given to DownloadUpdatesAsync; CheckClicked reports the cancellation and
    /// clears its state.
    /// </summary>
    void SupportClosing(object? s, System.ComponentModel.CancelEventArgs e) => download?.Cancel();
    void CloseClicked(object s, RoutedEventArgs e) => Close();
}
