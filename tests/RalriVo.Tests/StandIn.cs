using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalriVo.Tests {
    // The stand-in servers' control routes (stubs/StandIns), and signing a student in the way a student does:
    // the launcher shows its login code, the student confirms it on the website.
    static class StandIn {
        internal const string Accounts = "https://privovex.example/stand-in/";
        internal const string Website = "https://launcher-site.example/stand-in/";
        internal const string Releases = "https://launcher.example/stand-in/";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        internal static object Post(string url, object body = null) {
            // A null body still sends an empty JSON object with a JSON content type.
            return Send(url, "POST", Json.Serialize(body ?? new object()));
        }

        internal static object Get(string url) {
            return Send(url, "GET", null);
        }

        static object Send(string url, string method, string body) {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            if (body != null) {
                byte[] data = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream()) stream.Write(data, 0, data.Length);
            }
            // GetResponse throws WebException on an error status, so a failed control call fails
            // the test.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Json.DeserializeObject(reader.ReadToEnd());
        }

        // Back to the seeded students of stubs/StandIns/Accounts.cs.
        internal static void Reset() {
            Post(Accounts + "reset");
        }

        // Confirms, as `student` on the website, the next login code the launcher shows.
        internal static Task<string> Approve(string student, bool remember = true) {
            // Runs off the UI thread, which is busy clicking and pumping the login dialog.
            return Task.Run(delegate {
                // 300 tries at 100 ms is about 30 s, matching Ui.Until's default.
                for (int attempt = 0; attempt < 300; attempt++) {
                    var open = ((object[])Get(Website + "pending")).Cast<Dictionary<string, object>>()
                        .FirstOrDefault(pairing => pairing["approved"] == null && !(bool)pairing["denied"]);
                    if (open != null) {
                        Post(Website + "approve", new { confirm_code = open["confirm_code"], student, remember });
                        return (string)open["action"];
                    }
                    Thread.Sleep(100);
                }
                throw new TimeoutException("the launcher showed no login code");
            });
        }

        // A launcher window as Program.Main makes it, once its start-up work has read the release.
        internal static LauncherForm OpenLauncher() {
            SocialWebPackage.Register();
            var form = new LauncherForm(false);
            form.Show();
            Label server = Ui.Find<Label>(form, "serverLabel");
            // restoringSession must end too. Otherwise a remembered session could finish after
            // SignIn and replace the account.
            Ui.Until(() => server.Text.StartsWith("●  服务器在线", StringComparison.Ordinal) && !Ui.Get<bool>(form, "restoringSession"), "the release and server status");
            return form;
        }

        // Clicks 登录 / 切换账号 and confirms the code as `student`.
        internal static void SignIn(LauncherForm form, string student) {
            // Approval starts before the click, so it is already polling when the code appears.
            Task<string> approval = Approve(student);
            Ui.Find<Button>(form, "accountButton").PerformClick();
            Ui.Wait(approval);
            // Both conditions are needed: the dialog must be closed and the account name must have
            // left 未登录.
            Ui.Until(() => !Ui.Get<bool>(form, "loginDialogOpen") && form.Controls.Find("accountName", true).Single().Text != "未登录", "the sign-in");
        }
    }
}
