/*
 * Hosts at most one payload element for a message row and builds it only when the row's payload
 * kind and message flags select a non-null template; otherwise the slot stays collapsed and takes
 * no space. Kind changes, dependency-property template changes and SetMessage all lead to
 * SyncChild. SyncChild returns the previous child to LazySlotPool and acquires one for the new
 * template, seeding a pooled child's DataContext around parenting. For file payloads,
 * ArrangeOverride queues one check per message at Loaded priority. If no text is visibly laid out,
 * the check writes a one-line summary to the logger, the breadcrumb service and a size-capped
 * local file, then rebuilds that message's template once directly from LoadContent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls
{
    /// <summary>
    /// Lightweight DataTemplate for the inline message payload region. Materializes
    /// only the selected media/attachment template (offscreen rows keep a collapsed
    /// empty slot).
    /// </summary>
    public sealed class LazyPayloadSlot : FrameworkElement
    {
        /// <summary>
        /// Size cap for the local diagnostic log: once the file has reached 16,384 bytes, the next
        /// write replaces it with only the new line instead of appending.
        /// </summary>
        private const long MaxFileDiagLogBytes = 16 * 1024;
        /// <summary>
        /// Static lock shared by every slot, so the size check and the write in
        /// AppendBlankFileDiagLogSafe happen as one step even when several slots report at once.
        /// </summary>
        private static readonly object FileDiagLogSync = new();

        /// <summary>Unit-test hook: overrides LocalAppData diag log file path when set.</summary>
        internal static string? FileDiagLogPathOverrideForTests { get; set; }

        /// <summary>
        /// Setting the kind, like setting any dependency-property template below, runs
        /// OnStateChanged and so SyncChild; the default None leaves the slot empty.
        /// </summary>
        public static readonly DependencyProperty PayloadKindProperty =
            DependencyProperty.Register(
                nameof(PayloadKind),
                typeof(MessagePayloadKind),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(
                    MessagePayloadKind.None,
                    OnStateChanged));

        public static readonly DependencyProperty VisualMediaTemplateProperty =
            DependencyProperty.Register(
                nameof(VisualMediaTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty VoiceTemplateProperty =
            DependencyProperty.Register(
                nameof(VoiceTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty FileTemplateProperty =
            DependencyProperty.Register(
                nameof(FileTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty FieldProgressCardTemplateProperty =
            DependencyProperty.Register(
                nameof(FieldProgressCardTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty ProgressBatchCardTemplateProperty =
            DependencyProperty.Register(
                nameof(ProgressBatchCardTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        public static readonly DependencyProperty CallTemplateProperty =
            DependencyProperty.Register(
                nameof(CallTemplate),
                typeof(DataTemplate),
                typeof(LazyPayloadSlot),
                new FrameworkPropertyMetadata(null, OnStateChanged));

        /// <summary>
        /// Kind and template the current _child was built for; SyncChild compares them with the
        /// newly resolved pair to decide whether the child can stay.
        /// </summary>
        private MessagePayloadKind _materializedKind;
        /// <summary>
        /// Message from the last SetMessage call; only ResolveTemplateFor reads it, to pick the
        /// album, video or document-group variants.
        /// </summary>
        private DiscussMessageItem? _message;
        private DataTemplate? _materializedTemplate;
        /// <summary>
        /// The single materialized element, parented both logically and visually to this slot; null
        /// while nothing is shown.
        /// </summary>
        private FrameworkElement? _child;

        public LazyPayloadSlot()
        {
            // Starts collapsed so a row that never receives a payload kind reserves no space.
            Visibility = Visibility.Collapsed;
            Focusable = false;
            DataContextChanged += OnPayloadDataContextChanged;
        }

        /// <summary>
        /// Pooled children keep their last pooled DataContext by design — but when the row's
        /// DataContext actually changes (new message, template recycle), the stale DataContext
        /// must be dropped so the materialized child re-walks up to the newly-bound row.
        /// Without this, a row whose template is unchanged but whose DataContext swaps (e.g.
        /// recycled virtualized list item) would keep painting the previous message.
        /// Also clears any per-item blank-file self-heal gate so a rebound file row can re-run
        /// emptiness diagnostics after Arrange/DC-bind races.
        /// </summary>
        private object? _lastVerifiedFileDataContext;
        /// <summary>
        /// Message instance already rebuilt once by VerifyAndSelfHealFilePayloadIfBlank. It is
        /// compared by reference, so a second blank detection for that same instance is only
        /// reported. It is not reset when the DataContext changes.
        /// </summary>
        private object? _selfHealedFileDataContext;
        /// <summary>
        /// True when the current child was reused from the pool rather than freshly created;
        /// reported as pool= in the blank-file summary.
        /// </summary>
        private bool _currentChildFromPool;
        /// <summary>
        /// Set while a verification is queued on the dispatcher, so ArrangeOverride does not queue
        /// another one before it runs.
        /// </summary>
        private bool _fileVerifyPending;
        /// <summary>
        /// Set when a pooled child could not be pre-seeded with the row's DataContext; consumed by
        /// the next DataContext change that passes IsUsableDataContext.
        /// </summary>
        private bool _needsDataContextReinherit;

        private void OnPayloadDataContextChanged(object? sender, DependencyPropertyChangedEventArgs e)
        {
            // A new DataContext must be checked again, so the verified marker and the queued flag
            // are cleared. A check still queued for the old message then returns at its
            // DataContext guard.
            _lastVerifiedFileDataContext = null;
            _fileVerifyPending = false;
            // When pool-seeding failed at materialize, one-shot reinherit on the first
            // usable DataContext change.
            if (_needsDataContextReinherit && _child != null && LazySlotHelper.IsUsableDataContext(e.NewValue))
            {
                // Runs at most once per request: the flag is cleared here, and only when a child
                // exists and the new value is usable, so unusable intermediate values leave the
                // request pending.
                _needsDataContextReinherit = false;
                LazySlotHelper.ReinheritPooledDataContext(_child, e.NewValue);
            }
        }

        /// <summary>Kind of payload this slot currently holds. Set by bindings on DiscussMessageItem.PayloadKind.</summary>
        public MessagePayloadKind PayloadKind
        {
            get => (MessagePayloadKind)GetValue(PayloadKindProperty);
            set => SetValue(PayloadKindProperty, value);
        }

        // ── Template properties (set at row-template level) ──

        /// <summary>DataTemplate for visual media (image/video thumbnails + overlaid buttons).</summary>
        public DataTemplate? VisualMediaTemplate
        {
            get => (DataTemplate?)GetValue(VisualMediaTemplateProperty);
            set => SetValue(VisualMediaTemplateProperty, value);
        }

        /// <summary>Dedicated DataTemplate for image album groups.</summary>
        public DataTemplate? ImageAlbumTemplate { get; set; }

        /// <summary>Dedicated DataTemplate for single video player cards.</summary>
        public DataTemplate? VideoTemplate { get; set; }

        /// <summary>Dedicated DataTemplate for document attachment groups.</summary>
        public DataTemplate? DocumentGroupTemplate { get; set; }

        /// <summary>DataTemplate for voice message bubble.</summary>
        public DataTemplate? VoiceTemplate
        {
            get => (DataTemplate?)GetValue(VoiceTemplateProperty);
            set => SetValue(VoiceTemplateProperty, value);
        }

        /// <summary>DataTemplate for generic file chip.</summary>
        public DataTemplate? FileTemplate
        {
            get => (DataTemplate?)GetValue(FileTemplateProperty);
            set => SetValue(FileTemplateProperty, value);
        }

        /// <summary>DataTemplate for field progress footer card.</summary>
        public DataTemplate? FieldProgressCardTemplate
        {
            get => (DataTemplate?)GetValue(FieldProgressCardTemplateProperty);
            set => SetValue(FieldProgressCardTemplateProperty, value);
        }

        /// <summary>DataTemplate for multi-progress aggregate batch card.</summary>
        public DataTemplate? ProgressBatchCardTemplate
        {
            get => (DataTemplate?)GetValue(ProgressBatchCardTemplateProperty);
            set => SetValue(ProgressBatchCardTemplateProperty, value);
        }

        /// <summary>DataTemplate for call record bubble.</summary>
        public DataTemplate? CallTemplate
        {
            get => (DataTemplate?)GetValue(CallTemplateProperty);
            set => SetValue(CallTemplateProperty, value);
        }

        // ── FrameworkElement plumbing — one materialized child at a time ──

        protected override int VisualChildrenCount => _child != null ? 1 : 0;

        protected override Visual GetVisualChild(int index)
        {
            // Only index 0 exists, and only while a child is materialized; any other request
            // throws.
            if (index != 0 || _child == null)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            return _child;
        }

        protected override IEnumerator LogicalChildren => LazySlotHelper.CreateLogicalEnumerator(_child);

        /// <summary>
        /// Shared callback for PayloadKind and every template dependency property.
        /// ImageAlbumTemplate, VideoTemplate and DocumentGroupTemplate are plain properties, so
        /// assigning them does not resync by itself.
        /// </summary>
        private static void OnStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LazyPayloadSlot slot)
            {
                slot.SyncChild();
            }
        }

        /// <summary>
        /// Stores the message that ResolveTemplateFor consults. A changed kind triggers SyncChild
        /// through the property callback. An unchanged kind would not fire the callback, so
        /// SyncChild is called directly, because the album, video or document-group flags can still
        /// select a different template. A null message maps to None.
        /// </summary>
        internal void SetMessage(DiscussMessageItem message)
        {
            _message = message;
            var newKind = message?.PayloadKind ?? MessagePayloadKind.None;
            if (PayloadKind != newKind)
            {
                PayloadKind = newKind;
            }
            else if (newKind != MessagePayloadKind.None)
            {
                SyncChild();
            }
        }

        /// <summary>
        /// Chooses the template from the kind plus message flags. Example: VisualMedia with
        /// IsImageAlbumGroup true yields ImageAlbumTemplate even if IsVideoMedia is also true,
        /// since the album test comes first. Kinds without a case, and cases whose template is
        /// unset, yield null, which SyncChild treats like None.
        /// </summary>
        private DataTemplate? ResolveTemplateFor(MessagePayloadKind kind)
        {
            return kind switch
            {
                MessagePayloadKind.VisualMedia   => _message?.IsImageAlbumGroup == true ? ImageAlbumTemplate
                                                 : _message?.IsVideoMedia == true ? VideoTemplate
                                                 : VisualMediaTemplate,
                MessagePayloadKind.Voice         => VoiceTemplate,
                MessagePayloadKind.File          => _message?.IsDocumentAttachmentGroup == true ? DocumentGroupTemplate : FileTemplate,
                MessagePayloadKind.FieldProgressCard => FieldProgressCardTemplate,
                MessagePayloadKind.ProgressBatchCard => ProgressBatchCardTemplate,
                MessagePayloadKind.Call          => CallTemplate,
                _ => null,
            };
        }

        /// <summary>
        /// Brings the child in line with PayloadKind and the resolved template in one of three
        /// ways. It keeps the child when both still match, tears it down and collapses when nothing
        /// should show, or swaps it for an element acquired from LazySlotPool. Verification and
        /// reinherit state is reset whenever the child goes away.
        /// </summary>
        private void SyncChild()
        {
            var targetKind = PayloadKind;
            var targetTemplate = ResolveTemplateFor(targetKind);
            // Template identity matters, not just the kind: a File row switching between
            // FileTemplate and DocumentGroupTemplate keeps its kind but must be rebuilt.
            if (_child != null && _materializedKind == targetKind && ReferenceEquals(_materializedTemplate, targetTemplate))
            {
                return;
            }

            if (targetKind == MessagePayloadKind.None || targetTemplate == null)
            {
                if (Visibility != Visibility.Collapsed) Visibility = Visibility.Collapsed;
                _lastVerifiedFileDataContext = null;
                _fileVerifyPending = false;
                _currentChildFromPool = false;
                _needsDataContextReinherit = false;
                if (_child != null)
                {
                    var oldChild = _child;
                    var oldTemplate = _materializedTemplate;
                    // Fields are cleared and the child is detached from both trees before it goes
                    // back to the pool, so the released element has no parent when another slot
                    // acquires it.
                    _child = null;
                    _materializedKind = MessagePayloadKind.None;
                    _materializedTemplate = null;
                    RemoveLogicalChild(oldChild);
                    RemoveVisualChild(oldChild);
                    LazySlotPool.Release(oldTemplate, oldChild, enablePooling: true);
                    InvalidateMeasure();
                }
                return;
            }

            if (_materializedKind != targetKind || _child == null || !ReferenceEquals(_materializedTemplate, targetTemplate))
            {
                _lastVerifiedFileDataContext = null;
                _fileVerifyPending = false;
                _currentChildFromPool = false;
                _needsDataContextReinherit = false;
                if (_child != null)
                {
                    var oldChild = _child;
                    var oldTemplate = _materializedTemplate;
                    _child = null;
                    _materializedTemplate = null;
                    RemoveLogicalChild(oldChild);
                    RemoveVisualChild(oldChild);
                    LazySlotPool.Release(oldTemplate, oldChild, enablePooling: true);
                }

                // fromPool reports whether the element was reused; a null return leaves the slot
                // without a child.
                var pooled = LazySlotPool.Acquire(targetTemplate, enablePooling: true, out var fromPool);
                if (pooled != null)
                {
                    _child = pooled;
                    _materializedKind = targetKind;
                    _materializedTemplate = targetTemplate;
                    _currentChildFromPool = fromPool;

                    // Pre-seed a pooled child's DataContext before it is parented
                    // (see LazySlotHelper.TrySeedDataContext). Fresh instances are not seeded.
                    var seeded = fromPool && LazySlotHelper.TrySeedDataContext(pooled, DataContext);

                    AddLogicalChild(pooled);
                    AddVisualChild(pooled);

                    // Drop the local seed only after logical/visual parentage exists so later row-level
                    // DataContext changes continue to inherit through the child.
                    if (seeded)
                    {
                        pooled.ClearValue(FrameworkElement.DataContextProperty);
                    }

                    // If seeding failed on a pooled child, request a one-shot reinherit.
                    _needsDataContextReinherit = fromPool && !seeded;
                }
                else
                {
                    // No element was produced. The kind is reset so the next SyncChild tries
                    // again, and the slot still turns visible below but measures to zero because
                    // _child is null.
                    _materializedKind = MessagePayloadKind.None;
                    _materializedTemplate = null;
                }
            }

            if (Visibility != Visibility.Visible) Visibility = Visibility.Visible;
            InvalidateMeasure();
        }

        /// <summary>Sizes the slot to its materialized child; an empty or collapsed slot takes no space.</summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            // A collapsed or empty slot reports zero size; otherwise the child gets the full
            // available size and its desired size is passed through unchanged.
            if (_child == null || Visibility == Visibility.Collapsed)
                return new Size();
            _child.Measure(availableSize);
            return _child.DesiredSize;
        }

        /// <summary>
        /// Walk the file payload subtree for any non-whitespace, visible TextBlock.
        /// Missing file bubbles must count attachment-name labels; if every text block is
        /// empty/collapsed, the materialized DataTemplate likely lost live template content.
        /// </summary>
        internal static bool IsFilePayloadVisuallyBlank(FrameworkElement? fileRoot)
        {
            // A null root counts as blank. The tree is walked depth-first with an explicit stack,
            // stopping at the first TextBlock that is visible, has non-whitespace text and is laid
            // out larger than half a pixel in both directions. A label holding a file name that is
            // still 0 wide because it was never arranged therefore counts as blank.
            if (fileRoot == null) return true;
            var stack = new Stack<DependencyObject>(24);
            stack.Push(fileRoot);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is TextBlock tb
                    && tb.IsVisible
                    && !string.IsNullOrWhiteSpace(tb.Text)
                    && tb.ActualWidth > 0.5d
                    && tb.ActualHeight > 0.5d)
                {
                    return false;
                }
                var childCount = VisualTreeHelper.GetChildrenCount(node);
                for (var i = 0; i < childCount; i++)
                {
                    stack.Push(VisualTreeHelper.GetChild(node, i));
                }
            }
            return true;
        }

        /// <summary>Compact one-line dump of the subtree for field diagnostics.</summary>
        private string BuildBlankFileDiagnosticSummary(DiscussMessageItem fileMsg, FrameworkElement child, bool alreadyHealed)
        {
            double dpi = 1.0;
            // Falls back to a scale of 1.0 if the DPI lookup throws, so the summary is still
            // built.
            try { dpi = VisualTreeHelper.GetDpi(this).DpiScaleX; } catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("ui", "file_payload_dpi", ex); }
            // The rendering tier sits in the high word of RenderCapability.Tier, so shifting by 16
            // yields the tier number itself.
            var tier = RenderCapability.Tier >> 16;

            // Unlike the blank check, this walk visits the whole subtree. It counts all TextBlocks
            // and how many are visible, and for each nested LazyTemplateSlot it records the active
            // flag, visibility, rounded size and child count.
            var tbTotal = 0;
            var tbVisible = 0;
            var inner = new List<string>(2);
            var stack = new Stack<DependencyObject>(24);
            stack.Push(child);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (node is TextBlock tb)
                {
                    tbTotal++;
                    if (tb.IsVisible) tbVisible++;
                }
                else if (node is LazyTemplateSlot slot)
                {
                    inner.Add(string.Format(
                        CultureInfo.InvariantCulture,
                        "{0}/{1}/{2:0}x{3:0}/ch{4}",
                        slot.IsActive ? 1 : 0,
                        slot.Visibility,
                        slot.ActualWidth,
                        slot.ActualHeight,
                        VisualTreeHelper.GetChildrenCount(slot)));
                }

                var cc = VisualTreeHelper.GetChildrenCount(node);
                for (var i = 0; i < cc; i++) stack.Push(VisualTreeHelper.GetChild(node, i));
            }

            // One line of key=value pairs. The file name appears only as its length, and tb= reads
            // visible/total, so tb=0/3 means three TextBlocks exist but none is visible.
            return string.Format(
                CultureInfo.InvariantCulture,
                "msgId={0} ext={1} fnLen={2} grp={3} single={4} st={5} footer={6} pool={7} size={8:0.0}x{9:0.0} dpi={10:0.##} tier={11} child={12} tb={13}/{14} inner=[{15}] healed={16}",
                fileMsg.Id,
                fileMsg.AttachmentExtensionTag,
                fileMsg.FileName?.Length ?? 0,
                fileMsg.IsDocumentAttachmentGroup ? 1 : 0,
                fileMsg.IsSingleFileMedia ? 1 : 0,
                fileMsg.AttachmentDownloadState,
                fileMsg.ShowBottomFooterRow ? 1 : 0,
                _currentChildFromPool ? 1 : 0,
                ActualWidth,
                ActualHeight,
                dpi,
                tier,
                child.GetType().Name,
                tbVisible,
                tbTotal,
                string.Join(";", inner),
                alreadyHealed ? 1 : 0);
        }

        /// <summary>
        /// Appends one UTC-stamped line to the test override path when that is non-blank, otherwise
        /// to a file under the local application data folder. Any I/O exception is traced and
        /// swallowed, so logging never throws back into the dispatcher callback.
        /// </summary>
        private static void AppendBlankFileDiagLogSafe(string summary)
        {
            try
            {
                var path = !string.IsNullOrWhiteSpace(FileDiagLogPathOverrideForTests)
                    ? FileDiagLogPathOverrideForTests!
                    : Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "EVTAREL.Scheduler", "DiscussCache", "file_payload_diag.log");
                var dir = Path.GetDirectoryName(path);
                // Creates the folder on first use; a path without a directory part skips this.
                if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
                var line = string.Format(CultureInfo.InvariantCulture, "[{0:O}] {1}{2}", DateTime.UtcNow, summary, Environment.NewLine);
                lock (FileDiagLogSync)
                {
                    // The cap is checked before writing, so the file can exceed 16,384 bytes by at
                    // most one line; for example, at 16,400 bytes the file is replaced with just
                    // the new line.
                    if (File.Exists(path) && new FileInfo(path).Length >= MaxFileDiagLogBytes)
                        File.WriteAllText(path, line, Encoding.UTF8);
                    else
                        File.AppendAllText(path, line, Encoding.UTF8);
                }
            }
            catch (Exception ex) { DiscussDiagnosticLogger.TraceSwallowed("ui", "append_blank_file_diag_log", ex); }
        }

        /// <summary>
        /// Runs at Loaded priority after ArrangeOverride queued it for fileMsg. It first re-checks
        /// that the slot is still loaded, visible, larger than 20x20 and holding a File child for
        /// this same message, since the row may have been recycled or resized meanwhile. If no text
        /// shows, it reports the summary and rebuilds the child once per message instance.
        /// </summary>
        internal void VerifyAndSelfHealFilePayloadIfBlank(DiscussMessageItem fileMsg)
        {
            // Cleared first so a later arrange can queue a new check even when a guard below
            // returns early.
            _fileVerifyPending = false;
            if (!IsLoaded || !IsVisible
                || _child == null || _materializedKind != MessagePayloadKind.File
                || !ReferenceEquals(DataContext, fileMsg)
                || fileMsg.IsDeleted
                || ActualWidth <= 20d || ActualHeight <= 20d)
            {
                return;
            }

            if (!IsFilePayloadVisuallyBlank(_child))
            {
                return;
            }

            // A message that was already rebuilt is still reported, with healed=1, but is not
            // rebuilt again.
            var alreadyHealed = ReferenceEquals(_selfHealedFileDataContext, fileMsg);
            var summary = BuildBlankFileDiagnosticSummary(fileMsg, _child, alreadyHealed);
            DiscussDiagnosticLogger.Warn("FilePayload", summary);
            DiscussSentinelService.Shared.RecordBreadcrumb("ui.file_payload_blank", summary);
            AppendBlankFileDiagLogSafe(summary);

            if (alreadyHealed)
            {
                return;
            }

            var template = _materializedTemplate;
            if (template == null)
            {
                return;
            }

            // The gate is set before rebuilding, so any later blank detection for this instance
            // takes the report-only path.
            _selfHealedFileDataContext = fileMsg;
            // The old child is detached but not returned to LazySlotPool, so this instance is not
            // handed to another row.
            var oldChild = _child;
            _child = null;
            _materializedTemplate = null;
            _currentChildFromPool = false;
            _needsDataContextReinherit = false;
            RemoveLogicalChild(oldChild);
            RemoveVisualChild(oldChild);

            if (!template.IsSealed)
            {
                template.Seal();
            }

            // DataTemplate.LoadContent bypasses LazySlotPool; materialized child is still
            // naturally bound to this row's DataContext.
            if (template.LoadContent() is FrameworkElement fresh)
            {
                _child = fresh;
                _materializedKind = MessagePayloadKind.File;
                _materializedTemplate = template;
                AddLogicalChild(fresh);
                AddVisualChild(fresh);
                fresh.InvalidateMeasure();
                fresh.InvalidateArrange();
                fresh.InvalidateVisual();
            }
            else
            {
                // LoadContent gave no FrameworkElement, so the slot is left empty with its kind
                // reset, and the next SyncChild builds a child through the pool again.
                _materializedKind = MessagePayloadKind.None;
            }

            // Requests a fresh layout and render pass for the rebuilt or emptied slot.
            InvalidateMeasure();
            InvalidateArrange();
            InvalidateVisual();
        }

        /// <summary>
        /// Arranges the child over the whole slot. For a File child larger than 20x20, it queues
        /// one blank check per message instance at Loaded priority. The dispatcher runs that after
        /// pending layout and render work, so TextBlock sizes are settled when they are read.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (_child != null && Visibility != Visibility.Collapsed)
            {
                _child.Arrange(new Rect(new Point(0, 0), finalSize));
                if (_materializedKind == MessagePayloadKind.File
                    && finalSize.Width > 20d
                    && finalSize.Height > 20d
                    && !_fileVerifyPending)
                {
                    var dc = DataContext;
                    if (dc is DiscussMessageItem fileMsg
                        && !fileMsg.IsDeleted
                        && !ReferenceEquals(_lastVerifiedFileDataContext, fileMsg))
                    {
                        // Recorded before queuing so repeated arrange passes for the same message
                        // do not queue again; OnPayloadDataContextChanged clears it for the next
                        // message.
                        _lastVerifiedFileDataContext = fileMsg;
                        _fileVerifyPending = true;
                        Dispatcher.BeginInvoke(
                            System.Windows.Threading.DispatcherPriority.Loaded,
                            new Action(() => VerifyAndSelfHealFilePayloadIfBlank(fileMsg)));
                    }
                }
            }

            return finalSize;
        }
    }
}
