/*
 * Keeps the link-preview state of a chat message in step with its bindings, and supplies shared
 * helpers used by the rest of the partial class. CopyLinkPreviewStateFrom takes another message's
 * already-loaded preview and applies it to this one, but only when both resolve to the same
 * normalized preview URL. NotifyLinkPreviewUiChanged raises change events for every link-preview
 * and layout property that depends on whether a preview is present. The backing fields hold the
 * message's delivery, media, reply, translation, transcription and reaction state. The static
 * members are a waveform cache shared by every message, a file-name prefix pattern and a small
 * pseudo-random step function.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models
{
    public partial class DiscussMessageItem : INotifyPropertyChanged
    {
        public void CopyLinkPreviewStateFrom(DiscussMessageItem source)
        {
            // Returns early unless the source is non-null and currently shows a preview; a deleted
            // message never takes a preview, even from a matching source.
            if (source is not { ShowLinkPreview: true } || IsDeleted)
            {
                return;
            }

            // Reuse metadata cached by another message only when the preview URL still matches.
            var previewableUrl = LinkPreviewService.ExtractPreviewableUrl(this);
            // A message with no previewable URL of its own gets nothing, because otherwise it
            // could show a card unrelated to its text.
            if (string.IsNullOrWhiteSpace(previewableUrl))
            {
                return;
            }

            var currentKey = LinkPreviewService.NormalizeUrlKey(previewableUrl);
            // A source with an empty URL key is accepted as a match; the comparison ignores case,
            // so keys that differ only in letter case count as the same preview.
            if (!string.IsNullOrEmpty(source._linkPreviewUrlKey) &&
                !string.Equals(currentKey, source._linkPreviewUrlKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The source's private preview and thumbnail fields can be read here because both
            // objects are the same class.
            ApplyLinkPreview(source._linkPreview, source._linkPreviewThumbnail);
        }

        /// <summary>
        /// Any new property derived from the preview or its thumbnail must be added to this list,
        /// or its binding keeps the old value after a preview is applied or cleared. The footer,
        /// overlay-time, margin and corner-radius entries are here because the layout also changes
        /// when a preview is present.
        /// </summary>
        private void NotifyLinkPreviewUiChanged()
        {
            OnPropertyChanged(nameof(LinkPreview));
            OnPropertyChanged(nameof(LinkPreviewThumbnail));
            OnPropertyChanged(nameof(ShowLinkPreview));
            OnPropertyChanged(nameof(IsEvtarelEntityPreview));
            OnPropertyChanged(nameof(LinkPreviewSiteLabel));
            OnPropertyChanged(nameof(LinkPreviewBadge));
            OnPropertyChanged(nameof(HasLinkPreviewBadge));
            OnPropertyChanged(nameof(LinkPreviewTitle));
            OnPropertyChanged(nameof(LinkPreviewDescription));
            OnPropertyChanged(nameof(HasLinkPreviewDescription));
            OnPropertyChanged(nameof(HasLinkPreviewThumbnail));
            OnPropertyChanged(nameof(IsVideoLinkPreview));
            OnPropertyChanged(nameof(IsHeroLinkPreviewThumbnail));
            OnPropertyChanged(nameof(ShowHeroLinkPreviewThumbnail));
            OnPropertyChanged(nameof(ShowCompactLinkPreviewThumbnail));
            OnPropertyChanged(nameof(LinkPreviewMetaChips));
            OnPropertyChanged(nameof(HasLinkPreviewMetaChips));
            OnPropertyChanged(nameof(LinkPreviewAccentKind));
            OnPropertyChanged(nameof(LinkPreviewIconKind));
            OnPropertyChanged(nameof(LinkPreviewUrl));
            OnPropertyChanged(nameof(LinkPreviewTooltip));
            OnPropertyChanged(nameof(ShowBottomFooterRow));
            OnPropertyChanged(nameof(ShowOverlayTimeOnHover));
            OnPropertyChanged(nameof(BottomFooterMargin));
            OnPropertyChanged(nameof(VisualMediaCornerRadius));
        }
        private MessageDeliveryState _deliveryState = MessageDeliveryState.Sent;
        private string _mediaUrl = string.Empty;
        private string _posterUrl = string.Empty;
        private string _imageThumbUrl = string.Empty;
        private string _blurThumbB64 = string.Empty;
        private string _messageType = "TEXT";
        private string _errorMessage = string.Empty;
        private string _content = string.Empty;
        private string _fileName = string.Empty;
        private long _cachedLocalDateMs = long.MinValue;
        private string _deliveryStatus = "SENT";
        private string _readBy = string.Empty;
        /// <summary>
        /// Reaction keys use ordinal comparison, so two keys that differ only in case or in Unicode
        /// normalization are kept as separate reactions.
        /// </summary>
        private Dictionary<string, List<string>> _reactions = new(StringComparer.Ordinal);
        private string _replyToSender = string.Empty;
        private string _replyToContent = string.Empty;
        private string _replyPreviewSenders = string.Empty;
        private string _replyToVisualUrl = string.Empty;
        private string _replyToVisualLocalPath = string.Empty;
        private string _forwardedFromUsername = string.Empty;
        private string _linkedDrawingCode = string.Empty;
        private string _linkedDrawingTitle = string.Empty;
        private string _linkedDrawingRevision = string.Empty;
        private string _linkedDrawingDiscipline = string.Empty;
        private string _pinnedDrawingZone = string.Empty;
        private string _voiceSpeedLabel = "1x";
        private string _voiceActiveTimeLabel = string.Empty;
        private string _cachedAttachmentPath = string.Empty;
        private string _savedAttachmentPath = string.Empty;
        private List<DiscussMessageItem> _groupMediaItems = new();
        private string _groupCaptionText = string.Empty;
        private string _translatedText = string.Empty;
        private string _translationSourceLang = string.Empty;
        private string _translationTargetLang = string.Empty;
        private string _translationError = string.Empty;
        private string _translationSourceTextHash = string.Empty;
        private string _transcription = string.Empty;
        private string _transcriptionLangs = string.Empty;
        private string _transcriptionError = string.Empty;
        private string _linkPreviewUrlKey = string.Empty;
        public string LocalTempId { get; set; } = string.Empty;
        public string ThreadId { get; set; } = string.Empty;
        public string ProjectFile { get; set; } = string.Empty;
        public string TaskId { get; set; } = string.Empty;
        public string Sender { get; set; } = string.Empty;
        public string SenderRole { get; set; } = string.Empty;
        public string QuickTag { get; set; } = string.Empty;
        public string LocalFileSha256 { get; set; } = string.Empty;
        /// <summary>
        /// This path is left out of System.Text.Json output and input, so it is never written out
        /// or read back; LocalFileSha256 above is still serialized.
        /// </summary>
        [JsonIgnore]
        public string LocalFilePath { get; set; } = string.Empty;
        public string SenderAvatarUrl { get; set; } = string.Empty;
        public string DeletedByUsername { get; set; } = string.Empty;
        private string _listenedBy = string.Empty;
        private string _reactionViewerUsername = string.Empty;
        private List<DiscussReactionChipItem> _reactionChips = new();
        private List<DiscussReactionChipItem> _ownReactionChips = new();
        private string _dateSeparatorText = string.Empty;
        private long _cachedTimeTextMs = long.MinValue;
        private string _cachedTimeText = string.Empty;

        private static readonly object RecordedWaveformCacheSync = new();
        /// <summary>
        /// This dictionary is static and is shared by every message in the process. Its keys ignore
        /// case, so two keys that differ only in letter case reach the same waveform.
        /// </summary>
        private static readonly Dictionary<string, double[]> RecordedWaveformsByKey =
            new(StringComparer.OrdinalIgnoreCase);
        // Strips a leading 32-hex hash or GUID prefix (with underscore/dash separator),
        // used to normalize server-stored file names back to their original form.
        private static readonly Regex UploadHashPrefixRegex =
            new(@"^(?:[0-9a-fA-F]{32}|[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})[_-]+", RegexOptions.Compiled);

        public DiscussMessageItem()
        {

        }
        /// <summary>
        /// Advances the caller's state in place with three shift-xor steps and then wraps a
        /// multiply by a fixed constant in the default unchecked context. It keeps the low 24 bits
        /// and scales them by 1/2^24, so the result lies in [0, 1): a masked value of 0 gives 0.0
        /// and 16777215 gives about 0.99999994. A zero state stays zero, so every call on it
        /// returns 0.
        /// </summary>
        internal static double NextXorShiftUnit(ref ulong st)
        {
            st ^= st >> 12;
            st ^= st << 25;
            st ^= st >> 27;
            // The multiply binds tighter than the bitwise AND, so the mask applies to the wrapped
            // product and not to the constant.
            return (st * 2685821657736338717UL & 0xFFFFFF) * (1.0 / 16777216.0);
        }
    }
}
