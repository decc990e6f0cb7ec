/*
 * Loads the web harness in a headless Chromium process and checks both what the page rendered and
 * what it posted back. DumpHarness finds the folder holding tests/web/harness.html by walking up
 * from the test assembly's build folder. It runs Chromium with a throwaway profile and a virtual
 * time budget and returns the DOM that Chromium prints. Output pulls the text of one pre element
 * by id out of that DOM. The sent messages are parsed as JSON line by line and compared in order
 * with the exact sequence expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace RalriVo.Tests {
    // The social web page (src/Web) in headless Chromium through tests/web/harness.html, which does
    // WebView2's part: it feeds a state message, clicks a few controls and writes what the page sent.
    public sealed class SocialPageTests {
        [Fact, Trait("Category", "Web")]
        public void PageRendersStateAndSendsWhatTheLauncherReads() {
            // One Chromium run yields the DOM for every check below.
            string dom = DumpHarness();
            Assert.Contains("林小雨", dom);
            Assert.Contains("王子涵", dom);
            Assert.Contains("晚上一起去村庄找 Mara 做委托吧", dom);
            // harness-csp must exist and be empty; Output fails the test if the block is missing.
            Assert.Equal("", Output(dom, "harness-csp"));

            var json = new JavaScriptSerializer();
            string[] sent = Output(dom, "harness-sent").Split('\n').Select(line => {
                // What SocialWebView.OnMessage accepts: string values under action, value and key only.
                var message = json.Deserialize<Dictionary<string, string>>(line);
                Assert.All(message.Keys, key => Assert.Contains(key, new[] { "action", "value", "key" }));
                // Keys are sorted ordinally so each message becomes one stable string whatever
                // order the page wrote it in, e.g. value 5 and action exchange become
                // "action=exchange value=5".
                return string.Join(" ", message.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value));
            }).ToArray();
            // The same thread id appears in the chat, read and send messages, so all three refer
            // to one conversation.
            const string thread = "5f1c2a9b0d3e4f5a6b7c8d9e";
            // Order matters: ready comes first, then one message per control the harness acts on.
            Assert.Equal(new[] {
                "action=ready",
                "action=accept value=relation/a1b2c3d4e5f60718293a4b5c",
                "action=exchange value=5",
                "action=choose-role key=Alex_Ming value=1",
                "action=chat value=" + thread,
                "action=read key=" + thread + " value=104",
                "action=send key=" + thread + " value=明天一起练单词吧"
            }, sent);
        }

        private static string Output(string dom, string id) {
            // The non-greedy group with Singleline stops at the first closing pre and spans
            // newlines; other attributes may follow the id.
            Match match = Regex.Match(dom, "<pre id=\"" + id + "\"[^>]*>(.*?)</pre>", RegexOptions.Singleline);
            Assert.True(match.Success, "the harness wrote no " + id);
            // The dumped DOM escapes text, so decoding restores characters such as < and & before
            // comparison.
            return WebUtility.HtmlDecode(match.Groups[1].Value);
        }

        private static string DumpHarness() {
            // CodeBase: where the test assembly was built (Location may be a shadow copy).
            string root = Path.GetDirectoryName(new Uri(typeof(SocialPageTests).Assembly.CodeBase).LocalPath);
            while (root != null && !File.Exists(Path.Combine(root, "tests", "web", "harness.html"))) root = Path.GetDirectoryName(root);
            // root becomes null once the walk passes the filesystem root without finding the
            // harness.
            Assert.NotNull(root);
            // Chromium is given a file URI rather than a bare path.
            string harness = new Uri(Path.Combine(root, "tests", "web", "harness.html")).AbsoluteUri;
            // A fresh profile per run, deleted in the finally, so no cached browser state carries
            // over.
            string profile = Path.Combine(Path.GetTempPath(), "ralrivo-web-" + Guid.NewGuid().ToString("N"));
            // virtual-time-budget lets page timers run through 3000 ms of virtual time before
            // --dump-dom prints the DOM; --allow-file-access-from-files lets the file-loaded
            // harness read other local files.
            var start = new ProcessStartInfo("/usr/bin/chromium",
                "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --allow-file-access-from-files --virtual-time-budget=3000 " +
                "--user-data-dir=\"" + profile + "\" --dump-dom \"" + harness + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            try {
                using (Process chromium = Process.Start(start)) {
                    // Standard error is drained and discarded asynchronously, so a full pipe can't
                    // stall Chromium while standard output is read.
                    chromium.ErrorDataReceived += delegate { };
                    chromium.BeginErrorReadLine();
                    // The read of standard output starts before the wait, for the same reason.
                    var output = chromium.StandardOutput.ReadToEndAsync();
                    // After 60 seconds the process is killed and the test fails with a timeout.
                    if (!chromium.WaitForExit(60000)) { chromium.Kill(); throw new TimeoutException("chromium did not finish"); }
                    return output.Result;
                }
            } finally {
                // Cleanup errors are swallowed so they can't replace the test's own result or
                // exception.
                try { Directory.Delete(profile, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
