/*
 * Holds the display state a chat row binds to for voice memos, file attachments, photos pinned to
 * drawings and call-log entries, and raises change notifications so bound views repaint. Voice
 * waveforms come from a static, lock-guarded cache keyed by message id, temp id, media URL or file
 * name; if none is cached, a background WAV peak read or a seeded placeholder fills in. Voice
 * playback, linked-drawing and pin state are changed only through update methods that compare old
 * and new values first and then notify every property derived from them. Attachment upload and
 * download flags feed a fixed priority order for status text, colours, badges and tooltips, and
 * call rows are recognised by message type or content markers.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;
using WpfApplication = System.Windows.Application;

namespace EVTAREL.Discuss.Models;

public partial class DiscussMessageItem : INotifyPropertyChanged
{
    [JsonIgnore]
    public IReadOnlyList<double> VoiceWaveformBars
    {
        get
        {
            // Computed on first read and kept in the field; later replacements come from
            // SetRecordedWaveformBars or the background WAV read, which overwrite the field and
            // raise the notification themselves.
            return _voiceWaveformBars ?? (_voiceWaveformBars = ResolveVoiceWaveformBars());
        }
    }


    /// <summary>
    /// Stores peaks under a prefixed key such as "id:42" or "url:…" so rows rebuilt for the same
    /// message find the same bars; the key is trimmed and the array is stored as given, not
    /// resampled.
    /// </summary>
    public static void RegisterRecordedWaveformKey(string key, double[] bars)
    {
        if (string.IsNullOrWhiteSpace(key) || bars == null || bars.Length == 0) return;
        lock (RecordedWaveformCacheSync)
        {
            // Once the dictionary holds more than 512 entries it is emptied in full before the new
            // entry is added, so the cache cannot grow without limit.
            if (RecordedWaveformsByKey.Count > 512)
                RecordedWaveformsByKey.Clear();
            RecordedWaveformsByKey[key.Trim()] = bars;
        }
    }

    public static double[]? TryGetRecordedWaveformByKey(string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        lock (RecordedWaveformCacheSync)
        {
            // Returns null for blank keys or misses, which lets ResolveVoiceWaveformBars fall
            // through to its next key.
            return RecordedWaveformsByKey.TryGetValue(key.Trim(), out var bars) ? bars : null;
        }
    }

    private double[] ResolveVoiceWaveformBars()
    {
        // Keys are tried from the most specific to the least: server id, local temp id, media URL,
        // then file name. The prefixes keep, for example, a temp id and a file name with the same
        // text from colliding.
        if (Id > 0)
        {
            var byId = TryGetRecordedWaveformByKey($"id:{Id}");
            if (byId != null) return byId;
        }
        if (!string.IsNullOrWhiteSpace(LocalTempId))
        {
            var byTmp = TryGetRecordedWaveformByKey("tmp:" + LocalTempId);
            if (byTmp != null) return byTmp;
        }
        if (!string.IsNullOrWhiteSpace(MediaUrl))
        {
            var byUrl = TryGetRecordedWaveformByKey("url:" + MediaUrl);
            if (byUrl != null) return byUrl;
        }
        if (!string.IsNullOrWhiteSpace(FileName))
        {
            var byFile = TryGetRecordedWaveformByKey("file:" + FileName);
            if (byFile != null) return byFile;
        }

        // Local .wav path: extract WAV peaks asynchronously so the
        // bubble shows a real audio waveform instead of the seeded placeholder.
        if (!string.IsNullOrWhiteSpace(LocalFilePath) &&
            LocalFilePath.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
        {
            // Extraction runs in the background and the method still returns the placeholder below
            // at once; the real peaks replace it later through a property change.
            StartAsyncWavWaveformExtraction(LocalFilePath);
        }

        // The placeholder seed falls back to MediaUrl, then LocalTempId, then FileName, so an
        // unsent memo and its sent copy can differ once MediaUrl appears; 46 bars are requested.
        return GetWaveformBars(
            Id,
            !string.IsNullOrWhiteSpace(MediaUrl) ? MediaUrl! :
            !string.IsNullOrWhiteSpace(LocalTempId) ? LocalTempId! : FileName,
            AudioDurationSeconds,
            46);
    }

    private void StartAsyncWavWaveformExtraction(string wavPath)
    {
        // Repeat calls for the same path (compared case-insensitively) return at once, so
        // re-resolving the bars never queues a second read of the same file.
        if (string.Equals(_wavExtractionStartedPath, wavPath, StringComparison.OrdinalIgnoreCase))
            return;
        _wavExtractionStartedPath = wavPath;
        // The WAV read runs on the thread pool so the UI thread is not held up by file I/O.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var bars = DiscussVoiceRecorderService.ExtractWaveformBarsFromWavFile(wavPath);
                // An empty or null result leaves the placeholder in place.
                if (bars == null || bars.Length == 0) return;
                // The field, the notification and the cache writes are posted to the UI
                // dispatcher, where bindings read them; if no application object exists, the
                // result is dropped.
                WpfApplication.Current?.Dispatcher?.BeginInvoke(() =>
                {
                    if (_hasCustomRecordedWaveform) return;
                    if (!ReferenceEquals(_voiceWaveformBars, bars))
                    {
                        _voiceWaveformBars = bars;
                        OnPropertyChanged(nameof(VoiceWaveformBars));
                    }
                    // Also cache under key lookups so the same row paints consistent on re-render.
                    CacheCurrentMessageWaveformKeys(bars);
                });
            }
            catch { }
        });
    }

    private void CacheCurrentMessageWaveformKeys(double[] bars)
    {
        // The same array is stored under every key this message currently has, so a lookup by any
        // of them later returns identical bars.
        if (Id > 0) RegisterRecordedWaveformKey($"id:{Id}", bars);
        if (!string.IsNullOrWhiteSpace(LocalTempId)) RegisterRecordedWaveformKey("tmp:" + LocalTempId, bars);
        if (!string.IsNullOrWhiteSpace(MediaUrl)) RegisterRecordedWaveformKey("url:" + MediaUrl, bars);
        if (!string.IsNullOrWhiteSpace(FileName)) RegisterRecordedWaveformKey("file:" + FileName, bars);
    }

    /// <summary>
    /// Voice memo peak samples from the recorder (WAV), keyed after upload resolves MediaUrl.
    /// </summary>
    public void SetRecordedWaveformBars(double[] bars)
    {
        if (bars == null || bars.Length == 0) return;
        // The output length is the input length held between 8 and 96, e.g. 200 peaks become 96
        // bars and 4 peaks become 8.
        int output = Math.Clamp(bars.Length, 8, 96);
        var resampled = new double[output];
        for (int i = 0; i < output; i++)
        {
            // Nearest-lower index resampling: with 200 inputs and 96 outputs, i = 1 reads index
            // 200/96 = 2; with 4 inputs and 8 outputs, i = 3 reads 12/8 = 1, so short inputs are
            // stretched by repeating samples.
            int srcIdx = bars.Length == output ? i : (int)((long)i * bars.Length / output);
            // Heights are held between 0.08 and 1.0, so a silent stretch still draws a visible
            // stub.
            resampled[i] = Math.Clamp(bars[srcIdx], 0.08, 1.0);
        }
        _voiceWaveformBars = resampled;
        _hasCustomRecordedWaveform = true;
        CacheCurrentMessageWaveformKeys(resampled);
        OnPropertyChanged(nameof(VoiceWaveformBars));
    }

    [JsonIgnore]
    public bool IsVoiceActive => _isVoiceActive;
    [JsonIgnore]
    public bool IsVoicePlaying => _isVoicePlaying;
    [JsonIgnore]
    public bool IsVoiceLoading => _isVoiceLoading;
    [JsonIgnore]
    public double VoiceProgress => _voiceProgress;
    [JsonIgnore]
    public string VoiceSpeedLabel => _voiceSpeedLabel;
    [JsonIgnore]
    public string VoiceDurationLabel
    {
        get
        {
            // While this memo is the one playing, the running time label sent by
            // UpdateVoicePlaybackState replaces the total duration.
            if (_isVoiceActive && !string.IsNullOrWhiteSpace(_voiceActiveTimeLabel))
                return _voiceActiveTimeLabel!;
            if (AudioDurationSeconds <= 0) return "0:00";
            return AudioDurationText;
        }
    }

    [JsonIgnore]
    public string VoiceSizeSuffix => string.IsNullOrWhiteSpace(FileSizeText) ? string.Empty : ", " + FileSizeText;

    public void UpdateVoicePlaybackState(
        bool isActive,
        bool isPlaying,
        bool isLoading,
        double progress,
        string speedLabel,
        string activeTimeLabel)
    {
        // Progress is held in 0–1, a blank speed label becomes "1x", and a null time label becomes
        // empty, so the stored values are always usable for display.
        var p = Math.Clamp(progress, 0d, 1d);
        var speed = string.IsNullOrWhiteSpace(speedLabel) ? "1x" : speedLabel;
        var time = activeTimeLabel ?? string.Empty;

        bool changedActive = _isVoiceActive != isActive;
        bool changedPlaying = _isVoicePlaying != isPlaying;
        bool changedLoading = _isVoiceLoading != isLoading;
        // Progress moves below 0.0005 count as no change, e.g. 0.5000 to 0.5003, so frequent
        // playback ticks do not repaint the row for invisible steps.
        bool changedProgress = Math.Abs(_voiceProgress - p) > 0.0005;
        bool changedSpeed = !string.Equals(_voiceSpeedLabel, speed, StringComparison.Ordinal);
        bool changedTime = !string.Equals(_voiceActiveTimeLabel, time, StringComparison.Ordinal);

        // When nothing differs the method returns before writing any field, so repeated identical
        // updates raise no events.
        if (!changedActive && !changedPlaying && !changedLoading && !changedProgress &&
            !changedSpeed && !changedTime)
            return;

        _isVoiceActive = isActive;
        _isVoicePlaying = isPlaying;
        _isVoiceLoading = isLoading;
        _voiceProgress = p;
        _voiceSpeedLabel = speed;
        _voiceActiveTimeLabel = time;

        if (changedActive) OnPropertyChanged(nameof(IsVoiceActive));
        if (changedPlaying) OnPropertyChanged(nameof(IsVoicePlaying));
        if (changedLoading) OnPropertyChanged(nameof(IsVoiceLoading));
        if (changedProgress) OnPropertyChanged(nameof(VoiceProgress));
        if (changedSpeed) OnPropertyChanged(nameof(VoiceSpeedLabel));
        // VoiceDurationLabel reads both the active flag and the time label, so a change to either
        // must refresh it.
        if (changedTime || changedActive) OnPropertyChanged(nameof(VoiceDurationLabel));
    }

    /// <summary>
    /// True when the message body is empty or a system placeholder ("🎙️ Voice memo (…)") from send time.
    /// </summary>
    internal static bool IsAutoVoiceCaption(string? text)
    {
        // Blank text counts as an auto caption, so a memo with no body is treated like one with
        // the placeholder.
        if (string.IsNullOrWhiteSpace(text)) return true;
        var t = text.Trim();
        // Microphone emoji, with or without the variation selector, are stripped before comparison
        // so "🎙️ Voice memo" and "Voice memo" match alike.
        var normalized = t
            .Replace("🎙\uFE0F", string.Empty, StringComparison.Ordinal)
            .Replace("🎙", string.Empty, StringComparison.Ordinal)
            .Replace("🎤", string.Empty, StringComparison.Ordinal)
            .Trim();
        if (normalized.Equals("[Audio]", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("[Voice]", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Voice message", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Voice memo", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Voice note", StringComparison.OrdinalIgnoreCase) ||
            normalized.Equals("Audio", StringComparison.OrdinalIgnoreCase))
            return true;
        // Captions such as "Voice memo (0:12)" match: the open bracket must come after the first
        // character and leave at least one character before the closing one, so "Voice memo ()"
        // does not match.
        if ((normalized.StartsWith("Voice memo", StringComparison.OrdinalIgnoreCase) ||
             normalized.StartsWith("Voice message", StringComparison.OrdinalIgnoreCase) ||
             normalized.StartsWith("Voice note", StringComparison.OrdinalIgnoreCase)) &&
            normalized.EndsWith(")", StringComparison.Ordinal))
        {
            var open = normalized.IndexOf('(');
            if (open > 0 && open < normalized.Length - 2)
                return true;
        }
        return false;
    }

    public static double[] GetWaveformBars(long seedId, string? fallbackKey, int durationSec, int count = 32)
    {
        // The bar count is held between 8 and 96 regardless of the requested count.
        int n = Math.Clamp(count, 8, 96);
        var base_ = new double[n];
        // The seed is the message id when positive, else a hash of the fallback key, mixed with
        // the duration so the same key with different lengths gives different shapes. The same
        // inputs always give the same bars, so a row does not flicker between renders.
        ulong state = unchecked((ulong)((seedId > 0 ? seedId : ComputeStableHash(fallbackKey ?? string.Empty)) * 6364136223846793005L)
                                + unchecked((ulong)durationSec * 1442695040888963407UL)
                                + 0x9E3779B97F4A7C15UL);
        // A zero state is swapped for a fixed non-zero value so NextUnit is never started from
        // zero.
        if (state == 0) state = 5871781006564002453UL;

        int i = 0;
        while (i < n)
        {
            // Voice-note-like cadence: loud words followed by soft pauses and short syllables
            int wordLen = 3 + (int)(NextXorShiftUnit(ref state) * 4);
            double wordAmp = 0.42 + NextXorShiftUnit(ref state) * 0.58;
            for (int j = 0; j < wordLen && i < n; j++, i++)
            {
                // A sine hump over the word: for a 4-bar word the shape values run 0.43, 0.93,
                // 0.93, 0.43 before jitter, so the middle bars stand tallest.
                double shape = Math.Sin((j + 0.6) / (wordLen + 0.2) * Math.PI);
                double jitter = 0.65 + NextXorShiftUnit(ref state) * 0.5;
                // The floor of 0.04 keeps even the quietest word bar visible.
                base_[i] = Math.Max(0.04, wordAmp * shape * jitter);
            }
            // A pause is two bars when the draw exceeds 0.62, otherwise one; both loops also stop
            // at n, so the array is filled exactly.
            int pauseLen = NextXorShiftUnit(ref state) > 0.62 ? 2 : 1;
            for (int p = 0; p < pauseLen && i < n; p++, i++)
                base_[i] = 0.02 + NextXorShiftUnit(ref state) * 0.05;
        }

        return DiscussVoiceRecorderService.BuildStaticWaveformBars(base_, n);
    }

    private static long ComputeStableHash(string text)
    {
        unchecked
        {
            // Multiplying by 31 and adding each character gives the same number in every run,
            // unlike string.GetHashCode, which .NET randomises per process; unchecked lets the
            // product wrap.
            long h = 1125899906842597L;
            foreach (char c in text) h = (h * 31) + c;
            return Math.Abs(h);
        }
    }

    [JsonIgnore]
    public bool HasLinkedDrawing =>
        !IsDeleted && _linkedDrawingId is > 0;

    public int? PinnedDrawingPinId
    {
        get => _pinnedDrawingPinId;
        set
        {
            // Zero or negative pin ids are stored as null, so the rest of the class tests only for
            // null; the badge text depends on this value too, so it is refreshed.
            var normalized = value is > 0 ? value : null;
            if (_pinnedDrawingPinId == normalized) return;
            _pinnedDrawingPinId = normalized;
            OnPropertyChanged(nameof(PinnedDrawingPinId));
            OnPropertyChanged(nameof(HasPinnedDrawingPhoto));
            OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        }
    }

    public int? PinnedDrawingPage
    {
        get => _pinnedDrawingPage;
        set
        {
            var normalized = value is > 0 ? value : null;
            if (_pinnedDrawingPage == normalized) return;
            _pinnedDrawingPage = normalized;
            OnPropertyChanged(nameof(PinnedDrawingPage));
            OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        }
    }

    public string? PinnedDrawingZone
    {
        get => _pinnedDrawingZone;
        set
        {
            // Null is stored as an empty string, so the badge code checks only for blank text.
            var normalized = value?.Trim() ?? string.Empty;
            if (string.Equals(_pinnedDrawingZone, normalized, StringComparison.Ordinal)) return;
            _pinnedDrawingZone = normalized;
            OnPropertyChanged(nameof(PinnedDrawingZone));
            OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        }
    }

    [JsonIgnore]
    public bool HasPinnedDrawingPhoto =>
        (HasLinkedDrawing || _drawingPinCount > 0) && IsImageMedia && !IsDeleted;

    /// <summary>
    /// Number of drawing pins attached to this photo.
    /// Displayed as "X Drawing Pins" badge when &gt; 1.
    /// </summary>
    public int DrawingPinCount
    {
        get => _drawingPinCount;
        set
        {
            // Negative counts are stored as 0.
            int normalized = Math.Max(0, value);
            if (_drawingPinCount == normalized) return;
            _drawingPinCount = normalized;
            OnPropertyChanged(nameof(DrawingPinCount));
            OnPropertyChanged(nameof(HasPinnedDrawingPhoto));
            OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        }
    }

    [JsonIgnore]
    public List<MessageDrawingPinItem>? DrawingPins
    {
        get => _drawingPins;
        set
        {
            _drawingPins = value;
            // The count is taken from the list only when the list has items; setting null or an
            // empty list keeps the previous count.
            if (value != null && value.Count > 0) _drawingPinCount = value.Count;
            OnPropertyChanged(nameof(DrawingPins));
            OnPropertyChanged(nameof(DrawingPinCount));
            OnPropertyChanged(nameof(HasPinnedDrawingPhoto));
            OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        }
    }

    [JsonIgnore]
    public string PinnedDrawingPhotoBadgeText
    {
        get
        {
            // Priority: more than one pin shows the count, one known pin shows its label,
            // otherwise the linked drawing code with page and zone.
            if (_drawingPinCount > 1)
                return $"{_drawingPinCount} Drawing Pins";

            // Single pin: show the specific pin code (e.g. "EP001") if available
            if (_drawingPins != null && _drawingPins.Count == 1)
                return _drawingPins[0].DisplayLabel;

            if (!HasLinkedDrawing) return string.Empty;
            // With no code, page or zone set, this produces "Drawing · p.1"; a missing page always
            // reads as page 1.
            var code = !string.IsNullOrWhiteSpace(_linkedDrawingCode) ? _linkedDrawingCode.Trim() : "Drawing";
            int page = _pinnedDrawingPage ?? 1;
            if (string.IsNullOrWhiteSpace(_pinnedDrawingZone))
                return $"{code} · p.{page}";
            return $"{code} · p.{page} ({_pinnedDrawingZone})";
        }
    }

    [JsonIgnore]
    public bool ShowLinkedDrawingBadge =>
        HasLinkedDrawing && IsFileMedia && !IsAttachmentUploading && DeliveryState == MessageDeliveryState.Sent;

    [JsonIgnore]
    public string LinkedDrawingBadgeText =>
        string.IsNullOrWhiteSpace(_linkedDrawingCode)
            ? "In Drawings"
            : _linkedDrawingCode.Trim() + " · In Drawings";

    [JsonIgnore]
    public string LinkedDrawingBadgeTooltip
    {
        get
        {
            if (!HasLinkedDrawing) return string.Empty;
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(_linkedDrawingCode))
                parts.Add(_linkedDrawingCode.Trim());
            if (!string.IsNullOrWhiteSpace(_linkedDrawingTitle))
                parts.Add(_linkedDrawingTitle.Trim());
            // Code and title are joined by " · " and the revision is added in brackets; with
            // neither code nor title the text falls back to "Project Drawing".
            var core = parts.Count > 0 ? string.Join(" · ", parts) : "Project Drawing";
            if (!string.IsNullOrWhiteSpace(_linkedDrawingRevision))
                core += " (" + _linkedDrawingRevision.Trim() + ")";
            return core + " — Click to open in Drawings";
        }
    }

    public void ApplyLinkedDrawing(int? drawingId, string? code, string? title, string? revision, string? discipline)
    {
        // Notifications are raised only when a stored value actually changed.
        if (SetLinkedDrawingFieldsWithoutNotify(drawingId, code, title, revision, discipline))
            RefreshLinkedDrawing();
    }

    internal bool SetLinkedDrawingFieldsWithoutNotify(int? drawingId, string? code, string? title, string? revision, string? discipline)
    {
        // A missing or non-positive id stores empty strings for every text field and clears all
        // pin placement data, so a detached message keeps no stale drawing details.
        var normalized = drawingId is > 0 ? drawingId : null;
        var normalizedCode = normalized is not null ? code?.Trim() ?? string.Empty : string.Empty;
        var normalizedTitle = normalized is not null ? title?.Trim() ?? string.Empty : string.Empty;
        var normalizedRevision = normalized is not null ? revision?.Trim() ?? string.Empty : string.Empty;
        var normalizedDiscipline = normalized is not null ? discipline?.Trim() ?? string.Empty : string.Empty;

        // Change is judged on the drawing fields only; the return value tells callers whether to
        // raise notifications, which this method never does itself.
        bool changed = _linkedDrawingId != normalized
                       || !string.Equals(_linkedDrawingCode, normalizedCode, StringComparison.Ordinal)
                       || !string.Equals(_linkedDrawingTitle, normalizedTitle, StringComparison.Ordinal)
                       || !string.Equals(_linkedDrawingRevision, normalizedRevision, StringComparison.Ordinal)
                       || !string.Equals(_linkedDrawingDiscipline, normalizedDiscipline, StringComparison.Ordinal);

        _linkedDrawingId = normalized;
        _linkedDrawingCode = normalizedCode;
        _linkedDrawingTitle = normalizedTitle;
        _linkedDrawingRevision = normalizedRevision;
        _linkedDrawingDiscipline = normalizedDiscipline;

        if (normalized is null)
        {
            _pinnedDrawingPinId = null;
            _pinnedDrawingPage = null;
            _pinnedDrawingZone = string.Empty;
        }

        return changed;
    }

    public void ApplyPinnedDrawingPhoto(
        int? drawingId,
        string? code,
        string? title,
        string? revision,
        string? discipline,
        int? pinId,
        int? page,
        string? zone)
    {
        // Both halves are written before any notification, so views see the drawing and pin data
        // change together in one refresh.
        bool changed = SetLinkedDrawingFieldsWithoutNotify(drawingId, code, title, revision, discipline);

        // Pin coordinates are only meaningful alongside a drawing; clear them when drawing detaches.
        int? normalizedPinId = drawingId is > 0 && pinId is > 0 ? pinId : null;
        // The page defaults to 1 and is never below 1 while a drawing is linked, e.g. page 0 or
        // null becomes 1.
        int? normalizedPage = drawingId is > 0 ? Math.Max(1, page ?? 1) : null;
        string normalizedZone = drawingId is > 0 ? (zone?.Trim() ?? string.Empty) : string.Empty;

        if (_pinnedDrawingPinId != normalizedPinId
            || _pinnedDrawingPage != normalizedPage
            || !string.Equals(_pinnedDrawingZone, normalizedZone, StringComparison.Ordinal))
        {
            _pinnedDrawingPinId = normalizedPinId;
            _pinnedDrawingPage = normalizedPage;
            _pinnedDrawingZone = normalizedZone;
            changed = true;
        }

        if (changed)
            RefreshLinkedDrawing();
    }

    internal void RefreshLinkedDrawing()
    {
        // Raises every property that reads the drawing or pin fields, including layout properties
        // that depend on whether the badge is shown.
        OnPropertyChanged(nameof(LinkedDrawingId));
        OnPropertyChanged(nameof(LinkedDrawingCode));
        OnPropertyChanged(nameof(LinkedDrawingTitle));
        OnPropertyChanged(nameof(LinkedDrawingRevision));
        OnPropertyChanged(nameof(LinkedDrawingDiscipline));
        OnPropertyChanged(nameof(PinnedDrawingPinId));
        OnPropertyChanged(nameof(PinnedDrawingPage));
        OnPropertyChanged(nameof(PinnedDrawingZone));
        OnPropertyChanged(nameof(HasLinkedDrawing));
        OnPropertyChanged(nameof(HasPinnedDrawingPhoto));
        OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
        OnPropertyChanged(nameof(LinkedDrawingBadgeText));
        OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
        OnPropertyChanged(nameof(PinnedDrawingPhotoBadgeText));
        OnPropertyChanged(nameof(ShowInlineSingleFileTimestamp));
        OnPropertyChanged(nameof(SingleFileContainerMargin));
        OnPropertyChanged(nameof(ShowBottomFooterRow));
    }

    public void ClearLinkedDrawing()
    {
        // Routes through the normal normalisation, so pin placement is cleared along with the
        // drawing.
        ApplyLinkedDrawing(null, null, null, null, null);
    }

    [JsonIgnore]
    public bool IsAttachmentUploading =>
        DeliveryState == MessageDeliveryState.Sending && string.IsNullOrWhiteSpace(MediaUrl);

    [JsonIgnore]
    public bool IsAttachmentDownloaded =>
        !IsAttachmentUploading && AttachmentDownloadState == AttachmentDownloadState.Downloaded;

    [JsonIgnore]
    public bool IsAttachmentDownloading =>
        AttachmentDownloadState == AttachmentDownloadState.Downloading;

    [JsonIgnore]
    public bool IsAttachmentDownloadFailed =>
        !IsAttachmentUploading && AttachmentDownloadState == AttachmentDownloadState.Failed;

    [JsonIgnore]
    public bool IsAttachmentNotDownloaded =>
        HasMedia && !IsAttachmentUploading && !IsAttachmentDownloading && !IsAttachmentDownloaded && !IsAttachmentDownloadFailed;

    // Badge & status visibility
    [JsonIgnore] public bool ShowAttachmentUploadingIndicator  => IsFileMedia && IsAttachmentUploading;
    [JsonIgnore] public bool ShowAttachmentDownloadingRing      => IsFileMedia && IsAttachmentDownloading;
    [JsonIgnore] public bool ShowAttachmentDownloadedBadge      => IsFileMedia && IsAttachmentDownloaded;
    [JsonIgnore] public bool ShowAttachmentRetryBadge           => IsFileMedia && IsAttachmentDownloadFailed;
    [JsonIgnore] public bool ShowAttachmentDownloadPrompt       => IsFileMedia && IsAttachmentNotDownloaded;

    /// <summary>
    /// Both values come from the same lookup on the file name: the tag text and the badge
    /// background colour.
    /// </summary>
    [JsonIgnore] public string AttachmentExtensionTag => ResolveAttachmentBadge(FileName).Item1;
    [JsonIgnore] public string AttachmentBadgeBgHex   => ResolveAttachmentBadge(FileName).Item2;

    [JsonIgnore]
    public Geometry? AttachmentProgressGeometry =>
        _attachmentProgressGeometry ??= BuildProgressArcGeometry(_attachmentDownloadProgress > 0 ? _attachmentDownloadProgress : 0.28);

    private static Geometry BuildProgressArcGeometry(double fraction)
    {
        // Held between 4% and 99.5% so the end point never lands on the start point, where the arc
        // would collapse to nothing.
        double f = Math.Clamp(fraction, 0.04, 0.995);
        const double startAngle = -Math.PI / 2;
        double sweepAngle = f * 2 * Math.PI;
        double endAngle = startAngle + sweepAngle;
        const double r = 14.5;
        // The arc starts at the top of a circle centred at (17,17) with radius 14.5 and runs
        // clockwise; a fraction of 0.25 ends at (31.5, 17).
        var startPt = new Point(17 + r * Math.Cos(startAngle), 17 + r * Math.Sin(startAngle));
        var endPt   = new Point(17 + r * Math.Cos(endAngle),   17 + r * Math.Sin(endAngle));
        // Sweeps over half a circle need the large-arc flag, or WPF would draw the shorter arc
        // between the same two points.
        bool isLargeArc = sweepAngle > Math.PI;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(startPt, isFilled: false, isClosed: false);
            ctx.ArcTo(endPt, new Size(r, r), 0, isLargeArc,
                      SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        // Freezing makes the geometry read-only so WPF can render and share it without change
        // tracking.
        geo.Freeze();
        return geo;
    }

    /// <summary>Footer status label (dimmed).</summary>
    [JsonIgnore]
    public string AttachmentStatusText
    {
        get
        {
            if (IsAttachmentUploading)
            {
                if (_attachmentUploadBytesSent > 0 && FileSizeBytes > 0)
                {
                    // The percentage is held in 1–99 while in progress, so it never reads 0% or
                    // 100% too early; 512 KB sent of 2 MB shows 25%.
                    int uploadPct = (int)Math.Clamp(Math.Round((_attachmentUploadBytesSent * 100.0) / FileSizeBytes), 1, 99);
                    return $"Uploading {FormatByteSize(_attachmentUploadBytesSent)} / {FileSizeText} • {uploadPct}%";
                }
                return string.IsNullOrWhiteSpace(FileSizeText) ? "Uploading..." : FileSizeText + " • Uploading...";
            }
            if (IsAttachmentDownloading)
            {
                // With a known total the text shows bytes and percent; with only a received count
                // it shows that count; with neither, a plain label.
                if (_attachmentTotalBytes > 0)
                {
                    int pct = (int)Math.Clamp(Math.Round((_attachmentDownloadedBytes * 100.0) / _attachmentTotalBytes), 1, 99);
                    return $"{FormatByteSize(_attachmentDownloadedBytes)} / {FormatByteSize(_attachmentTotalBytes)} • {pct}%";
                }
                if (_attachmentDownloadedBytes > 0)
                    return "Downloading " + FormatByteSize(_attachmentDownloadedBytes) + "...";
                return "Downloading...";
            }
            if (IsAttachmentDownloadFailed) return "Download failed • Click to retry";
            if (IsAttachmentDownloaded)
            {
                var sizeD = FileSizeText;
                return string.IsNullOrWhiteSpace(sizeD) ? "Downloaded" : sizeD + " • Downloaded";
            }
            // An attachment that has not been downloaded shows its size and extension tag, or only
            // the tag when the size is unknown.
            var size = FileSizeText;
            var ext  = AttachmentExtensionTag;
            return string.IsNullOrWhiteSpace(size) ? ext : size + " • " + ext;
        }
    }

    /// <summary>Footer status color hex.</summary>
    [JsonIgnore]
    public string AttachmentStatusColorHex
    {
        get
        {
            // Checks run in the same order as the status text: downloading, downloaded, failed,
            // uploading, then the default muted colour, which becomes the outgoing-bubble meta
            // colour on own messages in the dark theme.
            return IsAttachmentDownloading
                ? ThemePalette.GetHex("Evtarel.Accent.Blue")
                : IsAttachmentDownloaded && !IsAttachmentUploading
                    ? ThemePalette.GetHex("Evtarel.Accent.GreenText")
                    : IsAttachmentDownloadFailed && !IsAttachmentUploading
                        ? (ThemePalette.IsDarkActive
                            ? (IsOwnMessage
                                ? ThemePalette.GetHex("Evtarel.Soft.RedFg")
                                : ThemePalette.GetHex("Evtarel.Accent.Red"))
                            : "#DC2626")
                        : IsAttachmentUploading
                            ? ThemePalette.GetHex("Evtarel.Accent.Blue")
                            : IsOwnMessage && ThemePalette.IsDarkActive
                                ? ThemePalette.GetHex("Evtarel.Bubble.Out.Meta")
                                : ThemePalette.GetHex("Evtarel.Text.Muted");
        }
    }

    /// <summary>Icon-area tooltip.</summary>
    [JsonIgnore]
    public string AttachmentCardTooltip
    {
        get
        {
            // Priority matches the status text, so the tooltip and footer always describe the same
            // state.
            return IsAttachmentDownloading
                ? "Downloading... Click × to cancel"
                : IsAttachmentDownloaded && !IsAttachmentUploading
                    ? !string.IsNullOrWhiteSpace(SavedAttachmentPath)
                        ? "Saved to " + SavedAttachmentPath + "\nClick to open"
                        : "Downloaded to cache • Click to open (Right-click for Save As...)"
                    : IsAttachmentDownloadFailed && !IsAttachmentUploading
                        ? "Download failed • Click to retry"
                        : IsAttachmentUploading
                            ? "Uploading..."
                            : "Not downloaded • Click to download";
        }
    }

    [JsonIgnore]
    public bool IsCallMessage =>
        !IsDeleted && (
            string.Equals(MessageType, "CALL", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(MessageType, "CALL_LOG", StringComparison.OrdinalIgnoreCase) ||
            (!string.IsNullOrEmpty(Content) &&
                (Content.StartsWith("[📞", StringComparison.Ordinal) ||
                 Content.StartsWith("[📹", StringComparison.Ordinal) ||
                 Content.StartsWith("[👥", StringComparison.Ordinal))));

    internal static bool IsMissedOrDeclinedCallText(string rawContent)
    {
        if (string.IsNullOrEmpty(rawContent)) return false;
        // Any of these words anywhere in the text, in any case, marks the call as not completed,
        // e.g. "Call Cancelled" or "No answer".
        return rawContent.Contains("Missed", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Declined", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Busy", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("No Answer", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Canceled", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Cancelled", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Rejected", StringComparison.OrdinalIgnoreCase) ||
               rawContent.Contains("Failed", StringComparison.OrdinalIgnoreCase);
    }

    [JsonIgnore]
    public bool IsMissedCall => IsCallMessage && IsMissedOrDeclinedCallText(Content);

    [JsonIgnore]
    public bool ShowCallCard => IsCallMessage && !IsDeleted;

    [JsonIgnore]
    public bool IsVideoCallMessage =>
        IsCallMessage && !string.IsNullOrEmpty(Content) &&
        (Content.Contains("Video", StringComparison.OrdinalIgnoreCase) ||
         Content.Contains("📹", StringComparison.Ordinal));

    // Mini voice-call icon: missed/declined vs completed; video calls get neither.
    [JsonIgnore]
    public bool IsMissedVoiceCallIcon => IsCallMessage && IsMissedCall && !IsVideoCallMessage;

    /// <summary>
    /// With IsMissedVoiceCallIcon this splits voice calls into exactly two groups, so a voice call
    /// row shows exactly one of the two icons.
    /// </summary>
    [JsonIgnore]
    public bool IsCompletedVoiceCallIcon => IsCallMessage && !IsMissedCall && !IsVideoCallMessage;
}
