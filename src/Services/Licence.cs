/*
 * Handles JSON messages by their "op" field: it loads and saves a licence file, reports a device
 * identity, opens a browser link and posts to the licence server. Handle is the single entry
 * point, and each case returns a JSON node, a boolean or null. Failed file or network work comes
 * back as null, false or status 0 instead of throwing. The file path is worked out again on every
 * access, so a change to the environment variable moves later loads and saves.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace VALNOVIK.Licensing;

internal static class Licence
{
    /// <summary>
    /// This is the folder name under the roaming application data directory, and FilePath reads it
    /// on every access.
    /// </summary>
    internal static string Folder = "VALNOVIK";    // shared with our other apps
    internal static string Agent = "VALNOVIK/1";

    /// <summary>
    /// A non-empty VALNOVIK_LICENCE_FILE takes precedence; if the variable is empty or unset, the
    /// path is ApplicationData\VALNOVIK\licence.json.
    /// </summary>
    private static string FilePath =>
        Environment.GetEnvironmentVariable("VALNOVIK_LICENCE_FILE")
        is { Length: > 0 } overridden ? overridden
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            Folder, "licence.json");

    /// <summary>
    /// All posts share this one client, and a request that runs past 20 seconds throws inside Post,
    /// which turns it into status 0.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// A missing or unknown op falls through the switch and returns null.
    /// </summary>
    public static async Task<JsonNode?> Handle(JsonObject m)
    {
        switch (m["op"]?.GetValue<string>())
        {
            case "load":
                // An unreadable or malformed file reads as null, the same as no file at all.
                try { return File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) : null; }
                catch { return null; }
            case "save":
                try {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    // A missing value writes the literal null, which a later load parses back to
                    // null.
                    File.WriteAllText(FilePath, m["value"]?.ToJsonString() ?? "null");
                    return true;
                } catch { return false; }
            case "device":
                return Device();
            case "open":
                var url = m["url"]?.GetValue<string>() ?? "";
                // The shell only opens links under this exact prefix; any other link returns false
                // and starts no process.
                if (!url.StartsWith("https://licence.example/", StringComparison.Ordinal)) return false;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                return true;
            case "post":
                return await Post(m["path"]?.GetValue<string>() ?? "", m["body"]);
        }
        return null;
    }

    private static JsonObject Device()
    {
        var guid = "";
        try {
            using var view = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = view.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string ?? "";
        } catch { }
        // If the registry can't be read or holds no MachineGuid, the machine name stands in, so
        // the id stays stable on this machine.
        if (guid.Length == 0)
            guid = "no-guid-" + Environment.MachineName;
        // The prefixed guid becomes 64 lowercase hex characters, and the id keeps the first 32,
        // giving "win-" plus 32 hex digits.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("valnovik-device:" + guid))).ToLowerInvariant();
        var test = false;
        return new JsonObject {
            ["id"] = "win-" + hash[..32],
            ["name"] = Environment.MachineName,
            ["test"] = test,
        };
    }

    private static async Task<JsonObject> Post(string path, JsonNode? body)
    {
        // The path must sit under /api/licence/ and contain no "..". Otherwise the result is
        // status 0 and nothing is sent.
        if (!path.StartsWith("/api/licence/", StringComparison.Ordinal) || path.Contains(".."))
            return new JsonObject { ["status"] = 0 };
        try {
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://licence.example" + path);
            req.Content = new StringContent(body?.ToJsonString() ?? "{}", Encoding.UTF8, "application/json");
            req.Headers.UserAgent.ParseAdd(Agent + " (Windows; VALNOVIK)");
            using var res = await Http.SendAsync(req);
            var text = await res.Content.ReadAsStringAsync();
            JsonNode? json = null;
            // A body that isn't JSON leaves json null, so the caller still gets the HTTP status.
            try { json = JsonNode.Parse(text); } catch { }
            return new JsonObject { ["status"] = (int)res.StatusCode, ["body"] = json };
        } catch { return new JsonObject { ["status"] = 0 }; }
    }
}
