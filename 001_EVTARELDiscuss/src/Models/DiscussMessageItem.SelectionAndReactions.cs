/*
 * Computes how one chat message looks in the WPF feed: whether captions, the sender avatar, album
 * layout and the hover bar show, and which selection checks, delivery icons, tooltips and theme
 * colors it uses, with colors looked up by key from ThemePalette. Reactions are kept as an
 * emoji-to-usernames map, cleaned whenever they are copied, and turned into chip items. For an
 * album leader, the chips merge every member's reactions, so one chip row covers the whole album.
 * Each item holds its own selection flag, and a leader derives full, any and partial row selection
 * from its members. A leader raises its row properties only when its own
 * NotifySelectionPresentationChanged runs. Every derived property is JsonIgnore, so
 * System.Text.Json leaves it out.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows.Media;
using EVTAREL.Discuss.Services;
using EVTAREL.Discuss.Themes;

namespace EVTAREL.Discuss.Models;

public partial class DiscussMessageItem : INotifyPropertyChanged
{
    /// <summary>
    /// A deleted message counts as having content even when its text is empty; otherwise the
    /// message needs non-blank EffectiveContent.
    /// </summary>
    [JsonIgnore] public bool HasContent => IsDeleted || !string.IsNullOrWhiteSpace(EffectiveContent);
    [JsonIgnore] public bool IsTextSelectable => !IsDeleted && ShowTextContent;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so a transcription alone makes this true, whatever the
    /// deleted or text-visibility state.
    /// </summary>
    [JsonIgnore] public bool HasCopyableTextOrCaption => !IsDeleted && ShowTextContent && !string.IsNullOrWhiteSpace(EffectiveContent) || HasTranscription;
    [JsonIgnore] public bool HasVisibleCaptionOnMedia => HasMedia && HasCopyableTextOrCaption;
    [JsonIgnore] public IReadOnlyList<DiscussMessageItem> GroupMediaItems => _groupMediaItems;
    [JsonIgnore] public bool IsGroupedMediaLeader => _isGroupedMediaLeader;
    [JsonIgnore] public bool IsGroupedMediaMember => _isGroupedMediaMember;
    [JsonIgnore] public bool IsHiddenInMediaGroup => _isHiddenInMediaGroup;
    /// <summary>
    /// An album needs at least two group items; a one-item group falls back to IsSingleImageMedia.
    /// The same rule applies to document groups below.
    /// </summary>
    [JsonIgnore] public bool IsImageAlbumGroup => !IsDeleted && _isImageAlbumGroup && _groupMediaItems.Count > 1;
    [JsonIgnore] public bool IsDocumentAttachmentGroup => !IsDeleted && _isDocumentAttachmentGroup && _groupMediaItems.Count > 1;
    [JsonIgnore] public bool IsSingleImageMedia => IsImageMedia && !IsImageAlbumGroup;
    [JsonIgnore] public bool IsSingleFileMedia => IsFileMedia && !IsDocumentAttachmentGroup;
    /// <summary>
    /// A group member reports the caption flag stored for its group; a standalone item uses its own
    /// placeholder-aware caption check.
    /// </summary>
    [JsonIgnore] public bool HasGroupCaption => _isGroupedMediaMember ? _hasGroupCaption : HasOwnSingleCaption;

    /// <summary>
    /// Only the own flag is stored here; the row-level and color properties are derived from it
    /// when read.
    /// </summary>
    [JsonIgnore]
    public bool IsMultiSelected
    {
        get => _isMultiSelected;
        internal set
        {
            // Assigning the same value raises nothing; a real change re-raises every
            // selection-derived property, colors included.
            if (_isMultiSelected != value)
            {
                _isMultiSelected = value;
                NotifySelectionPresentationChanged();
            }
        }
    }

    /// <summary>
    /// Selection mode hides the hover bar, so ShowHoverActionsBar must be raised together with this
    /// flag.
    /// </summary>
    [JsonIgnore]
    public bool IsSelectionModeActive
    {
        get => _isSelectionModeActive;
        internal set
        {
            if (_isSelectionModeActive != value)
            {
                _isSelectionModeActive = value;
                OnPropertyChanged(nameof(IsSelectionModeActive));
                OnPropertyChanged(nameof(ShowHoverActionsBar));
            }
        }
    }

    /// <summary>
    /// Логическое выделение ряда в потоке: одно сообщение или все видимые элементы единого фотоальбома.
    /// </summary>
    [JsonIgnore]
    public bool IsRowMultiSelected
    {
        // For an album leader with more than one item, the row counts as selected only when every
        // group item is selected. Example: 3 photos with 2 selected gives false.
        get
        {
            if (_isGroupedMediaLeader && _groupMediaItems.Count > 1)
                return _groupMediaItems.All(m => m.IsMultiSelected);

            return _isMultiSelected;
        }
    }

    [JsonIgnore]
    public bool IsRowAnySelected
    {
        get
        {
            // A leader's own flag or any selected member marks the row as touched. Example: 1 of 3
            // photos selected gives true.
            if (_isGroupedMediaLeader && _groupMediaItems.Count > 1)
            {
                if (_isMultiSelected)
                    return true;
                return _groupMediaItems.Any(m => m.IsMultiSelected);
            }

            return _isMultiSelected;
        }
    }

    [JsonIgnore]
    public bool IsRowPartiallySelected
    {
        get
        {
            // Partial selection exists only for album leaders. Example: 1 of 3 selected makes
            // IsRowAnySelected true and IsRowMultiSelected false, so this is true.
            if (!_isGroupedMediaLeader || _groupMediaItems.Count <= 1)
                return false;
            return IsRowAnySelected && !IsRowMultiSelected;
        }
    }

    /// <summary>Фон кружка выбора в текстовой ячейке ряда.</summary>
    [JsonIgnore]
    public string RowCheckBgHex
    {
        get
        {
            // A partial row gets the same accent fill as a full row, so the circle alone does not
            // tell the two apart.
            bool on = IsRowMultiSelected || IsRowPartiallySelected;
            return on ? ThemePalette.GetHex("Evtarel.Accent.BlueButton") : ThemePalette.GetHex("Evtarel.Surface.Input");
        }
    }

    [JsonIgnore]
    public string RowCheckBorderHex
    {
        get
        {
            bool on = IsRowMultiSelected || IsRowPartiallySelected;
            return on ? ThemePalette.GetHex("Evtarel.Accent.BlueButton") : ThemePalette.GetHex("Evtarel.Border.Strong");
        }
    }

    /// <summary>
    /// Tile and document checks follow only this item's own flag, so each album tile shows its own
    /// state independently of the row.
    /// </summary>
    [JsonIgnore]
    public string TileCheckBgHex =>
        _isMultiSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Media.BadgeBg");

    [JsonIgnore]
    public string TileCheckBorderHex =>
        _isMultiSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Media.PipBorder");

    [JsonIgnore]
    public string DocCheckBgHex =>
        _isMultiSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Surface.Input");

    [JsonIgnore]
    public string DocCheckBorderHex =>
        _isMultiSelected
            ? ThemePalette.GetHex("Evtarel.Accent.BlueButton")
            : ThemePalette.GetHex("Evtarel.Border.Strong");

    /// <summary>
    /// Must be called on a leader after any member's flag changes, because the leader's row
    /// properties read member flags and nothing else raises them.
    /// </summary>
    internal void NotifySelectionPresentationChanged()
    {
        OnPropertyChanged(nameof(IsMultiSelected));
        OnPropertyChanged(nameof(IsRowMultiSelected));
        OnPropertyChanged(nameof(IsRowAnySelected));
        OnPropertyChanged(nameof(IsRowPartiallySelected));
        OnPropertyChanged(nameof(RowCheckBgHex));
        OnPropertyChanged(nameof(RowCheckBorderHex));
        OnPropertyChanged(nameof(TileCheckBgHex));
        OnPropertyChanged(nameof(TileCheckBorderHex));
        OnPropertyChanged(nameof(DocCheckBgHex));
        OnPropertyChanged(nameof(DocCheckBorderHex));
    }

    [JsonIgnore] public bool CanReactToMessage => !IsDeleted && !IsCallMessage;

    /// <summary>
    /// Same as CanReactToMessage, but also excludes scheduled-pending messages.
    /// </summary>
    [JsonIgnore] public bool CanReplyToMessage => !IsDeleted && !IsCallMessage && !IsScheduledPending;
    /// <summary>
    /// The bar shows when at least one action is available; a transcription counts as copyable text
    /// through HasCopyableTextOrCaption.
    /// </summary>
    [JsonIgnore] public bool ShowHoverActionsBar => !IsDeleted && !IsCallMessage && !_isSelectionModeActive &&
                                                    (CanReplyToMessage || CanReactToMessage || HasCopyableTextOrCaption);
    /// <summary>
    /// Сообщения собеседника в группах занимают ту же колонку слева, что и аватар в заголовке плиток
    /// (после выравнивания с вкладкой документов), чтобы текст и карточки не уезжали вправо относительно окна.
    /// </summary>
    [JsonIgnore] public bool ReserveGroupSenderAvatarGutter =>
        !EffectiveIsDirectThread && !IsOwnMessage && !IsSystemEvent && !IsDeleted;

    /// <summary>Аватар слева от пузыря: только последнее сообщение подряд от одного отправителя (плановая полоска; в DIRECT не используется).</summary>
    [JsonIgnore] public bool ShowGroupSenderAvatar => ReserveGroupSenderAvatarGutter && !_isClusterFollowed;

    /// <summary>Фон кружка аватара в ленте: тот же градиент по username, что и в списке диалогов (dialog_row).</summary>
    [JsonIgnore]
    public Brush SenderAvatarBackgroundBrush =>
        AvatarPaletteHelper.GetGradientBrush(0, !string.IsNullOrWhiteSpace(Sender) ? Sender : SenderInitials);

    /// <summary>
    /// 0 or 1 items gives 1 column, 2 to 4 items give 2 columns, and 5 or more give 3. Example: 4
    /// photos make a 2×2 grid, and 6 photos make 3 columns.
    /// </summary>
    [JsonIgnore]
    public int AlbumColumnCount
    {
        get
        {
            if (_groupMediaItems.Count <= 1)
                return 1;
            return _groupMediaItems.Count > 4 ? 3 : 2;
        }
    }

    /// <summary>
    /// Просторная сетка фотоальбома: 2 фото — две колонки на всю ширину;
    /// 3 — верхнее фото на всю ширину и две внизу; 4+ — классическая 2×2 / 3×3 ниже.
    /// </summary>
    [JsonIgnore]
    public double AlbumCollageHeight
    {
        get
        {
            // Zero to two items share the smallest height, and every count from 7 up shares the
            // largest.
            return _groupMediaItems.Count switch
            {
                <= 2 => 196,
                3 => 280,
                4 => 256,
                5 => 272,
                6 => 368,
                _ => 388
            };
        }
    }
    [JsonIgnore] public string ReactionViewerUsername
    {
        // Stored trimmed, with null becoming empty; the leading '@' is kept here and stripped only
        // when chips compare names.
        get => _reactionViewerUsername;
        set
        {
            var clean = (value ?? string.Empty).Trim();
            // The comparison ignores case, so " Bob " after "bob" triggers no rebuild, and the
            // stored spelling stays "bob".
            if (string.Equals(_reactionViewerUsername, clean, StringComparison.OrdinalIgnoreCase))
                return;

            _reactionViewerUsername = clean;
            // IsChosenByMe depends on the viewer, so the chips are rebuilt before any
            // notification; bindings then read lists that are already fresh.
            RebuildReactionChips();
            OnPropertyChanged(nameof(ReactionViewerUsername));
            OnPropertyChanged(nameof(ReactionChips));
            OnPropertyChanged(nameof(OwnReactionChips));
            OnPropertyChanged(nameof(HasOwnReactions));
            OnPropertyChanged(nameof(HasReactions));
            OnPropertyChanged(nameof(ShowGroupFooterReactionChips));
            OnPropertyChanged(nameof(ReactionSummaryText));
            NotifyVisualLayoutChanged();
        }
    }
    /// <summary>Чипы реакций под пузырём (переиспользуемое представление Reactions).</summary>
    [JsonIgnore]
    public IReadOnlyList<DiscussReactionChipItem> ReactionChips
    {
        get
        {
            // When the chip list is empty while reactions exist, it is built on first read. This
            // covers reactions that were stored without a rebuild.
            if (_reactionChips.Count == 0 &&
                _reactions != null &&
                _reactions.Count > 0)
            {
                RebuildReactionChips();
            }

            return _reactionChips;
        }
    }

    /// <summary>Чипы только для собственного сообщения; не суммируются через единый фотоальбом.</summary>
    [JsonIgnore]
    public IReadOnlyList<DiscussReactionChipItem> OwnReactionChips
    {
        get
        {
            // Built lazily the same way; chips from this message alone always target this
            // message's Id, even on an album leader.
            if (_ownReactionChips.Count == 0 && _reactions != null && _reactions.Count > 0)
                _ownReactionChips = BuildReactionChips(_reactions, _reactionViewerUsername, Id);

            return _ownReactionChips;
        }
    }

    public void SetReactionViewerUsername(string? username)
    {
        // Null becomes empty, and the property setter does the trimming, the rebuild and the
        // notifications.
        ReactionViewerUsername = username ?? string.Empty;
    }

    internal void ApplyReactionsWithoutNotify(
        Dictionary<string, List<string>>? reactions,
        string? viewerUsername)
    {
        // Stores a cleaned copy, so later changes to the caller's dictionary do not reach this
        // item.
        _reactions = CloneReactions(reactions);
        _reactionViewerUsername = (viewerUsername ?? string.Empty).Trim();
        _ownReactionChips = BuildReactionChips(_reactions, _reactionViewerUsername, Id);
        // Both fields end up pointing to the same list, even for an album leader. Merged album
        // chips appear only after RebuildReactionChips, and no change events are raised here.
        _reactionChips = _ownReactionChips;
    }

    internal void RebuildReactionChips()
    {
        // Own chips always come from this message alone. Only an album leader with more than one
        // item goes on to merge.
        _ownReactionChips = BuildReactionChips(Reactions, _reactionViewerUsername, Id);
        if (_isGroupedMediaLeader && _groupMediaItems.Count > 1)
        {
            var qViewer = (_reactionViewerUsername ?? string.Empty).Trim().TrimStart('@');
            // Emoji keys are compared ordinally after trimming; user names are deduplicated
            // ignoring case, and the first spelling is kept.
            var mergedUsers = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            // For each emoji, the message Id that the merged chip will target; kindHasMe records
            // whether that target holds the viewer's reaction.
            var kindTarget = new Dictionary<string, long>(StringComparer.Ordinal);
            var kindHasMe = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (var m in _groupMediaItems)
            {
                if (m.Reactions == null) continue;
                foreach (var kv in m.Reactions)
                {
                    var k = (kv.Key ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(k)) continue;
                    if (kv.Value == null || kv.Value.Count == 0) continue;
                    if (!mergedUsers.TryGetValue(k, out List<string>? mergedList))
                    {
                        // The list is created before its users are checked, so an emoji whose
                        // users are all blank leaves an empty list, and BuildReactionChipsCore
                        // drops it.
                        mergedList = new List<string>();
                        mergedUsers[k] = mergedList;
                    }

                    var containsMe = false;
                    foreach (var u in kv.Value)
                    {
                        var cleanU = (u ?? string.Empty).Trim().TrimStart('@');
                        if (string.IsNullOrWhiteSpace(cleanU))
                            continue;
                        if (!mergedList.Any(existing =>
                            string.Equals(existing, cleanU, StringComparison.OrdinalIgnoreCase)))
                        {
                            mergedList.Add(cleanU);
                        }

                        if (!string.IsNullOrEmpty(qViewer) &&
                            string.Equals(cleanU, qViewer, StringComparison.OrdinalIgnoreCase))
                        {
                            containsMe = true;
                        }
                    }

                    // Items with Id ≤ 0 add users but never become targets. If no item qualifies,
                    // the chip falls back to the leader's Id.
                    if (m.Id > 0)
                    {
                        bool hadMe = kindHasMe.TryGetValue(k, out var wasMe) && wasMe;
                        // The first item with an Id wins, unless a later one holds the viewer's
                        // reaction. Example: A(10) has 👍 from bob and B(11) has 👍 from the viewer;
                        // the target goes 10, then 11, and the users are [bob, viewer].
                        if (!kindTarget.ContainsKey(k) || (containsMe && !hadMe))
                        {
                            kindTarget[k] = m.Id;
                            kindHasMe[k] = containsMe;
                        }
                    }
                }
            }

            _reactionChips = BuildReactionChipsCore(mergedUsers, _reactionViewerUsername, Id, kindTarget);
        }
        else
        {
            _reactionChips = _ownReactionChips;
        }
    }

    public static List<DiscussReactionChipItem> BuildReactionChips(
        Dictionary<string, List<string>>? reactions,
        string? viewerUsername)
    {
        // Without a target Id, every chip gets TargetMessageId 0.
        return BuildReactionChipsCore(reactions, viewerUsername, 0, null);
    }

    public static List<DiscussReactionChipItem> BuildReactionChips(
        Dictionary<string, List<string>>? reactions,
        string? viewerUsername,
        long targetMessageId)
    {
        return BuildReactionChipsCore(reactions, viewerUsername, targetMessageId, null);
    }

    /// <summary>
    /// Emits one chip per non-blank emoji, in dictionary enumeration order. Users are trimmed,
    /// leading '@' signs are removed and duplicates are dropped ignoring case; an emoji left with
    /// no users produces no chip.
    /// </summary>
    private static List<DiscussReactionChipItem> BuildReactionChipsCore(
        Dictionary<string, List<string>>? reactions,
        string? viewerUsername,
        long defaultTargetMessageId,
        IReadOnlyDictionary<string, long>? targetByEmoji)
    {
        var chips = new List<DiscussReactionChipItem>();
        if (reactions == null || reactions.Count == 0)
            return chips;

        // An empty viewer never matches, so IsChosenByMe stays false for every chip.
        var clean = (viewerUsername ?? string.Empty).Trim().TrimStart('@');

        foreach (var entry in reactions)
        {
            var emoji = (entry.Key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(emoji))
                continue;

            if (entry.Value == null || entry.Value.Count == 0)
                continue;

            var users = new List<string>();
            var seenUsers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var isChosenByMe = false;
            foreach (var rawUser in entry.Value)
            {
                var username = (rawUser ?? string.Empty).Trim().TrimStart('@');
                if (string.IsNullOrWhiteSpace(username) || !seenUsers.Add(username))
                    continue;

                users.Add(username);
                if (!string.IsNullOrEmpty(clean) &&
                    string.Equals(username, clean, StringComparison.OrdinalIgnoreCase))
                {
                    isChosenByMe = true;
                }
            }

            if (users.Count == 0)
                continue;

            // The initial and gradient always come from the first user; SingleReactorUsername is
            // blank once two or more users reacted.
            var firstUser = users[0];
            var reactorInitial = ResolveReactionUserInitial(firstUser);
            // Example: 👍 from [alice, bob] gives "👍 alice, bob", and a single user gives "👍
            // alice".
            var tooltipBody = users.Count == 1 ? $"{emoji} {firstUser}" : $"{emoji} {string.Join(", ", users)}";

            // Per-emoji targets from an album merge take priority; any emoji missing from that map
            // uses the default Id.
            var chipTargetMessageId = targetByEmoji != null && targetByEmoji.TryGetValue(emoji, out var tid)
                ? tid
                : defaultTargetMessageId;

            chips.Add(new DiscussReactionChipItem
            {
                Emoji = emoji,
                Count = users.Count,
                Users = users,
                SingleReactorUsername = users.Count == 1 ? firstUser : string.Empty,
                SingleReactorInitial = reactorInitial,
                SingleReactorGradient = AvatarPaletteHelper.GetGradientBrush(0, firstUser),
                IsChosenByMe = isChosenByMe,
                TooltipText = tooltipBody,
                TargetMessageId = chipTargetMessageId
            });
        }

        return chips;
    }

    /// <summary>Буква аватара: первый буквенно-цифровой символ никнейма.</summary>
    public static string ResolveReactionUserInitial(string? username)
    {
        var u = (username ?? string.Empty).Trim().TrimStart('@');
        if (string.IsNullOrEmpty(u))
            return "?";
        foreach (var ch in u)
        {
            if (char.IsLetterOrDigit(ch))
                return char.ToUpperInvariant(ch).ToString();
        }

        return u.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Builds new lists throughout, so the copy can be changed without touching the source.
    /// </summary>
    public static Dictionary<string, List<string>> CloneReactions(Dictionary<string, List<string>>? source)
    {
        var clone = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (source == null || source.Count == 0)
            return clone;

        foreach (var kv in source)
        {
            // Keys that become equal after trimming collide; the later one in enumeration order
            // overwrites the earlier.
            var emoji = (kv.Key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(emoji))
                continue;
            if (kv.Value == null || kv.Value.Count == 0)
                continue;

            var users = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var rawUser in kv.Value)
            {
                var username = (rawUser ?? string.Empty).Trim().TrimStart('@');
                if (string.IsNullOrWhiteSpace(username) || !seen.Add(username))
                    continue;
                users.Add(username);
            }

            if (users.Count > 0)
                clone[emoji] = users;
        }

        return clone;
    }

    /// <summary>
    /// Each user keeps at most one reaction: the user is removed from every emoji, then added to
    /// the chosen one unless they already had it. Example: bob on 👍 choosing ❤ moves to ❤, and
    /// choosing 👍 again removes him; a 👍 left with no users is dropped.
    /// </summary>
    public static Dictionary<string, List<string>> ToggleReactionLocally(
        Dictionary<string, List<string>>? current,
        string? username,
        string? emoji)
    {
        var next = CloneReactions(current);
        var cleanUser = (username ?? string.Empty).Trim().TrimStart('@');
        var cleanEmoji = (emoji ?? string.Empty).Trim();
        // A blank user or emoji returns the cleaned copy without any toggle, and the input is
        // never modified.
        if (string.IsNullOrEmpty(cleanUser) || string.IsNullOrEmpty(cleanEmoji))
            return next;

        var hadSame = false;
        if (next.TryGetValue(cleanEmoji, out var sameUsers))
        {
            hadSame = sameUsers.Any(u => string.Equals(u, cleanUser, StringComparison.OrdinalIgnoreCase));
        }

        var emptyEmojis = new List<string>();
        foreach (var kv in next)
        {
            kv.Value.RemoveAll(u => string.Equals(u, cleanUser, StringComparison.OrdinalIgnoreCase));
            if (kv.Value.Count == 0)
                emptyEmojis.Add(kv.Key);
        }

        foreach (var emptyEmoji in emptyEmojis)
            next.Remove(emptyEmoji);

        if (!hadSame)
        {
            if (!next.TryGetValue(cleanEmoji, out var arr))
            {
                arr = new List<string>();
                next[cleanEmoji] = arr;
            }
            arr.Add(cleanUser);
        }

        return next;
    }

    /// <summary>
    /// Compares cleaned copies. Key order does not matter, and names are compared ignoring case,
    /// but user order does matter: [alice, bob] against [bob, alice] gives false.
    /// </summary>
    public static bool AreReactionsEquivalent(
        Dictionary<string, List<string>>? left,
        Dictionary<string, List<string>>? right)
    {
        var l = CloneReactions(left);
        var r = CloneReactions(right);
        if (l.Count != r.Count)
            return false;

        foreach (var kv in l)
        {
            if (!r.TryGetValue(kv.Key, out var rv))
                return false;
            if (kv.Value.Count != rv.Count)
                return false;

            for (var i = 0; i < kv.Value.Count; i++)
            {
                if (!string.Equals(kv.Value[i], rv[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
        }

        return true;
    }
    [JsonIgnore] public bool HasOwnSingleCaption
    {
        get
        {
            // Reads the raw Content, not EffectiveContent. Any text counts as a caption unless it
            // is a placeholder for the message's media kind.
            if (IsDeleted || string.IsNullOrWhiteSpace(Content))
                return false;

            // Each media flag runs its own check independently, so a message that matches several
            // kinds loses its caption if any one check finds a placeholder.
            if (IsAudioMedia)
            {
                if (IsAutoVoiceCaption(Content))
                    return false;
            }

            if (IsVideoMedia)
            {
                var c = Content!.Trim();
                if (c.Equals("[Video]", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Video", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Video message", StringComparison.OrdinalIgnoreCase) ||
                    DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(c, FileName, true))
                    return false;
            }

            if (IsImageMedia)
            {
                var c = Content!.Trim();
                if (c.Equals("[Photo]", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("[Image]", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Photo", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Image", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Photo message", StringComparison.OrdinalIgnoreCase) ||
                    DiscussDialogItem.IsSyntheticOrFileNameMediaPreview(c, FileName, false))
                    return false;
            }

            // A file caption that equals the file name, ignoring case and surrounding spaces,
            // counts as a placeholder.
            if (IsFileMedia)
            {
                var c = Content!.Trim();
                if (c.Equals("[Document]", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("[File]", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("Document", StringComparison.OrdinalIgnoreCase) ||
                    c.Equals("File", StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(FileName) &&
                     c.Equals(FileName!.Trim(), StringComparison.OrdinalIgnoreCase)))
                    return false;
            }

            return true;
        }
    }

    [JsonIgnore] public bool ShowTextContent
    {
        get
        {
            // Checked first, so a deleted message still shows its text row even when it also
            // carries a card.
            if (IsDeleted)
                return true;

            if (ShowProgressCard || ShowProgressBatchCard || ShowCallCard)
                return false;

            // An album leader shows only the group caption, and only when that caption's text is
            // non-blank; its own Content is ignored.
            if (_isGroupedMediaLeader && _groupMediaItems.Count > 1)
                return _hasGroupCaption && !string.IsNullOrWhiteSpace(_groupCaptionText);

            return HasOwnSingleCaption;
        }
    }
    [JsonIgnore] public bool IsSavedMessagesThread => DiscussDialogItem.IsSavedMessagesThreadKey(ThreadId, TaskId);

    /// <summary>
    /// READ status in any case, any ReadBy text, or a saved-messages thread counts as read.
    /// </summary>
    [JsonIgnore] public bool IsOutgoingRead =>
        string.Equals(DeliveryStatus, "READ", StringComparison.OrdinalIgnoreCase) ||
        !string.IsNullOrWhiteSpace(ReadBy) ||
        IsSavedMessagesThread;
    [JsonIgnore] public string DeliveryStatusIcon
    {
        get
        {
            if (IsDeleted)
                return string.Empty;

            // Deleted and failed messages show no icon; a sending message shows a clock; other
            // messages show one or two checks only when they are the user's own.
            return DeliveryState switch
            {
                MessageDeliveryState.Sending => "🕒",
                MessageDeliveryState.Failed => string.Empty,
                _ => IsOwnMessage ? IsOutgoingRead ? "✓✓" : "✓" : string.Empty
            };
        }
    }

    [JsonIgnore]
    public string ReadByTooltip
    {
        get
        {
            if (IsDeleted || !IsOwnMessage)
                return string.Empty;

            if (DeliveryState == MessageDeliveryState.Sending)
                return "Sending...";
            if (DeliveryState == MessageDeliveryState.Failed)
                return string.IsNullOrWhiteSpace(ErrorMessage) ? "Failed to send" : ErrorMessage!;

            var readByRaw = (ReadBy ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(readByRaw))
            {
                // ReadBy is split on commas, leading '@' signs are stripped, and duplicates are
                // removed ignoring case, keeping the first spelling. Example: "@ann, Bob,ann"
                // gives "Read by ann, Bob".
                var recipients = readByRaw
                    .Split(',',
                        StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(u => u.TrimStart('@'))
                    .Where(u => !string.IsNullOrWhiteSpace(u))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (recipients.Count > 0)
                    return $"Read by {string.Join(", ", recipients)}";
            }

            // Reached when ReadBy cleans down to nothing. Example: "@" still makes IsOutgoingRead
            // true, so the tooltip reads "Read".
            return IsOutgoingRead ? "Read" : "Sent";
        }
    }

    [JsonIgnore]
    public string DeliveryStatusColorHex
    {
        get
        {
            // In the light theme, a failed message uses a fixed hex literal instead of a palette
            // key.
            return DeliveryState switch
            {
                MessageDeliveryState.Sending => IsOwnMessage
                    ? ThemePalette.GetHex("Evtarel.Bubble.Out.Time")
                    : ThemePalette.GetHex("Evtarel.Text.Subtle"),
                MessageDeliveryState.Failed => ThemePalette.IsDarkActive
                    ? (IsOwnMessage ? ThemePalette.GetHex("Evtarel.Soft.RedFg") : ThemePalette.GetHex("Evtarel.Accent.Red"))
                    : "#DC2626",
                _ => IsOwnMessage
                    ? (IsOutgoingRead ? ThemePalette.GetHex("Evtarel.Bubble.Out.CheckRead") : ThemePalette.GetHex("Evtarel.Bubble.Out.CheckSent"))
                    : ThemePalette.GetHex("Evtarel.Text.Muted")
            };
        }
    }

    /// <summary>Цвет как на плитке присоединения / фото: часы — отправляется, галочки — после отправки / прочитано.</summary>
    [JsonIgnore]
    public string OverlayDeliveryStatusColorHex
    {
        get
        {
            // Unlike DeliveryStatusColorHex, other people's messages share the "sent" overlay
            // color here.
            return DeliveryState switch
            {
                MessageDeliveryState.Sending => ThemePalette.GetHex("Evtarel.Bubble.OverlaySending"),
                MessageDeliveryState.Failed => ThemePalette.GetHex("Evtarel.Bubble.OverlayFailed"),
                _ => IsOwnMessage
                    ? (IsOutgoingRead ? ThemePalette.GetHex("Evtarel.Bubble.OverlayRead") : ThemePalette.GetHex("Evtarel.Bubble.OverlaySent"))
                    : ThemePalette.GetHex("Evtarel.Bubble.OverlaySent")
            };
        }
    }

    /// <summary>Цвет основного текста: специальные карточки, call и т. д.</summary>
    [JsonIgnore]
    public string ContentForegroundHex
    {
        get
        {
            // Checks run in priority order: deleted, then missed call, then any call, then the
            // primary text color.
            if (IsDeleted)
                return IsOwnMessage && ThemePalette.IsDarkActive
                    ? ThemePalette.GetHex("Evtarel.Bubble.Out.Meta")
                    : ThemePalette.GetHex("Evtarel.Text.Muted");
            if (IsMissedCall)
                return ThemePalette.IsDarkActive
                    ? ThemePalette.GetHex("Evtarel.Soft.RedFg")
                    : ThemePalette.GetHex("Evtarel.Accent.RedButtonHover");
            if (IsCallMessage)
                return ThemePalette.GetHex("Evtarel.Soft.GreenFg");
            return ThemePalette.GetHex("Evtarel.Text.Primary");
        }
    }

    [JsonIgnore]
    public string ReactionSummaryText
    {
        get
        {
            // Reads raw Reactions. The count appears only when it is above 1, and entries are
            // joined by two spaces. Example: {👍:[a,b], ❤:[c]} gives "👍 2  ❤".
            if (IsDeleted || Reactions == null || Reactions.Count == 0)
                return string.Empty;

            var formatted = new List<string>();
            foreach (var kvp in Reactions)
            {
                if (kvp.Value == null || kvp.Value.Count <= 0)
                    continue;

                formatted.Add(kvp.Value.Count > 1
                    ? $"{kvp.Key} {kvp.Value.Count}"
                    : kvp.Key);
            }

            return string.Join("  ", formatted);
        }
    }

    /// <summary>
    /// ReactionChips may hold the merged album chips, while HasOwnReactions below looks at this
    /// message's own chips only.
    /// </summary>
    [JsonIgnore] public bool HasReactions => !IsDeleted && CanReactToMessage && ReactionChips.Count > 0;

    [JsonIgnore] public bool HasOwnReactions => !IsDeleted && CanReactToMessage && OwnReactionChips.Count > 0;

    /// <summary>
    /// Document attachment groups never show the footer chip row, even when they have reactions.
    /// </summary>
    [JsonIgnore]
    public bool ShowGroupFooterReactionChips => HasReactions && !IsDocumentAttachmentGroup;
}
