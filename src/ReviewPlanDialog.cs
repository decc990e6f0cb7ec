/*
 * Shows a modal dialog where a student can view, edit and save a spaced-review plan, and lists the
 * tracked word records with their next due time. The constructor lays out the controls and wires
 * their events. When the dialog is shown outside preview mode, LoadAsync fetches a view through
 * the injected load delegate. ApplyView copies that view into the controls and keeps it as the
 * current view. SaveAsync checks the interval text, builds a plan from the controls, sends it with
 * the current view's revision through the save delegate, then applies the returned view.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RalriVo {
    internal sealed class ReviewPlanDialog : AccountTaskDialog {
        private readonly Func<Task<ReviewPlanView>> load;
        /// <summary>
        /// The save delegate gets the revision of the last applied view plus the new plan, and
        /// returns the updated view.
        /// </summary>
        private readonly Func<int, ReviewPlan, Task<ReviewPlanView>> save;
        internal readonly CheckBox EnabledPlan;
        internal readonly TextBox Intervals;
        internal readonly NumericUpDown NewWords;
        internal readonly NumericUpDown Reviews;
        internal readonly NumericUpDown Retry;
        internal readonly Label SourceInfo;
        internal readonly ListView Records;
        /// <summary>
        /// Holds the last view applied. It is null until a load succeeds, and SaveAsync does
        /// nothing while it is null because it needs the view's revision.
        /// </summary>
        private ReviewPlanView view;

        internal ReviewPlanDialog(Func<Task<ReviewPlanView>> load, Func<int, ReviewPlan, Task<ReviewPlanView>> save, Func<Task<ReviewPlanView>> calendarLoad = null) : base("艾宾浩斯复习计划 · 方块英语", "我的复习计划", "MC和启动器共用进度，老师的覆盖方案优先生效。", "保存我的方案", 720) {
            this.load = load;
            this.save = save;
            SourceInfo = AccountDialogStyle.Label("正在读取…", false);
            SourceInfo.AutoSize = true;
            SourceInfo.Dock = DockStyle.Top;
            SourceInfo.MaximumSize = new Size(460, 0);
            AddBody(SourceInfo);
            Button calendar = AccountDialogStyle.Button("查看每日单词计划", false);
            calendar.Name = "dailyPlanButton";
            calendar.Dock = DockStyle.Top;
            calendar.Height = 44;
            calendar.Margin = new Padding(0, 14, 0, 4);
            // With no calendar loader passed in, the daily-plan button stays disabled, because the
            // child dialog fetches its data through that loader.
            calendar.Enabled = calendarLoad != null;
            calendar.Click += delegate {
                using (DailyWordPlanDialog dialog = new DailyWordPlanDialog(calendarLoad)) {
                    // A session expiry raised by the child dialog goes into this dialog's own
                    // session-failure handling.
                    dialog.SessionExpired += delegate { HandleSessionFailure(new SessionExpiredException()); };
                    dialog.ShowDialog(this);
                }
            };
            AddBody(calendar);
            EnabledPlan = new CheckBox();
            EnabledPlan.Text = "启用我的间隔复习";
            EnabledPlan.AutoSize = true;
            EnabledPlan.Margin = new Padding(0, 16, 0, 12);
            AddBody(EnabledPlan);
            Intervals = AccountDialogStyle.Input("review-intervals", "复习间隔", 80, false);
            AddBody(AccountDialogStyle.FieldRow("复习间隔（天，递增，用逗号分开）", Intervals, "例如：1, 2, 4, 7, 15, 30；最多12个阶段，每阶段1–365天。"));
            NewWords = NumberField("每天新词上限", 0, 100);
            Reviews = NumberField("每天复习上限", 1, 500);
            Retry = NumberField("答错后再次复习（分钟）", 1, 1440);
            Label rules = AccountDialogStyle.Label("老师覆盖期间，仍可保存自己的方案；老师撤销覆盖后再生效。修改计划不会删除记录或重排已有到期时间。完成计划后可继续练习，提前答对不跳阶段。", true);
            rules.AutoSize = true;
            rules.MaximumSize = new Size(460, 0);
            rules.Margin = new Padding(0, 12, 0, 12);
            AddBody(rules);
            Records = new ListView();
            Records.View = View.Details;
            Records.FullRowSelect = true;
            Records.Height = 180;
            Records.Dock = DockStyle.Top;
            Records.BackColor = AccountDialogStyle.Field;
            Records.ForeColor = AccountDialogStyle.Text;
            Records.Columns.Add("词", 110);
            Records.Columns.Add("释义", 130);
            Records.Columns.Add("下次复习", 190);
            AddBody(Records);
            Submit.Click += async delegate {
                await SaveAsync();
            };
            Cancel.Text = "关闭";
            // Loading starts on Shown rather than in the constructor, so the form already exists
            // when busy and status text change. Preview mode skips the load.
            Shown += async delegate {
                if (!PreviewMode) {
                    await LoadAsync();
                }
            };
            // Saving stays disabled until ApplyView supplies a view, and with it a revision.
            Submit.Enabled = false;
        }

        /// <summary>
        /// Each call adds its own row to the body, in call order, with the label taking 65% and the
        /// spinner 35%. The min and max limit what can be typed in.
        /// </summary>
        private NumericUpDown NumberField(string label, int min, int max) {
            TableLayoutPanel row = new TableLayoutPanel();
            row.ColumnCount = 2;
            row.AutoSize = true;
            row.Dock = DockStyle.Top;
            row.Margin = new Padding(0, 0, 0, 10);
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65F));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35F));
            row.Controls.Add(AccountDialogStyle.Label(label, false), 0, 0);
            NumericUpDown input = new NumericUpDown();
            input.Minimum = min;
            input.Maximum = max;
            input.Dock = DockStyle.Fill;
            input.BackColor = AccountDialogStyle.Field;
            input.ForeColor = AccountDialogStyle.Text;
            row.Controls.Add(input, 1, 0);
            AddBody(row);
            return input;
        }

        internal void ApplyView(ReviewPlanView latest) {
            view = latest;
            // If the student has no plan of their own, the form shows a disabled default. Nothing
            // is sent until Submit is clicked.
            ReviewPlan plan = view.student ?? new ReviewPlan {enabled = false, interval_days = new[] {1, 2, 4, 7, 15, 30}, retry_minutes = 10, new_per_day = 20, reviews_per_day = 100};
            EnabledPlan.Checked = plan.enabled;
            Intervals.Text = string.Join(", ", plan.interval_days);
            // NumericUpDown throws if Value is set outside its Minimum..Maximum, so server values
            // must fit the ranges set in the constructor.
            NewWords.Value = plan.new_per_day;
            Reviews.Value = plan.reviews_per_day;
            Retry.Value = plan.retry_minutes;
            // A teacher override takes priority. Otherwise any effective_source other than
            // "student" is shown as the default plan.
            string source = view.teacher_override ? "老师覆盖方案" : (view.effective_source == "student" ? "我的方案" : "默认方案（未启用）");
            ReviewPlan effective = view.effective;
            SourceInfo.Text = "当前生效：" + source + "\r\n" +
                (effective.enabled ? "已启用" : "未启用") + "；间隔 " + string.Join("、", effective.interval_days) + " 天；每天新词 " + effective.new_per_day + " 个，复习 " + effective.reviews_per_day + " 个。\r\n" +
                "已记录 " + view.tracked + " 个词义，当前到期 " + view.due + " 个。下表最多显示 " + view.records_limit + " 条，含历史词表。";
            Records.Items.Clear();
            // A null records list gives an empty table.
            foreach (ReviewRecord record in view.records ?? new ReviewRecord[0]) {
                ListViewItem item = new ListViewItem(record.word);
                item.SubItems.Add(string.Join(" / ", record.meanings));
                // due is read as Unix seconds in UTC and shifted by 8 hours for display. For
                // example, due 0 shows as 01-01 08:00.
                DateTime local = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(record.due).AddHours(8);
                item.SubItems.Add(local.ToString("MM-dd HH:mm") + " 北京时间");
                Records.Items.Add(item);
            }
            Submit.Enabled = true;
            SetStatus(view.teacher_override ? "老师覆盖生效中。你保存的方案会保留，但不会替换老师规则。" : "保存后，下一道新题按计划选择；已有题目保留。", false);
        }

        internal async Task LoadAsync() {
            SetBusy(true, "正在读取…");
            try {
                ReviewPlanView loaded = await load();
                // The await can finish after the dialog has closed, so controls are only touched
                // if it has not been disposed.
                if (!IsDisposed) {
                    ApplyView(loaded);
                }
            } catch (Exception error) {
                // The base class handles session failures. Any other error shows its message as an
                // error status.
                if (!HandleSessionFailure(error) && !IsDisposed) {
                    SetStatus(error.Message, true);
                }
            } finally {
                if (!IsDisposed) {
                    SetBusy(false, "保存我的方案");
                    // If the first load fails, Submit stays disabled because view is still null.
                    // If a later reload fails, the earlier view remains, so saving is still
                    // allowed.
                    Submit.Enabled = view != null;
                }
            }
        }

        internal async Task SaveAsync() {
            // The Busy check stops a second save from starting while one is still running.
            if (Busy || view == null) return;
            // The text is split on runs of ASCII or full-width commas, the enumeration comma,
            // semicolons or whitespace, so "1，2、4" gives 1, 2, 4. Blank text gives one empty part,
            // which then fails parsing rather than the count check.
            string[] parts = System.Text.RegularExpressions.Regex.Split(Intervals.Text.Trim(), @"[,，、;；\s]+");
            int[] intervals = new int[parts.Length];
            if (parts.Length < 1 || parts.Length > 12) {
                SetStatus("请输入1–12个复习阶段。", true);
                return;
            }
            for (int index = 0; index < parts.Length; index++) {
                // Each stage must parse, be between 1 and 365, and be strictly greater than the
                // one before. For example, "1, 2, 2" and "1, 3, 2" both fail at the third part.
                if (!int.TryParse(parts[index], out intervals[index]) || intervals[index] < 1 || intervals[index] > 365 || (index > 0 && intervals[index] <= intervals[index - 1])) {
                    SetStatus("间隔必须是1–365天的递增整数，不能重复。", true);
                    return;
                }
            }
            ReviewPlan plan = new ReviewPlan {enabled = EnabledPlan.Checked, interval_days = intervals, retry_minutes = (int)Retry.Value, new_per_day = (int)NewWords.Value, reviews_per_day = (int)Reviews.Value};
            SetBusy(true, "正在保存…");
            try {
                ReviewPlanView saved = await save(view.revision, plan);
                if (!IsDisposed) {
                    ApplyView(saved);
                    // This replaces the status message that ApplyView has just set.
                    SetStatus(saved.teacher_override ? "我的方案已保存；当前仍按老师覆盖方案执行。" : "我的复习方案已保存。", false);
                }
            } catch (Exception error) {
                if (!HandleSessionFailure(error) && !IsDisposed) {
                    SetStatus(error.Message, true);
                }
            } finally {
                // Unlike LoadAsync, this step does not set Submit.Enabled itself.
                if (!IsDisposed) SetBusy(false, "保存我的方案");
            }
        }
    }
}
