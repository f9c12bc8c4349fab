/*
 * Hosts a modal card for naming a new topic in a given project and reports the result through
 * events instead of closing itself. OpenForProject resets the fields and shows the card, the icon
 * buttons and title box update SelectedEmoji and the Create button, and Enter or Create calls
 * CommitTopic, which raises TopicConfirmed. Escape, the close buttons and backdrop clicks only
 * raise CloseRequested, and the host is expected to call ResetStateOnClose to hide the card.
 * BuildCanonicalTopicTaskId is a standalone static helper that touches no instance state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using EVTAREL.Discuss.Models;
using EVTAREL.Discuss.Services;

namespace EVTAREL.Discuss.Controls.Overlays;

public partial class CreateTopicOverlayControl : UserControl
{
    /// <summary>
    /// The first entry is the default icon. Each string serves as both the glyph and the button
    /// Tag, so highlighting depends on an exact ordinal match with SelectedEmoji.
    /// </summary>
    private static readonly string[] PresetEmojis =
    {
        "📌",
        "🏗\uFE0F",
        "⚡",
        "🧱",
        "📋",
        "🔧",
        "🛡\uFE0F",
        "📐",
    };

    /// <summary>
    /// Holds the same buttons as PnlEmojiPresets, in the same order, so restyling never has to walk
    /// the visual tree.
    /// </summary>
    private readonly List<Button> _emojiButtons = new();

    public event Action? CloseRequested;
    /// <summary>
    /// The arguments are the project, the icon and the trimmed title. Raising this event does not
    /// hide the overlay.
    /// </summary>
    public event Action<DiscussProjectItem, string, string>? TopicConfirmed;

    public string SelectedEmoji { get; private set; } = PresetEmojis[0];

    public string TopicTitle { get; private set; } = string.Empty;

    /// <summary>
    /// This is null while the overlay is closed, which makes a late CommitTopic do nothing.
    /// </summary>
    private DiscussProjectItem? _targetProject;

    public CreateTopicOverlayControl()
    {
        InitializeComponent();
        BuildEmojiPresetPills();
    }

    /// <summary>
    /// The same instance is reused, so every field is reset on each open. Clearing the text also
    /// raises TextChanged, which keeps Create disabled.
    /// </summary>
    internal void OpenForProject(DiscussProjectItem project)
    {
        _targetProject = project ?? throw new ArgumentNullException(nameof(project));
        SelectedEmoji = PresetEmojis[0];
        TopicTitle = string.Empty;
        TxtTopicTitle.Text = string.Empty;
        BtnCreateTopicConfirm.IsEnabled = false;
        TxtProjectSubtitle.Text = string.IsNullOrWhiteSpace(project.DisplayName)
            ? "Project-wide discussion channel"
            : $"Project: {project.DisplayName.Trim()}";
        RefreshEmojiButtonStyles();
        CreateTopicOverlay.Visibility = Visibility.Visible;
        DiscussMotionHelper.AnimateModalOpen(CreateTopicCard, CreateTopicOverlay, 8);
        // The focus call is queued on the dispatcher rather than run at once, so it happens after
        // the overlay has been made visible.
        Dispatcher.InvokeAsync(() => TxtTopicTitle.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    internal void ResetStateOnClose()
    {
        DiscussMotionHelper.ResetMotionState(CreateTopicCard, CreateTopicOverlay);
        CreateTopicOverlay.Visibility = Visibility.Collapsed;
        _targetProject = null;
    }

    private void BuildEmojiPresetPills()
    {
        PnlEmojiPresets.Children.Clear();
        _emojiButtons.Clear();
        foreach (var emoji in PresetEmojis)
        {
            var vector = new ColorEmojiVectorGlyph
            {
                Emoji = emoji,
                Width = 18,
                Height = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var btn = new Button
            {
                Content = vector,
                Tag = emoji,
                Width = 36,
                Height = 34,
                Margin = new Thickness(0, 0, 6, 4),
                Padding = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Style = TryFindResource("PillButtonStyle") as Style,
            };

            AutomationProperties.SetName(btn, $"Topic icon {emoji}");
            // In C# each foreach iteration gets its own copy of emoji, so every handler selects
            // its own icon.
            btn.Click += (_, _) =>
            {
                SelectedEmoji = emoji;
                RefreshEmojiButtonStyles();
                TxtTopicTitle.Focus();
            };

            _emojiButtons.Add(btn);
            PnlEmojiPresets.Children.Add(btn);
        }

        RefreshEmojiButtonStyles();
    }

    private void RefreshEmojiButtonStyles()
    {
        var blueStyle = TryFindResource("BluePillButtonStyle") as Style;
        var pillStyle = TryFindResource("PillButtonStyle") as Style;

        foreach (var btn in _emojiButtons)
        {
            bool selected = string.Equals(btn.Tag as string, SelectedEmoji, StringComparison.Ordinal);
            // When BluePillButtonStyle is missing, the selected button falls back to the plain
            // pill style. When both styles are missing, the buttons keep their current style.
            if (selected && blueStyle != null)
                btn.Style = blueStyle;
            else if (pillStyle != null)
                btn.Style = pillStyle;
        }
    }

    private void TxtTopicTitle_TextChanged(object sender, TextChangedEventArgs e)
    {
        BtnCreateTopicConfirm.IsEnabled = !string.IsNullOrWhiteSpace(TxtTopicTitle.Text);
    }

    private void TxtTopicTitle_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter only commits while Create is enabled, so a title made only of whitespace is
        // ignored.
        if (e.Key == Key.Return && BtnCreateTopicConfirm.IsEnabled)
        {
            e.Handled = true;
            CommitTopic();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseRequested?.Invoke();
        }
    }

    private void BtnCreateTopicConfirm_Click(object sender, RoutedEventArgs e) => CommitTopic();

    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseRequested?.Invoke();

    private void Backdrop_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside the card never reach here because Card_MouseDown marks them handled. The
        // OriginalSource check limits closing to clicks made directly on the dim backdrop.
        if (e.ChangedButton == MouseButton.Left && ReferenceEquals(e.OriginalSource, CreateTopicOverlay))
            CloseRequested?.Invoke();
    }

    private void Card_MouseDown(object sender, MouseButtonEventArgs e) => e.Handled = true;

    private void CommitTopic()
    {
        var project = _targetProject;
        var title = (TxtTopicTitle.Text ?? string.Empty).Trim();
        if (project is null || string.IsNullOrWhiteSpace(title))
            return;

        TopicTitle = title;
        TopicConfirmed?.Invoke(project, SelectedEmoji, title);
    }

    /// <summary>
    /// For example, "Payment gateway fix!" becomes PAYMENT_GATEWAY_FIX after runs of other
    /// characters are replaced and edge underscores trimmed. It is then cut to 16 characters as
    /// PAYMENT_GATEWAY_ and trimmed to PAYMENT_GATEWAY, giving TOPIC_PAYMENT_GATEWAY_ plus four
    /// random characters. Non-ASCII letters turn into underscores, and an empty result becomes
    /// TOPIC.
    /// </summary>
    internal static string BuildCanonicalTopicTaskId(string title)
    {
        var tidy = System.Text.RegularExpressions.Regex
            .Replace((title ?? string.Empty).ToUpperInvariant(), "[^A-Z0-9]+", "_")
            .Trim('_');
        if (tidy.Length > 16)
            tidy = tidy[..16].TrimEnd('_');
        if (tidy.Length == 0)
            tidy = "TOPIC";

        // The alphabet has 32 characters and leaves out I, O, 0 and 1. Each of the four characters
        // is drawn uniformly from it.
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        Span<char> suffix = stackalloc char[4];
        for (int i = 0; i < suffix.Length; i++)
            suffix[i] = alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(alphabet.Length)];

        return $"TOPIC_{tidy}_{new string(suffix)}";
    }
}
