/*
 * Drives the launcher assembly without any reachable server. One test calls the assembly's entry
 * point with --version and captures console output. The other two first point the settings folder
 * at a new temporary directory, register SocialWebPackage, and build a LauncherForm inside Ui.Run.
 * They then wait with Ui.Until, which pumps messages, for asynchronous start-up to settle.
 * Controls are found by Name and private fields by reflection, so every name here must match the
 * form exactly.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace RalriVo.Tests {
    // The program as Program.Main joins it, with no server reachable.
    public sealed class LauncherWindowTests {
        [Fact, Trait("Category", "Offline")]
        public void VersionModePrintsTheLauncherVersion() {
            var output = new StringWriter();
            // The previous writer is kept so the finally block can restore it; without that, later
            // tests would keep writing into this StringWriter.
            TextWriter previous = Console.Out;
            Console.SetOut(output);
            // Main is invoked with a one-element argument array; Invoke returns the boxed result,
            // so the assert passes only if Main returns the int 0.
            try { Assert.Equal(0, typeof(LauncherForm).Assembly.EntryPoint.Invoke(null, new object[] { new[] { "--version" } })); }
            finally { Console.SetOut(previous); }
            // Trim drops the line break a WriteLine adds.
            Assert.Equal("1.4.30", output.ToString().Trim());
        }

        [Fact, Trait("Category", "Offline")]
        public void WindowShowsLibraryAndSettingsWithoutService() {
            // A fresh XDG_DATA_HOME keeps settings or a saved session from an earlier test from
            // being read.
            Ui.FreshAppData();
            Ui.Run(delegate {
                SocialWebPackage.Register();
                using (var form = new LauncherForm(false)) {
                    form.Show();
                    Label server = Ui.Find<Label>(form, "serverLabel");
                    // The server probe finishes asynchronously, so the label shows its offline
                    // text only after the pumped loop runs the continuation.
                    Ui.Until(() => server.Text == "●  方块英语连接未就绪", "the server probe");
                    Assert.Equal("鼓捣启动器 · 游戏库", form.Text);
                    Assert.True(Ui.Find<ChromeButton>(form, "game-minecraft").Chosen);
                    Assert.True(Ui.Find<Control>(form, "minecraftPage").Visible);
                    Assert.Equal("安装游戏", Ui.Find<Button>(form, "syncButton").Text);
                    Assert.Equal("登录", Ui.Find<Button>(form, "accountButton").Text);

                    // PerformClick raises Click at once, so the view swap is checked without
                    // pumping.
                    Ui.Find<Button>(form, "settingsButton").PerformClick();
                    Assert.True(Ui.Find<Control>(form, "settingsView").Visible);
                    Assert.False(Ui.Find<Control>(form, "mainView").Visible);
                    Ui.Find<Button>(form, "backButton").PerformClick();
                    Assert.True(Ui.Find<Control>(form, "mainView").Visible);
                    Assert.False(Ui.Find<Control>(form, "settingsView").Visible);
                }
            });
        }

        // WebView2 does not start under Mono: the launcher tries it with the window and keeps its native view.
        [Fact, Trait("Category", "Offline")]
        public void WebViewThatCannotStartLeavesTheNativeView() {
            // Isolated settings, as in the test above, so the web view attempt starts from an
            // empty profile.
            Ui.FreshAppData();
            Ui.Run(delegate {
                SocialWebPackage.Register();
                using (var form = new LauncherForm(false)) {
                    form.Show();
                    // StartLibrarySurfaceAsync sets webConversationIsVisible first and drops webSocialHost when the start fails.
                    Ui.Until(() => Ui.Get<object>(form, "webConversationIsVisible") != null && Ui.Get<object>(form, "webSocialHost") == null, "the web view attempt");
                    // The web view object is null as well, so nothing half-started is left on the
                    // form.
                    Assert.Null(Ui.Get<object>(form, "webSocial"));
                    Assert.True(Ui.Find<Control>(form, "nativeViewport").Visible);
                    Assert.True(Ui.Find<Control>(form, "mainView").Visible);
                    // The friend drawer must still open from the native view once the web view is
                    // given up.
                    Ui.Find<Button>(form, "friendToggle").PerformClick();
                    Assert.True(Ui.Find<Control>(form, "friendDrawer").Visible);
                }
            });
        }
    }
}
