// Zastupne servery samostatne (nahrada za cloud, licencny, log a aktualizacny server, zrkadlo modelov a OpenAI API):
//   dotnet run --project stubs/Servers -- --port 5080 --root /tmp/velbevel-stubs
// Pocuva iba na 127.0.0.1; vypise nastavenia (premenne prostredia), ktore na neho nasmeruju klientov.
string Arg(string name, string def) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : def; }

var url = "http://127.0.0.1:" + Arg("--port", "5080") + "/";
var app = VelbeVel.Stubs.StubServer.Build(Path.GetFullPath(Arg("--root", Path.Combine(Path.GetTempPath(), "velbevel-stubs"))), url);
Console.WriteLine($"""
    VELBEVEL_CLOUD_API={url}api/velbevel-cloud.php
    VELBEVEL_LOG_ENDPOINT={url}api/velbevel-log.php
    VELBEVEL_LICENSE_ENDPOINT={url}api/licenses.php
    VELBEVEL_UPDATE_URL={url}downloads/velbevel/version-cs.json
    VELBEVEL_MODEL_MIRROR={url}models/
    VELBEVEL_OPENAI_API={url}v1/chat/completions
    """);
await app.RunAsync();
