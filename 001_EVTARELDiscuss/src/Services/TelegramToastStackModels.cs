/*
 * Models the pop-up notification stack and the clock that expires its cards. TelegramToastCardItem
 * is a bindable card whose reply-state setters also raise change events for the derived flags
 * bound to them, and Build turns raw sender, preview and channel values into a finished card.
 * TelegramToastStackController holds at most three cards and records when a hover pause and a
 * reply pause began. While either pause is active, PruneExpired removes nothing. When the last
 * pause ends, every card's expiry moves forward by the time since the earlier pause began, so
 * cards keep their remaining time. Callers pass the current time into each call and run
 * PruneExpired on their own schedule.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace EVTAREL.Discuss.Services;

public sealed class TelegramToastCardItem : INotifyPropertyChanged
{
    private bool _isReplying;
    private bool _isSendingReply;
    private string _replyDraft = string.Empty;
    private string _replyErrorText = string.Empty;

    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = "EVTAREL Discuss";
    public string InlineSenderPrefix { get; init; } = string.Empty;
    public string PreviewText { get; init; } = "New message";
    public string AvatarInitials { get; init; } = "PM";
    public System.Windows.Media.Brush AvatarBrush { get; init; } = System.Windows.Media.Brushes.SteelBlue;
    public ToastActivationTarget ActivationTarget { get; init; } = new("activate", string.Empty, string.Empty, string.Empty, "", "", "", "");
    /// <summary>
    /// Settable, unlike the other data properties, because the controller moves it forward after
    /// pauses and adjusts it on enqueue.
    /// </summary>
    public DateTimeOffset ExpiresAtUtc { get; set; }
    public bool CanQuickReply { get; init; }
    public bool CanShowReminderActions { get; init; }
    public bool HasInlineSenderPrefix => !string.IsNullOrWhiteSpace(InlineSenderPrefix);
    /// <summary>
    /// Always ends the sender with a separator: "Ann" gives "Ann: ", "Ann:" gives "Ann: ", "Ann: "
    /// is returned unchanged, and a blank prefix gives an empty string.
    /// </summary>
    public string InlineSenderDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(InlineSenderPrefix))
                return string.Empty;

            if (InlineSenderPrefix.EndsWith(' '))
                return InlineSenderPrefix;

            if (!InlineSenderPrefix.EndsWith(':'))
                return InlineSenderPrefix + ": ";

            return InlineSenderPrefix + " ";
        }
    }

    public bool IsReplying
    {
        get => _isReplying;
        // Each setter raises events for every computed property that reads its field; a new
        // property derived from _isReplying must be added to this list or bindings will go stale.
        set
        {
            if (_isReplying == value)
                return;

            _isReplying = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(ShowActionStrip));
            OnPropertyChanged(nameof(ShowReplyComposer));
            OnPropertyChanged(nameof(CanSendReply));
        }
    }

    public bool IsSendingReply
    {
        get => _isSendingReply;
        set
        {
            if (_isSendingReply == value)
                return;

            _isSendingReply = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsNotSendingReply));
            OnPropertyChanged(nameof(CanSendReply));
        }
    }

    public bool IsNotSendingReply => !_isSendingReply;

    public string ReplyDraft
    {
        get => _replyDraft;
        set
        {
            // Null is stored as empty, and any edit that changes the draft clears an error that is
            // showing.
            var normalized = value ?? string.Empty;
            if (string.Equals(_replyDraft, normalized, StringComparison.Ordinal))
                return;

            _replyDraft = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanSendReply));

            if (!string.IsNullOrWhiteSpace(_replyErrorText))
                ReplyErrorText = string.Empty;
        }
    }

    public string ReplyErrorText
    {
        get => _replyErrorText;
        set
        {
            var normalized = value ?? string.Empty;
            if (string.Equals(_replyErrorText, normalized, StringComparison.Ordinal))
                return;

            _replyErrorText = normalized;
            OnPropertyChanged();
            OnPropertyChanged(nameof(HasReplyError));
        }
    }

    public bool ShowActionStrip => CanQuickReply && !_isReplying;
    public bool ShowReminderActionStrip => CanShowReminderActions;
    public bool ShowReplyComposer => CanQuickReply && _isReplying;
    /// <summary>
    /// A reply can be sent only while the composer is open, no send is in progress and the draft
    /// has non-whitespace text.
    /// </summary>
    public bool CanSendReply => _isReplying && !_isSendingReply && !string.IsNullOrWhiteSpace(_replyDraft);
    public bool HasReplyError => !string.IsNullOrWhiteSpace(_replyErrorText);

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// When channel attribution is suppressed, the title is the sender (or the default when the
    /// sender is blank) and there is no inline prefix. Otherwise the title is the channel and the
    /// sender becomes a prefix, e.g. sender "Ann" and channel "general" give Title "general" and
    /// prefix "Ann: ". Initials come from avatarInitials, else the sender, else the title. The
    /// lifetime is the given one, else 12 s for reminder cards, else 6 s, counted from nowUtc.
    /// </summary>
    public static TelegramToastCardItem Build(
        string? senderDisplay,
        string? preview,
        string? channelLabel,
        ToastActivationTarget activationTarget,
        DateTimeOffset nowUtc,
        TimeSpan? lifetime = null,
        long avatarSeedId = 0,
        string? avatarInitials = null,
        bool isCritical = false)
    {
        var sender = (senderDisplay ?? string.Empty).Trim();
        var channel = (channelLabel ?? string.Empty).Trim();
        var normalizedPreview = DiscussNotificationService.NormalizeNotificationPreview(preview);
        var suppressChannel = DiscussNotificationService.ShouldSuppressChannelAttribution(sender, channel);
        var title = suppressChannel ? string.IsNullOrWhiteSpace(sender) ? "EVTAREL Discuss" : sender : channel;
        var inlineSender = !suppressChannel && !string.IsNullOrWhiteSpace(sender) ? sender + ": " : string.Empty;
        var initials = !string.IsNullOrWhiteSpace(avatarInitials)
            ? avatarInitials.Trim()
            : BuildInitials(!string.IsNullOrWhiteSpace(sender) ? sender : title);
        var avatarSource = !string.IsNullOrWhiteSpace(sender) ? sender : title;
        var avatarBrush = isCritical
            ? AvatarPaletteHelper.GetCriticalBrush()
            : AvatarPaletteHelper.GetGradientBrush(avatarSeedId, avatarSource);
        var canQuickReply = DiscussNotificationService.CanQuickReplyToTarget(activationTarget, normalizedPreview);
        var canShowReminderActions = DiscussNotificationService.CanShowReminderActions(activationTarget);
        var effectiveLifetime = lifetime
            ?? (canShowReminderActions
                ? TelegramToastStackController.ReminderCardLifetime
                : TelegramToastStackController.DefaultCardLifetime);

        return new TelegramToastCardItem
        {
            Title = title,
            InlineSenderPrefix = inlineSender,
            PreviewText = normalizedPreview,
            AvatarInitials = initials,
            AvatarBrush = avatarBrush,
            ActivationTarget = activationTarget,
            ExpiresAtUtc = nowUtc + effectiveLifetime,
            CanQuickReply = canQuickReply,
            CanShowReminderActions = canShowReminderActions
        };
    }

    /// <summary>
    /// Splits on space, dot and underscore. "ann lee" gives "AL", "john.smith" gives "JS", a single
    /// word "bob" gives "BO", "x" gives "X", and blank input gives "PM".
    /// </summary>
    internal static string BuildInitials(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
            return "PM";

        var parts = source.Trim().Split(new[] { ' ', '.', '_' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length >= 2)
            return $"{char.ToUpperInvariant(parts[0][0])}{char.ToUpperInvariant(parts[1][0])}";

        var token = parts.Length == 1 ? parts[0] : source.Trim();
        if (token.Length < 2)
            return token.ToUpperInvariant();

        return token[..2].ToUpperInvariant();
    }
}

public sealed class TelegramToastStackController : INotifyPropertyChanged
{
    public const int MaxVisibleCards = 3;
    public const double CardWidthDip = 320;
    public const double CardHeightDip = 80;
    public const double ActionStripHeightDip = 30;
    public const double HideAllBarHeightDip = 36;
    public const double AvatarSizeDip = 62;
    public const double CardCornerRadiusDip = 0;
    public const double RightEdgeMarginDip = 7;
    public const double StackGapDip = 8;
    public static readonly TimeSpan DefaultCardLifetime = TimeSpan.FromSeconds(6);
    public static readonly TimeSpan ReminderCardLifetime = TimeSpan.FromSeconds(12);

    /// <summary>
    /// Start times of the hover and reply pauses; null means that pause is off. Both can be active
    /// at once, and expiries shift only when the last one ends.
    /// </summary>
    private DateTimeOffset? _hoverPausedAtUtc;
    private DateTimeOffset? _replyPausedAtUtc;
    private Guid? _replyingCardId;

    public ObservableCollection<TelegramToastCardItem> Cards { get; } = new();
    public bool ShowHideAllBar => Cards.Count >= 2;
    public bool HasCards => Cards.Count > 0;
    public bool IsHoverPaused => _hoverPausedAtUtc.HasValue;
    public Guid? ReplyingCardId => _replyingCardId;
    public bool HasReplyingCard => _replyingCardId.HasValue;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Throws on a null card. An expiry at or before nowUtc is reset to 6 s from now.
    /// </summary>
    public TelegramToastCardItem Enqueue(TelegramToastCardItem card, DateTimeOffset nowUtc)
    {
        if (card == null)
            throw new ArgumentNullException(nameof(card));

        if (card.ExpiresAtUtc <= nowUtc)
            card.ExpiresAtUtc = nowUtc + DefaultCardLifetime;

        var earliestPauseUtc = GetEarliestActivePauseUtc();
        // When a pause is active, the time already elapsed since its earliest start is subtracted,
        // because the resume shift adds it back: pause at 10:00:00 and enqueue at 10:00:04 with a
        // 6 s lifetime gives 10:00:06, and resuming at 10:00:06 moves it to 10:00:12.
        if (earliestPauseUtc.HasValue && nowUtc > earliestPauseUtc.Value)
            card.ExpiresAtUtc -= nowUtc - earliestPauseUtc.Value;

        // Eviction removes the oldest card unless it is being replied to, in which case the first
        // other card goes: [A replying, B, C] plus D leaves [A, C, D].
        while (Cards.Count >= MaxVisibleCards)
        {
            var removeIndex = 0;
            if (_replyingCardId.HasValue)
            {
                for (var i = 0; i < Cards.Count; i++)
                {
                    if (Cards[i].Id == _replyingCardId.Value)
                        continue;

                    removeIndex = i;
                    break;
                }
            }

            Cards.RemoveAt(removeIndex);
        }

        Cards.Add(card);
        NotifyStackStateChanged();
        return card;
    }

    public TelegramToastCardItem? FindCard(Guid toastId)
    {
        for (var i = 0; i < Cards.Count; i++)
        {
            if (Cards[i].Id == toastId)
                return Cards[i];
        }

        return null;
    }

    /// <summary>
    /// Returns false for an unknown card or one without quick reply. Any other open composer is
    /// closed, so only one card replies at a time.
    /// </summary>
    public bool BeginReply(Guid toastId, DateTimeOffset nowUtc)
    {
        var card = FindCard(toastId);
        if (card == null || !card.CanQuickReply)
            return false;

        foreach (var existing in Cards)
        {
            if (existing.Id == toastId || !existing.IsReplying)
                continue;

            existing.IsReplying = false;
            existing.IsSendingReply = false;
            existing.ReplyErrorText = string.Empty;
        }

        card.ReplyErrorText = string.Empty;
        card.IsSendingReply = false;
        card.IsReplying = true;
        _replyingCardId = card.Id;
        // ??= keeps the first reply pause start when switching from one card to another, so the
        // switch does not restart the pause.
        _replyPausedAtUtc ??= nowUtc;
        OnPropertyChanged(nameof(ReplyingCardId));
        OnPropertyChanged(nameof(HasReplyingCard));
        return true;
    }

    /// <summary>
    /// Returns true if the card's state or the tracked reply changed.
    /// </summary>
    public bool CancelReply(Guid toastId, DateTimeOffset nowUtc)
    {
        var card = FindCard(toastId);
        var changed = false;
        if (card != null && card.IsReplying)
        {
            card.IsReplying = false;
            card.IsSendingReply = false;
            card.ReplyErrorText = string.Empty;
            changed = true;
        }

        if (_replyingCardId == toastId)
        {
            _replyingCardId = null;
            changed = true;

            if (_replyPausedAtUtc.HasValue)
            {
                var pausedAt = _replyPausedAtUtc.Value;
                _replyPausedAtUtc = null;

                // If a hover pause is still on, its start moves to the earlier of the two times,
                // so the later resume covers the whole paused span. Otherwise expiries shift now:
                // a reply from 10:00:00 cancelled at 10:00:05 adds 5 s to every card.
                if (_hoverPausedAtUtc.HasValue)
                {
                    if (pausedAt < _hoverPausedAtUtc.Value)
                        _hoverPausedAtUtc = pausedAt;
                }
                else
                {
                    var offset = nowUtc - pausedAt;
                    if (offset > TimeSpan.Zero)
                    {
                        foreach (var existing in Cards)
                            existing.ExpiresAtUtc += offset;
                    }
                }
            }

            OnPropertyChanged(nameof(ReplyingCardId));
            OnPropertyChanged(nameof(HasReplyingCard));
        }

        return changed;
    }

    /// <summary>
    /// A tracked reply goes through CancelReply, which shifts expiries. Otherwise it only clears
    /// stray replying flags and drops the reply pause without shifting any expiry.
    /// </summary>
    public void CancelAllReplies(DateTimeOffset nowUtc)
    {
        if (_replyingCardId.HasValue)
        {
            CancelReply(_replyingCardId.Value, nowUtc);
            return;
        }

        foreach (var card in Cards)
        {
            if (!card.IsReplying)
                continue;

            card.IsReplying = false;
            card.IsSendingReply = false;
            card.ReplyErrorText = string.Empty;
        }

        _replyPausedAtUtc = null;
    }

    /// <summary>
    /// Hands over the reply pause as CancelReply does, but reads the time from
    /// DateTimeOffset.UtcNow because none is passed in. Returns false for an unknown id.
    /// </summary>
    public bool Dismiss(Guid toastId)
    {
        for (var i = 0; i < Cards.Count; i++)
        {
            if (Cards[i].Id != toastId)
                continue;

            if (_replyingCardId == toastId)
            {
                Cards[i].IsReplying = false;
                Cards[i].IsSendingReply = false;
                _replyingCardId = null;

                if (_replyPausedAtUtc.HasValue)
                {
                    var pausedAt = _replyPausedAtUtc.Value;
                    _replyPausedAtUtc = null;

                    if (_hoverPausedAtUtc.HasValue)
                    {
                        if (pausedAt < _hoverPausedAtUtc.Value)
                            _hoverPausedAtUtc = pausedAt;
                    }
                    else
                    {
                        var offset = DateTimeOffset.UtcNow - pausedAt;
                        if (offset > TimeSpan.Zero)
                        {
                            foreach (var existing in Cards)
                                existing.ExpiresAtUtc += offset;
                        }
                    }
                }

                OnPropertyChanged(nameof(ReplyingCardId));
                OnPropertyChanged(nameof(HasReplyingCard));
            }

            Cards.RemoveAt(i);
            // An empty stack clears both pauses, so the next card starts unpaused.
            if (Cards.Count == 0)
            {
                _hoverPausedAtUtc = null;
                _replyPausedAtUtc = null;
            }

            NotifyStackStateChanged();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Each card's reply state is reset before the collection is cleared; returns how many cards
    /// were removed, 0 with no event when the stack is already empty.
    /// </summary>
    public int DismissAll()
    {
        var dismissed = Cards.Count;
        if (dismissed == 0)
            return 0;

        foreach (var card in Cards)
        {
            card.IsReplying = false;
            card.IsSendingReply = false;
            card.ReplyErrorText = string.Empty;
        }

        Cards.Clear();
        _hoverPausedAtUtc = null;
        _replyPausedAtUtc = null;
        if (_replyingCardId.HasValue)
        {
            _replyingCardId = null;
            OnPropertyChanged(nameof(ReplyingCardId));
            OnPropertyChanged(nameof(HasReplyingCard));
        }
        NotifyStackStateChanged();
        return dismissed;
    }

    /// <summary>
    /// A pause request is ignored when already paused or when the stack is empty.
    /// </summary>
    public void SetHoverPaused(bool paused, DateTimeOffset nowUtc)
    {
        if (paused)
        {
            if (_hoverPausedAtUtc != null || Cards.Count <= 0)
                return;

            _hoverPausedAtUtc = nowUtc;
            OnPropertyChanged(nameof(IsHoverPaused));
            return;
        }

        if (_hoverPausedAtUtc == null)
            return;

        var pausedAt = _hoverPausedAtUtc.Value;
        _hoverPausedAtUtc = null;

        // On resume, an active reply pause takes over the earlier start time. With none active,
        // hover from 10:00:00 to 10:00:03 adds 3 s to every card.
        if (_replyPausedAtUtc.HasValue)
        {
            if (pausedAt < _replyPausedAtUtc.Value)
                _replyPausedAtUtc = pausedAt;
        }
        else
        {
            var offset = nowUtc - pausedAt;
            if (offset > TimeSpan.Zero)
            {
                foreach (var card in Cards)
                    card.ExpiresAtUtc += offset;
            }
        }

        OnPropertyChanged(nameof(IsHoverPaused));
    }

    public int PruneExpired(DateTimeOffset nowUtc)
    {
        // Nothing expires while either pause is on or a reply is open.
        if (_hoverPausedAtUtc.HasValue || _replyPausedAtUtc.HasValue || HasReplyingCard || Cards.Count == 0)
            return 0;

        var removed = 0;
        // Walks backward so RemoveAt does not shift cards that are still to be checked; a card
        // expiring exactly at nowUtc is removed.
        for (var i = Cards.Count - 1; i >= 0; i--)
        {
            if (Cards[i].ExpiresAtUtc > nowUtc)
                continue;

            Cards.RemoveAt(i);
            removed++;
        }

        if (removed > 0)
            NotifyStackStateChanged();

        return removed;
    }

    private DateTimeOffset? GetEarliestActivePauseUtc()
    {
        if (_hoverPausedAtUtc.HasValue && _replyPausedAtUtc.HasValue)
            return _hoverPausedAtUtc.Value < _replyPausedAtUtc.Value ? _hoverPausedAtUtc.Value : _replyPausedAtUtc.Value;

        return _hoverPausedAtUtc ?? _replyPausedAtUtc;
    }

    /// <summary>
    /// Raised after any add or remove, since both properties are computed from Cards.Count.
    /// </summary>
    private void NotifyStackStateChanged()
    {
        OnPropertyChanged(nameof(ShowHideAllBar));
        OnPropertyChanged(nameof(HasCards));
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
