/*
 * Builds the chat and social screens' controls with shared fonts, colours and a fixed layout grid,
 * and switches to system colours when Windows high contrast is on. Field puts a ChatTextInput
 * inside an inset panel and lays a placeholder label over it. The label shows or hides from the
 * input's text and focus events. ChatTextInput watches IME composition messages and exposes
 * whether a composition is in progress.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace RalriVo
{
    internal static class SocialChrome {
        /// <summary>
        /// Each size gives one column or row: a negative value becomes a 100% share of the leftover
        /// space, and any other value is an absolute pixel size. For example, columns {40, -1} give
        /// a 40-pixel column and one that fills the rest. FixedSize means the grid never adds extra
        /// cells.
        /// </summary>
        internal static TableLayoutPanel Grid(int[] columns, params int[] rows) {
            TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty,
                ColumnCount = columns.Length, RowCount = rows.Length, GrowStyle = TableLayoutPanelGrowStyle.FixedSize,
                BackColor = Color.Transparent };
            foreach (int width in columns) panel.ColumnStyles.Add(width < 0
                ? new ColumnStyle(SizeType.Percent, 100f) : new ColumnStyle(SizeType.Absolute, width));
            foreach (int height in rows) panel.RowStyles.Add(height < 0
                ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.Absolute, height));
            return panel;
        }
        internal static Label Label(string text, float points = 9.5f, bool bold = false) {
            // UseMnemonic is off, so an ampersand in the text is drawn as a literal character.
            return new Label { Text = text, Dock = DockStyle.Fill, Margin = Padding.Empty,
                TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, UseMnemonic = false,
                Font = new Font("Microsoft YaHei UI", points, bold ? FontStyle.Bold : FontStyle.Regular),
                ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText
                    : bold ? LauncherChrome.Ink : LauncherChrome.Muted,
                BackColor = Color.Transparent };
        }
        internal static ChromeButton Button(string name, string text, ChromeTone tone,
                ChromeGlyph glyph = ChromeGlyph.None) {
            return new ChromeButton { Name = name, Text = text, Tone = tone, Glyph = glyph,
                Dock = DockStyle.Fill, Margin = Padding.Empty, Font = new Font("Microsoft YaHei UI", 9.5f),
                Cursor = Cursors.Hand };
        }
        internal static Control Field(ChatTextInput input, Padding margin) {
            ChromePanel field = new ChromePanel(LauncherChrome.Inset, LauncherChrome.Rule, 6) {
                Dock = DockStyle.Fill, Padding = new Padding(10, 2, 9, 2), Margin = margin };
            TableLayoutPanel row = Grid(new[] { -1 }, -1);
            input.Margin = Padding.Empty;
            row.Controls.Add(input, 0, 0);
            field.Controls.Add(row);
            // An empty hint adds no placeholder.
            if (input.Hint.Length > 0) {
                Label placeholder = Label(input.Hint);
                placeholder.ForeColor = SystemInformation.HighContrast ? SystemColors.GrayText : LauncherChrome.Dim;
                placeholder.TabStop = false;
                placeholder.Click += delegate { input.Focus(); };
                field.Controls.Add(placeholder);
                // The hint shows only while the box is empty and not focused, so it disappears as
                // soon as the user clicks or tabs in.
                Action refresh = delegate { placeholder.Visible = input.TextLength == 0 && !input.Focused; };
                input.TextChanged += delegate { refresh(); };
                input.GotFocus += delegate { refresh(); };
                input.LostFocus += delegate { refresh(); };
                // The placeholder is added after the grid, so BringToFront is needed to draw it
                // over the input.
                placeholder.BringToFront();
                refresh();
            }
            field.Click += delegate { input.Focus(); };
            return field;
        }
        internal static ChromeAvatar Avatar(string name, SiteProfile profile = null) {
            ChromeAvatar avatar = new ChromeAvatar { Dock = DockStyle.Fill, Margin = Padding.Empty };
            // GetNextTextElement takes the first whole grapheme of the trimmed name, so a
            // surrogate pair or combining mark stays intact. For example, "  Ana" gives "A". A
            // null profile passes null for the colour.
            avatar.SetIdentity(StringInfo.GetNextTextElement(name.Trim()), true, profile == null ? null : profile.avatar_rgb);
            return avatar;
        }
    }

    internal sealed class ChatTextInput : TextBox {
        private const int WM_IME_STARTCOMPOSITION = 0x010D;
        private const int WM_IME_ENDCOMPOSITION = 0x010E;
        /// <summary>
        /// Set by WM_IME_STARTCOMPOSITION and cleared by WM_IME_ENDCOMPOSITION or by losing focus.
        /// </summary>
        private bool composing;
        internal string Hint { get; private set; }
        internal bool Composing { get { return composing; } }
        internal ChatTextInput(string hint, string caption = null) {
            Hint = hint;
            AccessibleName = caption ?? hint;
            // With only left and right anchors, the box stretches across its cell and stays
            // vertically centred.
            Anchor = AnchorStyles.Left | AnchorStyles.Right;
            Margin = new Padding(0, 0, 7, 0);
            BorderStyle = BorderStyle.None;
            BackColor = SystemInformation.HighContrast ? SystemColors.Window : LauncherChrome.Inset;
            ForeColor = SystemInformation.HighContrast ? SystemColors.WindowText : LauncherChrome.Ink;
            Font = new Font("Microsoft YaHei UI", 10.5f);
        }
        protected override void WndProc(ref Message message) {
            if (message.Msg == WM_IME_STARTCOMPOSITION) composing = true;
            if (message.Msg == WM_IME_ENDCOMPOSITION) composing = false;
            base.WndProc(ref message);
        }
        /// <summary>
        /// Clears the flag on focus loss as well, so it can't stay set if no end-composition
        /// message arrives.
        /// </summary>
        protected override void OnLostFocus(EventArgs e) { composing = false; base.OnLostFocus(e); }
    }
}
