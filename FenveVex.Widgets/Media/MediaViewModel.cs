/*
 * Shows what the system's current media session is playing. Media state is not in the metrics
 * snapshot, so a dispatcher timer polls every two seconds once the widget is activated, and
 * disposal stops the timer. Each refresh asks Windows' media transport session manager for the
 * current session. It then copies the session's app id, playback status, title, artist and
 * optional thumbnail into bindable properties. Having no session, or a failure while a session was
 * shown, resets everything to the "Nothing playing" state.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FenveVex.Core.Models;
using FenveVex.Core.Threading;
using FenveVex.SDK.Widgets;
using WinRTStream = Windows.Storage.Streams;
using Windows.Media.Control;

namespace FenveVex.Widgets.Media;

public sealed class MediaViewModel : WidgetViewModel
{
    /// <summary>
    /// DispatcherTimer ticks run on the UI thread, so the property setters in RefreshAsync run
    /// there until the first await.
    /// </summary>
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Guard against overlapping refreshes: a tick can arrive while an earlier refresh is still
    /// awaiting a WinRT call.
    /// </summary>
    private bool _refreshing;

    private bool _isPlaying;
    private bool _hasSession;

    private ImageSource? _thumbnail;

    private string _titleText = "Nothing playing";

    private string _artistText = string.Empty;

    private string _appNameText = string.Empty;

    private string _statusText = string.Empty;

    public MediaViewModel(IThreadMarshaller marshaller, MediaSettings settings)
        : base(marshaller, settings)
    {
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timer.Tick += async (_, _) => await RefreshAsync();
    }

    public MediaSettings Options => (MediaSettings)Settings;

    public override string Title => "Now Playing";

    public string TitleText
    {
        get => _titleText;
        private set => SetProperty(ref _titleText, value);
    }

    public string ArtistText
    {
        get => _artistText;
        private set => SetProperty(ref _artistText, value);
    }

    public string AppNameText
    {
        get => _appNameText;
        private set => SetProperty(ref _appNameText, value);
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public bool IsPlaying
    {
        get => _isPlaying;
        private set => SetProperty(ref _isPlaying, value);
    }

    public bool HasSession
    {
        get => _hasSession;
        private set => SetProperty(ref _hasSession, value);
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        private set => SetProperty(ref _thumbnail, value);
    }

    protected override void OnActivated()
    {
        _timer.Start();
        // Refreshes immediately instead of waiting for the first two-second tick.
        _ = RefreshAsync();
    }

    protected override void OnDispose() => _timer.Stop();

    protected override void Update(MetricsSnapshot snapshot)
    {
        // Media state is not part of the metrics snapshot; it is polled by the timer above.
    }

    private async Task RefreshAsync()
    {
        // A call made during a refresh returns at once rather than queuing, so that poll is simply
        // skipped.
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var sessionManager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var session = sessionManager.GetCurrentSession();
            if (session is null)
            {
                HasSession = false;
                IsPlaying = false;
                TitleText = "Nothing playing";
                ArtistText = string.Empty;
                AppNameText = string.Empty;
                StatusText = string.Empty;
                Thumbnail = null;
                return;
            }

            HasSession = true;
            // Uses the source app's user model id as the displayed name, or an empty string when
            // ShowAppName is off or the id is null.
            AppNameText = Options.ShowAppName ? session.SourceAppUserModelId ?? string.Empty : string.Empty;

            var info = session.GetPlaybackInfo();
            var status = info?.PlaybackStatus;
            IsPlaying = status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
            // Only Playing and Paused get labels; every other status, or missing playback info,
            // shows an empty string.
            StatusText = status switch
            {
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "Playing",
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused => "Paused",
                _ => string.Empty
            };

            var properties = await session.TryGetMediaPropertiesAsync();
            // If the properties come back null, the title, artist and thumbnail keep their
            // previous values.
            if (properties is not null)
            {
                TitleText = string.IsNullOrWhiteSpace(properties.Title) ? "Untitled" : properties.Title;
                ArtistText = properties.Artist ?? string.Empty;

                // With thumbnails turned off, any earlier image is cleared rather than kept.
                if (Options.ShowThumbnail && properties.Thumbnail is { } thumbnailRef)
                {
                    Thumbnail = await LoadThumbnailAsync(thumbnailRef);
                }
                else
                {
                    Thumbnail = null;
                }
            }
        }
        catch (Exception)
        {
            // A failure (e.g. the session ended between calls) is shown as no session.
            if (HasSession)
            {
                HasSession = false;
                IsPlaying = false;
                TitleText = "Nothing playing";
                ArtistText = string.Empty;
                AppNameText = string.Empty;
                StatusText = string.Empty;
                Thumbnail = null;
            }
        }
        finally
        {
            _refreshing = false;
        }
    }

    private static async Task<ImageSource?> LoadThumbnailAsync(WinRTStream.IRandomAccessStreamReference reference)
    {
        try
        {
            // The WinRT stream is read fully into a byte array so that WPF can decode it from an
            // ordinary MemoryStream.
            using var stream = await reference.OpenReadAsync();
            stream.Seek(0);
            using var reader = new WinRTStream.DataReader(stream);
            // The stream size is cast to uint for LoadAsync and to int for the buffer, so a single
            // thumbnail is read in one call.
            await reader.LoadAsync((uint)stream.Size);
            var bytes = new byte[(int)stream.Size];
            reader.ReadBytes(bytes);

            using var memory = new MemoryStream(bytes);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes during EndInit, which lets the MemoryStream be disposed when the
            // method returns.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = memory;
            bitmap.EndInit();
            // Freezing makes the bitmap read-only and usable from other threads, since this method
            // can resume off the UI thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception)
        {
            // Any read or decode failure gives no thumbnail instead of failing the whole refresh.
            return null;
        }
    }
}
