using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RalriVo
{
    // 手机聊天记录式会话流：时间+气泡。用户上滑到未同步记录时，后台追加不强扯视线。
    internal sealed class ConversationHistory : Panel
    {
        private readonly TableLayoutPanel rows;
        private bool reflowing;
        private readonly ContextMenuStrip bubbleMenu;

        internal event EventHandler PositionChanged;
        internal int MessageCount { get { return rows.RowCount; } }
        internal bool AtEnd
        {
            // Having no scrollbar counts as being at the end, and so does being within 8 pixels of
            // the maximum.
            get { return !VerticalScroll.Visible || VerticalScroll.Value + VerticalScroll.LargeChange >= VerticalScroll.Maximum - 8; }
        }

        internal ConversationHistory()
        {
            rows = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                Margin = Padding.Empty,
                Padding = new Padding(3, 6, 3, 6)
            };
            bubbleMenu = new ContextMenuStrip();
            AutoScroll = true;
            BackColor = SystemInformation.HighContrast ? SystemColors.Window : LauncherChrome.Inset;
            Font = new Font("Microsoft YaHei UI", 11f);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            rows.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            Controls.Add(rows);
            bubbleMenu.Items.Add("复制消息", null, delegate
            {
                MessageBubble bubble = bubbleMenu.SourceControl as MessageBubble;
                if (bubble == null || bubble.IsDisposed || string.IsNullOrEmpty(bubble.Text)) return;
                // The clipboard can be held by another process; the copy is then dropped silently.
                try { Clipboard.SetText(bubble.Text); }
                catch (System.Runtime.InteropServices.ExternalException) { }
            });
            Disposed += delegate { bubbleMenu.Dispose(); };
            // Wrapping depends on width, so every resize remeasures all rows.
            ClientSizeChanged += delegate { if (MessageCount > 0) FitRows(); };
        }

        internal void Clear()
        {
            rows.SuspendLayout();
            try
            {
                // The children are copied to an array first, because disposing a child removes it
                // from the collection being walked.
                foreach (Control child in rows.Controls.Cast<Control>().ToArray()) child.Dispose();
                rows.RowStyles.Clear();
                rows.RowCount = 0;
            }
            finally { rows.ResumeLayout(true); }
            AutoScrollPosition = Point.Empty;
        }

        internal void Append(string friend, FriendMessage[] messages)
        {
            // Both values are read before any row is added. A reader scrolled up keeps the same
            // offset, while one already at the bottom follows the new messages.
            bool followBottom = AtEnd;
            int offset = -AutoScrollPosition.Y;
            rows.SuspendLayout();
            try
            {
                foreach (FriendMessage message in messages)
                {
                    // The post-increment yields the old count, which is the index of the new row.
                    int row = rows.RowCount++;
                    var bubble = new MessageBubble(message, friend, Font) { Dock = DockStyle.Fill, Margin = Padding.Empty, ContextMenuStrip = bubbleMenu };
                    // 58 is only a placeholder; FitRows replaces it with the measured height once
                    // a handle exists and the width is at least 100.
                    rows.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
                    rows.Controls.Add(bubble, 0, row);
                }
            }
            finally { rows.ResumeLayout(true); }
            FitRows();
            if (followBottom) MoveToEnd();
            else AutoScrollPosition = new Point(0, offset);
        }

        private void FitRows()
        {
            // The flag stops re-entry. ResumeLayout below can change the client size, which raises
            // ClientSizeChanged and would call FitRows again. Without a handle, or when the width
            // is under 100, rows keep their current heights.
            if (reflowing || !IsHandleCreated || ClientSize.Width < 100) return;
            reflowing = true;
            rows.SuspendLayout();
            try
            {
                using (Graphics graphics = CreateGraphics())
                {
                    // The scrollbar width is always reserved, whether or not the bar is showing.
                    int width = ClientSize.Width - rows.Padding.Horizontal - SystemInformation.VerticalScrollBarWidth;
                    for (int i = 0; i < rows.RowCount; i++)
                    {
                        var bubble = (MessageBubble)rows.GetControlFromPosition(0, i);
                        rows.RowStyles[i].Height = bubble.HeightFor(graphics, width);
                    }
                }
            }
            finally
            {
                rows.ResumeLayout(true);
                reflowing = false;
            }
        }

        internal void MoveToEnd()
        {
            // The target is clamped at 0 when the content is shorter than the view.
            AutoScrollPosition = new Point(0, Math.Max(0, rows.Height - ClientSize.Height + 2));
        }

        protected override void OnScroll(ScrollEventArgs se)
        {
            base.OnScroll(se);
            if (PositionChanged != null) PositionChanged(this, EventArgs.Empty);
        }

        internal sealed class MessageBubble : Control
        {
            /// <summary>
            /// The same flags are used to measure and to draw, so the painted wrap matches the
            /// measured height. NoPrefix keeps an ampersand literal.
            /// </summary>
            private const TextFormatFlags BodyFlags = TextFormatFlags.NoPrefix | TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding;
            private const TextFormatFlags MetaFlags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
            private static readonly Color Outgoing = Color.FromArgb(37, 68, 101);
            private static readonly Color Incoming = Color.FromArgb(29, 46, 66);
            private readonly string stamp;
            internal readonly bool FromFriend;

            internal MessageBubble(FriendMessage message, string friend, Font baseFont)
            {
                FromFriend = message.incoming;
                DateTime sent = DateTimeOffset.FromUnixTimeSeconds((long)message.created).LocalDateTime;
                // Today's messages show only the time; older ones also carry month and day.
                stamp = sent.ToString(sent.Date == DateTime.Today ? "HH:mm" : "MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                Text = message.body;
                // Screen readers get sender, time and text in one name; own messages use a fixed
                // label instead of the friend's name.
                AccessibleName = (FromFriend ? friend : "我") + " " + stamp + " " + Text;
                AccessibleRole = AccessibleRole.StaticText;
                Font = baseFont;
                TabStop = false;
                SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            }

            private Size Measure(Graphics g, int width)
            {
                int pad = LauncherChrome.Dip(g, 12f);
                // Text may use four fifths of the row minus padding on both sides, never less than
                // 60. With width 500 and pad 12 that is 400 - 24 = 376.
                int bubbleTextWidth = Math.Max(60, width * 4 / 5 - pad * 2);
                Size body = TextRenderer.MeasureText(g, Text, Font, new Size(bubbleTextWidth, int.MaxValue), BodyFlags);
                // Short messages still get a bubble at least 66 wide, and long ones never exceed
                // the wrap width.
                body.Width = Math.Max(LauncherChrome.Dip(g, 66f), Math.Min(body.Width, bubbleTextWidth));
                return body;
            }

            /// <summary>
            /// A new font is created on each call, and callers dispose it.
            /// </summary>
            private Font TimeFont() { return new Font(Font.FontFamily, Font.SizeInPoints * 0.8f); }

            internal int HeightFor(Graphics g, int width)
            {
                using (Font meta = TimeFont())
                {
                    Size body = Measure(g, width);
                    int metaHeight = TextRenderer.MeasureText(g, stamp, meta, Size.Empty, MetaFlags).Height;
                    // The fixed 32 covers the margins OnPaint puts around the bubble text and the
                    // gap above the timestamp.
                    return body.Height + metaHeight + LauncherChrome.Dip(g, 32f);
                }
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                Size body = Measure(g, ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
                int pad = LauncherChrome.Dip(g, 12f), margin = LauncherChrome.Dip(g, 7f);
                int width = body.Width + pad * 2;
                // Friend messages sit on the left and own messages on the right; the timestamp
                // follows the same side.
                int left = FromFriend ? margin : ClientSize.Width - width - margin;
                var rect = new Rectangle(left, margin, width, body.Height + margin * 2);
                bool highContrast = SystemInformation.HighContrast;
                Color ink = highContrast ? SystemColors.WindowText : LauncherChrome.Ink;
                LauncherChrome.PaintPanel(g, rect, 8,
                    highContrast ? SystemColors.Window : (FromFriend ? Incoming : Outgoing),
                    highContrast ? SystemColors.WindowText : Color.Transparent);
                TextRenderer.DrawText(g, Text, Font, new Rectangle(left + pad, margin * 2, body.Width, body.Height), ink, BodyFlags);
                var metaRect = new Rectangle(left, rect.Bottom + 3, width, Math.Max(1, Height - rect.Bottom - 4));
                using (Font meta = TimeFont())
                    TextRenderer.DrawText(g, stamp, meta, metaRect, highContrast ? ink : LauncherChrome.Muted,
                        MetaFlags | (FromFriend ? TextFormatFlags.Left : TextFormatFlags.Right));
            }

        }
    }
}
