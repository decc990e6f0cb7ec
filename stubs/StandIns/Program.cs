// Stand-ins for the servers the launcher talks to: the account service and launcher platform
// (privovex.example), the website sign-in (launcher-site.example), the signed release channel and
// game packages (launcher.example, media.launcher.example) and the first install's official sources.
// None of them is rebuilt: each keeps its own small in-memory state so the launcher's code can run
// against it. One HTTPS listener on 127.0.0.1:443 serves every host name; stubs/start.sh makes this
// machine resolve the names here and trust the certificate.
using System.Net;

var certificate = Environment.GetEnvironmentVariable("STANDIN_PFX") ?? throw new InvalidOperationException("STANDIN_PFX is not set.");
var builder = WebApplication.CreateSlimBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
    kestrel.Listen(IPAddress.Loopback, int.Parse(Environment.GetEnvironmentVariable("STANDIN_PORT") ?? "443"), listen => listen.UseHttps(certificate, "")));
var app = builder.Build();
app.MapGet("/stand-in/ready", () => "ready");
Accounts.Map(app);
Website.Map(app);
Releases.Map(app);
Official.Map(app);
app.Run();
