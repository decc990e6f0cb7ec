using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RalriVo.Tests {
    // Signing in and staying signed in, from the window against the account and website stand-ins.
    public sealed class AccountTests {
        static Dictionary<string, object> State() { return (Dictionary<string, object>)StandIn.Get(StandIn.Accounts + "state"); }

        static int LiveSessions(string student) {
            return ((object[])State()["sessions"]).Cast<Dictionary<string, object>>().Count(session => (string)session["student"] == student);
        }

        [Fact]
        public void SignInShowsStudentAndRolesThenSwitchingLogsTheEarlierSessionOut() {
            StandIn.Reset();
            Ui.FreshAppData();
            Ui.Run(delegate {
                using (LauncherForm form = StandIn.OpenLauncher()) {
                    StandIn.SignIn(form, "alice");
                    Assert.Equal("小艾 Alice", Ui.Find<TextBox>(form, "accountName").Text);
                    Assert.Equal(new[] { "Alice_01" }, Ui.Find<ComboBox>(form, "roleBox").Items.Cast<GameRole>().Select(role => role.name));
                    Assert.Equal("切换账号", Ui.Find<Button>(form, "accountButton").Text);
                    Assert.Equal(1, LiveSessions("alice"));

                    StandIn.SignIn(form, "bob");
                    Assert.Equal("阿博 Bob", Ui.Find<TextBox>(form, "accountName").Text);
                    Assert.Equal(0, LiveSessions("alice"));
                    Assert.Equal(1, LiveSessions("bob"));
                }
            });
        }
    }
}
