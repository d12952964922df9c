/*
 * Plain stand-in for the VPN core AldemexCore.exe. The real core drives the tunnel engine, the
 * Wintun driver and the network device; none of that is rebuilt here. This program speaks the
 * client's protocol (one JSON request per line on standard input, one JSON reply per line on
 * standard output, state events with id 0) and does the rest for real: it keeps consent, the
 * imported profile, the saved account session, the managed profiles per owner and server and the
 * journal in files of its data folder, checks profiles, and moves the connection through its
 * phases without opening a tunnel. The data folder is "core-data" in the working folder, or the
 * one the ALDEMEX_CORE_DATA setting names; one it cannot open ends the start with "storage", one
 * already used by another core with "busy", as the first line on standard error.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Aldemex.Core;

internal sealed record Request(
    long Id, string Cmd, string? Path, string? Pem, string? Endpoint, string? Dns,
    string? Owner, string? Server, byte[]? Payload);

internal sealed record Reply(
    long Id, bool Ok, string? Error = null, State? State = null, Info? Preview = null,
    string[]? Lines = null, string? Path = null, byte[]? Payload = null);

internal sealed record State(
    bool Consent, bool HasProfile, string Phase = "offline", string Transport = "", int PingMs = -2,
    Info? Profile = null, string Result = "", string? AutoServer = null)
{
    [JsonIgnore]
    public bool Active => Phase is not "offline";
}

internal sealed record Info(
    string Origin, string Endpoint, string Transport, bool RequireECH, string[] Addresses, int Mtu,
    string[] Dns, bool NeedsPem, bool NeedsEndpoint, bool EmbeddedCertificate);

// A refusal carries one of the error codes that the client knows.
internal sealed class Refusal(string code) : Exception(code);

internal static class Program
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static int Main()
    {
        var data = Environment.GetEnvironmentVariable("ALDEMEX_CORE_DATA") is { Length: > 0 } set
            ? set : System.IO.Path.Combine(Environment.CurrentDirectory, "core-data");
        FileStream held;
        try
        {
            Directory.CreateDirectory(data);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Console.Error.WriteLine("storage");
            return 1;
        }
        try
        {
            held = new FileStream(System.IO.Path.Combine(data, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            Console.Error.WriteLine("busy");
            return 1;
        }
        using (held)
        {
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var core = new Core(data, state => output.WriteLine(JsonSerializer.Serialize(new Reply(0, true, State: state), Json)));
            while (input.ReadLine() is { } line)
            {
                Request? request;
                try { request = JsonSerializer.Deserialize<Request>(line, Json); }
                catch (JsonException) { continue; }
                if (request is null) continue;
                Reply reply;
                try { reply = core.Handle(request) with { Id = request.Id }; }
                catch (Refusal refusal) { reply = new Reply(request.Id, false, refusal.Message); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    reply = new Reply(request.Id, false, "storage");
                }
                output.WriteLine(JsonSerializer.Serialize(reply, Json));
            }
        }
        return 0;
    }
}

internal sealed class Core
{
    private readonly string data;
    private readonly Action<State> send;
    private State state;
    private byte[]? pending;

    public Core(string data, Action<State> send)
    {
        this.data = data;
        this.send = send;
        var imported = File.Exists(Place("profile.json")) ? Read(File.ReadAllBytes(Place("profile.json"))).Info : null;
        state = new State(File.Exists(Place("consent")), imported is not null, Profile: imported);
    }

    private string Place(string name) => System.IO.Path.Combine(data, name);

    public Reply Handle(Request request)
    {
        switch (request.Cmd)
        {
            case "status":
                return Done();
            case "consent":
                File.WriteAllText(Place("consent"), DateTime.UtcNow.ToString("O"));
                state = state with { Consent = true };
                return Done();
            case "connect":
                if (!state.HasProfile) throw new Refusal("missing_profile");
                return Connect(Read(File.ReadAllBytes(Place("profile.json"))).Info, null, "file profile");
            case "disconnect":
                if (state.Active)
                {
                    Move(state with { Phase = "stopping" });
                    Move(state with { Phase = "offline", Transport = "", PingMs = -2, Result = "", AutoServer = null });
                    Log("disconnected");
                }
                return Done();
            case "delete":
                if (state.Active) throw new Refusal("busy");
                File.Delete(Place("profile.json"));
                state = state with { HasProfile = false, Profile = null };
                Log("profile deleted");
                return Done();
            case "preview":
                var raw = File.Exists(request.Path) ? File.ReadAllBytes(request.Path) : throw new Refusal("invalid_profile");
                string? certificate = null;
                if (request.Pem is not null)
                    certificate = File.Exists(request.Pem) ? File.ReadAllText(request.Pem) : throw new Refusal("missing_pem");
                var (profile, info) = Read(raw, request.Endpoint, request.Dns, certificate);
                pending = profile;
                return new Reply(0, true, Preview: info);
            case "import":
                var ready = Read(pending ?? throw new Refusal("invalid_profile")).Info;
                if (ready.NeedsEndpoint) throw new Refusal("missing_endpoint");
                if (ready.NeedsPem) throw new Refusal("missing_pem");
                File.WriteAllBytes(Place("profile.json"), pending);
                pending = null;
                state = state with { HasProfile = true, Profile = state.Active ? state.Profile : ready };
                Log("profile imported: " + ready.Endpoint);
                return Done();
            case "journal":
                return new Reply(0, true, Lines: Journal().TakeLast(100).ToArray());
            case "export":
                try { File.WriteAllLines(request.Path ?? throw new Refusal("journal"), Journal()); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { throw new Refusal("journal"); }
                return new Reply(0, true, Path: request.Path);
            case "accountRestore":
                return new Reply(0, true, Payload: File.Exists(Place("session")) ? File.ReadAllBytes(Place("session")) : null);
            case "accountSave":
                File.WriteAllBytes(Place("session"), request.Payload ?? throw new Refusal("storage"));
                return Done();
            case "accountClear":
                File.Delete(Place("session"));
                return Done();
            case "accountDiagnostic":
                Log("account " + Parse(request.Payload).ToJsonString());
                return Done();
            case "accountHttpCancel":
                Log("account request cancelled " + Parse(request.Payload).ToJsonString());
                return Done();
            case "managedCheck":
                return new Reply(0, true, Payload: Stored(request));
            case "managedForget":
                File.Delete(Managed(request));
                return Done();
            case "managedClear":
                if (Directory.Exists(Place("managed"))) Directory.Delete(Place("managed"), true);
                return Done();
            case "managedSave":
                var saved = request.Payload ?? throw new Refusal("invalid_profile");
                if (!Valid(saved)) throw new Refusal("invalid_profile");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Managed(request))!);
                File.WriteAllBytes(Managed(request), saved);
                return Done();
            case "managedEligible":
                return new Reply(0, true, Payload: JsonSerializer.SerializeToUtf8Bytes(Ready(request), Program.Json));
            case "managedProbe":
                var first = Ready(request).FirstOrDefault();
                return first == Guid.Empty ? throw new Refusal("no_candidate") : new Reply(0, true, Payload: Encoding.UTF8.GetBytes(first.ToString("D")));
            case "managedConnect":
            case "managedAutoConnect":
                var bytes = Stored(request);
                var automatic = request.Cmd == "managedAutoConnect";
                Connect(Read(bytes).Info, automatic ? request.Server : null,
                    automatic ? "automatic " + Encoding.UTF8.GetString(request.Payload ?? []) : "server " + request.Server);
                return new Reply(0, true, State: state, Payload: bytes);
            default:
                throw new Refusal("bridge");
        }
    }

    private Reply Done() => new(0, true, State: state);

    private Reply Connect(Info profile, string? autoServer, string what)
    {
        if (!state.Consent) throw new Refusal("consent");
        if (state.Active) throw new Refusal("busy");
        var transport = profile.Transport is { Length: > 0 } set ? set : "h2";
        Move(state with { Phase = "dialing", Transport = transport, Profile = profile, Result = "", AutoServer = autoServer });
        Move(state with { Phase = "online" });
        Log($"connected via {what} to {profile.Endpoint} over {transport}");
        return Done();
    }

    private void Move(State next)
    {
        state = next;
        send(next);
    }

    private void Log(string text) =>
        File.AppendAllLines(Place("journal.log"), [$"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {text}"]);

    private string[] Journal() =>
        File.Exists(Place("journal.log")) ? File.ReadAllLines(Place("journal.log")) : [];

    private static JsonNode Parse(byte[]? payload)
    {
        try { return JsonNode.Parse(payload ?? []) ?? throw new Refusal("bridge"); }
        catch (JsonException) { throw new Refusal("bridge"); }
    }

    // Profiles are kept per owner (hashed, since it holds the user id) and per server.
    private string Managed(Request request)
    {
        if (!Guid.TryParseExact(request.Server, "D", out var server) || string.IsNullOrEmpty(request.Owner))
            throw new Refusal("missing_profile");
        var owner = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(request.Owner)));
        return System.IO.Path.Combine(data, "managed", owner, server.ToString("D") + ".json");
    }

    private byte[] Stored(Request request)
    {
        var path = Managed(request);
        if (!File.Exists(path)) throw new Refusal("missing_profile");
        var raw = File.ReadAllBytes(path);
        return Valid(raw) ? raw : throw new Refusal("invalid_profile");
    }

    // Candidates in the order given, keeping those with a stored profile that passes the check.
    private Guid[] Ready(Request request)
    {
        var candidates = Parse(request.Payload) as JsonArray ?? throw new Refusal("bridge");
        return candidates
            .Select(node => Guid.TryParse(node?["id"]?.GetValue<string>(), out var id) ? id : Guid.Empty)
            .Where(id => id != Guid.Empty && Valid(request with { Server = id.ToString("D") }))
            .ToArray();
    }

    private bool Valid(Request request)
    {
        try { Stored(request); return true; }
        catch (Refusal) { return false; }
    }

    private static bool Valid(byte[] raw)
    {
        try
        {
            var info = Read(raw).Info;
            return !info.NeedsEndpoint && !info.NeedsPem;
        }
        catch (Refusal) { return false; }
    }

    /// <summary>
    /// Reads a profile file with the given overrides: endpoint "address:port", DNS as addresses
    /// separated by commas, and the exit certificate as PEM text. Anything that does not parse is
    /// an invalid profile; a missing endpoint or certificate is reported as needed.
    /// </summary>
    private static (byte[] Profile, Info Info) Read(byte[] raw, string? endpoint = null, string? dns = null, string? certificate = null)
    {
        try
        {
            var profile = JsonNode.Parse(raw) as JsonObject ?? throw new Refusal("invalid_profile");
            var embedded = profile["certificate"] is not null;
            if (!string.IsNullOrEmpty(endpoint)) profile["endpoint"] = endpoint;
            if (dns is not null)
                profile["dns"] = new JsonArray(dns.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(value => (JsonNode?)value).ToArray());
            if (certificate is not null) profile["certificate"] = certificate;
            string Text(string key) => profile[key]?.GetValue<string>() ?? "";
            string[] List(string key) => profile[key]?.AsArray().Select(node => node!.GetValue<string>()).ToArray() ?? [];
            var info = new Info(Text("origin"), Text("endpoint"), Text("transport"),
                profile["requireEch"]?.GetValue<bool>() ?? false, List("addresses"), profile["mtu"]?.GetValue<int>() ?? 0,
                List("dns"), Text("certificate").Length == 0, Text("endpoint").Length == 0, embedded);
            if (info.Endpoint.Length > 0 && (!IPEndPoint.TryParse(info.Endpoint, out var address) || address.Port == 0)
                || info.Dns.Any(value => !IPAddress.TryParse(value, out _))
                || info.Addresses.Any(value => !IPNetwork.TryParse(value, out _))
                || info.Transport is not ("" or "h2" or "h3"))
                throw new Refusal("invalid_profile");
            if (!info.NeedsPem) X509Certificate2.CreateFromPem(Text("certificate")).Dispose();
            return (Encoding.UTF8.GetBytes(profile.ToJsonString()), info);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or CryptographicException)
        {
            throw new Refusal("invalid_profile");
        }
    }
}
