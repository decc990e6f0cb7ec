using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace RalriVo.Tests {
    // Signing in and staying signed in, from the window against the account and website stand-ins.
    public sealed class AccountTests {
        /// <summary>
        /// The state route returns a dictionary whose sessions entry is an object array of
        /// dictionaries, each with student and expired.
        /// </summary>
        static Dictionary<string, object> State() { return (Dictionary<string, object>)StandIn.Get(StandIn.Accounts + "state"); }

        /// <summary>
        /// Counts the student's sessions that are not marked expired. After an account switch, the
        /// earlier student's count drops to zero.
        /// </summary>
        static int LiveSessions(string student) {
            return ((object[])State()["sessions"]).Cast<Dictionary<string, object>>()
                .Count(session => (string)session["student"] == student && !(bool)session["expired"]);
        }

        /// <summary>
        /// Searches the whole control tree by name. Single throws when no control or more than one
        /// control has that name, so a renamed or duplicated control fails the test.
        /// </summary>
        static string Text(Control form, string name) { return form.Controls.Find(name, true).Single().Text; }

        [Fact]
        public void SignInShowsStudentAndRolesThenSwitchingLogsTheEarlierSessionOut() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    Assert.Equal("小艾 Alice", Text(form, "accountName"));
                    Assert.Equal(new[] { "Alice_01" }, Ui.Find<ComboBox>(form, "roleBox").Items.Cast<GameRole>().Select(role => role.name));
                    Assert.Equal("切换账号", Text(form, "accountButton"));
                    // Signing in opens exactly one live session on the service.
                    Assert.Equal(1, LiveSessions("alice"));

                    StandIn.SignIn(form, "bob");
                    Assert.Equal("阿博 Bob", Text(form, "accountName"));
                    // Switching to bob in the same window expires alice's session on the service,
                    // not just in the window.
                    Assert.Equal(0, LiveSessions("alice"));
                    Assert.Equal(1, LiveSessions("bob"));
                }
            });
        }

        [Fact]
        public void TopBarShowsTheServerStatusWithPlayersInGame() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    // The server label starts with zero players before anyone enters the game.
                    Assert.Equal("●  服务器在线  ·  0 人", Text(form, "serverLabel"));
                    StandIn.SignIn(form, "alice");
                    // alice enters the game: the account tunnel asks for her ticket.
                    var role = (GameRole)Ui.Find<ComboBox>(form, "roleBox").SelectedItem;
                    new AccountClient(Ui.Get<Release>(form, "latestRelease").account).Ticket(Ui.Get<AccountSession>(form, "accountSession").token, role.id);
                    // ProbeServerAsync is called directly so the label updates without waiting for
                    // the window's own probe.
                    Ui.Call(form, "ProbeServerAsync");
                    Assert.Equal("●  服务器在线  ·  1 人", Text(form, "serverLabel"));
                }
            });
        }

        // The dialog's modes, offered when it is not the single-entry sign-in, on the game service's route.
        [Fact]
        public void LoginDialogModesSignInAndRefuseMistakes() {
            StandIn.Reset();
            // CheckRelease gives the account settings every dialog's client is built from. This
            // test calls no FreshAppData, since it never opens the launcher window.
            Release release = new LauncherCore().CheckRelease();
            Ui.Run(delegate {
                // Opens a dialog, picks the mode's radio button, fills it, and submits. With a
                // refused text it returns null after checking the dialog's status line; otherwise
                // it returns the session once the dialog closes with OK.
                Func<string, string, Action<SiteLoginDialog>, string, AccountSession> signIn = (mode, student, fill, refused) => {
                    Func<CancellationToken, Task<AccountClient>> prepare = _ => Task.FromResult(new AccountClient(release.account));
                    using (var dialog = new SiteLoginDialog(prepare, null, "", null, _ => { }, _ => { })) {
                        dialog.Show();
                        Ui.Find<RadioButton>(dialog, mode).Checked = true;
                        fill(dialog);
                        // Approval starts before SubmitAsync because a website submit waits for
                        // the code to be confirmed. Student is null for the legacy modes and for a
                        // submit that is refused before any pairing starts.
                        Task<string> approval = student == null ? null : StandIn.Approve(student);
                        Ui.Wait(dialog.SubmitAsync());
                        if (refused != null) {
                            Assert.Equal(refused, Text(dialog, "dialog-status"));
                            return null;
                        }
                        Assert.Equal(DialogResult.OK, dialog.DialogResult);
                        // Waits for the approval task too, so a failure in approving shows up in
                        // this test.
                        if (approval != null) Ui.Wait(approval);
                        return dialog.Session;
                    }
                };
                Action<SiteLoginDialog, string, string> oldAccount = (dialog, login, password) => {
                    Ui.Find<TextBox>(dialog, "site-mc-account").Text = login;
                    Ui.Find<TextBox>(dialog, "site-mc-password").Text = password;
                };

                // The website sign-in for alice brings back her single role Alice_01.
                AccountSession linked = signIn("site-login-mode", "alice", _ => { }, null);
                Assert.True(linked.IsWebsite);
                Assert.Equal("Alice_01", linked.account.roles.Single().name);

                signIn("site-enroll-mode", null, dialog => Ui.Find<TextBox>(dialog, "site-role-name").Text = "carol the 1st", "请输入游戏角色名：1–16 位英文字母、数字或下划线。");
                AccountSession enrolled = signIn("site-enroll-mode", "carol", dialog => Ui.Find<TextBox>(dialog, "site-role-name").Text = "Carol_2026", null);
                Assert.Equal("Carol_2026", enrolled.account.roles.Single().name);

                // The legacy mode signs dave in with his old account's password; the session is
                // not a website session and holds Dave_MC.
                AccountSession legacy = signIn("legacy-login-mode", null, dialog => oldAccount(dialog, "dave", "dragon123"), null);
                Assert.False(legacy.IsWebsite);
                Assert.Equal("Dave_MC", legacy.account.roles.Single().name);
                // A wrong password leaves the dialog open with the "account or password wrong"
                // status.
                signIn("legacy-login-mode", null, dialog => oldAccount(dialog, "dave", "wrong-one"), "账号或密码不对。");

                StandIn.Reset();
                // After the reset, carol's website session that links dave's old account holds
                // only dave's Dave_MC role.
                AccountSession moved = signIn("site-link-mode", "carol", dialog => oldAccount(dialog, "dave", "dragon123"), null);
                Assert.True(moved.IsWebsite);
                Assert.Equal("Dave_MC", moved.account.roles.Single().name);
            });
        }

        [Fact]
        public void RememberedSessionSignsInAtStartUntilTheServiceSaysItExpired() {
            StandIn.Reset();
            string appData = Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    // Closing the window ends this launch; the second window below opens on the
                    // same app data.
                    form.Close();
                }
                string saved = File.ReadAllText(Path.Combine(appData, "preferences.json"));
                // The remembered sign-in still works at the next launch although SessionToken is
                // saved empty and no pvx_ text appears in the file.
                Assert.Contains("\"SessionToken\":\"\"", saved);
                Assert.DoesNotContain("pvx_", saved);

                using (LauncherForm form = StandIn.OpenLauncher()) {
                    Ui.Until(() => Text(form, "accountName") == "小艾 Alice", "the automatic sign-in");
                    Assert.Equal("已自动登录。", Text(form, "statusLabel"));

                    StandIn.Post(StandIn.Accounts + "expire", new { student = "alice" });
                    Ui.Call(form, "MaintainAccountAsync");
                    // The status says the sign-in expired and the server connection is unaffected;
                    // the account button reverts to sign-in.
                    Assert.Equal("登录已过期，请重新登录。服务器连接不受影响。", Text(form, "statusLabel"));
                    Assert.Equal("登录", Text(form, "accountButton"));
                    form.Close();
                }
                // The expired session leaves no token in the preferences once the window closes.
                Assert.Equal("", LauncherCore.LoadPreferences(appData).SessionToken);
            });
        }

        // The 20-second upkeep: a remembered old-MC-account session is renewed within a day of its expiry,
        // and a website session's profile follows the website.
        [Fact]
        public void UpkeepRenewsBeforeExpiryAndRefreshesTheProfile() {
            StandIn.Reset();
            string appData = Ui.FreshAppData();
            Release release = new LauncherCore().CheckRelease();
            // Signs dave in before any window exists and saves the session as remembered, so the
            // window's start-up signs in from these preferences.
            AccountSession earlier = new AccountClient(release.account).Login("dave", "dragon123", false, true);
            LauncherCore.SavePreferences(appData, new Preferences { AccountLogin = "dave", SessionToken = earlier.token, SessionRemembered = true, SessionExpiresUtc = earlier.expires_utc });
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    Ui.Until(() => Text(form, "accountName") == "dave", "the automatic sign-in");
                    var session = Ui.Get<AccountSession>(form, "accountSession");
                    // Pulls the expiry to two hours ahead, inside the one-day renewal window, so
                    // the upkeep renews it.
                    session.expires_utc = DateTime.UtcNow.AddHours(2).Ticks;
                    Ui.Call(form, "MaintainAccountAsync");
                    // The renewed expiry lies more than 20 days ahead and is also written back to
                    // the preferences.
                    Assert.True(new DateTime(session.expires_utc) > DateTime.UtcNow.AddDays(20));
                    Assert.Equal(session.expires_utc, LauncherCore.LoadPreferences(appData).SessionExpiresUtc);

                    StandIn.SignIn(form, "alice");
                    StandIn.Post(StandIn.Accounts + "student", new { student = "alice", nickname = "艾艾" });
                    Ui.Call(form, "MaintainAccountAsync");
                    Assert.Equal("艾艾", Text(form, "accountName"));
                }
            });
        }

        // A launcher-platform account without a Block English role sets one up through the website.
        [Fact]
        public void PlatformAccountSetsUpItsBlockEnglishRole() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "carol");
                    // carol's website account starts with no game roles.
                    Assert.Equal(0, Ui.Find<ComboBox>(form, "roleBox").Items.Count);
                    // Approval starts before playing because PlayBlockEnglishAsync goes through
                    // the website dialog and waits for confirmation.
                    Task<string> approval = StandIn.Approve("carol");
                    // The handler returns false, leaving the dialog untouched, until its submit
                    // button is visible with the text 创建角色 (create role); then it clicks it once
                    // and returns true.
                    Ui.OnDialog<SiteLoginDialog>(dialog => {
                        Button create = Ui.Find<Button>(dialog, "dialog-submit");
                        if (!create.Visible || create.Text != "创建角色") return false;
                        create.PerformClick();
                        return true;
                    });
                    Ui.Call(form, "PlayBlockEnglishAsync");
                    // The confirmed pairing's action is enter, and afterwards Carol_1 is the only
                    // role listed.
                    Assert.Equal("enter", approval.Result);
                    Assert.Equal("方块英语角色已就绪。", Text(form, "statusLabel"));
                    Assert.Equal("Carol_1", Ui.Find<ComboBox>(form, "roleBox").Items.Cast<GameRole>().Single().name);
                }
            });
        }
    }
}
