/*
 * Runs a markup session on one staged photo: the caller opens it with a loaded bitmap, mouse
 * handlers build draft annotations that are committed into a list, and each edit first pushes the
 * bitmap reference plus cloned annotations onto a bounded undo stack. Annotations render into two
 * image layers over the photo: a committed layer rebuilt on every change, and a draft layer
 * redrawn at most once per frame during a drag. Rotate, crop and apply do their pixel work on a
 * worker thread from a frozen bitmap. A generation counter lets them drop results that a reopen,
 * release or newer operation has made stale.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Controls.Overlays
{
    /// <summary>
    /// Full-screen photo markup overlay. Operates on a working bitmap of the staged <see cref="DiscussStagedAttachmentItem"/>
    /// until the user explicitly clicks Apply, then raises <see cref="ApplyRequested"/> with the merged result.
    /// </summary>
    public partial class PhotoMarkupOverlayControl : UserControl
    {
        /// <summary>
        /// Upper bound on both the undo and the redo stack; PushBoundedSnapshot drops the oldest
        /// entry once a push exceeds it, so the 16th push discards the first snapshot.
        /// </summary>
        internal const int MaxUndoDepth = 15;

        /// <summary>
        /// Current base image under the annotations; rotate and crop replace it with a new bitmap,
        /// and undo entries keep earlier references rather than copies.
        /// </summary>
        private BitmapSource? _workingBitmap;
        /// <summary>
        /// Item passed to OpenForItem and handed back with the merged result; apply also checks
        /// that it has not changed while the worker ran.
        /// </summary>
        private DiscussStagedAttachmentItem? _targetItem;
        /// <summary>
        /// Undo/redo state: the bitmap is held by reference, while the annotation list holds clones
        /// so later edits to live annotations cannot alter a snapshot.
        /// </summary>
        private sealed record MarkupUndoSnapshot(BitmapSource Bitmap, List<PhotoMarkupAnnotation> Annotations);

        /// <summary>
        /// Starts on the first default swatch so the ring highlight built in BuildColorSwatches has
        /// a match.
        /// </summary>
        private string _activeColorHex = PhotoMarkupColorSwatch.DefaultSwatches[0].Hex;
        private PhotoMarkupTool _activeTool = PhotoMarkupTool.Arrow;
        /// <summary>
        /// 1.6 matches the Tag of the M button, so Medium shows as active on open.
        /// </summary>
        private double _activeStrokeFactor = 1.6;

        private readonly List<PhotoMarkupAnnotation> _annotations = new();
        private readonly LinkedList<MarkupUndoSnapshot> _undoStack = new();
        private readonly LinkedList<MarkupUndoSnapshot> _redoStack = new();

        /// <summary>
        /// Shape, line or pen stroke being dragged; null when no mouse drag is in progress.
        /// </summary>
        private PhotoMarkupAnnotation? _activeDraftAnnotation;
        /// <summary>
        /// Crop rectangle kept after its drag ends, waiting for Confirm crop or Enter. It is drawn
        /// in the draft layer when no other draft is active, and undo, redo, clear, rotate and tool
        /// changes drop it.
        /// </summary>
        private PhotoMarkupAnnotation? _pendingCropSelection;
        private bool _isDrawing;
        /// <summary>
        /// Canvas point of the click that opened the inline text box; the committed text annotation
        /// is placed here.
        /// </summary>
        private Point _pendingTextPoint;
        /// <summary>
        /// Two image layers inside AnnotationCanvas: the committed one shows every finished
        /// annotation, the draft one only the shape in progress or the pending crop, so dragging
        /// never re-renders the whole list.
        /// </summary>
        private Image? _committedOverlayImage;
        private Image? _draftOverlayImage;
        /// <summary>
        /// Frame-coalescing flags: pending means a draft redraw is wanted, and hooked means
        /// OnDraftCompositionRendering is subscribed to CompositionTarget.Rendering.
        /// </summary>
        private bool _draftRedrawPending;
        private bool _renderingHooked;
        /// <summary>
        /// Pairs each swatch hex with its outer ring so a selection change can recolor rings
        /// without walking the visual tree.
        /// </summary>
        private readonly List<(string Hex, Border Ring)> _swatchRings = new();

        /// <summary>
        /// Bumped by every async transform, open and release. An async operation compares its
        /// captured value after awaiting; a mismatch means its result and its busy-state cleanup
        /// now belong to someone else.
        /// </summary>
        private int _transformGeneration;
        /// <summary>
        /// True while rotate, crop or apply is running; it blocks new transforms, Escape, key
        /// shortcuts, cancel and backdrop clicks.
        /// </summary>
        private bool _isBusyTransform;
        /// <summary>
        /// Mirrors the last SetSavingState call so input handlers can refuse work while the UI is
        /// disabled.
        /// </summary>
        private bool _isSavingState;

        /// <summary>
        /// Counts how often each layer is rebuilt; the redraw methods increment it only after their
        /// null-bitmap early return.
        /// </summary>
        internal int CommittedRedrawCountForTests { get; private set; }

        internal int DraftRedrawCountForTests { get; private set; }

        internal int UndoStackCountForTests => _undoStack.Count;

        internal bool IsApplyButtonEnabledForTests => BtnApplyMarkup.IsEnabled;

        internal bool IsSavingStateForTests => _isSavingState;

        internal bool IsToolBarEnabledForTests => PnlMarkupToolBar.IsEnabled;

        internal string ApplyButtonLabelForTests => TxtApplyMarkupLabel.Text;

        /// <summary>
        /// Pushes the current state exactly as an edit would, which also empties the redo stack.
        /// </summary>
        internal void PushUndoSnapshotForTests()
        {
            PushUndoSnapshot();
        }

        /// <summary>
        /// Runs the same apply path as the button but returns the task so callers can await its
        /// completion.
        /// </summary>
        internal Task InvokeApplyMarkupForTestsAsync()
        {
            return ExecuteApplyMarkupAsync();
        }

        /// <summary>
        /// Raised once per successful apply with the merged bitmap and the item the overlay was
        /// opened for (null for a received photo opened with SetPhoto); busy state is already
        /// cleared when it fires.
        /// </summary>
        public event Action<BitmapSource, DiscussStagedAttachmentItem?>? ApplyRequested;

        /// <summary>Set by the host when it opens markup; this overlay has no video trim of its own.</summary>
        internal bool IsTrimMode { get; set; }

        /// <summary>
        /// Opens markup for a staged item, or with a null item for a received photo, whose apply
        /// the host sends as a new document.
        /// </summary>
        public void SetPhoto(BitmapSource loadedBitmap, DiscussStagedAttachmentItem? item) => OpenForItem(item!, loadedBitmap);

        /// <summary>
        /// Raised when the user dismisses the overlay by Cancel, the close button, Escape or a
        /// backdrop click; the control does not hide itself.
        /// </summary>
        public event Action? CancelRequested;

        public PhotoMarkupOverlayControl()
        {
            InitializeComponent();
            // Swatches are built in code from the default palette; the two state calls then show
            // the default tool, Medium stroke, and undo, redo and clear disabled.
            BuildColorSwatches();
            UpdateToolAndStrokeButtons();
            UpdateActionButtonsState();
            // CompositionTarget.Rendering is a static event, so a subscription left in place would
            // keep this control referenced after unload; unloading removes it.
            Unloaded += (_, _) =>
            {
                CancelPendingDraftRedraw();
            };
        }

        /// <summary>
        /// Opens the overlay. The caller MUST supply an already-loaded <see cref="BitmapSource"/>,
        /// which becomes the working bitmap; the overlay never reloads the original file.
        /// </summary>
        public void OpenForItem(DiscussStagedAttachmentItem item, BitmapSource loadedBitmap)
        {
            // A frame redraw queued during the previous session must not draw its draft over the
            // new image.
            CancelPendingDraftRedraw();

            // Invalidates any rotate, crop or apply still running for an earlier item: its
            // continuation sees a new generation, discards its result and leaves the busy flags
            // alone.
            _transformGeneration++;
            _isBusyTransform = false;
            _targetItem = item;

            // Used as is; rotate, crop and apply freeze it before passing it to a worker thread.
            _workingBitmap = loadedBitmap;

            _annotations.Clear();
            _undoStack.Clear();
            _redoStack.Clear();

            _activeDraftAnnotation = null;
            _pendingCropSelection = null;
            _isDrawing = false;

            HideInlineTextBox();
            // Re-enables the UI in case the previous session was closed while busy.
            SetSavingState(false);
            // Binding sizes the stage to the new pixel dimensions and redraws both layers, which
            // are empty at this point.
            BindWorkingBitmap();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Ends the session and drops every bitmap reference, including those in undo and redo
        /// snapshots and in the overlay layers; the control can be reopened afterwards with
        /// OpenForItem.
        /// </summary>
        public void ReleaseWorkingBitmap()
        {
            CancelPendingDraftRedraw();

            _transformGeneration++;
            _isBusyTransform = false;
            _workingBitmap = null;
            _targetItem = null;
            _annotations.Clear();
            _undoStack.Clear();
            _redoStack.Clear();
            _activeDraftAnnotation = null;
            _pendingCropSelection = null;
            _isDrawing = false;
            HideInlineTextBox();
            ImgMarkupSource.Source = null;
            if (_committedOverlayImage is not null)
            {
                _committedOverlayImage.Source = null;
            }

            if (_draftOverlayImage is not null)
            {
                _draftOverlayImage.Source = null;
            }

            SetSavingState(false);
        }

        /// <summary>
        /// Called on every qualifying mouse move. Many moves within one frame collapse into a
        /// single redraw, because the handler is hooked only once and unhooks itself when it runs.
        /// </summary>
        private void ScheduleDraftRedraw()
        {
            _draftRedrawPending = true;
            if (_renderingHooked)
            {
                return;
            }

            _renderingHooked = true;
            CompositionTarget.Rendering += OnDraftCompositionRendering;
        }

        /// <summary>
        /// Can be called repeatedly; the flag prevents removing a handler that was never added.
        /// </summary>
        private void CancelPendingDraftRedraw()
        {
            if (_renderingHooked)
            {
                CompositionTarget.Rendering -= OnDraftCompositionRendering;
                _renderingHooked = false;
            }

            _draftRedrawPending = false;
        }

        private void OnDraftCompositionRendering(object? sender, EventArgs e)
        {
            // The flag is read before CancelPendingDraftRedraw clears it. The handler unhooks on
            // every frame, so an idle overlay does no per-frame work until the next mouse move.
            var hadPending = _draftRedrawPending;
            CancelPendingDraftRedraw();
            if (hadPending)
            {
                RedrawActiveDraftAnnotation();
            }
        }

        public void SetSavingState(bool isSaving)
        {
            SetSavingState(isSaving, null);
        }

        /// <summary>
        /// Apply uses this with the default label, and rotate and crop pass a working label; the
        /// host can call it too while it processes an applied result.
        /// </summary>
        public void SetSavingState(bool isSaving, string? busyLabel)
        {
            _isSavingState = isSaving;

            BtnApplyMarkup.IsEnabled = !isSaving;
            BtnCancelMarkup.IsEnabled = !isSaving;
            BtnMarkupClose.IsEnabled = !isSaving;

            // Disable tool interaction when busy
            PnlMarkupTopActions.IsEnabled = !isSaving;
            PnlMarkupToolBar.IsEnabled = !isSaving;
            PnlMarkupInkBar.IsEnabled = !isSaving;
            AnnotationCanvas.IsEnabled = !isSaving;
            TextInputOverlayCanvas.IsEnabled = !isSaving;

            // Only the three bars fade; the canvas and inline text box are disabled but not
            // dimmed.
            double opacity = isSaving ? 0.55 : 1.0;
            PnlMarkupTopActions.Opacity = opacity;
            PnlMarkupToolBar.Opacity = opacity;
            PnlMarkupInkBar.Opacity = opacity;

            // A blank label falls back to the default saving text.
            TxtApplyMarkupLabel.Text = isSaving
                ? (string.IsNullOrWhiteSpace(busyLabel) ? "Saving..." : busyLabel)
                : "Apply Markup";

            // Re-enabling the top bar does not restore per-button state, so leaving busy mode
            // recomputes which of undo, redo and clear have anything to act on.
            if (!isSaving)
            {
                UpdateActionButtonsState();
            }
        }

        /// <summary>
        /// Always returns true, so Escape is consumed by the overlay: it is ignored while busy,
        /// closes the inline text box if that is open, and otherwise asks the host to cancel.
        /// </summary>
        public bool HandleEscape()
        {
            if (_isSavingState || _isBusyTransform)
            {
                return true;
            }

            if (PnlInlineTextInput.Visibility == Visibility.Visible)
            {
                HideInlineTextBox();
                return true;
            }

            CancelRequested?.Invoke();
            return true;
        }

        /// <summary>
        /// Returns true when the key was consumed. While the inline text box is open it returns
        /// false, so keys reach the text box instead of triggering undo or crop.
        /// </summary>
        public bool HandleKeyDown(KeyEventArgs e)
        {
            if (_isSavingState || _isBusyTransform)
            {
                return true; // Block keyboard shortcuts while busy
            }

            if (PnlInlineTextInput.Visibility == Visibility.Visible)
            {
                return false;
            }

            var mods = Keyboard.Modifiers;
            bool shift = (mods & ModifierKeys.Shift) != 0;

            if ((mods & ModifierKeys.Control) != 0)
            {
                // Shift is tested first so Ctrl+Shift+Z redoes rather than undoes; Ctrl+Shift+Y
                // matches nothing.
                if (e.Key == Key.Z && shift)
                {
                    RedoLast();
                    e.Handled = true;
                    return true;
                }

                if (e.Key == Key.Z && !shift)
                {
                    UndoLast();
                    e.Handled = true;
                    return true;
                }

                if (e.Key == Key.Y && !shift)
                {
                    RedoLast();
                    e.Handled = true;
                    return true;
                }
            }

            // Enter confirms a pending crop only when no modifier is held; the event args are new
            // because the click handler ignores them.
            if (e.Key == Key.Enter && _pendingCropSelection is not null && mods == ModifierKeys.None)
            {
                BtnConfirmCrop_Click(BtnConfirmCrop, new RoutedEventArgs());
                e.Handled = true;
                return true;
            }

            return false;
        }

        // ---------- Swatch / tool UI helpers ----------

        private void BuildColorSwatches()
        {
            // Clearing both collections keeps the rings and their lookup entries in step if the
            // swatches are rebuilt.
            PnlColorSwatches.Children.Clear();
            _swatchRings.Clear();

            foreach (var swatch in PhotoMarkupColorSwatch.DefaultSwatches)
            {
                var ring = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(12),
                    BorderThickness = new Thickness(2),
                    Padding = new Thickness(2),
                    Margin = new Thickness(0, 0, 5, 0),
                    Cursor = Cursors.Hand,
                    ToolTip = swatch.Name
                };

                // Frozen, so the brush is read-only and WPF does not track changes to it.
                var fill = new SolidColorBrush(EVTAREL.Discuss.Themes.ThemePalette.ParseHexColor(swatch.Hex));
                fill.Freeze();

                var inner = new Border
                {
                    CornerRadius = new CornerRadius(9),
                    Background = fill,
                    BorderThickness = new Thickness(1)
                };

                // A resource reference resolves from the theme at runtime and follows theme
                // changes, unlike a brush assigned directly.
                inner.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Border.Strong");
                ring.Child = inner;

                // Per-swatch copy captured by the handler below.
                var captureHex = swatch.Hex;
                ring.MouseLeftButtonUp += (_, args) =>
                {
                    // Handled stops the mouse-up from bubbling further up the visual tree.
                    args.Handled = true;
                    _activeColorHex = captureHex;
                    RefreshSwatchSelection();
                };

                _swatchRings.Add((captureHex, ring));
                PnlColorSwatches.Children.Add(ring);
            }

            RefreshSwatchSelection();
        }

        private void RefreshSwatchSelection()
        {
            foreach (var entry in _swatchRings)
            {
                // Case-insensitive, so a hex written in another letter case still matches its
                // ring.
                var isActive = string.Equals(
                    entry.Hex,
                    _activeColorHex,
                    StringComparison.OrdinalIgnoreCase);

                if (isActive)
                {
                    entry.Ring.SetResourceReference(Border.BorderBrushProperty, "Evtarel.Accent.Blue");
                }
                else
                {
                    entry.Ring.BorderBrush = Brushes.Transparent;
                }
            }
        }

        /// <summary>
        /// Sizes the image grid and both canvases to the bitmap's pixel size, so one canvas unit
        /// equals one bitmap pixel. The Viewbox then scales the whole stage uniformly to fit, and
        /// annotation coordinates need no conversion.
        /// </summary>
        private void BindWorkingBitmap()
        {
            if (_workingBitmap is null)
            {
                return;
            }

            ImgMarkupSource.Source = _workingBitmap;

            MarkupStageGrid.Width = _workingBitmap.PixelWidth;
            MarkupStageGrid.Height = _workingBitmap.PixelHeight;
            AnnotationCanvas.Width = _workingBitmap.PixelWidth;
            AnnotationCanvas.Height = _workingBitmap.PixelHeight;
            TextInputOverlayCanvas.Width = _workingBitmap.PixelWidth;
            TextInputOverlayCanvas.Height = _workingBitmap.PixelHeight;

            TxtMarkupResolution.Text = $"{_workingBitmap.PixelWidth} × {_workingBitmap.PixelHeight}";

            // Layers are resized before the redraw so the overlays cover the new dimensions after
            // a rotate or crop.
            EnsureOverlayImageLayers(_workingBitmap.PixelWidth, _workingBitmap.PixelHeight);
            RedrawCommittedAnnotations();
            RedrawActiveDraftAnnotation();
        }

        private void UpdateToolAndStrokeButtons()
        {
            // If either style is missing from the resources, nothing is restyled, including the
            // Confirm crop visibility.
            if (TryFindResource("MarkupActiveToolBtnStyle") is not Style activeBtnStyle ||
                TryFindResource("MarkupGhostBtnStyle") is not Style ghostBtnStyle)
            {
                return;
            }

            BtnToolArrow.Style = _activeTool == PhotoMarkupTool.Arrow ? activeBtnStyle : ghostBtnStyle;
            BtnToolRect.Style = _activeTool == PhotoMarkupTool.Rectangle ? activeBtnStyle : ghostBtnStyle;
            BtnToolEllipse.Style = _activeTool == PhotoMarkupTool.Ellipse ? activeBtnStyle : ghostBtnStyle;
            BtnToolPen.Style = _activeTool == PhotoMarkupTool.Pen ? activeBtnStyle : ghostBtnStyle;
            BtnToolText.Style = _activeTool == PhotoMarkupTool.Text ? activeBtnStyle : ghostBtnStyle;
            BtnToolStamp.Style = _activeTool == PhotoMarkupTool.Stamp ? activeBtnStyle : ghostBtnStyle;
            BtnToolBlur.Style = _activeTool == PhotoMarkupTool.Blur ? activeBtnStyle : ghostBtnStyle;
            BtnToolCrop.Style = _activeTool == PhotoMarkupTool.Crop ? activeBtnStyle : ghostBtnStyle;

            if (BtnConfirmCrop is not null)
            {
                BtnConfirmCrop.Visibility = _pendingCropSelection is not null ? Visibility.Visible : Visibility.Collapsed;
            }

            // Stroke factors are doubles, so a button counts as active when the factor is within
            // 0.05 of its Tag value rather than exactly equal.
            BtnStrokeSmall.Style = Math.Abs(_activeStrokeFactor - 1.0) < 0.05 ? activeBtnStyle : ghostBtnStyle;
            BtnStrokeMedium.Style = Math.Abs(_activeStrokeFactor - 1.6) < 0.05 ? activeBtnStyle : ghostBtnStyle;
            BtnStrokeLarge.Style = Math.Abs(_activeStrokeFactor - 2.5) < 0.05 ? activeBtnStyle : ghostBtnStyle;
        }

        /// <summary>
        /// Enables only buttons that have something to act on; Clear stays disabled with only a
        /// pending crop, even though its handler can discard one.
        /// </summary>
        private void UpdateActionButtonsState()
        {
            BtnMarkupUndo.IsEnabled = _undoStack.Count > 0;
            BtnMarkupRedo.IsEnabled = _redoStack.Count > 0;
            BtnMarkupClear.IsEnabled = _annotations.Count > 0;

            if (BtnConfirmCrop is not null)
            {
                BtnConfirmCrop.Visibility = _pendingCropSelection is not null ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Bounded list insertion that sheds the oldest entry (front of the stack) when the stack exceeds
        /// the depth limit. Preserves the most recent user actions.
        /// </summary>
        private static void PushBoundedSnapshot(LinkedList<MarkupUndoSnapshot> stack, MarkupUndoSnapshot snapshot)
        {
            // AddLast makes the end of the list the top of the stack, so trimming from the front
            // sheds the oldest action.
            stack.AddLast(snapshot);
            while (stack.Count > MaxUndoDepth)
            {
                stack.RemoveFirst();
            }
        }

        /// <summary>
        /// The caller must check Count first; on an empty list Last is null and the dereference
        /// throws.
        /// </summary>
        private static MarkupUndoSnapshot PopLastSnapshot(LinkedList<MarkupUndoSnapshot> stack)
        {
            var last = stack.Last!.Value;
            stack.RemoveLast();
            return last;
        }

        /// <summary>
        /// Called before every user edit. A new edit clears the redo stack, because redo entries
        /// describe states the edit replaced; undo and redo push through PushBoundedSnapshot
        /// directly so they keep the other stack.
        /// </summary>
        private void PushUndoSnapshot()
        {
            if (_workingBitmap is null)
            {
                return;
            }

            PushBoundedSnapshot(_undoStack, new MarkupUndoSnapshot(
                _workingBitmap,
                _annotations.Select(a => a.Clone()).ToList()));
            _redoStack.Clear();
        }

        /// <summary>
        /// Keeps the committed and draft image layers on the annotation canvas and sizes them to the working
        /// bitmap's <see cref="BitmapSource.PixelWidth"/> × <see cref="BitmapSource.PixelHeight"/>, the space in which
        /// <see cref="PhotoMarkupRenderer.DrawAnnotation"/> draws, so the overlays line up with the image.
        /// </summary>
        private void EnsureOverlayImageLayers(int w, int h)
        {
            // Each layer is created once and re-added if something removed it from the canvas;
            // committed is added before draft so the draft draws on top.
            if (_committedOverlayImage is null)
            {
                // Not hit-testable, so mouse input passes through to the canvas behind.
                _committedOverlayImage = new Image { IsHitTestVisible = false };
                AnnotationCanvas.Children.Add(_committedOverlayImage);
            }
            else if (!AnnotationCanvas.Children.Contains(_committedOverlayImage))
            {
                AnnotationCanvas.Children.Add(_committedOverlayImage);
            }

            if (_draftOverlayImage is null)
            {
                _draftOverlayImage = new Image { IsHitTestVisible = false };
                AnnotationCanvas.Children.Add(_draftOverlayImage);
            }
            else if (!AnnotationCanvas.Children.Contains(_draftOverlayImage))
            {
                AnnotationCanvas.Children.Add(_draftOverlayImage);
            }

            _committedOverlayImage.Width = w;
            _committedOverlayImage.Height = h;
            _draftOverlayImage.Width = w;
            _draftOverlayImage.Height = h;
        }

        private void RedrawCommittedAnnotations()
        {
            if (_workingBitmap is null)
            {
                if (_committedOverlayImage is not null)
                {
                    _committedOverlayImage.Source = null;
                }

                return;
            }

            // Max(1, …) keeps the render size passed to the renderer positive.
            int w = Math.Max(1, _workingBitmap.PixelWidth);
            int h = Math.Max(1, _workingBitmap.PixelHeight);
            EnsureOverlayImageLayers(w, h);
            CommittedRedrawCountForTests++;

            // With no annotations the layer is cleared instead of rendering an empty drawing.
            if (_annotations.Count == 0)
            {
                _committedOverlayImage!.Source = null;
                return;
            }

            // All annotations draw into one DrawingVisual in list order, so later ones paint over
            // earlier ones, and the result becomes a single frozen DrawingImage on the layer.
            var dv = new DrawingVisual();

            using (var dc = dv.RenderOpen())
            {
                foreach (var a in _annotations)
                {
                    PhotoMarkupRenderer.DrawAnnotation(dc, a, w, h);
                }
            }

            var img = new DrawingImage(dv.Drawing);

            if (img.CanFreeze)
            {
                img.Freeze();
            }

            _committedOverlayImage!.Source = img;
        }

        private void RedrawActiveDraftAnnotation()
        {
            // The draft in progress wins over a pending crop; a new crop drag clears the old
            // selection on mouse-down before its draft starts.
            var draft = _activeDraftAnnotation ?? _pendingCropSelection;
            if (_workingBitmap is null || draft is null)
            {
                if (_draftOverlayImage is not null)
                {
                    _draftOverlayImage.Source = null;
                }

                return;
            }

            int w = Math.Max(1, _workingBitmap.PixelWidth);
            int h = Math.Max(1, _workingBitmap.PixelHeight);
            EnsureOverlayImageLayers(w, h);
            DraftRedrawCountForTests++;

            var dv = new DrawingVisual();

            using (var dc = dv.RenderOpen())
            {
                PhotoMarkupRenderer.DrawAnnotation(dc, draft, w, h);
            }

            var img = new DrawingImage(dv.Drawing);
            if (img.CanFreeze)
            {
                img.Freeze();
            }

            _draftOverlayImage!.Source = img;
        }

        /// <summary>
        /// Saves the present state to redo, then restores the newest undo entry. Annotations are
        /// cloned again on the way back so the stored entry stays unchanged if the restored
        /// annotations are edited.
        /// </summary>
        private void UndoLast()
        {
            if (_undoStack.Count == 0 || _workingBitmap is null)
            {
                return;
            }

            PushBoundedSnapshot(_redoStack, new MarkupUndoSnapshot(_workingBitmap, _annotations.Select(a => a.Clone()).ToList()));

            var snap = PopLastSnapshot(_undoStack);
            // A different reference means a rotate or crop lies between the two states. Only then
            // does the stage need resizing through BindWorkingBitmap; otherwise redrawing
            // annotations is enough.
            bool bitmapSwapped = !ReferenceEquals(_workingBitmap, snap.Bitmap);
            _workingBitmap = snap.Bitmap;
            _annotations.Clear();
            _annotations.AddRange(snap.Annotations.Select(a => a.Clone()));
            // A pending crop is tied to the geometry of the bitmap being replaced, so it is
            // dropped.
            _pendingCropSelection = null;

            if (bitmapSwapped)
            {
                BindWorkingBitmap();
            }
            else
            {
                RedrawCommittedAnnotations();
            }

            RedrawActiveDraftAnnotation();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Mirror of UndoLast with the two stacks swapped.
        /// </summary>
        private void RedoLast()
        {
            if (_redoStack.Count == 0 || _workingBitmap is null)
            {
                return;
            }

            PushBoundedSnapshot(_undoStack, new MarkupUndoSnapshot(_workingBitmap, _annotations.Select(a => a.Clone()).ToList()));

            var snap = PopLastSnapshot(_redoStack);
            bool bitmapSwapped = !ReferenceEquals(_workingBitmap, snap.Bitmap);
            _workingBitmap = snap.Bitmap;
            _annotations.Clear();
            _annotations.AddRange(snap.Annotations.Select(a => a.Clone()));
            _pendingCropSelection = null;

            if (bitmapSwapped)
            {
                BindWorkingBitmap();
            }
            else
            {
                RedrawCommittedAnnotations();
            }

            RedrawActiveDraftAnnotation();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Limits points to the canvas, which BindWorkingBitmap sizes to the bitmap. A drag outside
        /// pins to the edge: on a 640-wide image, x = -12 becomes 0 and x = 700 becomes 640.
        /// </summary>
        private Point ClampPointToCanvas(Point p)
        {
            double maxX = Math.Max(1, AnnotationCanvas.Width);
            double maxY = Math.Max(1, AnnotationCanvas.Height);
            return new Point(Math.Clamp(p.X, 0, maxX), Math.Clamp(p.Y, 0, maxY));
        }

        private void BeginInlineTextAt(Point pt)
        {
            _pendingTextPoint = pt;
            TxtInlineCallout.Text = string.Empty;
            PnlInlineTextInput.Visibility = Visibility.Visible;

            // Leaves 220 units right and 56 below the click for the panel. Max(8, …) keeps the
            // upper bound at or above the lower one on tiny images, which Math.Clamp requires: on
            // a 200×200 image, a click at (150, 190) places the panel at (8, 144).
            double px = Math.Clamp(pt.X, 8, Math.Max(8, TextInputOverlayCanvas.Width - 220));
            double py = Math.Clamp(pt.Y, 8, Math.Max(8, TextInputOverlayCanvas.Height - 56));
            Canvas.SetLeft(PnlInlineTextInput, px);
            Canvas.SetTop(PnlInlineTextInput, py);

            // Focus is queued at Input priority so it runs after layout of the panel just made
            // visible; a collapsed element cannot take focus.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TxtInlineCallout.Focus();
            }));
        }

        private void HideInlineTextBox()
        {
            PnlInlineTextInput.Visibility = Visibility.Collapsed;
            TxtInlineCallout.Text = string.Empty;
        }

        /// <summary>
        /// The box is hidden before the empty check, so committing blank or whitespace text just
        /// closes it without an undo entry.
        /// </summary>
        private void CommitInlineText()
        {
            string value = (TxtInlineCallout.Text ?? string.Empty).Trim();
            HideInlineTextBox();

            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            PushUndoSnapshot();

            // Text is anchored at a single point, so Start and End coincide.
            _annotations.Add(new PhotoMarkupAnnotation
            {
                Tool = PhotoMarkupTool.Text,
                ColorHex = _activeColorHex,
                StrokeWidthFactor = _activeStrokeFactor,
                Start = _pendingTextPoint,
                End = _pendingTextPoint,
                Text = value
            });

            RedrawCommittedAnnotations();
            UpdateActionButtonsState();
        }

        /// <summary>
        /// Numbers continue from the highest remaining stamp, not from a count: stamps 1, 2 and 5
        /// give 6, and after undoing down to stamps 1 and 2 the next one is 3.
        /// </summary>
        private int GetNextStampNumber()
        {
            int max = 0;
            foreach (var ann in _annotations)
            {
                if (ann.Tool == PhotoMarkupTool.Stamp && ann.StampNumber > max)
                {
                    max = ann.StampNumber;
                }
            }

            return max + 1;
        }

        private void BtnTool_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string type)
            {
                return;
            }

            // Tag strings match tool enum names, compared case-insensitively; an unknown tag
            // leaves the tool unchanged.
            if (Enum.TryParse<PhotoMarkupTool>(type, ignoreCase: true, out var tool))
            {
                _activeTool = tool;
                // Leaving the crop tool drops any unconfirmed selection and clears it from the
                // draft layer.
                if (tool != PhotoMarkupTool.Crop && _pendingCropSelection is not null)
                {
                    _pendingCropSelection = null;
                    RedrawActiveDraftAnnotation();
                }

                HideInlineTextBox();
                UpdateToolAndStrokeButtons();
            }
        }

        private void BtnStrokeSize_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button button || button.Tag is not string factorStr)
            {
                return;
            }

            // Invariant culture keeps the dot in a Tag such as 1.6 parsing as a decimal point
            // under cultures that use a comma.
            if (double.TryParse(
                    factorStr,
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var value))
            {
                _activeStrokeFactor = value;
                UpdateToolAndStrokeButtons();
            }
        }

        /// <summary>
        /// Rotates on a worker thread. The bitmap is captured and frozen first, since a frozen
        /// bitmap can be read from another thread; after the await, the result is used only if the
        /// generation is unchanged and the working bitmap is still the one that was rotated.
        /// </summary>
        private async void BtnMarkupRotate_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyTransform || _workingBitmap is null)
            {
                return;
            }

            _isBusyTransform = true;
            int opGen = ++_transformGeneration;
            var source = _workingBitmap;
            if (source.CanFreeze && !source.IsFrozen)
            {
                source.Freeze();
            }

            // Pre-rotation dimensions are captured because annotations are mapped from the old
            // width and height; a 400×300 image becomes 300×400.
            double oldW = source.PixelWidth;
            double oldH = source.PixelHeight;

            SetSavingState(true, "Working...");

            try
            {
                HideInlineTextBox();
                var rotated = await System.Threading.Tasks.Task.Run(() =>
                    PhotoMarkupRenderer.RotateBitmap90Clockwise(source));

                if (opGen != _transformGeneration || !ReferenceEquals(_workingBitmap, source))
                {
                    return;
                }

                // The undo snapshot is taken only once the result is accepted, so a discarded
                // rotation leaves no undo entry.
                PushUndoSnapshot();

                _workingBitmap = rotated;
                _pendingCropSelection = null;
                for (int i = 0; i < _annotations.Count; i++)
                {
                    _annotations[i] = _annotations[i].Rotate90Clockwise(oldW, oldH);
                }

                BindWorkingBitmap();
                UpdateActionButtonsState();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("PhotoMarkup", "BtnMarkupRotate_Click", ex);
            }
            finally
            {
                // When the generation has moved on, the newer operation or reopen owns the busy
                // flags, so this one must not clear them.
                if (opGen == _transformGeneration)
                {
                    _isBusyTransform = false;
                    SetSavingState(false);
                }
            }
        }

        internal void ApplyPendingCropSelectionForTests()
        {
            ApplyPendingCropSelection();
        }

        /// <summary>
        /// Turns a selection into an in-bounds rectangle at least 16 pixels in each direction, or
        /// the whole side if smaller. The Max(…) upper bounds keep Math.Clamp from receiving a max
        /// below its min. On a 100×80 bitmap with x0 95.7, y0 -3, w 40.4 and h 10: cx = 84, cy = 0,
        /// cw = 16 (only 16 pixels fit right of 84), ch = 16 (raised to the minimum).
        /// </summary>
        internal static Int32Rect ClampCropRect(int pixelWidth, int pixelHeight, double x0, double y0, double w, double h)
        {
            int bw = Math.Max(1, pixelWidth);
            int bh = Math.Max(1, pixelHeight);
            int minW = Math.Min(16, bw);
            int minH = Math.Min(16, bh);

            int cx = Math.Clamp((int)Math.Floor(x0), 0, Math.Max(0, bw - minW));
            int cy = Math.Clamp((int)Math.Floor(y0), 0, Math.Max(0, bh - minH));

            int cw = Math.Clamp((int)Math.Round(w), minW, Math.Max(minW, bw - cx));
            int ch = Math.Clamp((int)Math.Round(h), minH, Math.Max(minH, bh - cy));

            return new Int32Rect(cx, cy, cw, ch);
        }

        /// <summary>
        /// Crops on a worker thread, using the same freeze, generation and reference checks as
        /// rotate.
        /// </summary>
        private async void BtnConfirmCrop_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusyTransform || _workingBitmap is null || _pendingCropSelection is null)
            {
                return;
            }

            // The drag may run in any direction, so the top-left corner is the minimum of both
            // points and the size is their absolute difference.
            double x0 = Math.Min(_pendingCropSelection.Start.X, _pendingCropSelection.End.X);
            double y0 = Math.Min(_pendingCropSelection.Start.Y, _pendingCropSelection.End.Y);
            double w = Math.Abs(_pendingCropSelection.End.X - _pendingCropSelection.Start.X);
            double h = Math.Abs(_pendingCropSelection.End.Y - _pendingCropSelection.Start.Y);

            int minW = Math.Min(16, Math.Max(1, _workingBitmap.PixelWidth));
            int minH = Math.Min(16, Math.Max(1, _workingBitmap.PixelHeight));
            // Selections below the minimum are ignored without feedback; for a 10-pixel-wide image
            // the minimum width is 10.
            if (w < minW || h < minH)
            {
                return;
            }

            _isBusyTransform = true;
            int opGen = ++_transformGeneration;
            var source = _workingBitmap;
            if (source.CanFreeze && !source.IsFrozen)
            {
                source.Freeze();
            }

            // The rectangle is computed from the frozen source before the await, so later UI
            // changes cannot alter it.
            var cropRect = ClampCropRect(source.PixelWidth, source.PixelHeight, x0, y0, w, h);

            SetSavingState(true, "Working...");

            try
            {
                var cropped = await System.Threading.Tasks.Task.Run(() =>
                    PhotoMarkupRenderer.CropBitmap(source, cropRect));

                if (opGen != _transformGeneration || !ReferenceEquals(_workingBitmap, source))
                {
                    return;
                }

                PushUndoSnapshot();

                _workingBitmap = cropped;

                for (int i = 0; i < _annotations.Count; i++)
                {
                    // Shifting by the crop origin keeps each annotation over the same image
                    // content: a point at (120, 90) with a crop at (100, 50) moves to (20, 40).
                    _annotations[i] = _annotations[i].Translate(-cropRect.X, -cropRect.Y);
                }

                _pendingCropSelection = null;
                // After a crop the tool returns to Arrow, so the next drag does not start another
                // crop.
                _activeTool = PhotoMarkupTool.Arrow;

                BindWorkingBitmap();
                UpdateToolAndStrokeButtons();
                UpdateActionButtonsState();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("PhotoMarkup", "BtnConfirmCrop_Click", ex);
            }
            finally
            {
                if (opGen == _transformGeneration)
                {
                    _isBusyTransform = false;
                    SetSavingState(false);
                }
            }
        }

        /// <summary>
        /// Performs the same crop synchronously on the calling thread, with no busy state or
        /// generation checks; the undo snapshot is pushed before the bitmap is replaced.
        /// </summary>
        private void ApplyPendingCropSelection()
        {
            if (_workingBitmap is null || _pendingCropSelection is null)
            {
                return;
            }

            double x0 = Math.Min(_pendingCropSelection.Start.X, _pendingCropSelection.End.X);
            double y0 = Math.Min(_pendingCropSelection.Start.Y, _pendingCropSelection.End.Y);
            double w = Math.Abs(_pendingCropSelection.End.X - _pendingCropSelection.Start.X);
            double h = Math.Abs(_pendingCropSelection.End.Y - _pendingCropSelection.Start.Y);

            int minW = Math.Min(16, Math.Max(1, _workingBitmap.PixelWidth));
            int minH = Math.Min(16, Math.Max(1, _workingBitmap.PixelHeight));
            if (w < minW || h < minH)
            {
                return;
            }

            PushUndoSnapshot();

            var cropRect = ClampCropRect(_workingBitmap.PixelWidth, _workingBitmap.PixelHeight, x0, y0, w, h);

            _workingBitmap = PhotoMarkupRenderer.CropBitmap(_workingBitmap, cropRect);

            for (int i = 0; i < _annotations.Count; i++)
            {
                _annotations[i] = _annotations[i].Translate(-cropRect.X, -cropRect.Y);
            }

            _pendingCropSelection = null;
            _activeTool = PhotoMarkupTool.Arrow;

            BindWorkingBitmap();
            UpdateToolAndStrokeButtons();
            UpdateActionButtonsState();
        }

        private void BtnMarkupUndo_Click(object sender, RoutedEventArgs e)
        {
            UndoLast();
        }

        private void BtnMarkupRedo_Click(object sender, RoutedEventArgs e)
        {
            RedoLast();
        }

        private void BtnMarkupClear_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when there are neither annotations nor a pending crop.
            if (_annotations.Count == 0 && _pendingCropSelection is null)
            {
                return;
            }

            // Only removing annotations records an undo step; discarding just a pending crop
            // cannot be undone.
            if (_annotations.Count > 0)
            {
                PushUndoSnapshot();
            }

            _annotations.Clear();
            _pendingCropSelection = null;
            HideInlineTextBox();
            RedrawCommittedAnnotations();
            RedrawActiveDraftAnnotation();
            UpdateActionButtonsState();
        }

        private void BtnCancelMarkup_Click(object sender, RoutedEventArgs e)
        {
            if (_isSavingState || _isBusyTransform)
            {
                return; // Block cancel while an async apply transform is running
            }

            // Ends any drag that still holds mouse capture before the host is told to cancel.
            if (AnnotationCanvas.IsMouseCaptured)
            {
                AnnotationCanvas.ReleaseMouseCapture();
            }

            _isDrawing = false;
            _activeDraftAnnotation = null;
            HideInlineTextBox();
            CancelRequested?.Invoke();
        }

        /// <summary>
        /// Handler is async void, so the try/catch keeps an exception from escaping to the
        /// dispatcher.
        /// </summary>
        private async void BtnApplyMarkup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await ExecuteApplyMarkupAsync();
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("PhotoMarkup", "BtnApplyMarkup_Click", ex);
            }
        }

        /// <summary>
        /// Merges pixelation and annotations into a new bitmap and raises ApplyRequested. Blur
        /// regions are pixelated on a worker thread from a frozen base and cloned annotations; the
        /// rest is composited on the UI thread only if generation, bitmap and target are unchanged.
        /// </summary>
        private async Task ExecuteApplyMarkupAsync()
        {
            if (_isBusyTransform)
            {
                return;
            }

            // Text typed but not yet committed is added first so it appears in the result; this
            // pushes an undo entry.
            if (PnlInlineTextInput.Visibility == Visibility.Visible)
            {
                CommitInlineText();
            }

            // With no open session there is nothing to apply; the busy flag is not yet set, so
            // returning leaves the state unchanged.
            if (_workingBitmap is null)
            {
                return;
            }

            _isBusyTransform = true;
            int opGen = ++_transformGeneration;
            var baseBitmap = _workingBitmap;
            if (baseBitmap.CanFreeze && !baseBitmap.IsFrozen)
            {
                baseBitmap.Freeze();
            }

            // Captured for the staleness check after the await and for the event argument.
            var itemRef = _targetItem;

            // Snapshot clones so the worker thread renders from immutable data while the UI thread remains
            // the sole mutator of `_annotations` and the active draft.
            var snapshot = _annotations.Select(a => a.Clone()).ToList();

            // Set just before the event fires; the finally block then skips its cleanup, because
            // state was already reset and the handler may have reopened or released the overlay.
            bool handedOffToApply = false;

            // No label, so the apply button shows the default saving text.
            SetSavingState(true);

            try
            {
                var pixelated = await System.Threading.Tasks.Task.Run(
                    () => PhotoMarkupRenderer.ApplyPixelateRedactions(baseBitmap, snapshot));

                // A reopen, release, newer transform or replaced bitmap during the worker run
                // makes the result stale; it is dropped and nothing is raised.
                if (opGen != _transformGeneration ||
                    !ReferenceEquals(_workingBitmap, baseBitmap) ||
                    !ReferenceEquals(_targetItem, itemRef))
                {
                    return;
                }

                // Compositing runs on the UI thread from the pixelated bitmap and the same
                // annotation clones used for pixelation.
                var merged = PhotoMarkupRenderer.CompositeAnnotationsOntoBase(pixelated, snapshot);

                // Release the busy state before handing off so a cancel or reopen triggered by
                // the apply handler is not blocked on this control instance.
                _isBusyTransform = false;
                SetSavingState(false);
                handedOffToApply = true;

                // itemRef is the item the session was opened for (null for a received photo), and
                // the check above confirmed it is still the same one.
                ApplyRequested?.Invoke(merged, itemRef);
            }
            catch (Exception ex)
            {
                DiscussDiagnosticLogger.TraceSwallowed("PhotoMarkup", "BtnApplyMarkup_Click", ex);
            }
            finally
            {
                if (!handedOffToApply && opGen == _transformGeneration)
                {
                    _isBusyTransform = false;
                    SetSavingState(false);
                }
            }
        }

        /// <summary>
        /// Text and stamp act on a single click without capturing the mouse; every other tool
        /// starts a draft that follows the mouse until release.
        /// </summary>
        private void AnnotationCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (_workingBitmap is null)
            {
                return;
            }

            var pt = ClampPointToCanvas(e.GetPosition(AnnotationCanvas));

            if (_activeTool == PhotoMarkupTool.Text)
            {
                BeginInlineTextAt(pt);
                e.Handled = true;
                return;
            }

            // A stamp is committed at once with the next number and pushes its own undo entry.
            if (_activeTool == PhotoMarkupTool.Stamp)
            {
                HideInlineTextBox();
                PushUndoSnapshot();

                _annotations.Add(new PhotoMarkupAnnotation
                {
                    Tool = PhotoMarkupTool.Stamp,
                    ColorHex = _activeColorHex,
                    StrokeWidthFactor = _activeStrokeFactor,
                    Start = pt,
                    End = pt,
                    StampNumber = GetNextStampNumber()
                });

                RedrawCommittedAnnotations();
                UpdateActionButtonsState();
                e.Handled = true;
                return;
            }

            // Pressing elsewhere with another tool commits the open text box before the new drag
            // starts.
            if (PnlInlineTextInput.Visibility == Visibility.Visible)
            {
                CommitInlineText();
            }

            // A new crop drag replaces the previous selection, so the draft layer shows only the
            // new one.
            if (_activeTool == PhotoMarkupTool.Crop)
            {
                _pendingCropSelection = null;
            }

            _isDrawing = true;
            // Capture keeps move and release events coming when the pointer leaves the canvas; the
            // points are clamped to its bounds.
            AnnotationCanvas.CaptureMouse();

            // Pen strokes record points starting at the press point; other tools use only Start
            // and End.
            _activeDraftAnnotation = new PhotoMarkupAnnotation
            {
                Tool = _activeTool,
                ColorHex = _activeColorHex,
                StrokeWidthFactor = _activeStrokeFactor,
                Start = pt,
                End = pt,
                Points = _activeTool == PhotoMarkupTool.Pen
                    ? new List<Point> { pt }
                    : new List<Point>()
            };

            RedrawActiveDraftAnnotation();
            e.Handled = true;
        }

        /// <summary>
        /// Same as the mouse-down path for non-text tools, except that the point is used unclamped
        /// and no capture is taken.
        /// </summary>
        internal void BeginDraftPointForTests(PhotoMarkupTool tool, Point pt)
        {
            _activeTool = tool;

            if (tool == PhotoMarkupTool.Stamp)
            {
                PushUndoSnapshot();

                _annotations.Add(new PhotoMarkupAnnotation
                {
                    Tool = PhotoMarkupTool.Stamp,
                    ColorHex = _activeColorHex,
                    StrokeWidthFactor = _activeStrokeFactor,
                    Start = pt,
                    End = pt,
                    StampNumber = GetNextStampNumber()
                });

                RedrawCommittedAnnotations();
                UpdateActionButtonsState();
                return;
            }

            _isDrawing = true;
            _activeDraftAnnotation = new PhotoMarkupAnnotation
            {
                Tool = tool,
                ColorHex = _activeColorHex,
                StrokeWidthFactor = _activeStrokeFactor,
                Start = pt,
                End = pt,
                Points = tool == PhotoMarkupTool.Pen ? new List<Point> { pt } : new List<Point>()
            };

            RedrawActiveDraftAnnotation();
        }

        /// <summary>
        /// Same filtering as AnnotationCanvas_MouseMove, but it redraws at once instead of waiting
        /// for the next frame.
        /// </summary>
        internal void MoveDraftPointForTests(Point pt)
        {
            if (!_isDrawing || _activeDraftAnnotation is null)
            {
                return;
            }

            var clamped = ClampPointToCanvas(pt);

            if (_activeDraftAnnotation.Tool == PhotoMarkupTool.Pen)
            {
                if (_activeDraftAnnotation.Points.Count > 0)
                {
                    var last = _activeDraftAnnotation.Points[^1];
                    if ((clamped - last).Length < 2.0)
                    {
                        return;
                    }
                }

                _activeDraftAnnotation.Points.Add(clamped);
            }
            else
            {
                if ((clamped - _activeDraftAnnotation.End).Length < 1.0)
                {
                    return;
                }

                _activeDraftAnnotation.End = clamped;
            }

            RedrawActiveDraftAnnotation();
        }

        /// <summary>
        /// Ends the draft as a mouse release does, without releasing capture.
        /// </summary>
        internal void CommitDraftPointForTests(Point pt)
        {
            if (!_isDrawing || _activeDraftAnnotation is null)
            {
                return;
            }

            _isDrawing = false;
            var endPoint = ClampPointToCanvas(pt);
            FinalizeDraftAnnotation(_activeDraftAnnotation, endPoint);
        }

        /// <summary>
        /// Decides what a finished drag becomes. A crop drag becomes a pending selection if large
        /// enough, a pen stroke is always committed, and other shapes commit only when at least 4
        /// units long, so a plain click adds nothing. Only committed shapes push an undo entry.
        /// </summary>
        private void FinalizeDraftAnnotation(PhotoMarkupAnnotation draft, Point endPoint)
        {
            bool committed = false;

            if (draft.Tool == PhotoMarkupTool.Crop)
            {
                draft.End = endPoint;
                double cw = Math.Abs(draft.End.X - draft.Start.X);
                double ch = Math.Abs(draft.End.Y - draft.Start.Y);
                // With no bitmap the minimum falls back to 16; for a 12-pixel-tall image it is 12.
                int minW = Math.Min(16, Math.Max(1, _workingBitmap?.PixelWidth ?? 16));
                int minH = Math.Min(16, Math.Max(1, _workingBitmap?.PixelHeight ?? 16));
                _pendingCropSelection = (cw >= minW && ch >= minH) ? draft : null;
            }
            else if (draft.Tool == PhotoMarkupTool.Pen)
            {
                draft.Points.Add(endPoint);
                if (draft.Points.Count >= 1)
                {
                    PushUndoSnapshot();
                    _annotations.Add(draft);
                    committed = true;
                }
            }
            else
            {
                draft.End = endPoint;
                // Start (10, 10) with End (12, 13) spans about 3.6 units and is discarded; End
                // (13, 14) spans exactly 5 and is committed.
                if ((draft.End - draft.Start).Length >= 4.0)
                {
                    PushUndoSnapshot();
                    _annotations.Add(draft);
                    committed = true;
                }
            }

            // A frame redraw still queued from the last mouse move would redraw the finished
            // draft, so it is cancelled before the draft reference is cleared.
            CancelPendingDraftRedraw();
            _activeDraftAnnotation = null;

            if (committed)
            {
                RedrawCommittedAnnotations();
            }

            // Clears the draft layer, or shows the pending crop selection if one was kept.
            RedrawActiveDraftAnnotation();
            UpdateActionButtonsState();
        }

        private void AnnotationCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isDrawing || _activeDraftAnnotation is null)
            {
                return;
            }

            var pt = ClampPointToCanvas(e.GetPosition(AnnotationCanvas));

            if (_activeDraftAnnotation.Tool == PhotoMarkupTool.Pen)
            {
                // Pen points closer than 2 units to the last one are skipped so strokes do not
                // fill with redundant points; other tools skip moves under 1 unit.
                if (_activeDraftAnnotation.Points.Count > 0)
                {
                    var last = _activeDraftAnnotation.Points[^1];
                    if ((pt - last).Length < 2.0)
                    {
                        return;
                    }
                }

                _activeDraftAnnotation.Points.Add(pt);
            }
            else
            {
                if ((pt - _activeDraftAnnotation.End).Length < 1.0)
                {
                    return;
                }

                _activeDraftAnnotation.End = pt;
            }

            // Redrawing is deferred to the next rendered frame rather than done for each mouse
            // event.
            ScheduleDraftRedraw();
        }

        private void AnnotationCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawing || _activeDraftAnnotation is null)
            {
                return;
            }

            // The flag is cleared before ReleaseMouseCapture, which raises LostMouseCapture; that
            // handler then returns early instead of finalizing the same draft a second time.
            _isDrawing = false;
            AnnotationCanvas.ReleaseMouseCapture();

            var endPoint = ClampPointToCanvas(e.GetPosition(AnnotationCanvas));
            FinalizeDraftAnnotation(_activeDraftAnnotation, endPoint);

            e.Handled = true;
        }

        private void AnnotationCanvas_LostMouseCapture(object sender, MouseEventArgs e)
        {
            // Prevent canvas state locking if capture is released prematurely (e.g. focus shift)
            if (!_isDrawing)
            {
                return;
            }

            // Finalizes with the draft's own End, because no release position is available here.
            _isDrawing = false;
            var draft = _activeDraftAnnotation;
            if (draft is not null)
            {
                FinalizeDraftAnnotation(draft, draft.End);
            }
        }

        /// <summary>
        /// Marking Enter and Escape handled stops the bubbling key event from reaching ancestors,
        /// so these keys act only on the text box.
        /// </summary>
        private void TxtInlineCallout_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                CommitInlineText();
            }
            else if (e.Key == Key.Escape)
            {
                e.Handled = true;
                HideInlineTextBox();
            }
        }

        private void BtnCommitInlineText_Click(object sender, RoutedEventArgs e)
        {
            CommitInlineText();
        }

        /// <summary>
        /// A click on the dark backdrop first closes an open text box and cancels only on a later
        /// click; while busy, clicks are swallowed.
        /// </summary>
        private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_isSavingState || _isBusyTransform)
            {
                e.Handled = true;
                return; // Prevent close if active transform request is in flight
            }

            if (PnlInlineTextInput.Visibility == Visibility.Visible)
            {
                HideInlineTextBox();
                e.Handled = true;
            }
            else
            {
                CancelRequested?.Invoke();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Marks clicks inside the card handled so they do not bubble to the backdrop border and
        /// close the overlay.
        /// </summary>
        private void Card_MouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }
    }
}
