/*
 * Exercises the game page's time and points display, its exchange buttons, entry gating and the
 * quiz dialog against the accounts service controlled through StandIn. It also runs offline checks
 * of the website buttons, the quiz preview entry point and LaunchAdmission's rules. Online tests
 * keep one order: StandIn.Reset restores the seeded students, Ui.FreshAppData isolates settings,
 * and then, inside Ui.Run, the launcher is opened and signed in before anything is read. Helpers
 * set a student's credits and minutes on the service, read them back, force a status-timer tick
 * and click an exchange button; each one waits until the UI or a private flag shows the outcome.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace RalriVo.Tests {
    // Play time and points on the game page against the account stand-in (alice: 25 min, 12 points;
    // bob: 4 min, 3 points; entry needs 10 min), the website pages, the quiz dialog and its preview, and the rules they rest on.
    public sealed class PlayTimeTests {
        /// <summary>
        /// BlockReason returns this text whenever the service data can't confirm enough time;
        /// several admission cases expect exactly this value.
        /// </summary>
        const string Unverified = "暂时无法核实游戏时间，请稍后重试。游戏尚未启动。";

        /// <summary>
        /// Changes only the service side; the window picks the values up on its next refresh, which
        /// is why tests tick afterwards.
        /// </summary>
        static void SetStudent(string student, int credits, int minutes) {
            StandIn.Post(StandIn.Accounts + "student", new { student, credits, minutes });
        }

        // {credits, minutes} of a student in the stand-in.
        static int[] Held(string login) {
            // Reads the service's whole state and picks the one row whose Login matches; Single
            // throws if there are none or several. The keys are read with the mixed casing the
            // service returns them in, Credits and minutes.
            var row = ((object[])((Dictionary<string, object>)StandIn.Get(StandIn.Accounts + "state"))["students"])
                .Cast<Dictionary<string, object>>().Single(student => (string)student["Login"] == login);
            return new[] { Convert.ToInt32(row["Credits"]), Convert.ToInt32(row["minutes"]) };
        }

        static string Text(Control form, string name) { return Ui.Find<Control>(form, name).Text; }

        // One tick of the 20-second status timer, until the game page shows the expected time and points.
        static void Tick(LauncherForm form, string time, string points) {
            // OnTick is protected on the WinForms Timer, so reflection raises the Tick event now
            // instead of waiting for the interval.
            typeof(Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Ui.Get<Timer>(form, "statusTimer"), new object[] { EventArgs.Empty });
            // The refresh is asynchronous, so Until pumps messages until both labels match; the
            // time and points pair also serves as the timeout message.
            Ui.Until(() => Text(form, "timeLabel") == time && Text(form, "exchangeHint") == points, time + " / " + points);
        }

        static void Exchange(LauncherForm form, int minutes) {
            // Exchange buttons are named buy plus their cost, e.g. buy5 or buy30.
            Ui.Find<Button>(form, "buy" + minutes).PerformClick();
            // exchanging is the form's in-flight flag; it is cleared whether the exchange
            // succeeded or was refused.
            Ui.Until(() => !Ui.Get<bool>(form, "exchanging"), "the exchange");
        }

        [Fact]
        public void GamePageShowsTimeAndPointsAndTheStatusTimerRefreshesThem() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    Tick(form, "今日剩余 25 分钟", "可用 12 积分");
                    SetStudent("alice", 5, 30);
                    // After the service change to 5 points and 30 minutes, one forced tick must
                    // show both new values.
                    Tick(form, "今日剩余 30 分钟", "可用 5 积分");
                }
            });
        }

        [Fact]
        public void ExchangeMovesPointsToMinutesAndShowsTheServiceRefusal() {
            StandIn.Reset();
            // Seeded before the window opens, so the first tick already reads 15 points.
            SetStudent("alice", 15, 25);
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    Tick(form, "今日剩余 25 分钟", "可用 15 积分");
                    Exchange(form, 5);
                    // 15 − 5 = 10 points and 25 + 5 = 30 minutes, so one point bought one minute.
                    Assert.Equal(new[] { 10, 30 }, Held("alice"));
                    Assert.Equal("已用 5 积分换 5 分钟游戏时间。", Text(form, "statusLabel"));
                    Assert.Equal("今日剩余 30 分钟", Text(form, "timeLabel"));
                    Assert.Equal("可用 10 积分", Text(form, "exchangeHint"));
                    // With 10 points held, buy10 stays enabled while buy30 costs more than is
                    // held.
                    Assert.True(Ui.Find<Button>(form, "buy10").Enabled);
                    Assert.False(Ui.Find<Button>(form, "buy30").Enabled);

                    // Points are emptied on the service only; the window still shows 10, so buy10
                    // is clickable and the refusal has to come from the service.
                    SetStudent("alice", 0, 30);
                    Exchange(form, 10);
                    Assert.Equal("可用积分不够，先答题攒积分。", Text(form, "statusLabel"));
                    // The refused exchange leaves the service state unchanged.
                    Assert.Equal(new[] { 0, 30 }, Held("alice"));
                }
            });
        }

        [Fact, Trait("Category", "Offline")]
        public void WebsiteButtonsOpenTheirPagesOrShowTheAddress() {
            Ui.FreshAppData();
            Ui.Run(delegate {
                SocialWebPackage.Register();
                using (var form = new LauncherForm(false)) {
                    form.Show();
                    // Waits only until the probe leaves its checking text, whatever the result,
                    // because this offline test needs no server.
                    Ui.Until(() => Text(form, "serverLabel") != "●  正在检查服务器", "the server probe");
                    var opened = new List<string>();
                    // Replacing the form's OpenStudyBrowserForTest delegate records, in click
                    // order, each target the buttons hand over to be opened.
                    Ui.Set(form, "OpenStudyBrowserForTest", new Action<string>(opened.Add));
                    Ui.Find<Button>(form, "studyButton").PerformClick();
                    Assert.Equal("已打开单词练习。", Text(form, "statusLabel"));
                    Ui.Find<Button>(form, "quizButton").PerformClick();
                    // The quiz button shows a reminder instead of an opened-page message, yet its
                    // address is still recorded as the second target.
                    Assert.Equal("答题前，确认云帆平台账号已关联你现在玩的方块英语账号。", Text(form, "statusLabel"));
                    Ui.Find<Button>(form, "pointsShopButton").PerformClick();
                    Assert.Equal("已打开积分商城。", Text(form, "statusLabel"));
                    Assert.Equal(new[] { "https://privovex.example/learning/word-practice/", "https://privovex.example/learning/word-exam/",
                        "https://learning-platform.example/learning/points-shop/" }, opened);

                    // An opener that throws, as a failed process start does, must be caught and
                    // turned into a status line that shows the address.
                    Ui.Set(form, "OpenStudyBrowserForTest", new Action<string>(target => { throw new Win32Exception(2); }));
                    Ui.Find<Button>(form, "studyButton").PerformClick();
                    Assert.Equal("没能打开浏览器，可以访问 https://privovex.example/learning/word-practice/", Text(form, "statusLabel"));
                }
            });
        }

        [Fact]
        public void EntryIsBlockedWhenTimeIsShortAndAllowedAfterAnExchange() {
            StandIn.Reset();
            // 4 minutes is below the 10 needed to enter, and 10 points are enough for the buy10
            // exchange.
            SetStudent("bob", 10, 4);
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "bob");
                    Tick(form, "今日剩余 4 分钟", "可用 10 积分");
                    Button play = Ui.Find<Button>(form, "playButton");
                    ToolTip tips = Ui.Get<ToolTip>(form, "tips");
                    Assert.Equal("时间不足", play.Text);
                    Assert.False(play.Enabled);
                    // The tooltip carries the full reason while the button itself shows a short
                    // label.
                    Assert.Equal("今日剩余 4 分钟，进游戏需要满 10 分钟。先答题攒积分，再用积分换时间。", tips.GetToolTip(play));

                    Exchange(form, 10);
                    // 4 + 10 = 14 minutes clears the 10-minute threshold, so play is enabled
                    // again.
                    Assert.Equal("今日剩余 14 分钟", Text(form, "timeLabel"));
                    Assert.Equal("开始游戏", play.Text);
                    Assert.True(play.Enabled);
                }
            });
        }

        // The answer comes back after Escape has closed the dialog and its caller has disposed it.
        [Fact]
        public void QuizDialogClosedWhileAnAnswerIsPendingLeavesItsControlsAlone() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    // Built directly from the form's current client and session token, so the
                    // dialog uses the signed-in account.
                    var dialog = new QuizDialog((AccountClient)Ui.Call(form, "CurrentGameClient"), Ui.Get<AccountSession>(form, "accountSession").token, null);
                    dialog.Show();
                    Ui.Until(() => Ui.Get<QuizQuestion>(dialog, "currentQuestion") != null, "a question");
                    // Submit is started and not awaited, so the answer is still in flight when the
                    // dialog closes.
                    var answer = (System.Threading.Tasks.Task)typeof(QuizDialog).GetMethod("Submit", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(dialog, new object[] { "A", null });
                    dialog.Close();
                    dialog.Dispose();
                    // Ui.Wait pumps messages so the answer's continuation runs against the
                    // disposed dialog; GetResult rethrows if the task failed.
                    Ui.Wait(answer);
                    // If the strip did show, its feedback text becomes the failure message.
                    Assert.False(Ui.Get<Panel>(dialog, "feedbackStrip").Visible, Ui.Get<Label>(dialog, "feedbackText").Text);
                }
            });
        }

        [Fact, Trait("Category", "Offline")]
        public void QuizPreviewDrawsEachStateAndReportsItsLayoutChecks() {
            // A unique folder per run, so files left by an earlier run can't satisfy the checks.
            string folder = Path.Combine(Path.GetTempPath(), "ralrivo-quiz-" + Guid.NewGuid().ToString("N"));
            int code = 0;
            Ui.Run(delegate {
                // The finally resets the static QuizDialog.PreviewMode so later tests don't run in
                // preview mode.
                try { code = (int)typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--quiz-preview", folder } }); }
                finally { QuizDialog.PreviewMode = false; }
            });
            // Four states at two scales give eight PNG files; FileInfo.Length throws if one is
            // missing, and an empty one fails the assert.
            foreach (string state in new[] { "choice-wrong", "choice-right", "five-wrong", "spell-wrong" })
                foreach (string scale in new[] { "100", "125" })
                    Assert.True(new FileInfo(Path.Combine(folder, state + "-" + scale + ".png")).Length > 0, state + "-" + scale);
            // Under Mono the 150% check fails (see layout-error.txt); the outcome file must say which way it went.
            Assert.Equal(code == 0, File.Exists(Path.Combine(folder, "layout-checks.json")));
            // Exactly one outcome file is expected: layout-checks.json when Main returns 0,
            // layout-error.txt otherwise.
            Assert.Equal(code != 0, File.Exists(Path.Combine(folder, "layout-error.txt")));
        }

        [Fact, Trait("Category", "Offline")]
        public void AdmissionNeedsTheServiceToConfirmEnoughTime() {
            // Builds a state with only the remaining seconds and the entry's minimum and lock set,
            // so each case varies one input.
            Func<int?, int, bool, string> reason = (seconds, minimum, locked) => LaunchAdmission.BlockReason(new LauncherState {
                remaining_seconds = seconds, entry = new QuizEntryState { minimum_minutes = minimum, locked = locked } });
            Assert.Equal(Unverified, LaunchAdmission.BlockReason(null));
            Assert.Equal(Unverified, LaunchAdmission.BlockReason(new LauncherState { remaining_seconds = 3600 }));
            // Even with an hour left, a minimum of 241 gives the unverified text rather than a
            // shortage message.
            Assert.Equal(Unverified, reason(3600, 241, false));
            Assert.Equal(Unverified, reason(null, 10, false));
            // Unknown seconds with a zero minimum leave nothing to block.
            Assert.Null(reason(null, 0, false));
            // 600 seconds is exactly 10 minutes, and that boundary is allowed.
            Assert.Null(reason(600, 10, false));
            // 599 seconds shows as 9 minutes: minutes round down, and one second short blocks
            // entry.
            Assert.Equal("今日剩余 9 分钟，进游戏需要满 10 分钟。先答题攒积分，再用积分换时间。", reason(599, 10, false));
            // Negative seconds show as 0 minutes.
            Assert.StartsWith("今日剩余 0 分钟，", reason(-30, 10, false));
            // With locked set, an hour above the minimum is still blocked.
            Assert.StartsWith("今日剩余 60 分钟，", reason(3600, 10, true));

            bool started = false;
            // A state source that returns null makes StartVerified throw IOException without ever
            // calling the start action.
            Assert.Throws<IOException>(() => LaunchAdmission.StartVerified(() => null, () => started = true));
            Assert.False(started);
        }

        [Fact]
        public void ExchangeStaysWithinPointsTheServiceLastConfirmed() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    Tick(form, "今日剩余 25 分钟", "可用 12 积分");
                    // ExchangeAsync is called directly, past the disabled button; 30 exceeds the
                    // 12 points last confirmed, and the message differs from the service refusal
                    // seen earlier.
                    Ui.Call(form, "ExchangeAsync", 30);
                    Assert.Equal("可用积分不足，先答题攒积分。", Text(form, "statusLabel"));
                    // Both values are unchanged, so the service state was not altered.
                    Assert.Equal(new[] { 12, 25 }, Held("alice"));

                    // The points can't be read any more: the ones shown before no longer enable an exchange.
                    StandIn.Post(StandIn.Accounts + "expire", new { student = "alice" });
                    // Ui.Call pumps the returned task to its end, so the labels already reflect
                    // the failed refresh.
                    Ui.Call(form, "RefreshQuizStateSilentAsync");
                    Assert.Equal("积分暂未刷新", Text(form, "exchangeHint"));
                    // None of the four costs stays enabled once the points can't be confirmed.
                    Assert.False(new[] { 1, 5, 10, 30 }.Any(cost => Ui.Find<Button>(form, "buy" + cost).Enabled));
                }
            });
        }
    }
}
