/*
 * Lists the video recordings from CaptureService's history, newest first, and plays the selected
 * one in the window: GIFs as an image, other files through the Player media element. The service's
 * HistoryChanged event queues Refresh, which rebuilds the list and reselects the earlier entry. A
 * change of selection drives Load. ReleasePlayer resets all player state before every load, delete
 * and close. While playing, a 250 ms timer keeps the position slider and time text in step, and
 * _syncingSlider stops those updates from seeking.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PelreLin.Desktop.Hub;

namespace PelreLin.Desktop.Capture;

/// <summary>The recordings in the capture history, played in the window.</summary>
public partial class RecordingHistoryWindow : Window
{
    /// <summary>
    /// Detail holds the local creation time and the file size shown for the entry.
    /// </summary>
    private sealed record Entry(string Path, string Name, string Detail);

    private readonly CaptureService _service;
    /// <summary>
    /// Runs only while playing, and is started and stopped together with the play state.
    /// </summary>
    private readonly DispatcherTimer _positionTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// The path now loaded, or null after ReleasePlayer. It is used to skip reloading the same file
    /// and to restore the selection after a refresh.
    /// </summary>
    private string? _loadedPath;
    private bool _playing;
    /// <summary>
    /// Set while code writes the slider, so that OnPositionChanged does not treat the write as a
    /// user seek.
    /// </summary>
    private bool _syncingSlider;

    public RecordingHistoryWindow(CaptureService service)
    {
        InitializeComponent();
        _service = service;
        _service.HistoryChanged += OnHistoryChanged;
        _positionTimer.Tick += (_, _) => SyncPosition();
        // Unsubscribing on close stops the service's delegate from keeping the closed window alive
        // and refreshing it. Releasing the player frees the open media.
        Closed += (_, _) =>
        {
            _service.HistoryChanged -= OnHistoryChanged;
            ReleasePlayer();
        };
        Refresh();
        ApplyHubChrome();
    }

    /// <summary>Follows the hub's theme, opacity and skin tint from the service's config.</summary>
    public void ApplyHubChrome()
    {
        var config = _service.Config;
        var light = string.Equals(config?.HubTheme, "light", StringComparison.OrdinalIgnoreCase);
        // Opacity is clamped to 0.35–1 and mapped to 0–1; it defaults to 0.85 when config is
        // missing or the value is NaN or infinite. For 0.85, t ≈ 0.769 and alpha = 140 + 115 ×
        // 0.769 ≈ 228. An opacity of 0.35 gives 140, and 1 gives 255.
        var t = (Math.Clamp(config != null && double.IsFinite(config.HubOpacity) ? config.HubOpacity : 0.85, 0.35, 1) - 0.35) / 0.65;
        var skin = HubSkinTheme.FromConfig(config);
        var alpha = (byte)Math.Round(140 + 115 * t);
        // Body and head bar colours come from fixed light or dark bases passed through the skin
        // tint.
        var (r, g, b) = light ? HubSkinTheme.TintRgb(248, 250, 252, skin) : HubSkinTheme.TintRgb(18, 20, 26, skin);
        var (hr, hg, hb) = light ? HubSkinTheme.TintRgb(255, 255, 255, skin) : HubSkinTheme.TintRgb(12, 14, 20, skin);
        Shell.Background = new SolidColorBrush(Color.FromArgb(alpha, r, g, b));
        Shell.BorderBrush = new SolidColorBrush(light ? Color.FromArgb(60, 21, 35, 66) : Color.FromArgb(60, 255, 255, 255));
        HeadBar.Background = new SolidColorBrush(Color.FromArgb(alpha, hr, hg, hb));
        HeadBar.BorderBrush = Shell.BorderBrush;
        var fg = new SolidColorBrush(light ? Color.FromRgb(0x0F, 0x17, 0x2A) : Color.FromRgb(0xF8, 0xFA, 0xFC));
        TitleText.Foreground = fg;
        HistoryList.Foreground = fg;
        DeleteFilesCheck.Foreground = fg;
    }

    /// <summary>Selects the entry with that path (ignoring case), else the first, and loads it.</summary>
    public void SelectPath(string? path)
    {
        var entries = HistoryList.Items.Cast<Entry>().ToList();
        // A null path or no match falls back to the first entry, and an empty list leaves nothing
        // selected. Setting SelectedItem raises OnSelectionChanged, which does the loading.
        var match = entries.FirstOrDefault(e => path != null && string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase))
                    ?? entries.FirstOrDefault();
        HistoryList.SelectedItem = match;
        if (match != null)
            HistoryList.ScrollIntoView(match);
    }

    /// <summary>
    /// BeginInvoke queues Refresh on the window's dispatcher, so it runs on the UI thread whichever
    /// thread raised the event.
    /// </summary>
    private void OnHistoryChanged() => Dispatcher.BeginInvoke(Refresh);

    private void Refresh()
    {
        // Read before ItemsSource is replaced, because the new list holds new Entry objects and
        // the old selection is lost.
        var selected = (HistoryList.SelectedItem as Entry)?.Path;
        // Keeps items of kind "record" and any item whose path IsVideoPath accepts.
        HistoryList.ItemsSource = _service.History
            .Where(i => i.Kind == "record" || CaptureService.IsVideoPath(i.Path))
            .OrderByDescending(i => i.CreatedUtc)
            .Select(i => new Entry(i.Path, i.Name, $"{i.CreatedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss} · {SizeText(i.Path)}"))
            .ToList();
        EmptyText.Visibility = HistoryList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Reselects the earlier selected path, else the loaded one, else the first entry. If that
        // is the path already loaded, no reload happens.
        SelectPath(selected ?? _loadedPath);
        if (HistoryList.Items.Count == 0)
            ReleasePlayer();
    }

    private static string SizeText(string path)
    {
        try
        {
            var bytes = new FileInfo(path).Length;
            // 1 << 20 is 1 MiB: 3,145,728 bytes shows "3.0 MB" and 512,000 bytes shows "500 KB". A
            // missing or unreadable file shows "--".
            return bytes >= 1 << 20 ? $"{bytes / 1048576.0:0.0} MB" : $"{bytes / 1024.0:0} KB";
        }
        catch
        {
            return "--";
        }
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only a different path loads, so a refresh that reselects the playing entry does not
        // restart it. With several rows selected, SelectedItem is the first of them.
        if (HistoryList.SelectedItem is Entry entry && entry.Path != _loadedPath)
            Load(entry.Path);
    }

    private void Load(string path)
    {
        // Releasing first closes any earlier media and clears _loadedPath before the new path is
        // set.
        ReleasePlayer();
        _loadedPath = path;
        EmptyText.Visibility = Visibility.Collapsed;
        if (path.EndsWith(".gif", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole image during EndInit, so the GIF file is not held open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.UriSource = new Uri(path);
                image.EndInit();
                GifImage.Source = image;
                GifImage.Visibility = Visibility.Visible;
            }
            catch
            {
                EmptyText.Visibility = Visibility.Visible;
            }
            return;
        }
        Player.Source = new Uri(path);
        // Play followed by Pause opens the media and leaves it paused. _playing stays false, so
        // the button still shows play and the timer is not running.
        Player.Play();
        Player.Pause();
    }

    private void ReleasePlayer()
    {
        _positionTimer.Stop();
        _playing = false;
        PlayButton.Content = "▶";
        // Stop, Close and a null Source let go of the media file, so it can be deleted.
        Player.Stop();
        Player.Close();
        Player.Source = null;
        GifImage.Source = null;
        GifImage.Visibility = Visibility.Collapsed;
        _loadedPath = null;
        // The slider reset is guarded so that it does not seek.
        _syncingSlider = true;
        PositionSlider.Value = 0;
        _syncingSlider = false;
        TimeText.Text = "00:00 / 00:00";
    }

    private void OnMediaOpened(object sender, RoutedEventArgs e)
    {
        // The slider runs in seconds, and a file without a known duration gets a maximum of 0.
        PositionSlider.Maximum = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan.TotalSeconds : 0;
        SyncPosition();
    }

    private void OnMediaEnded(object sender, RoutedEventArgs e)
    {
        Player.Pause();
        // At the end the player rewinds and returns to the paused state, so the next play starts
        // from the beginning.
        Player.Position = TimeSpan.Zero;
        _playing = false;
        PlayButton.Content = "▶";
        _positionTimer.Stop();
        SyncPosition();
    }

    private void OnPlayClick(object sender, RoutedEventArgs e)
    {
        // Source is null when nothing is loaded and also while a GIF is shown, so play does
        // nothing then.
        if (Player.Source == null)
            return;
        _playing = !_playing;
        if (_playing) { Player.Play(); _positionTimer.Start(); }
        else { Player.Pause(); _positionTimer.Stop(); }
        PlayButton.Content = _playing ? "❚❚" : "▶";
    }

    private void OnPositionChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skips slider writes made by code and moves made with no media loaded. Otherwise the new
        // value in seconds becomes the playback position.
        if (_syncingSlider || Player.Source == null)
            return;
        Player.Position = TimeSpan.FromSeconds(e.NewValue);
        SyncPosition();
    }

    private void SyncPosition()
    {
        // A duration that is not yet known shows as 00:00.
        var total = Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        _syncingSlider = true;
        PositionSlider.Value = Player.Position.TotalSeconds;
        _syncingSlider = false;
        TimeText.Text = $"{Player.Position:mm\\:ss} / {total:mm\\:ss}";
    }

    /// <summary>
    /// Copied into a list, so deleting does not enumerate the selection while the list changes.
    /// </summary>
    private IEnumerable<string> SelectedPaths() => HistoryList.SelectedItems.Cast<Entry>().Select(e => e.Path).ToList();

    private void OnOpenExternalClick(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is Entry entry)
            _service.OpenItemExternal(entry.Path);
    }

    private void OnRevealClick(object sender, RoutedEventArgs e)
    {
        if (HistoryList.SelectedItem is Entry entry)
            _service.RevealInExplorer(entry.Path);
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        var paths = SelectedPaths().ToList();
        if (paths.Count == 0)
            return;
        // Unchecked, only history entries are removed and the files stay. Checked, the files are
        // deleted too and the confirmation becomes a danger prompt.
        var deleteFiles = DeleteFilesCheck.IsChecked == true;
        var message = deleteFiles
            ? $"删除选中的 {paths.Count} 个录屏，并同时删除文件？"
            : $"从历史中移除选中的 {paths.Count} 个录屏？文件会保留。";
        if (!GlassChrome.Confirm("删除录屏", message, this, danger: deleteFiles))
            return;
        // The player holds the file open; it lets go before the file is deleted.
        ReleasePlayer();
        _service.DeleteHistoryItems(paths, deleteFiles);
    }

    private void OnOpenFolderClick(object sender, RoutedEventArgs e) => _service.OpenVideosFolder();

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // The service rereads the recordings on disk before the list is rebuilt.
        _service.SyncDiskRecordings();
        Refresh();
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private void OnHeadMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // DragMove throws when the left button is no longer down, and that case is ignored.
            try { DragMove(); } catch { /* not pressed */ }
        }
    }
}
