/*
 * Main window for one video at a time: it probes the file, lets the user choose a speed and a
 * pitch mode, renders a preview into a per-session cache folder, plays it, and exports a copy
 * through Save As. Every long-running step goes through PerformAsync, which owns the single
 * CancellationTokenSource held in operation; while it is set, opening, saving, playing and closing
 * are refused and the controls are disabled. Changing speed or pitch discards the preview and
 * forgets the last saved path. Closing the window or preparing for an update deletes the cache
 * folder.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Controls.Primitives;
using Tempo.Core;

namespace VideoTempo;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by probing, preview and export calls.
    /// </summary>
    readonly Media media = new(null);
    /// <summary>
    /// A fresh GUID per window gives each session its own folder, which CleanSession removes.
    /// </summary>
    readonly string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VideoTempo", "preview-cache", Guid.NewGuid().ToString("N"));
    Video? video;
    Speed speed = new(1);
    CancellationTokenSource? operation;
    string? previewPath, outputPath;
    /// <summary>
    /// startPlayback tells MediaOpened whether to keep playing once a source loads; completed makes
    /// the next Play rewind to the start.
    /// </summary>
    bool initialized, playing, startPlayback, completed;
    SupportWindow? support;
    public bool IsProcessing => operation != null;
    /// <summary>
    /// Five positional values that WindowLoaded matches as --resume, path, speed, pitch, output;
    /// empty strings mean no video or no saved output.
    /// </summary>
    internal string[] UpdateRestartArgs => new[] { "--resume", video?.Path ?? "", speed.Value.ToString(CultureInfo.InvariantCulture), Pitch.IsChecked == true ? "preserve" : "shift", outputPath ?? "" };

    public MainWindow()
    {
        InitializeComponent();
        App.ThemeTitleBar(this);
        // Set after InitializeComponent, so slider and pitch events raised while the XAML loads
        // are ignored.
        initialized = true;
        UpdateControls();
    }

    async void WindowLoaded(object sender, RoutedEventArgs e)
    {
        var arguments = Environment.GetCommandLineArgs().Skip(1).ToArray();
        // The list pattern matches exactly five arguments, the shape UpdateRestartArgs produces.
        // An empty path restores nothing, and the saved output is kept only if that file still
        // exists.
        if (arguments is ["--resume", var resumePath, var savedSpeed, var savedPitch, var savedOutput])
        {
            try
            {
                // Parse errors of the argument, format or overflow kind are caught below and shown
                // as status text.
                var resumedSpeed = Speed.Parse(savedSpeed);
                if (resumePath.Length > 0)
                    await OpenAsync(resumePath, resumedSpeed, savedPitch == "preserve", File.Exists(savedOutput) ? savedOutput : null);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or OverflowException) { Status.Text = "Couldn't restore the previous speed settings. " + ex.Message; }
        }
        else if (arguments.Length == 1)
            await OpenAsync(arguments[0]);
        else if (arguments.Length > 1)
            Status.Text = "Open one video at a time.";
    }

    async void OpenClicked(object sender, RoutedEventArgs e) => await ChooseAsync();

    async Task ChooseAsync()
    {
        if (operation != null) return;
        var dialog = new OpenFileDialog { Title = "Open Video", Filter = "Videos|*.mp4;*.mov;*.m4v", Multiselect = false };
        if (dialog.ShowDialog(this) == true)
            await OpenAsync(dialog.FileName);
    }

    async Task OpenAsync(string path, Speed? resumedSpeed = null, bool preservePitch = true, string? savedOutput = null)
    {
        // Opening mid-operation would replace the state the running task still uses.
        if (operation != null) { Status.Text = "Finish or cancel processing before opening another video."; return; }
        ClearPreview();
        video = null;
        // Resetting before probing means a failed probe leaves video null and the controls
        // disabled.
        speed = resumedSpeed ?? new Speed(1);
        Pitch.IsChecked = preservePitch;
        // The slider works in log2 units: 2× sets 1, 0.5× sets −1, 1× sets 0.
        SpeedSlider.Value = Math.Log2(speed.Value);
        outputPath = savedOutput;
        UpdateSpeed();
        NameLabel.Text = Path.GetFileName(path);
        Detail.Text = "Reading video…";
        // Probing and the first preview share one operation, so a single Cancel stops either step.
        await PerformAsync("Reading video…", async ct =>
        {
            video = await media.ProbeAsync(path, ct);
            // Any codec other than hevc is labelled H.264.
            Detail.Text = $"{video.DisplayWidth} × {video.DisplayHeight}  ·  {(video.Audio == null ? "No audio" : "Video + audio")}  ·  {(video.Picture.Codec == "hevc" ? "SDR HEVC" : "H.264")}";
            UpdateSpeed();
            await PrepareAsync(false, ct);
        });
    }

    void UpdateControls()
    {
        bool idle = operation == null;
        OpenButton.IsEnabled = idle;
        SpeedSlider.IsEnabled = Pitch.IsEnabled = Presets.IsEnabled = idle && video != null;
        PlayButton.IsEnabled = SaveButton.IsEnabled = idle && video != null;
        CancelButton.Visibility = Progress.Visibility = idle ? Visibility.Collapsed : Visibility.Visible;
        RevealButton.Visibility = outputPath == null ? Visibility.Collapsed : Visibility.Visible;
        PreviewAction.Text = playing ? "Pause Preview" : "Play Preview";
        // Pause icon is two bars; play icon is a triangle.
        PreviewIcon.Data = playing ? Geometry.Parse("M2,1 L6,1 6,15 2,15 Z M10,1 L14,1 14,15 10,15 Z") : Geometry.Parse("M3,1 L15,8 3,15 Z");
        AutomationProperties.SetName(PlayButton, PreviewAction.Text);
        support?.SetMediaBusy(!idle);
    }

    void SpeedChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!initialized) return;
        // The slider value is an exponent rounded to two decimals: 0.5 gives 2^0.5 = 1.414… →
        // 1.41. Only a real change clears the preview and saved path, since they no longer match
        // the settings.
        var next = new Speed(Math.Round(Math.Pow(2, SpeedSlider.Value), 2));
        if (next != speed) { speed = next; ClearPreview(); outputPath = null; }
        UpdateSpeed();
    }

    void PresetClicked(object sender, RoutedEventArgs e)
    {
        // Tag holds the preset speed as invariant-culture text; moving the slider lets
        // SpeedChanged apply it.
        double value = double.Parse((string)((FrameworkElement)sender).Tag, CultureInfo.InvariantCulture);
        SpeedSlider.Value = Math.Log2(value);
        UpdateSpeed();
    }

    void PitchChanged(object sender, RoutedEventArgs e) { if (!initialized) return; ClearPreview(); outputPath = null; UpdateSpeed(); }

    void UpdateSpeed()
    {
        SpeedReadout.Text = speed.Label; SpeedSlider.ToolTip = speed.Label;
        foreach (ToggleButton button in Presets.Children)
        {
            // A preset is checked when within 0.001 of the current speed.
            var preset = new Speed(double.Parse((string)button.Tag, CultureInfo.InvariantCulture));
            button.Content = preset.Label;
            button.IsChecked = Math.Abs(preset.Value - speed.Value) < 0.001;
        }
        // For example 12.3 s at 1.5× reads "12.3 s → 8.2 s".
        DurationLabel.Text = video == null ? "Choose a video to get started" : $"{video.Duration:0.#} s → {video.Duration / speed.Value:0.#} s";
        // Only while idle, so progress messages from a running operation are not overwritten.
        if (video != null && operation == null)
            Status.Text = speed.Label + " · " + (video.Audio == null ? "No audio" : Pitch.IsChecked == true ? "Original audio pitch" : "Pitch follows speed") + " · Preview prepares locally";
        UpdateControls();
    }

    void ClearPreview()
    {
        Player.Close();
        Player.Source = null;
        playing = startPlayback = completed = false;
        // TryDelete may fail silently; the path is dropped anyway and CleanSession sweeps the
        // folder later.
        if (previewPath != null) { TryDelete(previewPath); previewPath = null; }
        EmptyPreview.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Only IO and access errors are swallowed; others propagate.
    /// </summary>
    static void TryDelete(string path) { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    async Task PrepareAsync(bool autoplay, CancellationToken ct)
    {
        if (video == null) return;
        Directory.CreateDirectory(cache);
        // A new name per preview, so it never collides with an older file still awaiting deletion.
        string path = Path.Combine(cache, "preview-" + Guid.NewGuid().ToString("N") + ".mp4");
        Status.Text = "Preparing preview locally with your speed and pitch settings…";
        // On failure or cancellation the partial file is deleted and the exception rethrown for
        // PerformAsync to report.
        try
        {
            // Progress is created on the UI thread, so its reports update the bar there.
            await media.ExportAsync(video, path, speed, Pitch.IsChecked == true, false, new Progress<double>(x => Progress.Value = x), ct, true);
            previewPath = path;
            startPlayback = autoplay;
            completed = false;
            Player.Source = new Uri(path);
            // This starts loading; MediaOpened then uses startPlayback to keep playing or pause on
            // the first frame.
            Player.Play();
            Status.Text = "Preview ready. Save As creates a validated copy.";
        }
        catch { TryDelete(path); throw; }
    }

    async void PlayClicked(object sender, RoutedEventArgs e)
    {
        if (operation != null || video == null) return;
        // Clicking while playing acts as pause.
        if (playing) { Player.Pause(); playing = false; UpdateControls(); return; }
        if (previewPath != null)
        {
            // After the preview ended, playing again restarts from the beginning.
            if (completed) { Player.Position = TimeSpan.Zero; completed = false; }
            Player.Play(); playing = true; UpdateControls();
        }
        else await PerformAsync("Preparing preview…", ct => PrepareAsync(true, ct));
    }

    void MediaOpened(object sender, RoutedEventArgs e)
    {
        EmptyPreview.Visibility = Visibility.Collapsed;
        // Autoplay requests consume startPlayback once; any later load pauses unless set again.
        playing = startPlayback;
        if (!startPlayback) Player.Pause();
        startPlayback = false;
        UpdateControls();
    }
    void MediaEnded(object sender, RoutedEventArgs e) { playing = false; completed = true; UpdateControls(); }
    void MediaFailed(object sender, ExceptionRoutedEventArgs e)
    {
        // The failed preview is discarded so a later Play prepares a new one.
        ClearPreview();
        Status.Text = "Windows could not play this preview. Export remains available. " + e.ErrorException.Message;
        UpdateControls();
    }

    /// <summary>
    /// Callers check operation before calling, because this method overwrites it. Cancellation and
    /// any other exception become status text and are never rethrown; the finally block disposes
    /// the source and re-enables the controls.
    /// </summary>
    async Task PerformAsync(string message, Func<CancellationToken, Task> action)
    {
        operation = new CancellationTokenSource();
        Progress.Value = 0;
        Status.Text = message;
        UpdateControls();
        try { await action(operation.Token); }
        catch (OperationCanceledException) { Status.Text = "Cancelled. Source and existing files were preserved."; }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { operation.Dispose(); operation = null; UpdateControls(); }
    }

    async void SaveClicked(object sender, RoutedEventArgs e) => await SaveAsync();

    async Task SaveAsync()
    {
        if (operation != null || video == null) return;
        // Playback stops before the dialog so the preview is not running behind it.
        Player.Pause();
        startPlayback = playing = false;
        UpdateControls();
        // Captured so the export uses the video chosen when the dialog opened.
        var source = video;
        var dialog = new SaveFileDialog
        {
            Title = "Save Video As",
            Filter = "MP4 video|*.mp4|MOV video|*.mov",
            AddExtension = true,
            OverwritePrompt = true,
            InitialDirectory = Path.GetDirectoryName(source.Path),
            FileName = Path.GetFileNameWithoutExtension(source.Path) + " — " + speed.Label + ".mp4"
        };
        if (dialog.ShowDialog(this) != true) return;
        // Tells ExportAsync the target already exists; the dialog's overwrite prompt has confirmed
        // replacing it.
        bool replace = File.Exists(dialog.FileName);
        await PerformAsync("Exporting a new copy…", async ct =>
        {
            // Speed and pitch cannot change during export because their controls are disabled
            // while operation is set.
            await media.ExportAsync(source, dialog.FileName, speed, Pitch.IsChecked == true, replace, new Progress<double>(x => Progress.Value = x), ct);
            outputPath = dialog.FileName;
            Status.Text = "Saved and validated. Your source was preserved.";
        });
    }

    /// <summary>
    /// Only signals the token; PerformAsync writes the final status when the task unwinds.
    /// </summary>
    void CancelClicked(object sender, RoutedEventArgs e) { operation?.Cancel(); Status.Text = "Cancelling and removing partial output…"; }

    void RevealClicked(object sender, RoutedEventArgs e)
    {
        if (outputPath == null)
            return;
        // The /select switch opens the containing folder with the saved file highlighted.
        try { Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{outputPath}\"") { UseShellExecute = true }); }
        catch (Win32Exception ex) { Status.Text = "Couldn't open Explorer: " + ex.Message; }
    }

    void SupportClicked(object sender, RoutedEventArgs e)
    {
        if (support is null)
        {
            // Clearing the field on Closed keeps at most one support window, and the next click
            // opens a new one.
            support = new SupportWindow(this) { Owner = this };
            support.Closed += (_, _) => support = null;
            support.Show();
        }
        else support.Activate();
    }

    async void FileDropped(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files)
            return;
        // Several files are rejected rather than opening the first.
        if (files.Length != 1) { Status.Text = "Drop one video at a time."; return; }
        await OpenAsync(files[0]);
    }

    void FileDragOver(object sender, DragEventArgs e)
    {
        // Drops are refused while an operation runs.
        e.Effects = operation == null && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    async void Shortcut(object sender, KeyEventArgs e)
    {
        // Ctrl must be the only modifier; Ctrl+Shift+S does nothing.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.O) { e.Handled = true; await ChooseAsync(); }
        else if (e.Key == Key.S) { e.Handled = true; await SaveAsync(); }
    }

    void WindowClosing(object sender, CancelEventArgs e)
    {
        if (operation != null)
        {
            // Closing mid-operation is blocked so an export can finish or be cancelled first.
            e.Cancel = true;
            Status.Text = "Finish or cancel processing before closing Video Tempo.";
            return;
        }
        CleanSession();
    }

    internal bool PrepareForUpdate()
    {
        // Returns false while busy so the caller can hold off the update; otherwise the session is
        // cleaned first.
        if (IsProcessing)
            return false;
        CleanSession();
        return true;
    }

    void CleanSession()
    {
        ClearPreview();
        if (Directory.Exists(cache))
        {
            foreach (string file in Directory.EnumerateFiles(cache)) TryDelete(file);
            // A non-recursive delete that silently leaves the folder if any file could not be
            // removed.
            try { Directory.Delete(cache, false); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
