/*
 * Runs the message composer: it switches between a docked bar and a full-screen editor, opens the
 * AI writing-assistant popup, inserts links through a small popover, and starts, sends or discards
 * voice recordings by tap or press-and-hold. Window-level flags carry state between the handlers.
 * `_isComposerFullScreen` drives layout and button rules. `_isStartingVoiceRecording` and the
 * pending-cancel and pending-send flags hold gestures made while the recorder is still starting.
 * The hold flags and press origin link mouse-down, mouse-move, mouse-up and lost-capture on
 * `GridComposerHost`. Most paths close competing popups first, so only one composer overlay is
 * open at a time.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Interop;
using EVTAREL.Discuss.Controls;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;
using MediaBrushes = System.Windows.Media.Brushes;

namespace EVTAREL.Discuss;

public partial class MainWindow
{
    /// <summary>
    /// Moves the composer bar between the docked layout (row 6, z-index 25, transparent background,
    /// height capped at 126) and the full-screen layout (rows 2 to 6, z-index 75, chat-canvas
    /// background, height uncapped). It swaps the backdrop, header, fonts, icon and tooltip to
    /// match, then refocuses the editor.
    /// </summary>
    private void SetComposerFullScreen(bool expanded)
    {
        // If any core composer element is not available, the call does nothing at all, including
        // leaving `_isComposerFullScreen` unchanged.
        if (PnlComposerBar == null || TxtComposer == null || BdrComposerInput == null)
        {
            return;
        }

        // Asking for the current mode is a no-op apart from refreshing the expand button, so
        // repeated calls do not re-run the layout or steal focus.
        if (_isComposerFullScreen == expanded)
        {
            UpdateComposerExpandButtonVisibility();
            return;
        }

        _isComposerFullScreen = expanded;
        // Formatting and emoji popups are anchored to the old layout, so they are closed before it
        // moves.
        HideComposerFormattingPopups();
        if (FindName("PopupComposerEmoji") is System.Windows.Controls.Primitives.Popup emojiPopup && emojiPopup.IsOpen)
        {
            emojiPopup.IsOpen = false;
        }

        if (expanded)
        {
            // Sit full-screen composer under the nav header (top drawer no longer "floats" over the compose area).
            if (ComposerBackdropLayer != null)
            {
                // The composer backdrop is turned off and collapsed, and the top bars stop
                // floating, so the full-screen editor sits under the nav header instead of behind
                // floating glass.
                ComposerBackdropLayer.IsBackdropActive = false;
                ComposerBackdropLayer.Visibility = Visibility.Collapsed;
            }

            SyncAllTopFloatingBackdrops(active: false);
            // Row 2 with a span of 5 covers rows 2 through 6, so the editor fills everything below
            // the header, including the docked row; z-index 75 keeps it above the docked z-index
            // of 25.
            Grid.SetRow(PnlComposerBar, 2);
            Grid.SetRowSpan(PnlComposerBar, 5);
            Panel.SetZIndex(PnlComposerBar, 75);
            PnlComposerBar.SetResourceReference(Border.BackgroundProperty, "Evtarel.Surface.ChatCanvas");
            PnlComposerBar.Padding = new Thickness(7, 7, 7, 7);

            if (BdrComposerDockSurface != null)
            {
                BdrComposerDockSurface.SetResourceReference(Border.BackgroundProperty, "Evtarel.Glass.SurfaceBrush");
                BdrComposerDockSurface.CornerRadius = new CornerRadius(16);
                BdrComposerDockSurface.Padding = new Thickness(14, 12, 14, 12);
            }
            if (BdrComposerDockShadow != null)
            {
                BdrComposerDockShadow.CornerRadius = new CornerRadius(16);
            }
            if (BdrComposerDockInnerHighlight != null)
            {
                BdrComposerDockInnerHighlight.CornerRadius = new CornerRadius(15);
            }

            if (PnlFullScreenComposerHeader != null)
            {
                PnlFullScreenComposerHeader.Visibility = Visibility.Visible;
            }

            if (TxtFsComposerTitle != null)
            {
                // The header shows the selected dialog's title, or "Write a message" when there is
                // no dialog or the title is blank.
                var peerLbl = _session.SelectedDialog?.DisplayTitle ?? string.Empty;
                TxtFsComposerTitle.Text = string.IsNullOrWhiteSpace(peerLbl) ? "Write a message" : peerLbl;
            }

            BdrComposerInput.CornerRadius = new CornerRadius(14);
            BdrComposerInput.Padding = new Thickness(16, 12, 10, 10);
            TxtComposer.MaxHeight = double.PositiveInfinity;
            TxtComposer.VerticalAlignment = VerticalAlignment.Stretch;
            TxtComposer.FontSize = 15.5;
            if (TxtComposerPlaceholder != null)
            {
                TxtComposerPlaceholder.VerticalAlignment = VerticalAlignment.Top;
                TxtComposerPlaceholder.Margin = new Thickness(0, 2, 0, 0);
                TxtComposerPlaceholder.FontSize = 15.5;
            }

            if (PathComposerExpandIcon != null && TryFindResource("GeoCollapseFull") is Geometry gCollapseFs)
            {
                PathComposerExpandIcon.Data = gCollapseFs;
            }

            if (BtnComposerExpandFull != null)
            {
                BtnComposerExpandFull.ToolTip = "Exit full-screen composer (Esc)";
                BtnComposerExpandFull.Visibility = Visibility.Visible;
            }

            // The message-stream inset and the full-screen format buttons are refreshed from the
            // current selection, so the toolbar is correct right after expanding.
            UpdateMessageStreamComposerInset();
            UpdateFullScreenFormatButtonsState(TxtComposer.GetSelectionStyleState());
            // Focus is queued at Input priority rather than set directly, so it runs after the
            // higher-priority layout and render work caused by the changes above.
            _ = Dispatcher.InvokeAsync(() => TxtComposer.Focus(), DispatcherPriority.Input);
        }
        else
        {
            // Docked layout puts the bar back in row 6 alone with z-index 25.
            Grid.SetRow(PnlComposerBar, 6);
            Grid.SetRowSpan(PnlComposerBar, 1);
            Panel.SetZIndex(PnlComposerBar, 25);
            PnlComposerBar.Background = MediaBrushes.Transparent;
            PnlComposerBar.Padding = new Thickness(7, 4, 7, 7);

            if (BdrComposerDockSurface != null)
            {
                BdrComposerDockSurface.SetResourceReference(Border.BackgroundProperty, "Evtarel.Glass.ComposerBrush");
                BdrComposerDockSurface.CornerRadius = new CornerRadius(16);
                BdrComposerDockSurface.Padding = new Thickness(6, 6, 6, 6);
            }
            if (BdrComposerDockShadow != null)
            {
                BdrComposerDockShadow.CornerRadius = new CornerRadius(16);
            }
            if (BdrComposerDockInnerHighlight != null)
            {
                BdrComposerDockInnerHighlight.CornerRadius = new CornerRadius(15);
            }

            // The backdrop is turned back on and its bounds re-synced before the top bars float
            // again, so the glass matches the docked bar's new size.
            if (ComposerBackdropLayer != null)
            {
                ComposerBackdropLayer.Visibility = Visibility.Visible;
                ComposerBackdropLayer.IsBackdropActive = true;
                ComposerBackdropLayer.SyncBounds();
            }
            SyncAllTopFloatingBackdrops(active: true);
            UpdateMessageStreamTopOverlayInset();

            if (PnlFullScreenComposerHeader != null)
            {
                PnlFullScreenComposerHeader.Visibility = Visibility.Collapsed;
            }

            BdrComposerInput.CornerRadius = new CornerRadius(10);
            BdrComposerInput.Padding = new Thickness(12, 6, 8, 6);
            TxtComposer.MaxHeight = 126;
            TxtComposer.VerticalAlignment = VerticalAlignment.Center;
            TxtComposer.FontSize = 14;
            if (TxtComposerPlaceholder != null)
            {
                TxtComposerPlaceholder.VerticalAlignment = VerticalAlignment.Center;
                TxtComposerPlaceholder.Margin = new Thickness(0);
                TxtComposerPlaceholder.FontSize = 14;
            }

            if (PathComposerExpandIcon != null && TryFindResource("GeoExpandFull") is Geometry gExpand)
            {
                PathComposerExpandIcon.Data = gExpand;
            }

            if (BtnComposerExpandFull != null)
            {
                BtnComposerExpandFull.ToolTip = "Expand full-screen composer";
            }

            UpdateMessageStreamComposerInset();
            // Unlike the expanded branch, docked mode re-derives expand-button visibility from the
            // draft, because an empty or single-line draft hides the button.
            UpdateComposerExpandButtonVisibility();
            _ = Dispatcher.InvokeAsync(() => TxtComposer.Focus(), DispatcherPriority.Input);
        }

        // Both branches end here, because whether the AI button is shown depends on full-screen
        // mode.
        UpdateComposerAiButtonVisibility();
    }

    /// <summary>
    /// Mirrors the selection's style state onto the full-screen toolbar. Link counts as active when
    /// the selection has a non-empty link URL. Undo and redo are enabled from the editor's history,
    /// so this method must be re-run after edits, not only after selection changes.
    /// </summary>
    private void UpdateFullScreenFormatButtonsState(EVTAREL.Discuss.Controls.ComposerSelectionStyleState st)
    {
        SetFormatButtonActive(BtnFsFmtBold, st.IsBold);
        SetFormatButtonActive(BtnFsFmtItalic, st.IsItalic);
        SetFormatButtonActive(BtnFsFmtUnderline, st.IsUnderline);
        SetFormatButtonActive(BtnFsFmtStrike, st.IsStrikethrough);
        SetFormatButtonActive(BtnFsFmtCode, st.IsCode);
        SetFormatButtonActive(BtnFsFmtQuote, st.IsQuote);
        SetFormatButtonActive(BtnFsFmtSpoiler, st.IsSpoiler);
        SetFormatButtonActive(BtnFsFmtLink, !string.IsNullOrEmpty(st.LinkUrl));
        SetFormatButtonActive(BtnFsFmtNumberedList, st.IsNumberedList);
        SetFormatButtonActive(BtnFsFmtBulletList, st.IsBulletList);
        if (BtnFsUndo != null && TxtComposer != null)
        {
            BtnFsUndo.IsEnabled = TxtComposer.CanUndo;
        }

        if (BtnFsRedo != null && TxtComposer != null)
        {
            BtnFsRedo.IsEnabled = TxtComposer.CanRedo;
        }
    }

    /// <summary>
    /// The expand button is always shown in full-screen mode (there it collapses the editor) and
    /// hidden for an empty draft. Otherwise it is shown once the draft holds a newline or the
    /// editor is at least 42 units tall. For example, "hi" in a 30-unit editor hides it, and
    /// "hi\nthere" shows it. The same result sets the AI button's alignment.
    /// </summary>
    private void UpdateComposerExpandButtonVisibility()
    {
        if (BtnComposerExpandFull == null || TxtComposer == null)
        {
            return;
        }

        if (_isComposerFullScreen)
        {
            BtnComposerExpandFull.Visibility = Visibility.Visible;
            UpdateComposerAiButtonAlignment(knownMultiLineOrFull: true);
            return;
        }

        if (TxtComposer.IsComposerEmpty)
        {
            BtnComposerExpandFull.Visibility = Visibility.Collapsed;
            UpdateComposerAiButtonAlignment(knownMultiLineOrFull: false);
            return;
        }

        var text = TxtComposer.PlainText ?? string.Empty;
        var hasNewline = text.Contains('\n', StringComparison.Ordinal);
        // The 42-unit height covers long text that wraps onto a second line without a newline.
        var tallEnough = TxtComposer.ActualHeight >= 42d;
        BtnComposerExpandFull.Visibility =
            hasNewline || tallEnough ? Visibility.Visible : Visibility.Collapsed;
        UpdateComposerAiButtonAlignment(knownMultiLineOrFull: hasNewline || tallEnough);
    }

    /// <summary>
    /// Pins the AI button to the top (with a 1-unit top margin) for multi-line or full-screen
    /// drafts, and centers it otherwise. When the caller passes no flag, it recomputes the same
    /// rule that the expand-button method uses.
    /// </summary>
    private void UpdateComposerAiButtonAlignment(bool? knownMultiLineOrFull = null)
    {
        if (BtnComposerAiAssist == null || TxtComposer == null)
        {
            return;
        }

        var multiLine = knownMultiLineOrFull ?? (_isComposerFullScreen
            || (!TxtComposer.IsComposerEmpty && ((TxtComposer.PlainText ?? string.Empty).Contains('\n', StringComparison.Ordinal)
                || TxtComposer.ActualHeight >= 42d)));

        BtnComposerAiAssist.VerticalAlignment = multiLine ? VerticalAlignment.Top : VerticalAlignment.Center;
        BtnComposerAiAssist.Margin = multiLine
            ? new Thickness(0, 1, 2, 0)
            : new Thickness(0, 0, 2, 0);
    }

    /// <summary>
    /// The AI button needs a selected dialog plus something to work on: draft text, a reply target,
    /// or full-screen mode. The tooltip switches to quick replies only when the draft is empty and
    /// a reply target exists.
    /// </summary>
    private void UpdateComposerAiButtonVisibility()
    {
        if (BtnComposerAiAssist == null || TxtComposer == null)
        {
            return;
        }

        var visible = _session.SelectedDialog != null
            && (!TxtComposer.IsComposerEmpty || _replyToMessage != null || _isComposerFullScreen);
        BtnComposerAiAssist.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        BtnComposerAiAssist.ToolTip = TxtComposer.IsComposerEmpty && _replyToMessage != null
            ? "AI Quick Replies for quoted message (Ctrl+Shift+A)"
            : "AI Writing Assistant (Ctrl+Shift+A)";

        UpdateComposerAiButtonAlignment();

        // The full-screen AI button leaves full-screen mode out of its condition, so it is
        // disabled until there is a draft or a reply target, while the docked button may show in
        // full-screen with nothing to send.
        if (BtnFsAiAssist != null)
        {
            BtnFsAiAssist.IsEnabled = _session.SelectedDialog != null
                && (!TxtComposer.IsComposerEmpty || _replyToMessage != null);
        }
    }

    /// <summary>
    /// Builds the reply context for the AI assistant. Falls back to
    /// <see cref="EVTAREL.Discuss.Models.DiscussMessageItem.ReplyPreviewSnippet"/> when the message has no content.
    /// Returns: (textForModel, senderUsed, snippetUsed).
    /// </summary>
    internal static (string? RemoteMessageText, string? ReplyingToSender, string? ReplySnippet) BuildAiReplyContext(EVTAREL.Discuss.Models.DiscussMessageItem? msg)
    {
        // With no reply target, all three parts are null, and the assistant runs on the draft
        // alone.
        if (msg == null)
        {
            return (null, null, null);
        }

        // The sender is trimmed, and a blank sender becomes null so it is not used as a prefix.
        var sender = string.IsNullOrWhiteSpace(msg.Sender) ? null : msg.Sender.Trim();
        var snippet = DiscussMessageItem.BuildReplyPreviewSnippet(msg);

        // The trimmed effective content is preferred, and the preview snippet is the fallback when
        // the content is blank.
        var fullResolved = !string.IsNullOrWhiteSpace(msg.EffectiveContent)
            ? msg.EffectiveContent.Trim()
            : snippet;

        // When neither the content nor the snippet has text, no model text is returned, but the
        // sender and snippet still go back to the caller.
        if (string.IsNullOrWhiteSpace(fullResolved))
        {
            return (null, sender, snippet);
        }

        // The model text is "sender: content". For example, sender " X " with content "hi" becomes
        // "X: hi". Anything longer than 1200 characters is cut to its first 1200 and then trimmed,
        // so the result may be slightly shorter than 1200.
        var composite = string.IsNullOrWhiteSpace(sender) ? fullResolved : sender + ": " + fullResolved;
        if (composite.Length > 1200)
        {
            composite = composite.Substring(0, 1200).Trim();
        }

        return (composite, sender, snippet);
    }

    /// <summary>
    /// Composer header button: opens AI Writing Assistant.
    /// </summary>
    private void BtnComposerAiAssist_Click(object sender, RoutedEventArgs e)
    {
        // Selection mode is requested only when the editor already has a non-empty selection at
        // click time.
        var selWanted = TxtComposer != null && TxtComposer.HasNonEmptySelection;
        OpenComposerAiAssist(preferSelection: selWanted);
    }

    /// <summary>
    /// When <paramref name="preferSelection"/> is true and the composer has a non-empty selection,
    /// only the selected text is sent; otherwise the whole draft.
    /// </summary>
    private void OpenComposerAiAssist(bool preferSelection = false)
    {
        // The assistant needs the popup, the editor and a selected dialog, because the request is
        // tied to that dialog's thread.
        if (PopupComposerAiAssist == null || TxtComposer == null || _session.SelectedDialog == null)
        {
            return;
        }

        // No AI assist while a voice recording is in progress.
        if (_voiceRecorderService.State != EVTAREL.Discuss.Services.VoiceRecordingState.Idle)
        {
            return;
        }

        // A second open request while the popup is open acts as a toggle: it closes the popup and
        // returns focus to the editor.
        if (PopupComposerAiAssist.IsOpen)
        {
            CloseComposerAiAssist(restoreFocus: true);
            return;
        }

        // Clearing `_forceFormatBarVisible` and closing the format, link, autocomplete and emoji
        // popups leaves the assistant as the only composer overlay.
        _forceFormatBarVisible = false;
        if (PopupComposerFormatBar != null && PopupComposerFormatBar.IsOpen)
        {
            PopupComposerFormatBar.IsOpen = false;
        }

        if (PopupComposerLink != null && PopupComposerLink.IsOpen)
        {
            PopupComposerLink.IsOpen = false;
        }

        if (PopupComposerAutocomplete != null && PopupComposerAutocomplete.IsOpen)
        {
            PopupComposerAutocomplete.IsOpen = false;
        }

        if (FindName("PopupComposerEmoji") is System.Windows.Controls.Primitives.Popup emojiPopup && emojiPopup.IsOpen)
        {
            emojiPopup.IsOpen = false;
        }

        // Full draft first unless keyboard selection is truly active — avoid replacing the whole
        // box with a one-character selection when legacy state left SelectionLength > 0.
        var selOk = preferSelection && TxtComposer.HasNonEmptySelection;
        // The selected text is sent as markdown, and the whole draft is sent otherwise. `selOk` is
        // passed on so the assistant knows whether a result replaces just the selection.
        var draftPayload = selOk
            ? TxtComposer.GetSelectedMarkdownText()
            : (TxtComposer.Text ?? string.Empty);

        var (remoteCtx, replySender, replySnippet) = BuildAiReplyContext(_replyToMessage);

        // At least one of the draft or the reply context must have text. Otherwise a non-error
        // toast is shown and focus goes back to the editor.
        if (string.IsNullOrWhiteSpace(draftPayload) && string.IsNullOrWhiteSpace(remoteCtx))
        {
            ShowChatToast("Write a draft or select a message to reply first", isError: false);
            TxtComposer.Focus();
            return;
        }

        // In full-screen mode the popup hangs 6 units below the header. When docked it opens 8
        // units above the input border, because the docked bar sits at the bottom of the window.
        if (_isComposerFullScreen && PnlFullScreenComposerHeader != null)
        {
            PopupComposerAiAssist.PlacementTarget = PnlFullScreenComposerHeader;
            PopupComposerAiAssist.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            PopupComposerAiAssist.VerticalOffset = 6;
            PopupComposerAiAssist.HorizontalOffset = 0;
        }
        else
        {
            PopupComposerAiAssist.PlacementTarget = BdrComposerInput;
            PopupComposerAiAssist.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            PopupComposerAiAssist.VerticalOffset = -8;
            PopupComposerAiAssist.HorizontalOffset = 0;
        }

        // The assistant control is created once and reused. It gets the draft, the reply context,
        // the saved translation target language, and the dialog's thread ID, which later
        // identifies where the request came from.
        var aiControl = EnsureAiComposerAssistControl();
        var locale = EVTAREL.Discuss.Services.DiscussAuthService.LoadChatTranslationPreferences();
        aiControl.OpenForDraft(draftPayload, selOk, remoteCtx, locale.TargetLang, replySender, replySnippet, _session.SelectedDialog?.ThreadId);
        PopupComposerAiAssist.IsOpen = true;
    }

    /// <summary>
    /// Any in-flight assistant request is cancelled before the popup closes, so a late response
    /// cannot be applied after dismissal.
    /// </summary>
    private void CloseComposerAiAssist(bool restoreFocus)
    {
        _aiComposerAssistControl?.CancelPendingRequest();
        if (PopupComposerAiAssist != null && PopupComposerAiAssist.IsOpen)
        {
            PopupComposerAiAssist.IsOpen = false;
        }

        if (restoreFocus && TxtComposer != null)
        {
            _ = Dispatcher.InvokeAsync(() => TxtComposer.Focus(), DispatcherPriority.Input);
        }
    }

    /// <summary>
    /// Closing the popup by any route (light dismiss as well as code) cancels the pending request.
    /// The explicit close path cancels too, so the two overlap.
    /// </summary>
    private void PopupComposerAiAssist_Closed(object? sender, EventArgs e)
    {
        _aiComposerAssistControl?.CancelPendingRequest();
    }

    /// <summary>
    /// The thread ID is set from the dialog selected when the request is sent, replacing whatever
    /// the request carried.
    /// </summary>
    private async Task<DiscussAiAssistResponse> AiComposerAssistView_RequestAssistAsync(
        DiscussAiAssistRequest req,
        CancellationToken ct)
    {
        req.ThreadId = _session.SelectedDialog?.ThreadId;
        return await _session.Api.AssistDiscussionDraftAsync(req, ct);
    }

    private void AiComposerAssistView_ApplyResultRequested(string rewrittenText, bool replaceSelectionOnly, bool insertBelow)
    {
        if (TxtComposer == null || string.IsNullOrWhiteSpace(rewrittenText))
        {
            return;
        }

        // A result whose origin thread differs from the current one (compared case-insensitively)
        // is dropped and the popup closed without refocusing. A chat switch made while the request
        // was running therefore cannot write into the new chat's draft. An empty origin skips the
        // check.
        var currentThreadId = _session.SelectedDialog?.ThreadId ?? string.Empty;
        var originThreadId = _aiComposerAssistControl?.OriginThreadId ?? string.Empty;
        if (!string.IsNullOrEmpty(originThreadId) &&
            !string.Equals(originThreadId, currentThreadId, StringComparison.OrdinalIgnoreCase))
        {
            CloseComposerAiAssist(restoreFocus: false);
            return;
        }

        // The rewrite goes in as one undoable edit, replacing the selection or draft or inserting
        // below it. The send, expand and AI-button UI is then refreshed, because the draft's
        // length and line count may have changed.
        TxtComposer.ReplaceRangeWithMarkdownUndoable(rewrittenText, replaceSelectionOnly, insertBelow);
        UpdateComposerPrimaryActionUi();
        UpdateComposerExpandButtonVisibility();
        UpdateComposerAiButtonVisibility();
        CloseComposerAiAssist(restoreFocus: true);
    }

    private void AiComposerAssistView_UpgradeRequested()
    {
        // The assistant closes first, and then the upgrade modal opens with the user's current
        // plan tier.
        CloseComposerAiAssist(restoreFocus: false);
        OpenTranslateUpgradeModal(_session.Auth.PlanTier);
    }

    /// <summary>
    /// Composer hover toolbar: clear formatting for the current selection.
    /// </summary>
    internal void ComposerFmtClear_Click(object sender, RoutedEventArgs e)
    {
        // Clearing formatting changes the selection's style, so the hover format bar is refreshed
        // to match.
        TxtComposer.ClearFormatting();
        UpdateComposerFormatBarPopup();
    }

    internal void ComposerFmtLink_Click(object sender, RoutedEventArgs e)
    {
        OpenComposerLinkPopover();
    }

    private void TxtComposer_LinkDialogRequested(object? sender, EventArgs e)
    {
        OpenComposerLinkPopover();
    }

    /// <summary>
    /// Both the toolbar button and the editor's link request open the same popover. It needs a
    /// selected dialog and closes the format bar so the two popups do not overlap.
    /// </summary>
    private void OpenComposerLinkPopover()
    {
        if (PopupComposerLink == null || TxtComposer == null || _session.SelectedDialog == null)
        {
            return;
        }

        if (PopupComposerFormatBar != null && PopupComposerFormatBar.IsOpen)
        {
            PopupComposerFormatBar.IsOpen = false;
        }

        // The fields are prefilled from the selection: its plain text as the label and any
        // existing link as the URL. Editing a link therefore starts from its current values. A
        // leftover error line is hidden.
        var state = TxtComposer.GetSelectionStyleState();
        TxtLinkLabel.Text = state.SelectedPlainText ?? string.Empty;
        TxtLinkUrl.Text = state.LinkUrl ?? string.Empty;
        TxtLinkError.Visibility = Visibility.Collapsed;

        // The popup is centered on the selection, or on min(140, width/2) when there is no anchor,
        // then shifted left by 150 and clamped to between -8 and max(0, width - 220). For example,
        // with no anchor and a width of 340, the center is 140, the shift gives -10, and the clamp
        // gives -8. A width of 0 falls back to 340.
        var anchorRect = TxtComposer.GetSelectionAnchorRect();
        var width = TxtComposer.ActualWidth > 0 ? TxtComposer.ActualWidth : 340;
        var center = anchorRect.IsEmpty ? Math.Min(140, width * 0.5) : (anchorRect.Left + anchorRect.Right) * 0.5;
        PopupComposerLink.HorizontalOffset = Math.Max(-8, Math.Min(Math.Max(0, width - 220), center - 150));
        PopupComposerLink.IsOpen = true;

        // Focus is deferred until the popup has opened. It goes to the label when the label is
        // empty, and to the URL otherwise, since with text selected the URL is what is usually
        // missing.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (string.IsNullOrWhiteSpace(TxtLinkLabel.Text))
            {
                TxtLinkLabel.Focus();
                TxtLinkLabel.SelectAll();
            }
            else
            {
                TxtLinkUrl.Focus();
                TxtLinkUrl.SelectAll();
            }
        }, DispatcherPriority.Input);
    }

    private void CloseComposerLinkPopover(bool restoreFocus)
    {
        if (PopupComposerLink != null && PopupComposerLink.IsOpen)
        {
            PopupComposerLink.IsOpen = false;
        }

        if (restoreFocus)
        {
            TxtComposer?.Focus();
        }
    }

    private void ApplyComposerLinkFromPopover()
    {
        // The URL has to pass the formatter's external-URL check, which also returns the
        // normalized form that is inserted. On failure the popover stays open with an error, and
        // the URL is reselected for retyping.
        if (!TelegramMessageFormatter.TryValidateSafeExternalUrl(TxtLinkUrl?.Text ?? string.Empty, out var normalized, true))
        {
            if (TxtLinkError != null)
            {
                TxtLinkError.Text = "Enter a valid https:// or http:// URL";
                TxtLinkError.Visibility = Visibility.Visible;
            }

            TxtLinkUrl?.Focus();
            TxtLinkUrl?.SelectAll();
            return;
        }

        var labelPlain = TxtLinkLabel?.Text ?? string.Empty;
        // The popover is closed without refocusing before the link is applied, so the edit happens
        // in the composer after its popup has gone. A failed insert shows an error toast.
        CloseComposerLinkPopover(restoreFocus: false);
        if (!TxtComposer.ApplyLink(labelPlain, normalized))
        {
            ShowChatToast("Could not insert link", isError: true);
        }

        UpdateComposerFormatBarPopup();
    }

    private void BtnApplyComposerLink_Click(object sender, RoutedEventArgs e)
    {
        ApplyComposerLinkFromPopover();
    }

    private void BtnCancelComposerLink_Click(object sender, RoutedEventArgs e)
    {
        CloseComposerLinkPopover(restoreFocus: true);
    }

    /// <summary>
    /// Esc cancels and Enter applies. Both are marked handled so the key goes no further along its
    /// route; for example, Enter is not taken as a newline.
    /// </summary>
    private void TxtLinkInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseComposerLinkPopover(restoreFocus: true);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            ApplyComposerLinkFromPopover();
        }
    }

    /// <summary>
    /// The error line is hidden on every close, so a reopened popover does not show an old
    /// validation message.
    /// </summary>
    private void PopupComposerLink_Closed(object? sender, EventArgs e)
    {
        if (TxtLinkError != null)
        {
            TxtLinkError.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A click starts a recording that stays on until it is sent or cancelled. It is ignored while
    /// another start is running or the recorder is not idle, and it clears all hold and
    /// pending-gesture state first.
    /// </summary>
    private void BtnVoiceRecord_Click(object sender, RoutedEventArgs e)
    {
        // A click starts a toggle recording session.
        if (_isStartingVoiceRecording || _voiceRecorderService.State != VoiceRecordingState.Idle)
        {
            return;
        }

        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        _pendingCancelVoiceAfterStart = false;
        _pendingSendVoiceAfterStart = false;
        RunUiAsync(() => TryStartVoiceRecordingSessionAsync(holdGesture: false), nameof(BtnVoiceRecord_Click));
    }

    /// <summary>
    /// Pressing the button starts a possible hold gesture. It records the press time and the
    /// window-relative origin used by the slide and release handlers, captures the mouse on the
    /// composer host, restarts the hold timer and begins starting the recorder at once. The event
    /// is marked handled.
    /// </summary>
    private void BtnVoiceRecord_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_session.SelectedDialog == null || _isStartingVoiceRecording || _voiceRecorderService.State != VoiceRecordingState.Idle)
        {
            return;
        }

        e.Handled = true;
        _isPointerHoldingVoiceBtn = true;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        _pendingCancelVoiceAfterStart = false;
        _pendingSendVoiceAfterStart = false;
        _voicePressDownUtc = DateTime.UtcNow;
        _voicePressOrigin = e.GetPosition(this);
        _suppressNextLostVoiceCapture = false;

        // Keep window mouse capture on the composer host so slide gestures are tracked.
        if (GridComposerHost != null)
        {
            // Capture keeps move and up events coming to the host after the pointer leaves the
            // small button, which the slide-to-cancel check needs.
            GridComposerHost.CaptureMouse();
        }

        _voiceHoldThresholdTimer.Stop();
        _voiceHoldThresholdTimer.Start();

        RunUiAsync(() => TryStartVoiceRecordingSessionAsync(holdGesture: true), nameof(BtnVoiceRecord_PreviewMouseLeftButtonDown));
    }

    private async Task<bool> TryStartVoiceRecordingSessionAsync(bool holdGesture)
    {
        // This repeats the caller's guards, because it runs asynchronously and state may have
        // changed since the gesture began.
        if (_session.SelectedDialog == null || _isStartingVoiceRecording || _voiceRecorderService.State != VoiceRecordingState.Idle)
        {
            return false;
        }

        // Recording is blocked while a call is active.
        if (_session.Calls.HasActiveCall)
        {
            ReleaseComposerVoiceMouseCapture();
            _isPointerHoldingVoiceBtn = false;
            ShowChatToast("Cannot record a voice message while on a call", isError: true);
            return false;
        }

        // The target dialog is captured before the await, so the recording belongs to the dialog
        // selected when it started even if the selection changes in the meantime.
        var targetDlg = _session.SelectedDialog!;
        // While this flag is set, the press and click handlers ignore new starts, and a release is
        // buffered as a pending cancel or send instead of acting at once.
        _isStartingVoiceRecording = true;
        try
        {
            // The mic test is stopped and any voice playback paused so they do not compete with
            // the recorder. Failures while pausing are ignored.
            _audioDeviceService.StopMicTest();
            try
            {
                if (_voicePlayerService.IsPlaying)
                {
                    _voicePlayerService.Pause();
                }
            }
            catch { }

            // Close any stay-open formatting popups so recording can replace the compose layout (in-window).
            HideComposerFormattingPopups();
            // The recording row replaces the compose layout, so full-screen mode and the open
            // popups are closed before recording begins.
            if (_isComposerFullScreen)
            {
                SetComposerFullScreen(expanded: false);
            }

            if (FindName("PopupComposerEmoji") is System.Windows.Controls.Primitives.Popup ep && ep.IsOpen)
            {
                ep.IsOpen = false;
            }

            var (started, error, _) = await _voiceRecorderService.StartRecordingAsync();
            // When the start fails, every gesture flag is reset, the capture released and any
            // error shown. The row UI is then synced so the composer returns to its normal state.
            if (!started)
            {
                _voiceHoldThresholdTimer.Stop();
                _isPointerHoldingVoiceBtn = false;
                _isHoldVoiceRecording = false;
                _isSlideCancelArmed = false;
                ReleaseComposerVoiceMouseCapture();
                if (!string.IsNullOrWhiteSpace(error))
                {
                    ShowChatToast(error!, isError: true);
                }

                SyncVoiceComposerRowUi();
                return false;
            }

            _voiceRecordingDialog = targetDlg;
            _voiceRecordingThreadId = targetDlg.ThreadId;

            // Handle buffered user actions that occurred during asynchronous initialization
            if (_pendingCancelVoiceAfterStart)
            {
                _pendingCancelVoiceAfterStart = false;
                _pendingSendVoiceAfterStart = false;
                CancelVoiceRecordingUi(silent: false, "Voice recording discarded");
                return false;
            }

            // A hold release that came during startup sends at once, and the pulse timers and
            // activity notice are skipped.
            if (_pendingSendVoiceAfterStart)
            {
                _pendingSendVoiceAfterStart = false;
                await SendActiveVoiceRecordingAsync(showShortHoldHint: true);
                return true;
            }

            // The pulse animation and the activity heartbeat start, and peers are told that a
            // voice message is being recorded in this dialog.
            _voiceRecPulseHigh = true;
            _voicePulseTimer.Start();
            _voiceActivityHeartbeatTimer.Start();
            _session.NotifyVoiceRecordingActivity(true, _voiceRecordingDialog);
            SyncVoiceComposerRowUi();
            UpdateLiveVoiceMeterUi();
            return true;
        }
        finally
        {
            // All three startup flags are cleared on every exit path, so a buffered gesture can
            // never carry over into the next recording.
            _isStartingVoiceRecording = false;
            _pendingCancelVoiceAfterStart = false;
            _pendingSendVoiceAfterStart = false;
        }
    }

    private void GridComposerHost_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        // The slide is tracked only during a confirmed hold while the recorder is in the Recording
        // state.
        if (!_isPointerHoldingVoiceBtn || !_isHoldVoiceRecording || _voiceRecorderService.State != VoiceRecordingState.Recording)
        {
            return;
        }

        var cur = e.GetPosition(this);
        // `dx` is how far the pointer has moved left of the press point. For example, pressing at
        // x=500 and moving to x=410 gives dx=90, which arms cancel.
        var dx = _voicePressOrigin.X - cur.X;
        // Sliding left past the threshold arms cancel; sliding back disarms it.
        if (dx >= 80 && !_isSlideCancelArmed)
        {
            _isSlideCancelArmed = true;
            UpdateVoiceHoldHintUi();
            return;
        }

        if (dx < 80 && _isSlideCancelArmed)
        {
            _isSlideCancelArmed = false;
            UpdateVoiceHoldHintUi();
        }
    }

    private void GridComposerHost_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPointerHoldingVoiceBtn)
        {
            return;
        }

        // The hold state is read into locals before it is reset, because the decisions below
        // depend on its values at release.
        _voiceHoldThresholdTimer.Stop();
        var wasHeld = _isHoldVoiceRecording;
        var slideCancel = _isSlideCancelArmed;
        var elapsed = (DateTime.UtcNow - _voicePressDownUtc).TotalMilliseconds;

        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        // The capture is released through the helper so that the lost-capture handler does not
        // treat this release as an interrupted gesture.
        ReleaseComposerVoiceMouseCapture();
        e.Handled = true;

        // While the recorder is still starting, a slide release is buffered as a cancel. A release
        // after a hold, or 350 ms or more after the press, is buffered as a send. A quicker tap
        // buffers nothing, so recording continues hands-free.
        if (_isStartingVoiceRecording)
        {
            if (slideCancel)
            {
                _pendingCancelVoiceAfterStart = true;
                return;
            }
            if (wasHeld || elapsed >= 350)
            {
                _pendingSendVoiceAfterStart = true;
            }
            return;
        }

        if (_voiceRecorderService.State != VoiceRecordingState.Recording)
        {
            return;
        }

        if (slideCancel)
        {
            CancelVoiceRecordingUi(silent: false, "Voice recording discarded");
            return;
        }

        // A hold, or a press of 350 ms or more, sends the recording. For example, releasing 200 ms
        // after the press before the hold timer has marked it held leaves the recording running.
        if (wasHeld || elapsed >= 350)
        {
            _ = SendActiveVoiceRecordingAsync(showShortHoldHint: true);
        }
        else
        {
            // Short press keeps recording; only the row UI is refreshed.
            SyncVoiceComposerRowUi();
        }
    }

    /// <summary>
    /// The hold gesture ends when capture is lost to something other than this code's own release.
    /// Recording continues, and only the row UI is refreshed, so nothing is sent or discarded by
    /// accident.
    /// </summary>
    private void GridComposerHost_LostMouseCapture(object sender, MouseEventArgs e)
    {
        if (_suppressNextLostVoiceCapture)
        {
            _suppressNextLostVoiceCapture = false;
            return;
        }

        if (!_isPointerHoldingVoiceBtn)
        {
            return;
        }

        _voiceHoldThresholdTimer.Stop();
        _isPointerHoldingVoiceBtn = false;
        _isHoldVoiceRecording = false;
        _isSlideCancelArmed = false;
        if (_voiceRecorderService.State == VoiceRecordingState.Recording)
        {
            SyncVoiceComposerRowUi();
        }
    }

    /// <summary>
    /// Releases the host's mouse capture if it holds it. The suppress flag is set around the call
    /// so the LostMouseCapture event raised by this release is skipped, and the finally block
    /// clears the flag even if the release throws.
    /// </summary>
    private void ReleaseComposerVoiceMouseCapture()
    {
        if (GridComposerHost == null || !GridComposerHost.IsMouseCaptured)
        {
            return;
        }

        _suppressNextLostVoiceCapture = true;
        try
        {
            GridComposerHost.ReleaseMouseCapture();
        }
        finally
        {
            _suppressNextLostVoiceCapture = false;
        }
    }

    /// <summary>
    /// The cancel button discards the recording without announcing peer typing, the same way
    /// slide-to-cancel does.
    /// </summary>
    private void BtnVoiceRecCancel_Click(object sender, RoutedEventArgs e)
    {
        CancelVoiceRecordingUi(silent: false, "Voice recording discarded");
    }
}
