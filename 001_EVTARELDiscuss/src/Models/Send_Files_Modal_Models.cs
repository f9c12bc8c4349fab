/*
 * Holds the files staged in the send dialog and derives every display flag and text from that list
 * plus the compression and grouping switches. Files enter through the factory methods or the
 * Append methods, which validate paths, skip duplicates ignoring case and stop at twenty items.
 * More than ten items that are all compressible images turns compression off without any setter.
 * Every method that changes the list ends by refreshing each item's mode summary and calling
 * NotifyComputedChanged, so bindings re-read the derived properties. Replace and remove paths
 * delete temporary copies, and MarkClosed makes the asynchronous replace give up and discard its
 * work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Models
{
    /// <summary>
    /// Staging model for the send-files modal.
    /// This stores source file paths only; the actual upload happens after the user presses Send.
    /// </summary>
    public sealed class SendFilesBoxState : INotifyPropertyChanged
    {
        /// <summary>
        /// Set once by MarkClosed and never cleared. It is volatile because TryReplaceItemAsync
        /// reads it again after each await.
        /// </summary>
        private volatile bool _isClosed;

        /// <summary>
        /// Called when the dialog closes. After this, TryReplaceItemAsync reports failure and
        /// schedules deletion of any replacement it built.
        /// </summary>
        public void MarkClosed()
        {
            _isClosed = true;
        }

        /// <summary>
        /// Backing field for CompressImages. The Append and Replace methods write it directly when
        /// they switch compression off for large all-image batches, so the setter does not run.
        /// </summary>
        private bool _compressImages = true;
        private bool _groupItems = true;
        private string _caption = string.Empty;
        private string _targetDialogTitle = string.Empty;

        /// <summary>
        /// Only the lightweight factory sets it, storing null as an empty string.
        /// </summary>
        public string TargetThreadId { get; set; } = string.Empty;

        /// <summary>
        /// Every derived property below reads this list. Change it through this class's methods so
        /// that NotifyComputedChanged runs afterwards.
        /// </summary>
        public RangeObservableCollection<DiscussStagedAttachmentItem> Items { get; } = new();

        public string TargetDialogTitle
        {
            get => _targetDialogTitle;
            set
            {
                // The comparison is ordinal, so a title that differs only in case still counts as
                // a change and raises events.
                if (!string.Equals(_targetDialogTitle, value, StringComparison.Ordinal))
                {
                    _targetDialogTitle = value ?? string.Empty;
                    OnPropertyChanged();
                    // HeaderSubtitle embeds the title as its "To" prefix, so it is raised as well.
                    OnPropertyChanged(nameof(HeaderSubtitle));
                }
            }
        }

        public bool CompressImages
        {
            get => _compressImages;
            set
            {
                if (_compressImages != value)
                {
                    _compressImages = value;
                    // Each item's mode summary depends on the flag, so all items are refreshed
                    // before listeners read the new state.
                    foreach (var item in Items)
                        item.RefreshModeSummary(_compressImages);
                    OnPropertyChanged();
                    // Compression decides EffectiveSendAsPhotos, which drives the titles, the
                    // preview choice and the heights, so every derived property is raised.
                    NotifyComputedChanged();
                }
            }
        }

        /// <summary>
        /// UI is phrased as "Send as a document / documents". It is the inverse of
        /// CompressImages.
        /// </summary>
        public bool SendAsDocuments
        {
            get => !_compressImages;
            // Setting goes through CompressImages, so the item refresh and the notifications run
            // exactly as they do for a direct toggle.
            set => CompressImages = !value;
        }

        /// <summary>
        /// The wording depends only on the count, not on the kinds of items.
        /// </summary>
        public string SendAsDocumentsLabel => Items.Count > 1
            ? "Send as documents"
            : "Send as a document";

        /// <summary>
        /// An empty list returns false here, because All would be true when there are no items.
        /// </summary>
        public bool AllItemsAreVideos => Items.Count > 0 && Items.All(i => i.IsVideo);

        /// <summary>
        /// Video batches of up to ten items also get the media-grid preview.
        /// </summary>
        public bool ShowVisualMediaPreview =>
            EffectiveSendAsPhotos || (AllItemsAreVideos && Items.Count <= 10);

        /// <summary>
        /// A single item uses the same mosaic slot as a grouped batch.
        /// </summary>
        public bool ShowGroupedMediaMosaic => ShowVisualMediaPreview && (Items.Count == 1 || GroupItems);

        /// <summary>
        /// The stacked visual preview is used when grouped send is disabled.
        /// </summary>
        public bool ShowSeparateMediaStack => ShowVisualMediaPreview && Items.Count > 1 && !GroupItems;

        /// <summary>
        /// Exactly one of the media preview and the file list is shown. For example, three PDFs are
        /// neither photos nor all videos, so the file list appears.
        /// </summary>
        public bool ShowFileListPreview => !ShowVisualMediaPreview;

        /// <summary>
        /// Media previews get 8-pixel bottom corners and a 6-pixel gap, while the file list keeps
        /// uniform 18-pixel corners and a 12-pixel gap.
        /// </summary>
        public CornerRadius ReplyBannerCornerRadius => ShowVisualMediaPreview
            ? new CornerRadius(18, 18, 8, 8)
            : new CornerRadius(18);

        public Thickness ReplyBannerMargin => ShowVisualMediaPreview
            ? new Thickness(0, 0, 0, 6)
            : new Thickness(0, 0, 0, 12);

        /// <summary>
        /// Single media is sized to its real photo/video ratio within fixed bounds;
        /// multi-item albums use fixed heights.
        /// </summary>
        public double MediaMosaicHeight
        {
            get
            {
                // An empty list collapses the mosaic to zero height.
                if (Items.Count <= 0)
                    return 0;
                if (Items.Count == 1)
                {
                    // The width is fixed at 360 and the height follows the ratio. A 16/9 ratio
                    // gives 202.5, which Math.Round's default to-even rounding makes 202. A ratio
                    // of 1 gives 360, clamped down to 268. A ratio of 3 gives 120, clamped up to
                    // 156.
                    double width = 360;
                    double height = width / Items[0].EffectiveMediaAspectRatio;
                    return Math.Clamp(Math.Round(height), 156, 268);
                }
                // Albums of two, three, and four or more items use fixed heights whatever their
                // ratios.
                if (Items.Count == 2)
                    return 214;
                if (Items.Count == 3)
                    return 276;
                return 292;
            }
        }

        public bool GroupItems
        {
            get => _groupItems;
            set
            {
                if (_groupItems != value)
                {
                    _groupItems = value;
                    OnPropertyChanged();
                    // Grouping changes the choice between mosaic and stack and the subtitle's
                    // album wording, so the full set of derived properties is raised.
                    NotifyComputedChanged();
                }
            }
        }

        public string Caption
        {
            get => _caption;
            set
            {
                if (!string.Equals(_caption, value, StringComparison.Ordinal))
                {
                    // Null is stored as empty, so readers never see null.
                    _caption = value ?? string.Empty;
                    OnPropertyChanged();
                }
            }
        }

        public bool IsEmpty => Items.Count == 0;
        /// <summary>
        /// This is true when at least one item is compressible, so the option is hidden for batches
        /// of only documents or videos.
        /// </summary>
        public bool ShowCompressOption => Items.Any(i => i.IsCompressibleImage);
        public bool EffectiveSendAsPhotos
        {
            get
            {
                // Photo mode needs compression on and one to ten items. Eleven or more items
                // always fall back to another mode.
                if (!_compressImages || Items.Count <= 0 || Items.Count > 10)
                    return false;

                // Animated GIFs count as photos here even though they are not compressible. A
                // GIF-only batch with compression on therefore shows as photos while
                // ShowCompressOption stays false.
                return Items.All(i => i.IsCompressibleImage || i.IsAnimatedGif);
            }
        }

        public bool ShowGroupOption
        {
            get
            {
                // Grouping needs at least two items of the same effective type. Two photos and a
                // PDF with compression on give imageCount 2, so the result is true. With
                // compression off the photos count as documents, giving documentCount 3, also
                // true. Two videos give neither, so the result is false.
                if (Items.Count < 2)
                    return false;

                int imageCount = Items.Count(i => ResolveEffectiveMessageType(i) == "IMAGE");
                int documentCount = Items.Count(i => ResolveEffectiveMessageType(i) == "DOCUMENT");
                return imageCount >= 2 || documentCount >= 2;
            }
        }

        /// <summary>
        /// Header wording reflects the actual effective send mode. This keeps
        /// Photos/Videos/Files aligned with the compression setting.
        /// </summary>
        public string HeaderTitle
        {
            get
            {
                // The checks run in priority order: photo mode first, then an all-video batch,
                // otherwise files. For example, three photos with compression off fail the first
                // test and, not being videos, read "Send 3 Files".
                int count = Items.Count;
                if (count <= 0)
                    return "Send File";

                if (EffectiveSendAsPhotos)
                    return count == 1 ? "Send Photo" : $"Send {count} Photos";

                if (Items.All(i => i.IsVideo))
                    return count == 1 ? "Send Video" : $"Send {count} Videos";

                return count == 1 ? "Send File" : $"Send {count} Files";
            }
        }

        public string TelegramHeaderTitle
        {
            // Follows the same decision order as HeaderTitle, with lower-case wording and
            // "selected" for batches.
            get
            {
                int count = Items.Count;
                if (count <= 0)
                    return "Send file";
                if (EffectiveSendAsPhotos)
                    return count == 1 ? "Send photo" : $"{count} photos selected";
                if (Items.All(i => i.IsVideo))
                    return count == 1 ? "Send video" : $"{count} videos selected";
                return count == 1 ? "Send file" : $"{count} files selected";
            }
        }

        public string HeaderSubtitle
        {
            get
            {
                // Sums FileSizeBytes over all items and formats the total with
                // DiscussMessageItem.FormatByteSize. An empty list sums to zero.
                string total = DiscussMessageItem.FormatByteSize(Items.Sum(i => i.FileSizeBytes));
                // Album wording appears only when photo mode is active, there is more than one
                // item and grouping is on. A mixed or document batch reads as original quality.
                string mode = EffectiveSendAsPhotos
                    ? (Items.Count > 1 && _groupItems ? "Compressed photo album" : "Compressed photo")
                    : (Items.All(i => i.IsVideo) ? "Video stream" : "Original quality without compression");

                // The "To" prefix is dropped when no dialog title is set.
                return string.IsNullOrWhiteSpace(_targetDialogTitle)
                    ? $"{mode} • {total}"
                    : $"To {_targetDialogTitle} • {mode} • {total}";
            }
        }

        /// <summary>
        /// The count appears on the button only for two or more items.
        /// </summary>
        public string SendButtonText => Items.Count > 1
            ? $"Send ({Items.Count})"
            : "Send";

        /// <summary>
        /// Creates a state and stages the given files with the lightweight factory,
        /// returning the newly added items so the caller can hydrate previews later.
        /// </summary>
        public static (SendFilesBoxState State, List<DiscussStagedAttachmentItem> AddedItems) CreateFromFilesLightweight(
            IEnumerable<string?>? filePaths,
            string targetDialogTitle,
            bool initialCompressImages,
            string initialCaption = "",
            bool markAsTemporary = false,
            string? targetThreadId = null)
        {
            // The initializer sets private fields, so no change events fire and no item refresh
            // runs before items are added. Null title and caption become empty strings, as they do
            // in the setters.
            var state = new SendFilesBoxState
            {
                _targetDialogTitle = targetDialogTitle ?? string.Empty,
                TargetThreadId = targetThreadId ?? string.Empty,
                _compressImages = initialCompressImages,
                _groupItems = true,
                _caption = initialCaption ?? string.Empty
            };

            // Items come from AppendFilesLightweight, so its validation, duplicate skipping and
            // twenty-item cap all apply.
            var added = state.AppendFilesLightweight(filePaths, markAsTemporary);
            return (state, added);
        }

        public List<DiscussStagedAttachmentItem> AppendFilesLightweight(IEnumerable<string?>? filePaths, bool markAsTemporary = false)
        {
            // Returns only the items this call added, in input order, so the caller can hydrate
            // their previews. A null input returns an empty list and raises no events.
            var added = new List<DiscussStagedAttachmentItem>();
            if (filePaths == null)
                return added;

            foreach (var path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                // The cap counts items already staged plus those collected in this call. With 18
                // staged and five new paths, two are collected and the loop stops at the third.
                if (Items.Count + added.Count >= 20) break;

                // TryValidateUploadFile decides whether the path is accepted and returns the full
                // path used for duplicate checks. Rejected paths are skipped silently.
                if (!DiscussDragDropHelper.TryValidateUploadFile(path, null, out var full, out _, out _))
                    continue;

                // Duplicates are matched on the full path, ignoring case, against both the staged
                // list and this call's own additions. A path repeated in one input is therefore
                // staged once.
                var existsInBatch = Items.Any(existing =>
                    string.Equals(existing.SourceFilePath, full, StringComparison.OrdinalIgnoreCase))
                    || added.Any(existing =>
                        string.Equals(existing.SourceFilePath, full, StringComparison.OrdinalIgnoreCase));
                if (existsInBatch) continue;

                try
                {
                    // Uses the lightweight factory. An exception for one file drops only that
                    // file.
                    var preview = DiscussStagedAttachmentItem.FromFileLightweight(full, markAsTemporary, null, false);
                    preview.RefreshModeSummary(_compressImages);
                    added.Add(preview);
                }
                catch
                {
                }
            }

            // All new items go into the collection in a single AddRange call after the loop.
            if (added.Count > 0)
                Items.AddRange(added);

            // Eleven or more items can never be sent as photos, so compression is switched off by
            // writing the field when all items are compressible images. The loop below then
            // refreshes every item with the new value.
            if (Items.Count > 10 && _compressImages)
            {
                var allPhotos = Items.All(i => i.IsCompressibleImage);
                if (allPhotos)
                    _compressImages = false;
            }

            // Every item, old and new, is refreshed because the flag may just have changed.
            foreach (var item in Items)
                item.RefreshModeSummary(_compressImages);

            NotifyComputedChanged();
            return added;
        }

        /// <summary>
        /// Append one already-validated staged item. Returns true on success, false on
        /// duplicate path / limit reached / null.
        /// </summary>
        public bool AppendPreparedItem(DiscussStagedAttachmentItem? item)
        {
            // The item is taken as given. Unlike the path-based methods there is no path
            // validation, only the null, cap and duplicate checks.
            if (item == null)
                return false;
            if (Items.Count >= 20)
                return false;

            var existsInBatch = Items.Any(existing =>
                string.Equals(existing.SourceFilePath, item.SourceFilePath, StringComparison.OrdinalIgnoreCase));
            if (existsInBatch)
                return false;

            item.RefreshModeSummary(_compressImages);
            // The item is added on its own, so each call raises its own collection change and full
            // notification.
            Items.Add(item);

            // Applies the same over-ten compression switch-off as the path-based appends.
            if (Items.Count > 10 && _compressImages)
            {
                var allPhotos = Items.All(i => i.IsCompressibleImage);
                if (allPhotos)
                    _compressImages = false;
            }

            foreach (var staged in Items)
                staged.RefreshModeSummary(_compressImages);

            NotifyComputedChanged();
            return true;
        }

        /// <summary>
        /// Raises only the mosaic height and subtitle. TryReplaceItemAsync calls it after filling
        /// in an item's preview metadata without changing the list.
        /// </summary>
        public void NotifyMediaMosaicHeightChanged()
        {
            OnPropertyChanged(nameof(MediaMosaicHeight));
            OnPropertyChanged(nameof(HeaderSubtitle));
        }

        /// <summary>
        /// Builds the state through AppendFiles and the full FromFile factory, and returns only the
        /// state. TargetThreadId stays empty here.
        /// </summary>
        public static SendFilesBoxState CreateFromFiles(
            IEnumerable<string?>? filePaths,
            string targetDialogTitle,
            bool initialCompressImages,
            string initialCaption = "",
            bool markAsTemporary = false)
        {
            var state = new SendFilesBoxState
            {
                _targetDialogTitle = targetDialogTitle ?? string.Empty,
                _compressImages = initialCompressImages,
                _groupItems = true,
                _caption = initialCaption ?? string.Empty
            };

            state.AppendFiles(filePaths, markAsTemporary);
            return state;
        }

        /// <summary>
        /// Returns how many items this call added. Paths are only checked for existence and turned
        /// into full paths, and any path that fails or throws there, or that the full factory
        /// rejects or cannot read, is skipped.
        /// </summary>
        public int AppendFiles(IEnumerable<string?>? filePaths, bool markAsTemporary = false)
        {
            if (filePaths == null)
                return 0;

            var added = new List<DiscussStagedAttachmentItem>();
            foreach (var path in filePaths)
            {
                if (string.IsNullOrWhiteSpace(path))
                    continue;

                // Applies the same cap rule as AppendFilesLightweight: staged items plus collected
                // items.
                if (Items.Count + added.Count >= 20)
                    break;

                string full;
                try
                {
                    if (!File.Exists(path))
                        continue;

                    full = Path.GetFullPath(path);
                }
                catch
                {
                    continue;
                }

                var existsInBatch = Items.Any(existing =>
                    string.Equals(existing.SourceFilePath, full, StringComparison.OrdinalIgnoreCase))
                    || added.Any(existing =>
                        string.Equals(existing.SourceFilePath, full, StringComparison.OrdinalIgnoreCase));

                if (existsInBatch)
                    continue;

                // The full FromFile factory runs here, one file at a time on the calling thread. An
                // exception for one file drops only that file.
                try
                {
                    var item = DiscussStagedAttachmentItem.FromFile(full, markAsTemporary, null, false);
                    item.RefreshModeSummary(_compressImages);
                    added.Add(item);
                }
                catch
                {
                }
            }

            if (added.Count > 0)
                Items.AddRange(added);

            int result = added.Count;

            if (Items.Count > 10 && _compressImages)
            {
                var allPhotos = Items.All(i => i.IsCompressibleImage);
                if (allPhotos)
                    _compressImages = false;
            }

            foreach (var item in Items)
                item.RefreshModeSummary(_compressImages);

            NotifyComputedChanged();

            return result;
        }

        /// <summary>
        /// Moves an item by delta positions, so -1 moves it one place up. Returns false for null, a
        /// zero delta, an item not in the list, or a target outside the list. Moving the first item
        /// by -1 gives target -1, and nothing changes.
        /// </summary>
        public bool MoveItem(DiscussStagedAttachmentItem item, int delta)
        {
            if (item == null || delta == 0)
                return false;

            var from = Items.IndexOf(item);
            var to = from + delta;
            if (from < 0 || to < 0 || to >= Items.Count || to == from)
                return false;

            Items.Move(from, to);
            NotifyComputedChanged();
            return true;
        }

        /// <summary>
        /// Calls TryReplaceItem and discards its error text.
        /// </summary>
        public bool ReplaceItem(DiscussStagedAttachmentItem existing, string? newFilePath, bool markAsTemporary = false, string? displayFileNameOverride = null, bool isMarkedUp = false)
        {
            return TryReplaceItem(existing, newFilePath, out _, markAsTemporary, displayFileNameOverride, isMarkedUp);
        }

        /// <summary>
        /// Synchronous replace for callers that explicitly want the immediate behavior.
        /// </summary>
        public bool TryReplaceItem(
            DiscussStagedAttachmentItem existing,
            string? newFilePath,
            out string? errorReason,
            bool markAsTemporary = false,
            string? displayFileNameOverride = null,
            bool isMarkedUp = false)
        {
            // Every failure leaves the list untouched and sets errorReason. Only
            // TryValidateUploadFile and the factory supply their own reason text.
            errorReason = null;
            if (existing == null || string.IsNullOrWhiteSpace(newFilePath))
            {
                errorReason = "No replacement file selected.";
                return false;
            }

            var index = Items.IndexOf(existing);
            if (index < 0)
            {
                errorReason = "Original staged item is no longer present.";
                return false;
            }

            if (!DiscussDragDropHelper.TryValidateUploadFile(newFilePath, displayFileNameOverride,
                    out var full, out _, out errorReason))
                return false;

            // The duplicate check skips the slot being replaced, so replacing a file with the same
            // path passes.
            var duplicate = Items
                .Where((item, i) => i != index)
                .Any(item => string.Equals(item.SourceFilePath, full, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
            {
                errorReason = "That file is already staged in this batch.";
                return false;
            }

            DiscussStagedAttachmentItem replacement;
            try
            {
                // The full factory runs synchronously, and any exception message becomes the error
                // reason.
                replacement = DiscussStagedAttachmentItem.FromFile(full, markAsTemporary, displayFileNameOverride, isMarkedUp);
            }
            catch (Exception ex)
            {
                errorReason = ex.Message;
                return false;
            }

            // Indexer assignment keeps the slot, so the item's position in the batch is unchanged.
            Items[index] = replacement;

            // The old item's temporary copy is deleted immediately on this thread, and failures
            // are ignored.
            if (existing.IsTemporaryStagedFile)
            {
                try { if (File.Exists(existing.SourceFilePath)) File.Delete(existing.SourceFilePath); }
                catch { }
            }

            // Applies the same over-ten rule, because a replacement can complete an all-image
            // batch of eleven or more.
            if (Items.Count > 10 && _compressImages)
            {
                var allPhotos = Items.All(i => i.IsCompressibleImage);
                if (allPhotos)
                    _compressImages = false;
            }

            foreach (var item in Items)
                item.RefreshModeSummary(_compressImages);

            NotifyComputedChanged();
            return true;
        }

        /// <summary>The upload checks of a path (existing plain file, allowed type, size), run off the calling thread.</summary>
        public Task<(bool valid, string fullPath, FileInfo? info, string errorReason)> TryValidatePathAsync(string? path)
            => Task.Run(() =>
            {
                bool ok = DiscussDragDropHelper.TryValidateUploadFile(path, null, out var full, out var info, out var reason);
                return (ok, full, info, reason);
            });

        /// <summary>
        /// Off-thread replace. The replacement is created on Task.Run via
        /// FromFileLightweight, swapped in on the calling thread, and then its
        /// preview metadata is hydrated.
        /// </summary>
        public async Task<(bool ok, string? errorReason, DiscussStagedAttachmentItem? replacement)> TryReplaceItemAsync(
            DiscussStagedAttachmentItem existing,
            string? newFilePath,
            CancellationToken ct = default,
            bool markAsTemporary = false,
            string? displayFileNameOverride = null,
            bool isMarkedUp = false)
        {
            // The checks follow the same order as TryReplaceItem, with an early exit if the dialog
            // has already closed.
            if (_isClosed)
                return (false, "Send files modal closed.", null);

            if (existing == null || string.IsNullOrWhiteSpace(newFilePath))
                return (false, "No replacement file selected.", null);

            var index = Items.IndexOf(existing);
            if (index < 0)
                return (false, "Original staged item is no longer present.", null);

            if (!DiscussDragDropHelper.TryValidateUploadFile(newFilePath, displayFileNameOverride,
                    out var full, out _, out var errorReason))
                return (false, errorReason, null);

            var duplicate = Items
                .Where((item, i) => i != index)
                .Any(item => string.Equals(item.SourceFilePath, full, StringComparison.OrdinalIgnoreCase));
            if (duplicate)
                return (false, "That file is already staged in this batch.", null);

            // Item creation runs off the UI thread.
            DiscussStagedAttachmentItem replacement;
            try
            {
                // Here the token goes to Task.Run. A cancellation reported there returns
                // "Replacement cancelled." with nothing changed.
                replacement = await Task.Run(
                    () => DiscussStagedAttachmentItem.FromFileLightweight(full, markAsTemporary, displayFileNameOverride, isMarkedUp),
                    ct);
            }
            catch (OperationCanceledException)
            {
                return (false, "Replacement cancelled.", null);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, null);
            }

            // The dialog may have closed during the await. The unused replacement's temporary
            // copy, if it has one, is then scheduled for deletion.
            if (_isClosed)
            {
                ScheduleTemporaryFileDeletion(replacement);
                return (false, "Send files modal closed.", null);
            }

            // The index is resolved again so a concurrent reorder between the
            // validate and the replace is honoured.
            var currentIndex = Items.IndexOf(existing);
            // If the original was removed while the replacement was being built, the replacement
            // is discarded the same way.
            if (currentIndex < 0)
            {
                ScheduleTemporaryFileDeletion(replacement);
                return (false, "Original staged item is no longer present.", null);
            }

            // The replacement goes into the original's current position before hydration, so it
            // appears at once.
            Items[currentIndex] = replacement;

            // The old copy is deleted in the background, after any pending write to it finishes.
            if (existing.IsTemporaryStagedFile)
                ScheduleTemporaryFileDeletion(existing);

            if (Items.Count > 10 && _compressImages)
            {
                var allPhotos = Items.All(i => i.IsCompressibleImage);
                if (allPhotos)
                    _compressImages = false;
            }

            foreach (var item in Items)
                item.RefreshModeSummary(_compressImages);

            NotifyComputedChanged();

            // Hydrate preview metadata for the replacement after it is already shown.
            await replacement.HydratePreviewMetadataAsync(_compressImages, ct);
            // If the dialog closes during hydration, the method reports failure and schedules the
            // replacement's temporary copy for deletion.
            if (_isClosed)
            {
                ScheduleTemporaryFileDeletion(replacement);
                return (false, "Send files modal closed.", null);
            }

            // Only the mosaic height and subtitle are raised again after hydration, because
            // everything else was raised at the swap.
            NotifyMediaMosaicHeightChanged();

            return (true, null, replacement);
        }

        public bool RemoveItem(DiscussStagedAttachmentItem item)
        {
            if (item == null)
                return false;

            // Only an actual removal triggers the temporary-file deletion and notifications. An
            // item not in the list returns false with no side effects.
            var removed = Items.Remove(item);
            if (removed)
            {
                if (item.IsTemporaryStagedFile)
                    ScheduleTemporaryFileDeletion(item);

                NotifyComputedChanged();
            }

            return removed;
        }

        /// <summary>
        /// Removes temporary staged files. Deletion is deferred to the background
        /// unless synchronous cleanup is requested.
        /// </summary>
        public void CleanupTemporaryFiles(bool synchronous = false)
        {
            // The temporary items are gathered into a list first. The items stay in Items and only
            // their files are deleted.
            var temporaryItems = Items
                .Where(i => i.IsTemporaryStagedFile)
                .ToList();

            foreach (var item in temporaryItems)
            {
                if (synchronous)
                {
                    // Wait briefly for any pending write before removing the file.
                    var pending = item.PendingTempWriteTask;
                    // Waits at most 500 ms per item. A faulted write throws from Wait, which is
                    // ignored, and deletion is attempted either way.
                    if (pending != null && !pending.IsCompleted)
                    {
                        try { pending.Wait(500); }
                        catch { }
                    }

                    try
                    {
                        if (!string.IsNullOrWhiteSpace(item.SourceFilePath) && File.Exists(item.SourceFilePath))
                            File.Delete(item.SourceFilePath);
                    }
                    catch { }

                    continue;
                }

                ScheduleTemporaryFileDeletion(item);
            }
        }

        /// <summary>
        /// Deletes a temporary staged file in the background, after any pending
        /// write to it has completed.
        /// </summary>
        private static void ScheduleTemporaryFileDeletion(DiscussStagedAttachmentItem item)
        {
            // Null items, non-temporary items and blank paths are ignored, so callers may pass any
            // item.
            if (item == null || !item.IsTemporaryStagedFile || string.IsNullOrWhiteSpace(item.SourceFilePath))
                return;

            // The path is read now, so the deferred delete targets the path the item had when it
            // was scheduled.
            var pathCopy = item.SourceFilePath;
            var pending = item.PendingTempWriteTask;
            if (pending != null && !pending.IsCompleted)
            {
                // ContinueWith without options runs whether the write succeeded, faulted or was
                // cancelled. The default scheduler runs the delete on the thread pool.
                _ = pending.ContinueWith(_ =>
                {
                    try { if (File.Exists(pathCopy)) File.Delete(pathCopy); }
                    catch { }
                }, TaskScheduler.Default);
                return;
            }

            // When no write is pending, the delete runs on the thread pool and failures are
            // swallowed.
            _ = Task.Run(() =>
            {
                try { if (File.Exists(pathCopy)) File.Delete(pathCopy); }
                catch { }
            });
        }

        /// <summary>
        /// A video always resolves to VIDEO. Images and GIFs resolve to IMAGE only while
        /// compression is on, and everything else, including null, is DOCUMENT. For example, a GIF
        /// with compression off resolves to DOCUMENT.
        /// </summary>
        public string ResolveEffectiveMessageType(DiscussStagedAttachmentItem item)
        {
            if (item == null)
                return "DOCUMENT";

            if (item.IsVideo)
                return "VIDEO";

            if ((item.IsCompressibleImage || item.IsAnimatedGif) && _compressImages)
                return "IMAGE";

            return "DOCUMENT";
        }

        public string ResolveItemQuickTag(DiscussStagedAttachmentItem item, string batchToken)
        {
            // A single item gets no tag, and when grouping is off every item is tagged "separate".
            if (Items.Count <= 1)
                return string.Empty;

            if (!_groupItems)
                return "separate";

            // A blank token produces a fresh 12-character random token on every call. Items share
            // a group tag only when the caller passes the same token for all of them.
            var token = string.IsNullOrWhiteSpace(batchToken)
                ? Guid.NewGuid().ToString("N")[..12]
                : batchToken.Trim();

            var effectiveType = ResolveEffectiveMessageType(item);
            // An image gets an album tag only when at least two items resolve to IMAGE, so a lone
            // image in a grouped mixed batch gets an empty tag. With token "abc" and two photos,
            // each photo gets "album_abc".
            if (effectiveType == "IMAGE")
            {
                var imageCount = Items.Count(i => ResolveEffectiveMessageType(i) == "IMAGE");
                if (imageCount < 2)
                    return string.Empty;
                return $"album_{token}";
            }

            if (effectiveType == "DOCUMENT")
            {
                var docCount = Items.Count(i => ResolveEffectiveMessageType(i) == "DOCUMENT");
                if (docCount < 2)
                    return string.Empty;
                return $"docgroup_{token}";
            }

            // Videos are never tagged here.
            return string.Empty;
        }

        /// <summary>
        /// Raises every property computed from Items or the switches. Any new derived property must
        /// be added here, or its bindings keep stale values.
        /// </summary>
        private void NotifyComputedChanged()
        {
            OnPropertyChanged(nameof(IsEmpty));
            OnPropertyChanged(nameof(ShowCompressOption));
            OnPropertyChanged(nameof(SendAsDocuments));
            OnPropertyChanged(nameof(SendAsDocumentsLabel));
            OnPropertyChanged(nameof(EffectiveSendAsPhotos));
            OnPropertyChanged(nameof(AllItemsAreVideos));
            OnPropertyChanged(nameof(ShowVisualMediaPreview));
            OnPropertyChanged(nameof(ShowGroupedMediaMosaic));
            OnPropertyChanged(nameof(ShowSeparateMediaStack));
            OnPropertyChanged(nameof(ShowFileListPreview));
            OnPropertyChanged(nameof(ReplyBannerCornerRadius));
            OnPropertyChanged(nameof(ReplyBannerMargin));
            OnPropertyChanged(nameof(MediaMosaicHeight));
            OnPropertyChanged(nameof(ShowGroupOption));
            OnPropertyChanged(nameof(HeaderTitle));
            OnPropertyChanged(nameof(TelegramHeaderTitle));
            OnPropertyChanged(nameof(HeaderSubtitle));
            OnPropertyChanged(nameof(SendButtonText));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no name is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Request options for a daily site brief.
    /// </summary>
    public sealed class DailySiteBriefRequest
    {
        /// <summary>
        /// System.Text.Json reads and writes these properties under the snake_case names. The
        /// initializer defaults remain when a field is missing from the JSON.
        /// </summary>
        [JsonPropertyName("thread_id")]
        public string? ThreadId { get; set; }

        [JsonPropertyName("project_file")]
        public string ProjectFile { get; set; } = string.Empty;

        [JsonPropertyName("target_date")]
        public string? TargetDate { get; set; }

        [JsonPropertyName("target_lang")]
        public string? TargetLang { get; set; }

        [JsonPropertyName("scope")]
        public string Scope { get; set; } = "today";

        [JsonPropertyName("include_pending")]
        public bool IncludePending { get; set; } = true;

        [JsonPropertyName("include_ai")]
        public bool IncludeAi { get; set; } = true;

        /// <summary>
        /// Defaults to 8, and no bounds are enforced here.
        /// </summary>
        [JsonPropertyName("max_photos")]
        public int MaxPhotos { get; set; } = 8;
    }
}
