/*
 * The setup's message box, drawn in the wizard's own style: a white card with an accent stripe and
 * a round badge coloured by the icon, the message, and flat buttons on the right for the
 * MessageBoxButtons asked for. It answers with the DialogResult of the button pressed, and Esc or
 * the close box gives the cancelling answer (Cancel, No, or OK when that is the only button).
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EVTAREL.Scheduler.Setup
{
    public static class SetupLuxuryDialog
    {
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            Color accent;
            string glyph;
            switch (icon)
            {
                case MessageBoxIcon.Error: accent = Color.FromArgb(220, 38, 38); glyph = "✖"; break;
                case MessageBoxIcon.Warning: accent = Color.FromArgb(217, 119, 6); glyph = "!"; break;
                case MessageBoxIcon.Question: accent = Color.FromArgb(2, 132, 199); glyph = "?"; break;
                default: accent = Color.FromArgb(2, 132, 199); glyph = "i"; break;
            }

            using (var form = new Form())
            {
                form.Text = caption ?? string.Empty;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.ShowInTaskbar = owner == null;
                form.StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent;
                form.BackColor = Color.White;
                form.Font = new Font("Segoe UI", 9.5F, FontStyle.Regular);
                EVTAREL.Scheduler.UI.WinFormsDpiHelper.ConfigureDpiContainer(form);

                var stripe = new Panel { Dock = DockStyle.Left, Width = 5, BackColor = accent };
                var badge = new Label
                {
                    Text = glyph,
                    Location = new Point(24, 22),
                    Size = new Size(36, 36),
                    TextAlign = ContentAlignment.MiddleCenter,
                    Font = new Font("Segoe UI", 13F, FontStyle.Bold),
                    ForeColor = Color.White,
                    BackColor = Color.Transparent
                };
                badge.Paint += (s, e) =>
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var b = new SolidBrush(accent)) e.Graphics.FillEllipse(b, 0, 0, badge.Width - 1, badge.Height - 1);
                    TextRenderer.DrawText(e.Graphics, badge.Text, badge.Font, badge.ClientRectangle, badge.ForeColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                };
                var message = new Label
                {
                    Text = text ?? string.Empty,
                    Location = new Point(76, 24),
                    AutoSize = true,
                    MaximumSize = new Size(380, 0),
                    ForeColor = Color.FromArgb(15, 23, 42),
                    UseMnemonic = false
                };
                form.Controls.Add(badge);
                form.Controls.Add(message);
                form.Controls.Add(stripe);

                DialogResult[] results;
                switch (buttons)
                {
                    case MessageBoxButtons.OKCancel: results = new[] { DialogResult.OK, DialogResult.Cancel }; break;
                    case MessageBoxButtons.YesNo: results = new[] { DialogResult.Yes, DialogResult.No }; break;
                    case MessageBoxButtons.YesNoCancel: results = new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                    case MessageBoxButtons.RetryCancel: results = new[] { DialogResult.Retry, DialogResult.Cancel }; break;
                    case MessageBoxButtons.AbortRetryIgnore: results = new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                    default: results = new[] { DialogResult.OK }; break;
                }

                int contentBottom = Math.Max(badge.Bottom, message.Top + message.PreferredSize.Height);
                int buttonTop = contentBottom + 22;
                int x = 476 - 16;
                for (int i = results.Length - 1; i >= 0; i--)
                {
                    bool primary = i == 0;
                    var button = new Button
                    {
                        Text = results[i].ToString(),
                        DialogResult = results[i],
                        Size = new Size(92, 34),
                        FlatStyle = FlatStyle.Flat,
                        BackColor = primary ? Color.FromArgb(15, 23, 42) : Color.FromArgb(226, 232, 240),
                        ForeColor = primary ? Color.White : Color.FromArgb(71, 85, 105),
                        Font = new Font("Segoe UI", 9.5F, primary ? FontStyle.Bold : FontStyle.Regular),
                        Cursor = Cursors.Hand
                    };
                    button.FlatAppearance.BorderSize = 0;
                    x -= button.Width;
                    button.Location = new Point(x, buttonTop);
                    x -= 8;
                    form.Controls.Add(button);
                    if (primary) form.AcceptButton = button;
                    if (i == results.Length - 1) form.CancelButton = button;
                }

                form.ClientSize = new Size(476, buttonTop + 34 + 18);
                var answer = form.ShowDialog(owner);
                // The close box answers like Esc: the last (cancelling) button.
                return answer == DialogResult.Cancel && Array.IndexOf(results, DialogResult.Cancel) < 0
                    ? results[results.Length - 1]
                    : answer;
            }
        }
    }
}
