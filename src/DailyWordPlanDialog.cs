/*
 * Shows a daily word plan loaded through a supplied asynchronous delegate, as a list with one bold
 * heading row per day followed by that day's words. The constructor builds the summary label and
 * list and wires both the Shown event and the refresh button to LoadAsync. LoadAsync guards
 * against overlapping loads, then hands the result to ApplyView, which rebuilds the whole list.
 * The bold font is owned by the dialog and released in Dispose.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo {
    internal sealed class DailyWordPlanDialog : AccountTaskDialog {
        /// <summary>
        /// Invoked again on every refresh and awaited on the dialog's context, so ApplyView runs on
        /// the UI thread.
        /// </summary>
        private readonly Func<Task<ReviewPlanView>> load;
        private readonly Label summary;
        private readonly ListView days;
        private readonly Font dayFont;

        internal DailyWordPlanDialog(Func<Task<ReviewPlanView>> load) : base("每日单词计划 · 方块英语", "每日单词计划", "按天列出要学的新词和要复习的词。", "刷新", 640) {
            this.load = load;
            summary = AccountDialogStyle.Label("正在读取…", false);
            summary.AutoSize = true;
            summary.Dock = DockStyle.Top;
            summary.MaximumSize = new Size(460, 0);
            summary.Margin = new Padding(0, 0, 0, 12);
            AddBody(summary);
            days = new ListView();
            days.Name = "daily-plan";
            days.View = View.Details;
            days.FullRowSelect = true;
            days.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            days.Height = 300;
            days.Dock = DockStyle.Top;
            days.BackColor = AccountDialogStyle.Field;
            days.ForeColor = AccountDialogStyle.Text;
            days.Columns.Add("日期 / 词", 140);
            days.Columns.Add("释义", 150);
            days.Columns.Add("状态", 150);
            // Derived from the form's font and shared by all heading rows; this dialog owns it and
            // disposes it.
            dayFont = new Font(Font, FontStyle.Bold);
            AddBody(days);
            // The base dialog's submit button acts as the refresh button.
            Submit.Click += async delegate {
                await LoadAsync();
            };
            Cancel.Text = "关闭";
            // Loads on first display, except in preview mode, where the placeholder text stays.
            Shown += async delegate {
                if (!PreviewMode) {
                    await LoadAsync();
                }
            };
        }

        private void ApplyView(ReviewPlanView view) {
            // Both a null view and a view without a calendar count as having no plan.
            DailyReviewCalendar calendar = view == null ? null : view.calendar;
            // Cleared first, so every load fully replaces the previous list.
            days.Items.Clear();
            if (calendar == null) {
                summary.Text = "暂时没有每日单词计划。";
                SetStatus("", false);
                return;
            }
            // The enabled line comes first, then each non-empty note on its own line; empty notes
            // add no blank line.
            summary.Text = (calendar.enabled ? "每日计划已启用。" : "每日计划未启用。") +
                (string.IsNullOrEmpty(calendar.forecast_note) ? "" : "\r\n" + calendar.forecast_note) +
                (string.IsNullOrEmpty(calendar.frozen_note) ? "" : "\r\n" + calendar.frozen_note);
            foreach (DailyReviewDay day in calendar.days ?? new DailyReviewDay[0]) {
                // 每天一行标题，下面是当天的词。
                string flags = (day.date == calendar.today ? " · 今天" : "") + (day.forecast ? " · 预测" : "") + (day.frozen ? " · 已冻结" : "");
                ListViewItem heading = new ListViewItem(day.date + flags);
                // A missing counts object shows as all zeros.
                DailyReviewCounts counts = day.counts ?? new DailyReviewCounts();
                // The relearn and extra figures appear only when they are above zero.
                heading.SubItems.Add("新词 " + counts.@new + " · 复习 " + counts.review + (counts.relearn > 0 ? " · 重学 " + counts.relearn : ""));
                heading.SubItems.Add("完成 " + counts.done + "/" + counts.total + (counts.extra > 0 ? " · 额外 " + counts.extra : ""));
                heading.Font = dayFont;
                heading.ForeColor = day.date == calendar.today ? AccountDialogStyle.Gold : AccountDialogStyle.Text;
                days.Items.Add(heading);
                foreach (DailyReviewWord row in day.rows ?? new DailyReviewWord[0]) {
                    // Word rows are indented with four spaces under their heading.
                    ListViewItem item = new ListViewItem("    " + row.word);
                    item.SubItems.Add(row.meaning ?? "");
                    item.SubItems.Add(StatusText(row));
                    days.Items.Add(item);
                }
            }
            // Counts days, including those with no word rows.
            int count = calendar.days == null ? 0 : calendar.days.Length;
            SetStatus(count == 0 ? "计划里还没有安排单词。" : "共 " + count + " 天。", false);
        }

        private static string StatusText(DailyReviewWord row) {
            // Known kinds and statuses are translated; an unknown value is shown as received, and
            // null becomes empty. Both pending and due map to the same text.
            string kind = row.kind == "new" ? "新词" : row.kind == "review" ? "复习" : row.kind == "relearn" ? "重学" : row.kind ?? "";
            string status = row.status == "done" ? "已完成" : row.status == "pending" || row.status == "due" ? "待完成" : row.status ?? "";
            // The separator appears only when both parts are present. For example, a kind of
            // review with a null status gives only the review label.
            return kind.Length == 0 || status.Length == 0 ? kind + status : kind + " · " + status;
        }

        private async Task LoadAsync() {
            // A click during a running load is ignored rather than queued.
            if (Busy) return;
            SetBusy(true, "正在读取…");
            try {
                ReviewPlanView loaded = await load();
                // The dialog may have been closed while the load was awaited.
                if (!IsDisposed) {
                    ApplyView(loaded);
                }
            } catch (Exception error) {
                // HandleSessionFailure gets the error first; only an error it does not handle is
                // shown here.
                if (!HandleSessionFailure(error) && !IsDisposed) {
                    // The summary is cleared only when nothing is listed, so a plan loaded earlier
                    // stays visible next to the error.
                    if (days.Items.Count == 0) summary.Text = "";
                    SetStatus(error.Message, true);
                }
            } finally {
                // Restores the button text to the refresh label.
                if (!IsDisposed) SetBusy(false, "刷新");
            }
        }

        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            // The base is disposed first; the font is released only on an explicit dispose.
            if (disposing) dayFont.Dispose();
        }
    }
}
