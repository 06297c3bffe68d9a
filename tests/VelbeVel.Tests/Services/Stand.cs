using VelbeVel.Stubs;

namespace VelbeVel.Tests.Services;

/// <summary>Zastupne servery (stubs/Servers) raz za beh testov na 127.0.0.1; klienti sa na ne nasmeruju svojimi nastaveniami.</summary>
static class Stand
{
    public static readonly string Root = Directory.CreateTempSubdirectory("velbevel-stubs-").FullName;
    static readonly Lazy<Task<string>> Started = new(async () =>
    {
        var url = await StubServer.StartAsync(Root);
        Environment.SetEnvironmentVariable("VELBEVEL_CLOUD_API", url + "api/velbevel-cloud.php");
        Environment.SetEnvironmentVariable("VELBEVEL_LOG_ENDPOINT", url + "api/velbevel-log.php");
        Environment.SetEnvironmentVariable("VELBEVEL_LICENSE_ENDPOINT", url + "api/licenses.php");
        Environment.SetEnvironmentVariable("VELBEVEL_UPDATE_URL", url + "downloads/velbevel/version-cs.json");
        Environment.SetEnvironmentVariable("VELBEVEL_OPENAI_API", url + "v1/chat/completions");
        return url;
    });

    public static Task<string> Url => Started.Value;

    /// <summary>Kod, ktory cloud stand-in "poslal mailom".</summary>
    public static string Code(string email) => File.ReadAllText(Path.Combine(Root, "cloud", "mail", email + ".txt"));
}

/// <summary>Testy klientov idu po jednom a bez inych testov: zdielaju staticky Log a stav v ProjectStore.Root
/// (test logu na chvilu presmeruje XDG_DATA_HOME celeho procesu).</summary>
[CollectionDefinition("services", DisableParallelization = true)]
public class ServicesCollection;
