/*
 * Works out what kind of payload one chat message carries and keeps its display state current for
 * WPF bindings. Attachments are sorted by message type, file extension and video hints: audio is
 * tested first, video excludes audio, image excludes both, and anything left with media is a file.
 * PayloadKind then picks one layout by fixed priority. Most displayed values are computed getters
 * with no notification of their own, so each setter normalizes its input, returns early when
 * nothing changed, then raises PropertyChanged for every dependent property. Progress card actions
 * stay hidden until SetProgressCardActionPermissions grants them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Text.Json.Serialization;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using EVTAREL.Discuss.Themes;
using EVTAREL.Discuss;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;

namespace EVTAREL.Discuss.Models
{
    public partial class DiscussMessageItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Finds which message a reaction chip belongs to. A positive TargetMessageId wins when it
        /// matches this message or a grouped media item. Otherwise a group leader with several
        /// items looks for the chip's emoji: first on an item the current viewer reacted to, then
        /// on any item with at least one reactor. If nothing matches, the chip stays on this
        /// message. For example, target id 42 that is neither this Id nor in the group falls
        /// through to the emoji search.
        /// </summary>
        public DiscussMessageItem ResolveReactionTargetMessage(DiscussReactionChipItem chip)
        {
            if (chip == null)
            {
                return this;
            }

            if (chip.TargetMessageId > 0)
            {
                if (Id == chip.TargetMessageId)
                {
                    return this;
                }

                for (int index = 0; index < _groupMediaItems.Count; index++)
                {
                    if (_groupMediaItems[index].Id == chip.TargetMessageId)
                    {
                        return _groupMediaItems[index];
                    }
                }
            }

            // Emoji matching only applies to a leader of more than one grouped item, and only when
            // the chip has an emoji.
            if (_isGroupedMediaLeader && _groupMediaItems.Count > 1 && !string.IsNullOrWhiteSpace(chip.Emoji))
            {
                // The viewer name and each reactor name are cleaned the same way: trimmed, leading
                // '@' removed, compared ignoring case. So "@User" matches "user".
                string cleanViewer = (_reactionViewerUsername ?? string.Empty).Trim().TrimStart('@');
                if (!string.IsNullOrEmpty(cleanViewer))
                {
                    DiscussMessageItem? mineMatch = _groupMediaItems.FirstOrDefault(m =>
                        m.Reactions != null &&
                        m.Reactions.TryGetValue(chip.Emoji, out List<string>? users) &&
                        users.Any(u => string.Equals(u?.Trim().TrimStart('@'), cleanViewer, StringComparison.OrdinalIgnoreCase)));
                    if (mineMatch != null)
                    {
                        return mineMatch;
                    }
                }

                // Falls back to the first grouped item that has any reactor for this emoji, even
                // if the viewer is not one of them.
                DiscussMessageItem? groupMatch = _groupMediaItems.FirstOrDefault(m =>
                    m.Reactions != null &&
                    m.Reactions.TryGetValue(chip.Emoji, out List<string>? users) &&
                    users.Count > 0);
                if (groupMatch != null)
                {
                    return groupMatch;
                }
            }

            return this;
        }

        /// <summary>
        /// Splits on space, underscore and dot, so "site.lead" gives "SL". A single word gives its
        /// first two letters, so "admin" gives "AD". A one-letter name is returned upper-cased, and
        /// a blank sender gives "?".
        /// </summary>
        [JsonIgnore]
        public string SenderInitials
        {
            get
            {
                if (string.IsNullOrWhiteSpace(Sender))
                {
                    return "?";
                }

                string[] parts = Sender.Trim().Split(new[] { ' ', '_', '.' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";
                }

                string word = parts.Length > 0 ? parts[0] : Sender.Trim();
                if (word.Length < 2)
                {
                    return word.ToUpperInvariant();
                }

                return word.Substring(0, 2).ToUpperInvariant();
            }
        }

        /// <summary>
        /// Returns an empty string for zero or negative sizes, so unknown sizes show nothing. The
        /// boundaries are binary: 1536 gives "1.5 KB" and 5,242,880 gives "5.00 MB". Decimals are
        /// formatted with the current culture.
        /// </summary>
        internal static string FormatByteSize(long bytes)
        {
            if (bytes <= 0)
            {
                return string.Empty;
            }

            if (bytes < 1024)
            {
                return $"{bytes} B";
            }

            if (bytes < 1024 * 1024)
            {
                return $"{(bytes / 1024d):F1} KB";
            }

            return $"{(bytes / (1024d * 1024d)):F2} MB";
        }

        /// <summary>
        /// A blank name is replaced by "Document", which has no extension, so it ends up as "DOC".
        /// The colour is chosen from the full upper-case extension, but the label is cut to four
        /// characters. For example ".backup" gives label "BACK" with the default colour.
        /// </summary>
        internal static (string Text, string BgHex) ResolveAttachmentBadge(string fileName)
        {
            string extension = System.IO.Path.GetExtension(string.IsNullOrWhiteSpace(fileName) ? "Document" : fileName)
                .TrimStart('.')
                .ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(extension))
            {
                extension = "DOC";
            }

            string label = extension.Length <= 4 ? extension : extension[..4];
            string colorHex = extension switch
            {
                "MPP" or "MPT" or "XML" => "#3B82F6",
                "PDF" => "#EF4444",
                "ODS" or "XLS" or "CSV" or "XLSX" or "XLSM" or "XLSB" => "#10B981",
                "XER" => "#0F766E",
                "ODT" or "DOC" or "RTF" or "DOCX" => "#2563EB",
                "PPT" or "ODP" or "PPTX" or "PPTM" => "#EA580C",
                "DWG" or "DWF" or "DXF" or "DWFX" => "#F59E0B",
                "RTE" or "NWD" or "NWC" or "NWF" or "RVT" or "RFA" or "IFC" or "SKP" => "#0369A1",
                "ZIP" or "RAR" or "TAR" or "TGZ" or "7Z" or "GZ" => "#D97706",
                _ => "#0284C7"
            };
            return (label, colorHex);
        }

        /// <summary>
        /// Empty while FileSizeBytes is zero or less, because FormatByteSize returns empty for
        /// those.
        /// </summary>
        [JsonIgnore]
        public string FileSizeText => FormatByteSize(FileSizeBytes);

        /// <summary>
        /// Leaving the Downloading state drops the cached arc, so the next progress update builds a
        /// fresh one instead of reusing a stale arc.
        /// </summary>
        [JsonIgnore]
        public AttachmentDownloadState AttachmentDownloadState
        {
            get => _attachmentDownloadState;
            set
            {
                if (_attachmentDownloadState == value)
                {
                    return;
                }

                _attachmentDownloadState = value;
                if (value != AttachmentDownloadState.Downloading)
                {
                    _attachmentProgressGeometry = null;
                }
                OnPropertyChanged(nameof(AttachmentDownloadState));
                NotifyAttachmentDownloadChanged();
            }
        }

        /// <summary>
        /// The value is clamped to 0..1. Changes of 0.005 or less are skipped, but only once an arc
        /// exists, so the first call always builds one. A zero value draws a 0.28 arc rather than
        /// an empty ring.
        /// </summary>
        [JsonIgnore]
        public double AttachmentDownloadProgress
        {
            get => _attachmentDownloadProgress;
            internal set
            {
                double clamped = Math.Clamp(value, 0d, 1d);
                if (Math.Abs(_attachmentDownloadProgress - clamped) <= 0.005 && _attachmentProgressGeometry != null)
                {
                    return;
                }

                _attachmentDownloadProgress = clamped;
                _attachmentProgressGeometry = BuildProgressArcGeometry(clamped > 0 ? clamped : 0.28);
                OnPropertyChanged(nameof(AttachmentDownloadProgress));
                OnPropertyChanged(nameof(AttachmentProgressGeometry));
                OnPropertyChanged(nameof(AttachmentStatusText));
            }
        }

        /// <summary>
        /// Null is stored as empty, and comparison is ordinal. A real change raises the whole
        /// download-related group, so bindings that depend on the path re-read it.
        /// </summary>
        [JsonIgnore]
        public string CachedAttachmentPath
        {
            get => _cachedAttachmentPath;
            set
            {
                var normalized = value ?? string.Empty;
                if (string.Equals(_cachedAttachmentPath, normalized, StringComparison.Ordinal))
                {
                    return;
                }
                _cachedAttachmentPath = normalized;
                OnPropertyChanged(nameof(CachedAttachmentPath));
                NotifyAttachmentDownloadChanged();
            }
        }

        /// <summary>
        /// Same normalization and notification rules as CachedAttachmentPath.
        /// </summary>
        [JsonIgnore]
        public string SavedAttachmentPath
        {
            get => _savedAttachmentPath;
            set
            {
                var normalized = value ?? string.Empty;
                if (string.Equals(_savedAttachmentPath, normalized, StringComparison.Ordinal))
                {
                    return;
                }
                _savedAttachmentPath = normalized;
                OnPropertyChanged(nameof(SavedAttachmentPath));
                NotifyAttachmentDownloadChanged();
            }
        }

        /// <summary>
        /// The total comes from totalBytes, else FileSizeBytes, else 0. With a known total, 300 of
        /// 1200 bytes shows 0.25 and 10 of 1000 is raised to the 0.05 floor. A finished transfer is
        /// capped at 0.99, so the ring never looks complete while still in this state. A negative
        /// total counts as unknown and shows 0.28.
        /// </summary>
        public void UpdateAttachmentDownloadProgress(long bytesReceived, long? totalBytes)
        {
            _attachmentDownloadedBytes = Math.Max(0, bytesReceived);
            long total = totalBytes.HasValue
                ? totalBytes.Value
                : FileSizeBytes > 0
                    ? FileSizeBytes
                    : 0;
            _attachmentTotalBytes = Math.Max(0, total);

            // Once bytes start flowing, switch the card to Downloading and keep a visible progress floor.
            double displayProgress = total > 0
                ? Math.Clamp(_attachmentDownloadedBytes / (double)total, 0.05d, 0.99d)
                : 0.28d;

            // Writes the state field directly and raises the same notifications the state setter
            // would. This keeps any existing arc, because geometry is only cleared when leaving
            // Downloading.
            if (_attachmentDownloadState != AttachmentDownloadState.Downloading)
            {
                _attachmentDownloadState = AttachmentDownloadState.Downloading;
                OnPropertyChanged(nameof(AttachmentDownloadState));
                NotifyAttachmentDownloadChanged();
            }

            // Sets progress through the property so its threshold check and arc rebuild run.
            AttachmentDownloadProgress = displayProgress;
            OnPropertyChanged(nameof(AttachmentStatusText));
            OnPropertyChanged(nameof(AttachmentCardTooltip));
        }

        /// <summary>
        /// Upload progress uses its own floor and cap: 0.04 and 0.995, or 0.22 when no total is
        /// known. For example, 50 of 100 bytes gives 0.5.
        /// </summary>
        public void UpdateAttachmentUploadProgress(long bytesSent, long totalBytes)
        {
            _attachmentUploadBytesSent = Math.Max(0, bytesSent);
            long total = totalBytes > 0 ? totalBytes : FileSizeBytes > 0 ? FileSizeBytes : 0;
            double displayProgress = total > 0
                ? Math.Clamp(_attachmentUploadBytesSent / (double)total, 0.04d, 0.995d)
                : 0.22d;
            // The upload arc is rebuilt only when progress moves by more than 0.005 or no arc
            // exists yet. The status text and tooltip are raised on every call.
            if (Math.Abs(_attachmentUploadProgress - displayProgress) > 0.005 || _attachmentUploadProgressGeometry == null)
            {
                _attachmentUploadProgress = displayProgress;
                _attachmentUploadProgressGeometry = BuildProgressArcGeometry(displayProgress);
                OnPropertyChanged(nameof(AttachmentUploadProgressGeometry));
            }

            OnPropertyChanged(nameof(AttachmentStatusText));
            OnPropertyChanged(nameof(AttachmentCardTooltip));
        }

        /// <summary>
        /// Built lazily on first read. Before any upload progress has been recorded, it uses a 0.12
        /// arc.
        /// </summary>
        [JsonIgnore]
        public Geometry AttachmentUploadProgressGeometry =>
            _attachmentUploadProgressGeometry
            ?? (_attachmentUploadProgressGeometry = BuildProgressArcGeometry(_attachmentUploadProgress > 0
                ? _attachmentUploadProgress
                : 0.12d));

        [JsonIgnore]
        public bool ShowPdfBadgeThumbnail => IsPdfAttachment && BlurThumbnailSource != null;

        /// <summary>
        /// The single list of properties that derive from download state or attachment paths. A new
        /// property of that kind has to be added here or it will not refresh.
        /// </summary>
        private void NotifyAttachmentDownloadChanged()
        {
            OnPropertyChanged(nameof(IsAttachmentDownloaded));
            OnPropertyChanged(nameof(IsAttachmentDownloading));
            OnPropertyChanged(nameof(IsAttachmentDownloadFailed));
            OnPropertyChanged(nameof(IsAttachmentNotDownloaded));
            OnPropertyChanged(nameof(ShowAttachmentUploadingIndicator));
            OnPropertyChanged(nameof(ShowAttachmentDownloadingRing));
            OnPropertyChanged(nameof(ShowAttachmentDownloadedBadge));
            OnPropertyChanged(nameof(ShowAttachmentRetryBadge));
            OnPropertyChanged(nameof(ShowAttachmentDownloadPrompt));
            OnPropertyChanged(nameof(AttachmentStatusText));
            OnPropertyChanged(nameof(AttachmentStatusColorHex));
            OnPropertyChanged(nameof(AttachmentCardTooltip));
            OnPropertyChanged(nameof(AttachmentProgressGeometry));
            OnPropertyChanged(nameof(ShowPhotoLoadingOverlay));
            OnPropertyChanged(nameof(ShowPhotoProgressRing));
            OnPropertyChanged(nameof(ShowPhotoDownloadPrompt));
            OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
        }

        /// <summary>
        /// Zero and negative ids are stored as null, so 0 means no linked drawing. The sub-thread
        /// and reply-preview properties are raised too, so any of them that read the drawing link
        /// refresh.
        /// </summary>
        public int? LinkedDrawingId
        {
            get => _linkedDrawingId;
            set
            {
                int? normalized = value.HasValue && value.Value > 0 ? value : null;
                if (_linkedDrawingId == normalized)
                {
                    return;
                }

                _linkedDrawingId = normalized;
                OnPropertyChanged(nameof(LinkedDrawingId));
                OnPropertyChanged(nameof(HasLinkedDrawing));
                OnPropertyChanged(nameof(ShowLinkedDrawingBadge));
                OnPropertyChanged(nameof(HasSubThreadReplies));
                OnPropertyChanged(nameof(HasReplyPreviewSenders));
                OnPropertyChanged(nameof(SubThreadContextMenuLabel));
                OnPropertyChanged(nameof(LinkedDrawingBadgeText));
                OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
            }
        }

        /// <summary>
        /// Trimmed, with null stored as empty. The code feeds both the badge text and the tooltip.
        /// </summary>
        public string LinkedDrawingCode
        {
            get => _linkedDrawingCode;
            set
            {
                string normalized = value?.Trim() ?? string.Empty;
                if (string.Equals(_linkedDrawingCode, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _linkedDrawingCode = normalized;
                OnPropertyChanged(nameof(LinkedDrawingCode));
                OnPropertyChanged(nameof(LinkedDrawingBadgeText));
                OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
            }
        }

        /// <summary>
        /// Title, revision and discipline feed only the tooltip, so they raise nothing else.
        /// </summary>
        public string LinkedDrawingTitle
        {
            get => _linkedDrawingTitle;
            set
            {
                string normalized = value?.Trim() ?? string.Empty;
                if (string.Equals(_linkedDrawingTitle, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _linkedDrawingTitle = normalized;
                OnPropertyChanged(nameof(LinkedDrawingTitle));
                OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
            }
        }

        public string LinkedDrawingRevision
        {
            get => _linkedDrawingRevision;
            set
            {
                string normalized = value?.Trim() ?? string.Empty;
                if (string.Equals(_linkedDrawingRevision, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _linkedDrawingRevision = normalized;
                OnPropertyChanged(nameof(LinkedDrawingRevision));
                OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
            }
        }

        public string LinkedDrawingDiscipline
        {
            get => _linkedDrawingDiscipline;
            set
            {
                string normalized = value?.Trim() ?? string.Empty;
                if (string.Equals(_linkedDrawingDiscipline, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _linkedDrawingDiscipline = normalized;
                OnPropertyChanged(nameof(LinkedDrawingDiscipline));
                OnPropertyChanged(nameof(LinkedDrawingBadgeTooltip));
            }
        }

        /// <summary>
        /// Deleted, call, visual and audio messages are never PDFs. Otherwise FileName is checked
        /// first, then MediaUrl with any query string removed. For example, a URL ending in
        /// "sheet.pdf?sig=abc" counts as a PDF.
        /// </summary>
        [JsonIgnore]
        public bool IsPdfAttachment
        {
            get
            {
                if (IsDeleted || IsCallMessage || IsVisualMedia || IsAudioMedia)
                {
                    return false;
                }

                string clean = (FileName ?? string.Empty).Trim();
                if (clean.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                string url = (MediaUrl ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(url))
                {
                    return false;
                }

                int query = url.IndexOf('?');
                string pathOnly = query >= 0 ? url[..query] : url;
                return pathOnly.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Call messages are centred; other messages sit right for the sender and left for everyone
        /// else.
        /// </summary>
        [JsonIgnore]
        public HorizontalAlignment BubbleHorizontalAlignment =>
            IsCallMessage ? HorizontalAlignment.Center :
            IsOwnMessage ? HorizontalAlignment.Right : HorizontalAlignment.Left;

        /// <summary>
        /// Checked in priority order: jump highlight, then deleted, then call (missed or not), then
        /// outgoing or incoming. Colours are looked up by theme key on every read, so raising this
        /// property after a theme change picks up the new palette.
        /// </summary>
        [JsonIgnore]
        public string BubbleBackgroundHex
        {
            get
            {
                if (ShowRowJumpHighlight) return ThemePalette.GetHex("Evtarel.Bubble.JumpHighlight");
                if (IsDeleted) return ThemePalette.GetHex("Evtarel.Bubble.Deleted.Bg");
                if (IsCallMessage) return IsMissedCall
                    ? ThemePalette.GetHex("Evtarel.Bubble.Missed.Bg")
                    : ThemePalette.GetHex("Evtarel.Bubble.Call.Bg");
                return IsOwnMessage
                    ? ThemePalette.GetHex("Evtarel.Bubble.Out.Bg")
                    : ThemePalette.GetHex("Evtarel.Bubble.In.Bg");
            }
        }

        /// <summary>
        /// Uses the same priority order as the background, with the accent colour for the jump
        /// highlight.
        /// </summary>
        [JsonIgnore]
        public string BubbleBorderHex
        {
            get
            {
                if (ShowRowJumpHighlight) return ThemePalette.GetHex("Evtarel.Accent.Blue");
                if (IsDeleted) return ThemePalette.GetHex("Evtarel.Bubble.Deleted.Border");
                if (IsCallMessage) return IsMissedCall
                    ? ThemePalette.GetHex("Evtarel.Bubble.Missed.Border")
                    : ThemePalette.GetHex("Evtarel.Bubble.Call.Border");
                return IsOwnMessage
                    ? ThemePalette.GetHex("Evtarel.Bubble.Out.Border")
                    : ThemePalette.GetHex("Evtarel.Bubble.In.Border");
            }
        }

        /// <summary>
        /// Reaction chips are rebuilt only when there are reactions or existing chips. The rebuild
        /// happens before their notifications are raised, so bindings read the rebuilt collections.
        /// All other theme-dependent colour properties are raised every time.
        /// </summary>
        public void NotifyThemeChanged()
        {
            bool hasReactions = _reactions.Count > 0 || _reactionChips.Count > 0 || _ownReactionChips.Count > 0;
            if (hasReactions)
            {
                RebuildReactionChips();
            }

            OnPropertyChanged(nameof(BubbleBackgroundHex));
            OnPropertyChanged(nameof(BubbleBorderHex));
            OnPropertyChanged(nameof(ContentForegroundHex));
            OnPropertyChanged(nameof(DeliveryStatusColorHex));
            OnPropertyChanged(nameof(OverlayDeliveryStatusColorHex));
            OnPropertyChanged(nameof(AttachmentStatusColorHex));
            OnPropertyChanged(nameof(CallIconBadgeBackgroundHex));
            OnPropertyChanged(nameof(CallMetaForegroundHex));
            OnPropertyChanged(nameof(RowCheckBgHex));
            OnPropertyChanged(nameof(RowCheckBorderHex));
            OnPropertyChanged(nameof(TileCheckBgHex));
            OnPropertyChanged(nameof(TileCheckBorderHex));
            OnPropertyChanged(nameof(DocCheckBgHex));
            OnPropertyChanged(nameof(DocCheckBorderHex));
            OnPropertyChanged(nameof(VoiceTranscribeButtonTooltip));
            if (hasReactions)
            {
                OnPropertyChanged(nameof(ReactionChips));
                OnPropertyChanged(nameof(OwnReactionChips));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the caller's name when called from a setter. All the dependent
        /// notifications elsewhere pass explicit nameof values.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// A deleted message never has media, even if its URL or local path is still set.
        /// </summary>
        [JsonIgnore]
        public bool HasMedia
        {
            get
            {
                if (IsDeleted)
                {
                    return false;
                }
                return !string.IsNullOrWhiteSpace(MediaUrl) || !string.IsNullOrWhiteSpace(LocalFilePath);
            }
        }

        /// <summary>Normalized extension from filename / URL / local path (includes leading dot).</summary>
        internal static string GetCleanMediaExtension(string? pathOrUrl)
        {
            // Query and fragment are cut before taking the extension, so "clip.MP4?x=1" gives
            // ".mp4". Any exception from GetExtension gives an empty string.
            if (string.IsNullOrWhiteSpace(pathOrUrl))
            {
                return string.Empty;
            }

            string value = pathOrUrl.Trim();
            int queryIndex = value.IndexOfAny(new[] { '?', '#' });
            if (queryIndex >= 0)
            {
                value = value[..queryIndex];
            }

            try
            {
                return (System.IO.Path.GetExtension(value) ?? string.Empty).Trim().ToLowerInvariant();
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the first non-empty extension from FileName, then MediaUrl, then LocalFilePath.
        /// A file name's extension wins even when the URL's differs.
        /// </summary>
        private string ResolveMediaExtension()
        {
            string ext = GetCleanMediaExtension(FileName);
            if (!string.IsNullOrWhiteSpace(ext))
            {
                return ext;
            }

            ext = GetCleanMediaExtension(MediaUrl);
            if (!string.IsNullOrWhiteSpace(ext))
            {
                return ext;
            }

            return GetCleanMediaExtension(LocalFilePath);
        }

        /// <summary>
        /// ".webm" is in both the audio and video lists. Without a video hint, IsAudioMedia claims
        /// it because audio is tested first; with a hint, it is video.
        /// </summary>
        private bool IsAudioExtension()
        {
            string ext = ResolveMediaExtension();
            return ext is ".m4a" or ".aac" or ".ogg" or ".mp3" or ".wav" or ".opus" or ".webm";
        }

        private bool IsVideoExtension()
        {
            string ext = ResolveMediaExtension();
            return ext is ".mp4" or ".mov" or ".m4v" or ".mkv" or ".avi" or ".webm";
        }

        private bool IsImageExtension()
        {
            string ext = ResolveMediaExtension();
            return ext is ".jpg" or ".png" or ".gif" or ".bmp" or ".jpeg" or ".jfif" or ".webp";
        }

        [JsonIgnore]
        public bool IsAudioMedia
        {
            get
            {
                // Any video hint vetoes audio: type VIDEO, a poster URL, a positive video
                // duration, or a URL under the videos path.
                if (IsDeleted || IsCallMessage || !HasMedia)
                {
                    return false;
                }

                string messageType = (MessageType ?? "").Trim().ToUpperInvariant();
                bool videoHint = messageType == "VIDEO"
                                 || !string.IsNullOrWhiteSpace(PosterUrl)
                                 || VideoDurationMs > 0
                                 || (!string.IsNullOrWhiteSpace(MediaUrl) && MediaUrl.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase));
                if (videoHint)
                {
                    return false;
                }

                string ext = ResolveMediaExtension();
                // An AUDIO or VOICE message with no extension anywhere still counts as audio. If
                // it has an extension, that extension must be an audio one.
                if (messageType == "AUDIO" || messageType == "VOICE")
                {
                    return string.IsNullOrEmpty(ext) || IsAudioExtension();
                }

                return IsAudioExtension();
            }
        }

        [JsonIgnore]
        public bool IsVideoMedia
        {
            get
            {
                // IsAudioMedia is checked first, so a message is never both audio and video.
                if (IsDeleted || IsCallMessage || !HasMedia || IsAudioMedia)
                {
                    return false;
                }

                string messageType = (MessageType ?? "").Trim().ToUpperInvariant();
                string ext = ResolveMediaExtension();
                bool videoPath = !string.IsNullOrWhiteSpace(MediaUrl)
                                 && MediaUrl.Contains("/discussion/videos/", StringComparison.OrdinalIgnoreCase);
                bool videoHint = messageType == "VIDEO" || !string.IsNullOrWhiteSpace(PosterUrl) || VideoDurationMs > 0 || videoPath;
                // With a hint, a video extension, no extension, or the videos path all count. So a
                // VIDEO-typed message named ".jpg" outside that path is not video. Without a hint,
                // the extension alone decides.
                if (videoHint)
                {
                    return (string.IsNullOrEmpty(ext) || IsVideoExtension()) || videoPath;
                }

                if (IsVideoExtension())
                {
                    return true;
                }

                return false;
            }
        }

        [JsonIgnore]
        public bool IsImageMedia
        {
            get
            {
                // Audio and video are excluded first, so image is what remains among the media
                // types.
                if (IsDeleted || IsCallMessage || !HasMedia || IsAudioMedia || IsVideoMedia)
                {
                    return false;
                }

                string messageType = (MessageType ?? "").Trim().ToUpperInvariant();
                // DOCUMENT and FILE types are never images, even when the file is a ".png", so
                // such attachments show as files.
                if (messageType == "DOCUMENT" || messageType == "FILE")
                {
                    return false;
                }

                string ext = ResolveMediaExtension();
                // An IMAGE or PHOTO message with no extension is still treated as an image.
                if (messageType == "IMAGE" || messageType == "PHOTO")
                {
                    return string.IsNullOrEmpty(ext) || IsImageExtension();
                }

                return IsImageExtension();
            }
        }

        [JsonIgnore]
        public bool IsVisualMedia => IsImageMedia || IsVideoMedia;

        /// <summary>
        /// The remainder: media that classified as none of image, video or audio.
        /// </summary>
        [JsonIgnore]
        public bool IsFileMedia => !IsDeleted && HasMedia && !IsImageMedia && !IsVideoMedia && !IsAudioMedia && !IsCallMessage;

        /// <summary>
        /// The message type alone makes this true. Showing the card additionally needs card data
        /// and a message that is not deleted.
        /// </summary>
        [JsonIgnore]
        public bool IsProgressCardMessage =>
            string.Equals(MessageType, "PROGRESS_CARD", StringComparison.OrdinalIgnoreCase) || ProgressCard != null;

        [JsonIgnore]
        public bool ShowProgressCard => !IsDeleted && ProgressCard != null;

        [JsonIgnore]
        public bool IsProgressCardActionBusy
        {
            get => _isProgressCardActionBusy;
            // Every Can* action property reads the busy flag, so a change raises the whole
            // progress-card group.
            set
            {
                if (_isProgressCardActionBusy == value)
                {
                    return;
                }
                _isProgressCardActionBusy = value;
                RaiseProgressCardPropertiesChanged();
            }
        }

        /// <summary>
        /// Approve needs the approve permission and a pending or revised card. Reject also allows
        /// an already approved card.
        /// </summary>
        [JsonIgnore]
        public bool CanApproveProgressCard =>
            ShowProgressCard && _canApproveProgressCard && (ProgressCard?.IsPendingOrRevised ?? false) && !_isProgressCardActionBusy;

        [JsonIgnore]
        public bool CanRejectProgressCard =>
            ShowProgressCard && _canApproveProgressCard &&
            ((ProgressCard?.IsPendingOrRevised ?? false) || (ProgressCard?.IsApproved ?? false)) &&
            !_isProgressCardActionBusy;

        /// <summary>
        /// Applying to MPP needs its own permission and a card that is approved, not merged and not
        /// rejected.
        /// </summary>
        [JsonIgnore]
        public bool CanApplyProgressCardToMpp =>
            ShowProgressCard && _canApplyProgressCardToMpp &&
            ProgressCard != null && ProgressCard.IsApproved && !ProgressCard.IsMerged && !ProgressCard.IsRejected &&
            !_isProgressCardActionBusy;

        /// <summary>
        /// Focusing needs only a task id or WBS. It ignores permissions and the busy flag, so the
        /// action bar can show even without rights.
        /// </summary>
        [JsonIgnore]
        public bool CanFocusProgressCardInMpp =>
            ShowProgressCard &&
            (!string.IsNullOrWhiteSpace(ProgressCard?.TaskId) || !string.IsNullOrWhiteSpace(ProgressCard?.Wbs));

        [JsonIgnore]
        public bool ShowProgressCardActionBar =>
            ShowProgressCard && (CanApproveProgressCard || CanRejectProgressCard || CanApplyProgressCardToMpp || CanFocusProgressCardInMpp);

        [JsonIgnore]
        public bool IsProgressBatchCardMessage =>
            string.Equals(MessageType, "PROGRESS_BATCH_CARD", StringComparison.OrdinalIgnoreCase) || ProgressBatchCard != null;

        [JsonIgnore]
        public bool ShowProgressBatchCard => !IsDeleted && ProgressBatchCard != null;

        /// <summary>
        /// Review and approve-all use the same condition: the approve permission, pending items,
        /// and not busy.
        /// </summary>
        [JsonIgnore]
        public bool CanReviewProgressBatchCard =>
            ShowProgressBatchCard && _canApproveProgressCard && (ProgressBatchCard?.HasPending ?? false) && !_isProgressCardActionBusy;

        [JsonIgnore]
        public bool CanApproveAllProgressBatchCard =>
            ShowProgressBatchCard && _canApproveProgressCard && (ProgressBatchCard?.HasPending ?? false) && !_isProgressCardActionBusy;

        [JsonIgnore]
        public bool CanPullProgressBatchToMpp =>
            ShowProgressBatchCard && _canApplyProgressCardToMpp && (ProgressBatchCard?.HasApprovedToPull ?? false) && !_isProgressCardActionBusy;

        /// <summary>
        /// The batch action bar shows whenever the batch card does, regardless of permissions.
        /// </summary>
        [JsonIgnore]
        public bool ShowProgressBatchActionBar => ShowProgressBatchCard;

        /// <summary>
        /// Both flags are stored together. Nothing is raised when neither flag changed.
        /// </summary>
        public void SetProgressCardActionPermissions(bool canApprove, bool canApplyMpp)
        {
            if (_canApproveProgressCard == canApprove && _canApplyProgressCardToMpp == canApplyMpp)
            {
                return;
            }

            _canApproveProgressCard = canApprove;
            _canApplyProgressCardToMpp = canApplyMpp;
            RaiseProgressCardPropertiesChanged();
        }

        /// <summary>
        /// A null update is ignored. The submission id is overwritten only by a positive value, so
        /// an update without an id keeps the previous one. The card is replaced as a whole, and
        /// layout is notified last.
        /// </summary>
        public void ApplyProgressCardUpdate(FieldProgressCardInfo updatedCard)
        {
            if (updatedCard == null)
            {
                return;
            }

            if (updatedCard.SubmissionId > 0)
            {
                _submissionId = updatedCard.SubmissionId;
            }

            _progressCard = updatedCard;
            OnPropertyChanged(nameof(SubmissionId));
            RaiseProgressCardPropertiesChanged();
            NotifyVisualLayoutChanged();
        }

        /// <summary>
        /// The batch id and content are replaced only by non-blank values. Content goes through its
        /// property, which handles its own notification.
        /// </summary>
        public void ApplyProgressBatchCardUpdate(ProgressBatchCardInfo updatedCard, string? updatedContent = null)
        {
            if (updatedCard == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(updatedCard.BatchId))
            {
                _progressBatchId = updatedCard.BatchId;
            }

            _progressBatchCard = updatedCard;
            if (!string.IsNullOrWhiteSpace(updatedContent))
            {
                Content = updatedContent;
            }

            OnPropertyChanged(nameof(ProgressBatchId));
            RaiseProgressCardPropertiesChanged();
            NotifyVisualLayoutChanged();
        }

        /// <summary>
        /// ShowTextContent and PayloadKind are included because gaining or losing a card changes
        /// which layout the message uses.
        /// </summary>
        private void RaiseProgressCardPropertiesChanged()
        {
            OnPropertyChanged(nameof(ProgressCard));
            OnPropertyChanged(nameof(IsProgressCardMessage));
            OnPropertyChanged(nameof(ShowProgressCard));
            OnPropertyChanged(nameof(ProgressBatchCard));
            OnPropertyChanged(nameof(IsProgressBatchCardMessage));
            OnPropertyChanged(nameof(ShowProgressBatchCard));
            OnPropertyChanged(nameof(CanReviewProgressBatchCard));
            OnPropertyChanged(nameof(CanApproveAllProgressBatchCard));
            OnPropertyChanged(nameof(CanPullProgressBatchToMpp));
            OnPropertyChanged(nameof(ShowProgressBatchActionBar));
            OnPropertyChanged(nameof(IsProgressCardActionBusy));
            OnPropertyChanged(nameof(CanApproveProgressCard));
            OnPropertyChanged(nameof(CanRejectProgressCard));
            OnPropertyChanged(nameof(CanApplyProgressCardToMpp));
            OnPropertyChanged(nameof(CanFocusProgressCardInMpp));
            OnPropertyChanged(nameof(ShowProgressCardActionBar));
            OnPropertyChanged(nameof(ShowTextContent));
            OnPropertyChanged(nameof(PayloadKind));
        }

        [JsonIgnore]
        public MessagePayloadKind PayloadKind
        {
            // Chosen in fixed priority order: deleted gives None, then batch card, field progress
            // card, call, visual media (including image album groups), voice, and file (including
            // document groups). For example, a message with both a progress card and an image
            // shows as FieldProgressCard.
            get
            {
                if (IsDeleted)
                {
                    return MessagePayloadKind.None;
                }

                if (ShowProgressBatchCard)
                {
                    return MessagePayloadKind.ProgressBatchCard;
                }

                if (ShowProgressCard)
                {
                    return MessagePayloadKind.FieldProgressCard;
                }

                if (ShowCallCard)
                {
                    return MessagePayloadKind.Call;
                }

                if (IsImageMedia || IsVideoMedia || IsImageAlbumGroup)
                {
                    return MessagePayloadKind.VisualMedia;
                }

                if (IsAudioMedia)
                {
                    return MessagePayloadKind.Voice;
                }

                if (IsFileMedia || IsDocumentAttachmentGroup)
                {
                    return MessagePayloadKind.File;
                }

                return MessagePayloadKind.None;
            }
        }

        [JsonIgnore]
        public bool HasDeferredPayload => PayloadKind != MessagePayloadKind.None;

        [JsonIgnore]
        public string VideoDurationText
        {
            get
            {
                // Milliseconds are rounded to the nearest second with a minimum of 1: 1499 ms
                // gives 1, 1500 ms gives 2, and 400 ms gives 1. With no video duration,
                // AudioDurationSeconds is used instead. 3725 seconds formats as "1:02:05" and 75
                // seconds as "1:15".
                long seconds = VideoDurationMs > 0 ? Math.Max(1L, (VideoDurationMs + 500L) / 1000L) : AudioDurationSeconds;
                if (seconds <= 0)
                {
                    return "VIDEO";
                }

                var span = TimeSpan.FromSeconds(seconds);
                return span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss") : span.ToString("m\\:ss");
            }
        }

        [JsonIgnore]
        public string AudioDurationText
        {
            get
            {
                // A zero or negative duration shows the word "Voice" instead of a time. Otherwise
                // 75 seconds shows as "1:15".
                if (AudioDurationSeconds <= 0)
                {
                    return "Voice";
                }

                var span = TimeSpan.FromSeconds(AudioDurationSeconds);
                return span.TotalHours >= 1 ? span.ToString("h\\:mm\\:ss") : span.ToString("m\\:ss");
            }
        }

        [JsonIgnore]
        public string VoiceTitleText
        {
            get
            {
                // Appends the formatted duration only when one is known, for example "Voice
                // message · 1:15".
                if (AudioDurationSeconds <= 0)
                {
                    return "Voice message";
                }

                return "Voice message · " + AudioDurationText;
            }
        }
    }
}
