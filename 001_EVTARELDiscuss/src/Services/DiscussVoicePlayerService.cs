/*
 * Drives a single WPF MediaPlayer for voice clips and publishes its state two ways: as bindable
 * properties for the bottom bar, and through UpdateVoicePlaybackState onto the message items shown
 * as bubbles. A play request first rebuilds a playlist snapshot of the thread's non-deleted audio
 * messages. StartTrackAsync then resets state, awaits a caller-supplied resolver for a local file,
 * opens a fresh player and wires opened, ended and failed handlers that act only while that player
 * is still current. Media events are marshalled onto the given dispatcher and the 65 ms progress
 * timer ticks there, so state changes run on that thread. When a clip ends, playback advances
 * through the playlist; after the last clip, Stop clears everything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;

namespace EVTAREL.Discuss.Services;

/// <summary>进程内单例播放：整线程播完即停，顺序切歌，语速只读驱动 Dock。</summary>
public sealed class DiscussVoicePlayerService : System.ComponentModel.INotifyPropertyChanged, IDisposable
{
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Polls the player position while playing. It is started on play or resume and stopped on
    /// pause, on stop and before each new track.
    /// </summary>
    private readonly DispatcherTimer _progressTimer;
    /// <summary>
    /// Cancellation source for the file resolve in flight. It is replaced on every StartTrackAsync
    /// and cancelled by Stop, so a resolve that finishes late is dropped.
    /// </summary>
    private CancellationTokenSource? _resolveCts;
    /// <summary>
    /// Null between tracks and while the file is being resolved. The media handlers compare against
    /// this field to ignore events from a player that has been released.
    /// </summary>
    private MediaPlayer? _player;
    /// <summary>
    /// The handler delegates are kept so that ReleaseMediaPlayer can unsubscribe exactly these
    /// instances.
    /// </summary>
    private EventHandler? _mediaOpenedHandler;
    private EventHandler? _mediaEndedHandler;
    private EventHandler<ExceptionEventArgs>? _mediaFailedHandler;
    /// <summary>
    /// Ordered snapshot of playable voice messages. _activeIndex points into it and is -1 when
    /// nothing is active or the active item is not in the list.
    /// </summary>
    private readonly List<DiscussMessageItem> _playlist = new();
    private DiscussMessageItem? _activeMessage;
    private bool _isPlaying;
    private bool _isLoading;
    /// <summary>
    /// True between BeginScrub and EndScrub. While set, timer ticks are skipped and the Progress
    /// setter takes effect.
    /// </summary>
    private bool _isSeeking;
    private double _progress;
    /// <summary>
    /// Fraction requested before the duration was usable. The MediaOpened handler applies it once
    /// and then clears it.
    /// </summary>
    private double? _pendingSeekFraction;
    /// <summary>
    /// After SetPlaybackSpeed this always holds 1.0, 1.5 or 2.0, because that method snaps its
    /// input.
    /// </summary>
    private double _playbackSpeed = 1.0;
    private TimeSpan _position = TimeSpan.Zero;
    private TimeSpan _duration = TimeSpan.Zero;
    private int _activeIndex = -1;
    private string _activeFilePath = string.Empty;
    private string _activeThreadId = string.Empty;
    private string _activeThreadTitle = string.Empty;
    /// <summary>
    /// Values last published by UpdateProgressTick. The sentinels empty, MinValue and -1 make the
    /// next tick publish everything.
    /// </summary>
    private string _lastPublishedTimeLabel = string.Empty;
    private TimeSpan _lastPublishedDuration = TimeSpan.MinValue;
    private double _lastPublishedProgress = -1d;

    /// <summary>
    /// Throws ArgumentNullException on a null dispatcher. The timer is bound to that dispatcher, so
    /// Tick runs on its thread.
    /// </summary>
    public DiscussVoicePlayerService(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _progressTimer = new DispatcherTimer(DispatcherPriority.Normal, _dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(65)
        };
        _progressTimer.Tick += (_, _) => UpdateProgressTick();
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    public event Action<DiscussMessageItem>? TrackPlaybackStarted;

    public DiscussMessageItem? ActiveMessage => _activeMessage;

    /// <summary>当前挂靠底栏的会话。</summary>
    public string ActiveThreadId => _activeThreadId;

    public string ActiveThreadTitle => _activeThreadTitle;

    public bool HasActiveThreadTitle => !string.IsNullOrWhiteSpace(_activeThreadTitle);

    public bool HasActiveTrack => _activeMessage is not null;

    public bool IsPlaying => _isPlaying;

    public bool IsLoading => _isLoading;

    /// <summary>
    /// Fraction from 0 to 1.
    /// </summary>
    public double Progress
    {
        get => _progress;
        // The setter is ignored unless a scrub is in progress; even then it only clamps and stores
        // the value, without seeking or raising PropertyChanged. The actual seek happens in
        // EndScrub.
        set
        {
            if (!_isSeeking)
                return;
            _progress = Math.Clamp(value, 0, 1);
        }
    }

    public double PlaybackSpeed => _playbackSpeed;

    public string SpeedLabel => FormatSpeedLabel(_playbackSpeed);

    /// <summary>
    /// The 0.05 tolerance lets a value such as 1.49 still count as 1.5; this matches
    /// FormatSpeedLabel.
    /// </summary>
    public bool IsSpeed1x => Math.Abs(_playbackSpeed - 1.0) < 0.05;

    public bool IsSpeed15x => Math.Abs(_playbackSpeed - 1.5) < 0.05;

    public bool IsSpeed2x => Math.Abs(_playbackSpeed - 2.0) < 0.05;

    public TimeSpan Position => _position;

    public TimeSpan Duration => _duration;

    public void SetActiveThreadTitle(string? title)
    {
        // Null becomes empty, which turns HasActiveThreadTitle false. Both notifications fire only
        // on an ordinal change.
        var next = (title ?? string.Empty).Trim();
        if (string.Equals(_activeThreadTitle, next, StringComparison.Ordinal))
            return;
        _activeThreadTitle = next;
        OnPropertyChanged(nameof(ActiveThreadTitle));
        OnPropertyChanged(nameof(HasActiveThreadTitle));
    }

    public static string FormatSpeedLabel(double speed)
    {
        if (Math.Abs(speed - 1.0) < 0.05)
            return "1x";
        if (Math.Abs(speed - 1.5) < 0.05)
            return "1.5x";
        if (Math.Abs(speed - 2.0) < 0.05)
            return "2x";
        // Speeds outside the three presets use one decimal place, e.g. 1.2 gives "1.2x" and 3.0
        // gives "3x".
        return $"{speed:0.#}x";
    }

    /// <summary>
    /// False when the index is -1 or stale beyond the list, so PlayPreviousAsync never reads out of
    /// range.
    /// </summary>
    public bool CanGoPrevious => _activeIndex > 0 && _activeIndex < _playlist.Count;

    /// <summary>
    /// E.g. index 2 in a 4-item list: 3 &lt; 4, so true; on the last item it is false.
    /// </summary>
    public bool CanGoNext => _activeIndex >= 0 && _activeIndex + 1 < _playlist.Count;

    public string ActiveSenderName => _activeMessage is null
        ? string.Empty
        : string.IsNullOrWhiteSpace(_activeMessage.Sender) ? "Teammate" : _activeMessage.Sender;

    /// <summary>消息卡片上的时间标签（如 12:01），始终来自消息元数据。</summary>
    public string ActiveTimeTag => _activeMessage is null || string.IsNullOrWhiteSpace(_activeMessage.TimeText)
        ? string.Empty
        : _activeMessage.TimeText;

    /// <summary>Dock 上的当前/总时长（如 0:35 / 1:05），与卡片时间分开。</summary>
    public string ActiveProgressTimeLabel
    {
        get
        {
            if (_activeMessage is null)
                return string.Empty;
            // Uses the player's duration when known, otherwise the message metadata. E.g. position
            // 35 s with 65 s metadata gives "0:35 / 1:05".
            var effective = ResolveEffectiveDuration(_activeMessage, _duration);
            var left = FormatTime(_position);
            var right = FormatTime(effective);
            return $"{left} / {right}";
        }
    }

    /// <summary>兼容旧调用：卡片时间加进度时间。</summary>
    public string ActiveSubtitle
    {
        get
        {
            if (_activeMessage is null)
                return string.Empty;
            // E.g. "12:01 · 0:35 / 1:05"; the prefix is dropped when TimeText is blank.
            var meta = string.IsNullOrWhiteSpace(_activeMessage.TimeText) ? string.Empty : $"{_activeMessage.TimeText} · ";
            var effective = ResolveEffectiveDuration(_activeMessage, _duration);
            return $"{meta}{FormatTime(_position)} / {FormatTime(effective)}";
        }
    }

    /// <summary>1x→1.5x→2x→1x。</summary>
    public static double CycleNextSpeed(double currentSpeed) => currentSpeed switch
    {
        < 1.25 => 1.5,
        < 1.75 => 2.0,
        _ => 1.0
    };

    public static List<DiscussMessageItem> BuildChronologicalVoicePlaylist(IEnumerable<DiscussMessageItem>? messages)
    {
        // Keeps the input order and filters out nulls, non-audio and deleted messages. Null input
        // yields an empty list rather than null.
        var list = new List<DiscussMessageItem>();
        if (messages is null)
            return list;
        foreach (var message in messages)
        {
            if (message is not null && message.IsAudioMedia && !message.IsDeleted)
                list.Add(message);
        }

        return list;
    }

    public async Task PlayOrToggleAsync(
        DiscussMessageItem? item,
        IEnumerable<DiscussMessageItem>? threadMessages,
        Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        if (item is null || !item.IsAudioMedia || item.IsDeleted)
            return;
        // Refreshed even when the same track is toggled, so CanGoNext and CanGoPrevious reflect
        // the thread's current messages.
        RefreshPlaylistSnapshot(threadMessages, item);

        // Identity follows IsSameTrack rather than the reference, so a reloaded item with the same
        // Id toggles instead of restarting.
        if (IsSameTrack(_activeMessage, item))
        {
            if (_isPlaying)
                Pause();
            else
                Resume();
            return;
        }

        // Completes once the file is resolved and Open/Play were issued, not when the clip ends.
        await StartTrackAsync(item, null, resolveFileAsync);
    }

    /// <summary>当前 Dock/播放器是否已绑定该卡片（气泡内蓝色按钮用）。</summary>
    public bool IsActiveTrack(DiscussMessageItem? item) => IsSameTrack(_activeMessage, item);

    /// <summary>气泡内点击进度条：未播中则开播并跳转，已播中则仅 Seek。</summary>
    public async Task SeekFromBubbleAsync(
        DiscussMessageItem? item,
        double fraction,
        IEnumerable<DiscussMessageItem>? threadMessages,
        Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        var normalized = Math.Clamp(fraction, 0, 1);
        if (item is null || !item.IsAudioMedia || item.IsDeleted)
            return;

        if (IsSameTrack(_activeMessage, item))
        {
            // The playlist is rebuilt only when empty, so seeking within the current clip keeps
            // the existing order and index.
            if (_playlist.Count == 0)
                RefreshPlaylistSnapshot(threadMessages, item);
            SeekNormalized(normalized);
            return;
        }

        RefreshPlaylistSnapshot(threadMessages, item);
        // The fraction is passed to StartTrackAsync and applied when the media opens, because the
        // duration is not usable before then.
        await StartTrackAsync(item, normalized, resolveFileAsync);
    }

    public void TogglePlayPause()
    {
        if (_activeMessage is null)
            return;
        if (_isPlaying)
            Pause();
        else
            Resume();
    }

    public void Pause()
    {
        // Pause errors are logged and swallowed. The state still becomes paused and the timer
        // stops.
        try { _player?.Pause(); } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "pause", ex); }
        _isPlaying = false;
        _progressTimer.Stop();
        SyncStateToActiveItem();
        NotifyAllDockProperties();
    }

    public void Resume()
    {
        if (_activeMessage is null)
            return;
        // With no player yet, i.e. while resolving, Resume only republishes state and _isPlaying
        // stays false. The MediaOpened handler starts playback by itself.
        if (_player is not null)
        {
            try
            {
                // The stored speed is reapplied before Play, so the player runs at _playbackSpeed
                // whatever ratio it held before.
                _player.SpeedRatio = _playbackSpeed;
                _player.Play();
                // Set only if Play did not throw.
                _isPlaying = true;
                _progressTimer.Start();
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "resume", ex); }
        }
        SyncStateToActiveItem();
        NotifyAllDockProperties();
    }

    public void SeekNormalized(double fraction)
    {
        var normalized = Math.Clamp(fraction, 0, 1);
        if (_activeMessage is null)
            return;

        var effective = ResolveEffectiveDuration(_activeMessage, _duration);
        // The seek is deferred when there is no player, no known length, or no NaturalDuration
        // yet. The bar shows the target at once, and the MediaOpened handler consumes the pending
        // fraction.
        if (_player is null || effective <= TimeSpan.Zero || !_player.NaturalDuration.HasTimeSpan)
        {
            _pendingSeekFraction = normalized;
            _progress = normalized;
            SyncStateToActiveItem();
            NotifyAllDockProperties();
            return;
        }

        // E.g. an effective length of 65 s and a fraction of 0.5 give a target of 32.5 s.
        var target = TimeSpan.FromMilliseconds(effective.TotalMilliseconds * normalized);
        try
        {
            _player.Position = target;
        }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "seek_normalized", ex); }

        // Position and progress take the target even if setting Position threw.
        _position = target;
        _progress = normalized;
        // Clearing the cache makes the next tick publish even if its values equal the ones
        // published earlier.
        ResetPublishedTickCache();
        SyncStateToActiveItem();
        NotifyAllDockProperties();
    }

    private void ResetPublishedTickCache()
    {
        _lastPublishedTimeLabel = string.Empty;
        _lastPublishedDuration = TimeSpan.MinValue;
        _lastPublishedProgress = -1d;
    }

    /// <summary>
    /// Freezes tick updates and unlocks the Progress setter.
    /// </summary>
    public void BeginScrub() => _isSeeking = true;

    public void EndScrub(double fraction)
    {
        _isSeeking = false;
        SeekNormalized(fraction);
    }

    /// <summary>
    /// CycleNextSpeed picks the next preset by midpoint thresholds, so 1.2 goes to 1.5, 1.5 to 2.0,
    /// and 2.0 or more back to 1.0.
    /// </summary>
    public void CycleSpeed() => SetPlaybackSpeed(CycleNextSpeed(_playbackSpeed));

    public void SetPlaybackSpeed(double speed)
    {
        // Snaps any input to the nearest preset, e.g. 1.3 to 1.5, 0.5 to 1.0 and 3.0 to 2.0.
        var next = speed switch
        {
            < 1.25 => 1.0,
            < 1.75 => 1.5,
            _ => 2.0
        };
        _playbackSpeed = next;
        // The speed is kept even without a player and is applied when the next player opens.
        if (_player is not null)
        {
            try
            {
                _player.SpeedRatio = _playbackSpeed;
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "set_playback_speed", ex); }
        }

        SyncStateToActiveItem();
        NotifyAllDockProperties();
    }

    public async Task PlayNextAsync(Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        // On the last clip, or with no active index, this returns without changing anything.
        if (!CanGoNext)
            return;
        var next = _playlist[_activeIndex + 1];
        await StartTrackAsync(next, null, resolveFileAsync);
    }

    public async Task PlayPreviousAsync(Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        if (_activeMessage is null)
            return;
        // More than 3 s into the clip, or on the first clip, this rewinds to the start instead of
        // stepping back.
        if (_position.TotalSeconds > 3 || !CanGoPrevious)
        {
            SeekNormalized(0);
            return;
        }

        var prev = _playlist[_activeIndex - 1];
        await StartTrackAsync(prev, null, resolveFileAsync);
    }

    /// <summary>
    /// When the view recreates message objects, this re-points _activeMessage to the visible
    /// instance that matches by IsSameTrack and pushes state onto it. Other visible items still
    /// flagged active are reset; non-audio items are skipped.
    /// </summary>
    public void SyncVisibleMessages(IEnumerable<DiscussMessageItem>? visibleMessages)
    {
        if (visibleMessages is null)
            return;
        foreach (var item in visibleMessages)
        {
            if (item is null || !item.IsAudioMedia)
                continue;
            if (IsSameTrack(_activeMessage, item))
            {
                _activeMessage = item;
                SyncStateToItem(item, active: true);
            }
            else if (item.IsVoiceActive)
                ResetItemVoiceState(item);
        }
    }

    public void Stop()
    {
        // Cancelling first makes an awaiting StartTrackAsync return at its cancellation check
        // instead of opening a player.
        _resolveCts?.Cancel();
        _resolveCts?.Dispose();
        _resolveCts = null;
        _progressTimer.Stop();
        // The previous item is kept so its bubble can be reset after the fields are cleared.
        var previous = _activeMessage;
        _activeMessage = null;
        _activeIndex = -1;
        _activeThreadId = string.Empty;
        _activeThreadTitle = string.Empty;
        _activeFilePath = string.Empty;
        _isPlaying = false;
        _isLoading = false;
        _isSeeking = false;
        _progress = 0;
        _pendingSeekFraction = null;
        _position = TimeSpan.Zero;
        _duration = TimeSpan.Zero;
        ResetPublishedTickCache();
        // Unsubscribes the handlers and closes the player; with _player null, any event still
        // queued is ignored.
        ReleaseMediaPlayer();
        if (previous is not null)
            ResetItemVoiceState(previous);
        // Every playlist item is reset, which also clears active flags left on stale objects.
        foreach (var item in _playlist)
            ResetItemVoiceState(item);
        _playlist.Clear();
        // Notification comes last, so bindings see the fully cleared state.
        NotifyAllDockProperties();
    }

    private async Task StartTrackAsync(
        DiscussMessageItem item,
        double? seekFractionOnOpen,
        Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        // A newer start cancels the older resolve, so only the latest request can open a player.
        _resolveCts?.Cancel();
        _resolveCts?.Dispose();
        var cts = new CancellationTokenSource();
        _resolveCts = cts;

        var previous = _activeMessage;
        // Only a different object is reset; the same object is overwritten by
        // SyncStateToActiveItem below.
        if (previous is not null && !ReferenceEquals(previous, item))
            ResetItemVoiceState(previous);

        // The old player is released before awaiting, so two clips never play at once.
        ReleaseMediaPlayer();
        _progressTimer.Stop();

        _activeMessage = item;
        _activeThreadId = item.ThreadId ?? string.Empty;
        _activeIndex = FindTrackIndex(_playlist, item);
        _isPlaying = false;
        _isLoading = true;
        _progress = seekFractionOnOpen ?? 0;
        _pendingSeekFraction = seekFractionOnOpen;
        _position = TimeSpan.Zero;
        // Metadata gives the total during loading; it is zero when the message has no duration.
        _duration = item.AudioDurationSeconds > 0
            ? TimeSpan.FromSeconds(item.AudioDurationSeconds)
            : TimeSpan.Zero;
        _activeFilePath = string.Empty;
        ResetPublishedTickCache();
        // The bubble shows the loading state before the resolver is awaited.
        SyncStateToActiveItem();
        NotifyAllDockProperties();

        string? path = null;
        try
        {
            // Resolver exceptions are logged and treated as no path, which leads to Stop below.
            path = await resolveFileAsync(item, cts.Token);
        }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "start_track_async", ex); }

        // Dropped when a newer start or Stop cancelled this one, or when the active track changed
        // during the await.
        if (cts.IsCancellationRequested || !IsSameTrack(_activeMessage, item))
            return;
        // A blank path, a missing file or a false IsSafeAudioExtension ends the whole session
        // through Stop, which also clears the playlist.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path) || !MediaCacheManager.IsSafeAudioExtension(path))
        {
            Stop();
            return;
        }

        _activeFilePath = path;
        var player = new MediaPlayer();
        _player = player;
        // The handler captures the local player, and comparing it with _player ignores events from
        // a player replaced in the meantime.
        _mediaOpenedHandler = (_, _) => _ = _dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(_player, player))
                return;
            _isLoading = false;
            if (player.NaturalDuration.HasTimeSpan)
            {
                // The real duration replaces the metadata value.
                _duration = player.NaturalDuration.TimeSpan;
                // Fills in missing metadata for clips of at least 0.5 s, e.g. 4.6 s becomes 5 and
                // 0.7 s becomes 1. Shorter clips leave it unset.
                if (item.AudioDurationSeconds <= 0 && _duration.TotalSeconds >= 0.5)
                    item.AudioDurationSeconds = Math.Max(1, (int)Math.Round(_duration.TotalSeconds));
            }
            // A seek requested before opening, from the bubble or from SeekNormalized, is applied
            // here once.
            if (_pendingSeekFraction is double pending)
            {
                _pendingSeekFraction = null;
                var effective = ResolveEffectiveDuration(item, _duration);
                if (effective > TimeSpan.Zero)
                {
                    var target = TimeSpan.FromMilliseconds(effective.TotalMilliseconds * Math.Clamp(pending, 0, 1));
                    try
                    {
                        player.Position = target;
                    }
                    catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "start_track_async_2", ex); }
                    _position = target;
                    _progress = Math.Clamp(pending, 0, 1);
                }
            }

            // Play is issued again after opening, together with the speed, so playback runs even
            // if the earlier call had no effect, unless playback was paused in the meantime.
            if (_isPlaying)
            {
                try
                {
                    player.SpeedRatio = _playbackSpeed;
                    player.Play();
                    _isPlaying = true;
                    _progressTimer.Start();
                }
                catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "start_track_async_3", ex); }
            }

            SyncStateToActiveItem();
            NotifyAllDockProperties();
        });
        player.MediaOpened += _mediaOpenedHandler;

        // Errors while advancing end the session through Stop.
        _mediaEndedHandler = (_, _) => _ = _dispatcher.InvokeAsync(async () =>
        {
            if (!ReferenceEquals(_player, player))
                return;
            try
            {
                await HandleTrackCompletedAsync(resolveFileAsync);
            }
            catch (Exception)
            {
                Stop();
            }
        });
        player.MediaEnded += _mediaEndedHandler;

        // A media failure ends the whole session, not just this clip.
        _mediaFailedHandler = (_, _) => _ = _dispatcher.InvokeAsync(() =>
        {
            if (!ReferenceEquals(_player, player))
                return;
            Stop();
        });
        player.MediaFailed += _mediaFailedHandler;

        try
        {
            // Open is asynchronous: Play is called right away, and the MediaOpened handler later
            // clears _isLoading and applies the duration and any pending seek.
            player.Open(new Uri(Path.GetFullPath(path), UriKind.Absolute));
            player.SpeedRatio = _playbackSpeed;
            player.Play();
            _isPlaying = true;
            _progressTimer.Start();
            SyncStateToActiveItem();
            NotifyAllDockProperties();
            // Raised once per successful Open/Play, before MediaOpened fires.
            TrackPlaybackStarted?.Invoke(item);
        }
        catch
        {
            // Any exception from Open or Play stops the whole session.
            Stop();
        }
    }

    private async Task HandleTrackCompletedAsync(Func<DiscussMessageItem, CancellationToken, Task<string?>> resolveFileAsync)
    {
        // Advances automatically; after the last clip, Stop clears the playlist and resets the
        // bubbles.
        if (CanGoNext)
        {
            await PlayNextAsync(resolveFileAsync);
            return;
        }

        Stop();
    }

    private void UpdateProgressTick()
    {
        // Does nothing while paused or scrubbing, or when there is no player or active message.
        if (_player is null || _activeMessage is null || !_isPlaying || _isSeeking)
            return;

        // A missing or zero natural duration keeps the previous value.
        if (_player.NaturalDuration.HasTimeSpan && _player.NaturalDuration.TimeSpan > TimeSpan.Zero)
            _duration = _player.NaturalDuration.TimeSpan;

        var effective = ResolveEffectiveDuration(_activeMessage, _duration);
        var pos = _player.Position;
        if (pos < TimeSpan.Zero)
            pos = TimeSpan.Zero;
        // E.g. a reported 65.2 s against a 65 s length is clamped to 65 s.
        if (effective > TimeSpan.Zero && pos > effective)
            pos = effective;

        // E.g. 32.5 s of 65 s gives 0.5; an unknown length gives 0.
        var newProgress = effective > TimeSpan.Zero
            ? Math.Clamp(pos.TotalMilliseconds / effective.TotalMilliseconds, 0, 1)
            : 0;

        // 已播时只随「进度换档」、总时长与时间标签变化通知 UI，避免每 tick 全量刷新。
        var progressStep = Math.Abs(newProgress - _lastPublishedProgress) >= 0.001;
        // A duration change also forces a publish, as does a new time label; the label changes
        // once per displayed second.
        var durationChanged = effective != _lastPublishedDuration;
        var newTimeLabel = ActiveProgressTimeLabelFor(pos, effective);
        var timeLabelChanged = !string.Equals(newTimeLabel, _lastPublishedTimeLabel, StringComparison.Ordinal);
        // _position is updated only when something publishes, so it can trail the player by less
        // than 0.001 of the clip or one label second.
        if (!progressStep && !durationChanged && !timeLabelChanged)
            return;

        _position = pos;
        _progress = newProgress;
        _lastPublishedProgress = newProgress;
        SyncStateToActiveItem();

        if (progressStep)
            OnPropertyChanged(nameof(Progress));
        // Position is raised on every publish, while Progress is raised only on a 0.001 step.
        OnPropertyChanged(nameof(Position));

        if (durationChanged)
        {
            _lastPublishedDuration = effective;
            OnPropertyChanged(nameof(Duration));
        }

        if (timeLabelChanged)
        {
            _lastPublishedTimeLabel = newTimeLabel;
            OnPropertyChanged(nameof(ActiveProgressTimeLabel));
            OnPropertyChanged(nameof(ActiveSubtitle));
        }
    }

    private string ActiveProgressTimeLabelFor(TimeSpan pos, TimeSpan total)
    {
        // When stopped at zero only the total is shown, e.g. "1:05"; otherwise "0:35 / 1:05".
        if (!_isPlaying && pos <= TimeSpan.Zero)
            return FormatTime(total);
        return $"{FormatTime(pos)} / {FormatTime(total)}";
    }

    private void RefreshPlaylistSnapshot(
        IEnumerable<DiscussMessageItem>? threadMessages,
        DiscussMessageItem anchor)
    {
        // A non-empty snapshot replaces the playlist, and an anchor missing from it is appended at
        // the end. An empty snapshot keeps the old list and only adds the anchor if missing.
        var snapshot = BuildChronologicalVoicePlaylist(threadMessages);
        if (snapshot.Count > 0)
        {
            _playlist.Clear();
            _playlist.AddRange(snapshot);
            if (FindTrackIndex(_playlist, anchor) < 0)
                _playlist.Add(anchor);
        }
        else if (FindTrackIndex(_playlist, anchor) < 0)
            _playlist.Add(anchor);

        // Uses the active message if there is one, else the anchor. StartTrackAsync recomputes the
        // index anyway when it switches tracks.
        _activeIndex = _activeMessage is not null
            ? FindTrackIndex(_playlist, _activeMessage)
            : FindTrackIndex(_playlist, anchor);
    }

    private void SyncStateToActiveItem()
    {
        if (_activeMessage is not null)
            SyncStateToItem(_activeMessage, active: true);
    }

    private void SyncStateToItem(DiscussMessageItem item, bool active)
    {
        if (!active)
        {
            ResetItemVoiceState(item);
            return;
        }

        var effective = ResolveEffectiveDuration(item, _duration);
        // E.g. idle at the start shows "1:05"; once playing or moved it shows "0:35 / 1:05". The
        // same speed label is passed so bubble and bar agree.
        var label = _position > TimeSpan.Zero || _isPlaying
            ? $"{FormatTime(_position)} / {FormatTime(effective)}"
            : FormatTime(effective);
        item.UpdateVoicePlaybackState(
            isActive: true,
            isPlaying: _isPlaying,
            isLoading: _isLoading,
            progress: _progress,
            speedLabel: SpeedLabel,
            activeTimeLabel: label);
    }

    private static void ResetItemVoiceState(DiscussMessageItem item)
    {
        // Returns a bubble to inactive with speed "1x" and an empty label, whatever the current
        // speed.
        item.UpdateVoicePlaybackState(
            isActive: false,
            isPlaying: false,
            isLoading: false,
            progress: 0,
            speedLabel: "1x",
            activeTimeLabel: string.Empty);
    }

    private static TimeSpan ResolveEffectiveDuration(DiscussMessageItem item, TimeSpan playerDuration)
    {
        // The player length wins when positive, then metadata seconds. Zero means unknown, and
        // callers then skip seeking and show progress 0.
        if (playerDuration > TimeSpan.Zero)
            return playerDuration;
        if (item is not null && item.AudioDurationSeconds > 0)
            return TimeSpan.FromSeconds(item.AudioDurationSeconds);
        return TimeSpan.Zero;
    }

    private static int FindTrackIndex(IReadOnlyList<DiscussMessageItem> list, DiscussMessageItem target)
    {
        // Linear search that returns the first IsSameTrack match.
        for (var index = 0; index < list.Count; index++)
        {
            if (IsSameTrack(list[index], target))
                return index;
        }

        return -1;
    }

    private static bool IsSameTrack(DiscussMessageItem? a, DiscussMessageItem? b)
    {
        if (a is null || b is null)
            return false;
        // The order is reference, then positive Ids, then both LocalTempIds, then an equal
        // non-blank MediaUrl. E.g. Id 0 against Id 42 falls through to LocalTempId.
        if (ReferenceEquals(a, b))
            return true;
        if (a.Id > 0 && b.Id > 0)
            return a.Id == b.Id;
        if (!string.IsNullOrWhiteSpace(a.LocalTempId) && !string.IsNullOrWhiteSpace(b.LocalTempId))
            return string.Equals(a.LocalTempId, b.LocalTempId, StringComparison.Ordinal);
        return !string.IsNullOrWhiteSpace(a.MediaUrl) && string.Equals(a.MediaUrl, b.MediaUrl, StringComparison.Ordinal);
    }

    private void ReleaseMediaPlayer()
    {
        var player = _player;
        // _player is nulled first, so queued handlers see a different player and return.
        _player = null;
        if (player is null)
            return;
        if (_mediaOpenedHandler is not null)
        {
            player.MediaOpened -= _mediaOpenedHandler;
            _mediaOpenedHandler = null;
        }

        if (_mediaEndedHandler is not null)
        {
            player.MediaEnded -= _mediaEndedHandler;
            _mediaEndedHandler = null;
        }

        if (_mediaFailedHandler is not null)
        {
            player.MediaFailed -= _mediaFailedHandler;
            _mediaFailedHandler = null;
        }

        // Stop and Close each have their own try, so a failed Stop still closes the player.
        try
        {
            player.Stop();
        }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "release_media_player_stop", ex); }

        try
        {
            player.Close();
        }
        catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("voice", "release_media_player_stop_2", ex); }
    }

    /// <summary>
    /// Raises every public property after a full state change; UpdateProgressTick raises a narrower
    /// set.
    /// </summary>
    private void NotifyAllDockProperties()
    {
        OnPropertyChanged(nameof(ActiveMessage));
        OnPropertyChanged(nameof(ActiveThreadId));
        OnPropertyChanged(nameof(ActiveThreadTitle));
        OnPropertyChanged(nameof(HasActiveThreadTitle));
        OnPropertyChanged(nameof(HasActiveTrack));
        OnPropertyChanged(nameof(IsPlaying));
        OnPropertyChanged(nameof(IsLoading));
        OnPropertyChanged(nameof(Progress));
        OnPropertyChanged(nameof(PlaybackSpeed));
        OnPropertyChanged(nameof(SpeedLabel));
        OnPropertyChanged(nameof(IsSpeed1x));
        OnPropertyChanged(nameof(IsSpeed15x));
        OnPropertyChanged(nameof(IsSpeed2x));
        OnPropertyChanged(nameof(Position));
        OnPropertyChanged(nameof(Duration));
        OnPropertyChanged(nameof(CanGoPrevious));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(ActiveSenderName));
        OnPropertyChanged(nameof(ActiveTimeTag));
        OnPropertyChanged(nameof(ActiveProgressTimeLabel));
        OnPropertyChanged(nameof(ActiveSubtitle));
    }

    /// <summary>
    /// With no argument, CallerMemberName fills in the calling member's name.
    /// </summary>
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    private static string FormatTime(TimeSpan ts)
    {
        // Negative values show as 0:00. Under an hour the format is "m:ss", e.g. 65 s gives
        // "1:05"; an hour or more uses "h:mm:ss", e.g. 3725 s gives "1:02:05".
        if (ts < TimeSpan.Zero)
            ts = TimeSpan.Zero;
        return ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"m\:ss");
    }

    public void Dispose()
    {
        // Disposing means Stop: the resolve is cancelled, the timer halted, the player closed and
        // all bubbles reset.
        Stop();
    }
}
