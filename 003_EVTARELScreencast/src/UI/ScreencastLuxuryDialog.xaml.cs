/*
 * Shows a modal message window in place of the standard message box and returns the button the
 * user picked as a MessageBoxResult. The Show overloads construct the window, whose constructor
 * sets the caption and body, colours the badge from the icon kind and builds the footer buttons.
 * ShowDialog then blocks until a button's Click handler stores its result in _result and closes
 * the window. Escape is routed to the one button marked as cancel. If the window closes any other
 * way, Show returns None.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace EVTAREL.Screencast.UI
{
    public partial class ScreencastLuxuryDialog : Window
    {
        /// <summary>
        /// Stays None unless a button's Click handler runs; Show reads it after ShowDialog returns.
        /// </summary>
        private MessageBoxResult _result = MessageBoxResult.None;
        /// <summary>
        /// Set to the button whose spec has IsCancel; every button set built below has exactly one,
        /// and Window_KeyDown clicks it on Escape.
        /// </summary>
        private Button? _cancelButton;

        public ScreencastLuxuryDialog(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon, bool hasOwner)
        {
            InitializeComponent();

            // An owned dialog stays out of the taskbar and centres on its owner; an unowned one
            // gets a taskbar entry and centres on the screen.
            this.ShowInTaskbar = !hasOwner;
            this.WindowStartupLocation = hasOwner ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;

            // Null, empty or whitespace captions fall back to the product name; others are
            // trimmed, e.g. "  Export  " becomes "Export".
            string effectiveCaption = string.IsNullOrWhiteSpace(caption) ? "EVTAREL Screencast" : caption.Trim();
            this.Title = effectiveCaption;
            TxtCaption.Text = effectiveCaption;

            // A null message shows as empty text, and CRLF pairs are normalised to a single LF.
            TxtBody.Text = (message ?? string.Empty).Replace("\r\n", "\n");

            ApplySemanticBadge(icon);
            // Runs after the badge; the same icon decides whether the default button is painted
            // red.
            BuildFooterButtons(buttons, icon);
        }

        public static MessageBoxResult Show(string message, string caption = "EVTAREL Screencast", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            return Show(null, message, caption, buttons, icon);
        }

        public static MessageBoxResult Show(Window? owner, string message, string caption = "EVTAREL Screencast", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.Information)
        {
            // The constructor has to know whether an owner exists before Owner is assigned,
            // because it picks the startup location and taskbar visibility from that flag.
            var dialog = new ScreencastLuxuryDialog(message, caption, buttons, icon, owner != null);
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            // Blocks until a button handler closes the window.
            dialog.ShowDialog();
            return dialog._result;
        }

        private void ApplySemanticBadge(MessageBoxImage icon)
        {
            // In WPF, Hand and Stop share Error's value, and Exclamation shares Warning's, so each
            // branch covers one kind of message.
            if (icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand)
            {
                BdgIcon.Background = CreateFrozenBrush(254, 242, 242);
                BdgIcon.BorderBrush = CreateFrozenBrush(254, 202, 202);
                TxtIconGlyph.Foreground = CreateFrozenBrush(220, 38, 38);
                TxtIconGlyph.Text = "✕";
            }
            else if (icon == MessageBoxImage.Warning || icon == MessageBoxImage.Exclamation)
            {
                BdgIcon.Background = CreateFrozenBrush(255, 251, 235);
                BdgIcon.BorderBrush = CreateFrozenBrush(253, 230, 138);
                TxtIconGlyph.Foreground = CreateFrozenBrush(217, 119, 6);
                TxtIconGlyph.Text = "!";
            }
            else if (icon == MessageBoxImage.Question)
            {
                BdgIcon.Background = CreateFrozenBrush(224, 242, 254);
                BdgIcon.BorderBrush = CreateFrozenBrush(186, 230, 253);
                TxtIconGlyph.Foreground = CreateFrozenBrush(2, 132, 199);
                TxtIconGlyph.Text = "?";
            }
            else
            {
                // Information, Asterisk, None and any other value reuse the Question colours, with
                // an "i" glyph instead.
                BdgIcon.Background = CreateFrozenBrush(224, 242, 254);
                BdgIcon.BorderBrush = CreateFrozenBrush(186, 230, 253);
                TxtIconGlyph.Foreground = CreateFrozenBrush(2, 132, 199);
                TxtIconGlyph.Text = "i";
            }
        }

        private void BuildFooterButtons(MessageBoxButton buttons, MessageBoxImage icon)
        {
            bool isDestructive = icon == MessageBoxImage.Error || icon == MessageBoxImage.Stop || icon == MessageBoxImage.Hand;

            // Each spec holds the label, the result to return, whether Enter triggers it, whether
            // Escape triggers it, and whether it is painted red.
            var buttonSpecs = new System.Collections.Generic.List<(string Text, MessageBoxResult Result, bool IsDefault, bool IsCancel, bool IsDestructive)>();

            switch (buttons)
            {
                // OK and any unlisted value give a single OK button that is both default and
                // cancel, so Enter and Escape both return OK.
                default:
                    buttonSpecs.Add(("OK", MessageBoxResult.OK, true, true, isDestructive));
                    break;
                case MessageBoxButton.OKCancel:
                    // Specs are in left-to-right order, so the default button always ends up
                    // rightmost and the dismissive one is the Escape target.
                    buttonSpecs.Add(("Cancel", MessageBoxResult.Cancel, false, true, false));
                    buttonSpecs.Add(("OK", MessageBoxResult.OK, true, false, isDestructive));
                    break;
                case MessageBoxButton.YesNo:
                    buttonSpecs.Add(("No", MessageBoxResult.No, false, true, false));
                    buttonSpecs.Add(("Yes", MessageBoxResult.Yes, true, false, isDestructive));
                    break;
                case MessageBoxButton.YesNoCancel:
                    buttonSpecs.Add(("Cancel", MessageBoxResult.Cancel, false, true, false));
                    // No is neither default nor cancel, so Escape in a YesNoCancel dialog returns
                    // Cancel, not No.
                    buttonSpecs.Add(("No", MessageBoxResult.No, false, false, false));
                    buttonSpecs.Add(("Yes", MessageBoxResult.Yes, true, false, isDestructive));
                    break;
            }

            // TryFindResource returns null when the style can't be found, which leaves the default
            // button style; the colours below are set as local values either way.
            var pillActionBtnStyle = TryFindResource("PillActionButtonStyle") as Style;

            for (int i = 0; i < buttonSpecs.Count; i++)
            {
                var spec = buttonSpecs[i];
                var btn = new Button
                {
                    Content = spec.Text,
                    Style = pillActionBtnStyle,
                    IsDefault = spec.IsDefault,
                    IsCancel = spec.IsCancel,
                    Margin = i > 0 ? new Thickness(10, 0, 0, 0) : new Thickness(0)
                };

                // Only a default button can be red, since isDestructive is only passed to default
                // specs.
                if (spec.IsDefault && spec.IsDestructive)
                {
                    btn.Background = CreateFrozenBrush(220, 38, 38);
                    btn.BorderBrush = CreateFrozenBrush(220, 38, 38);
                    btn.BorderThickness = new Thickness(1);
                    btn.Foreground = Brushes.White;
                }
                else if (spec.IsDefault)
                {
                    btn.Background = CreateFrozenBrush(2, 132, 199);
                    btn.BorderBrush = CreateFrozenBrush(2, 132, 199);
                    btn.BorderThickness = new Thickness(1);
                    btn.Foreground = Brushes.White;
                }
                else
                {
                    btn.Background = Brushes.White;
                    btn.BorderBrush = CreateFrozenBrush(203, 213, 225);
                    btn.BorderThickness = new Thickness(1);
                    btn.Foreground = CreateFrozenBrush(15, 23, 42);
                }

                // spec is a new local in each iteration, so each handler captures its own result.
                btn.Click += (_, _) =>
                {
                    _result = spec.Result;
                    this.Close();
                };

                if (spec.IsCancel)
                {
                    _cancelButton = btn;
                }

                PnlFooterButtons.Children.Add(btn);
            }
        }

        private void DragZone_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any exception from DragMove is ignored, and the window simply stays where it is.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    this.DragMove();
                }
                catch
                {
                }
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape && _cancelButton != null)
            {
                // Raising ClickEvent runs the cancel button's Click handler, which records its
                // result and closes the window. Marking the key handled stops further processing.
                _cancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                e.Handled = true;
            }
        }

        /// <summary>
        /// A frozen brush cannot be changed afterwards, and WPF does not track changes for it.
        /// </summary>
        private static Brush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }
    }
}
