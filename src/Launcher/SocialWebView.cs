/*
 * Hosts a WebView2 control that shows a local page served from memory and embedded resources under
 * a reserved .invalid host. It disables most browser features and exchanges JSON messages with the
 * page. StartAsync configures the control, navigates, and waits up to eight seconds for the page's
 * "ready" message, which completes the loaded task. OnMessage forwards later actions through
 * Command only once loading has succeeded. Send posts payloads to the page and skips a state
 * payload that repeats the last one. Dispose completes loading as failed, so any waiter ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace RalriVo {
internal sealed class SocialWebView : IDisposable {
    internal const string Address = "https://launcher-ui.invalid/index.html";
    private const string Root = "https://launcher-ui.invalid/";
    /// <summary>
    /// Allows scripts, styles and images only from the page's own origin, and permits no network
    /// connections, base changes, form posts or framing.
    /// </summary>
    private const string Csp = "default-src 'none'; script-src 'self'; style-src 'self'; img-src 'self'; connect-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'none'";
    /// <summary>
    /// Static because the loader folder is set once per process, no matter how many views are
    /// created.
    /// </summary>
    private static bool loaderPrepared;
    private readonly WebView2 view;
    private bool disposed;
    private string lastState;
    /// <summary>
    /// Whitelist of servable names and their content types. Anything else, or any method other than
    /// GET, gets an empty 404.
    /// </summary>
    private static readonly Dictionary<string,string> Resources = new Dictionary<string,string>(StringComparer.Ordinal){{"index.html","text/html; charset=utf-8"},{"social.css","text/css; charset=utf-8"},{"social.js","text/javascript; charset=utf-8"},{"launcher-cover.jpg","image/jpeg"},{"launcher-logo.png","image/png"},{"privovex-launcher.png","image/png"}};
    /// <summary>
    /// These names are served from assembly manifest resources. All other whitelisted names come
    /// from SocialWebPackage.Read.
    /// </summary>
    private static readonly Dictionary<string,string> EmbeddedImages = new Dictionary<string,string>(StringComparer.Ordinal){{"launcher-cover.jpg",typeof(SocialWebView).Namespace + ".Cover.jpg"},{"launcher-logo.png",typeof(SocialWebView).Namespace + ".Logo.png"},{"privovex-launcher.png",typeof(SocialWebView).Namespace + ".PlatformLogo.png"}};
    internal event Action<string,string,string> Command;
    private readonly JavaScriptSerializer json = new JavaScriptSerializer{MaxJsonLength=2097152,RecursionLimit=16};
    /// <summary>
    /// Completed true by the first "ready" message, and false by a failed navigation, an exception
    /// in StartAsync, or Dispose. TrySetResult lets the first outcome win.
    /// </summary>
    private readonly TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
    internal bool Ready { get { return !disposed && loaded.Task.Status == TaskStatus.RanToCompletion && loaded.Task.Result; } }
    internal SocialWebView(Control panel) {
        view = new WebView2{Name="embeddedSocialWebView",Dock=DockStyle.Fill,Margin=Padding.Empty,DefaultBackgroundColor=LauncherChrome.Canvas};
        panel.Controls.Add(view);
    }
    internal async Task<bool> StartAsync(string folder) {
        try {
            SocialWebPackage.Register();
            if (!loaderPrepared) {
                CoreWebView2Environment.SetLoaderDllFolderPath(SocialWebPackage.PrepareLoader(folder));
                loaderPrepared = true;
            }
            string profile = Path.Combine(folder,"profile");
            LauncherCore.RejectLinks(profile);
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null,profile);
            // Dispose can run during an await, so each await is followed by a check before the
            // control is touched.
            if(disposed) return false;
            await view.EnsureCoreWebView2Async(environment);
            if(disposed) return false;
            CoreWebView2 core = view.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultContextMenusEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = true;
            core.Settings.IsZoomControlEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.NavigationStarting += delegate(object sender,CoreWebView2NavigationStartingEventArgs args) {
                // Only the exact page address may load at the top level. Frame navigations are
                // always cancelled, and new windows are swallowed.
                if(args.Uri != Address) args.Cancel = true;
            };
            core.FrameNavigationStarting += delegate(object sender,CoreWebView2NavigationStartingEventArgs args) {
                args.Cancel = true;
            };
            core.NewWindowRequested += delegate(object sender,CoreWebView2NewWindowRequestedEventArgs args) {
                args.Handled = true;
            };
            // Intercepts every request under the root so OnResource answers it locally.
            core.AddWebResourceRequestedFilter(Root + "*",CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnResource;
            core.WebMessageReceived += OnMessage;
            core.NavigationCompleted += delegate(object sender,CoreWebView2NavigationCompletedEventArgs args) {
                // A successful navigation does not complete loading; only the page's "ready"
                // message does that.
                if(args.IsSuccess) return;
                loaded.TrySetResult(false);
            };
            core.Navigate(Address);
            // On the 8000 ms timeout this returns false, but loaded stays pending, so a late
            // "ready" can still make Ready true afterwards.
            Task completed = await Task.WhenAny(loaded.Task,Task.Delay(8000));
            return completed == loaded.Task && Ready;
        } catch(Exception) {
            loaded.TrySetResult(false);
            return false;
        }
    }
    private void OnResource(object sender,CoreWebView2WebResourceRequestedEventArgs args) {
        string uri = args.Request.Uri;
        // The name is whatever follows the root, so a query string, as in "index.html?x", fails
        // the whitelist and gets a 404.
        string name = uri.StartsWith(Root,StringComparison.Ordinal) ? uri.Substring(Root.Length) : "";
        string type;
        if(args.Request.Method != "GET" || !Resources.TryGetValue(name,out type)) {
            args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(),404,"Not Found","");
            return;
        }
        // CRLF-separated response headers that carry the content type, the CSP, nosniff and
        // no-store.
        string headers = "Content-Type: " + type + "\r\nContent-Security-Policy: " + Csp + "\r\nX-Content-Type-Options: nosniff\r\nCache-Control: no-store\r\n";
        string manifest;
        Stream stream = EmbeddedImages.TryGetValue(name,out manifest) ? typeof(SocialWebView).Assembly.GetManifestResourceStream(manifest) : new MemoryStream(SocialWebPackage.Read(name));
        args.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(stream,200,"OK",headers);
    }
    private void OnMessage(object sender,CoreWebView2WebMessageReceivedEventArgs args) {
        // Drops messages after disposal, messages from any other source, and JSON longer than 8192
        // characters.
        if(disposed || args.Source != Address || args.WebMessageAsJson.Length > 8192) return;
        Dictionary<string,string> message;
        try { message = json.Deserialize<Dictionary<string,string>>(args.WebMessageAsJson); }
        catch(ArgumentException) { return; }
        catch(InvalidOperationException) { return; }
        // Any key other than action, value or key rejects the whole message.
        if(message == null || System.Linq.Enumerable.Any(message.Keys,delegate(string key) { return key != "action" && key != "value" && key != "key"; })) return;
        string action;
        if(!message.TryGetValue("action",out action) || string.IsNullOrEmpty(action)) return;
        if(action == "ready") {
            // Clearing lastState makes the next state Send post even if it is unchanged. The first
            // "ready" only completes loading; later ones, as after a page reload, are forwarded as
            // a "ready" command.
            lastState=null;
            if(!loaded.TrySetResult(true) && Ready && Command != null) Command("ready","","");
            return;
        }
        // No action other than "ready" is forwarded until loading has succeeded.
        if(!Ready || Command == null) return;
        string value,key;
        message.TryGetValue("value",out value);
        message.TryGetValue("key",out key);
        Command(action,value ?? "",key ?? "");
    }
    internal void Focus() { if(Ready && view.CanFocus) view.Focus(); }
    /// <summary>
    /// When state is true, a payload identical to the last state payload is skipped. A non-state
    /// send clears lastState, so the same state is sent again afterwards. For example, state A then
    /// state A posts once, while state A, an event, then state A posts all three.
    /// </summary>
    internal void Send(object payload,bool state=false) {
        if(!Ready || view.IsDisposed) return;
        string text=json.Serialize(payload);
        if(state && text==lastState) return;
        view.CoreWebView2.PostWebMessageAsJson(text);
        lastState=state ? text : null;
    }
    public void Dispose() {
        // Repeat calls do nothing, and completing loaded with false ends StartAsync's wait.
        if(disposed) return;
        disposed=true;
        loaded.TrySetResult(false);
        view.Dispose();
    }
}
}
