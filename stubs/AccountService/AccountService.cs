/*
 * Plain stand-in for the sign-in and billing service of the client's account. It is not the real
 * service: it keeps users, login codes, tokens, balances, one subscription per user, a server
 * catalogue and a profile per server in memory, and answers AccountApi's paths from that data,
 * errors included ({"error": code}). A payment request answers with a payment page address and
 * takes no money, so a balance stays unpaid (0): only a test sets one, through the store.
 */
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Aldemex.AccountService;

public sealed class AccountUser(long id, string? email, Guid subscription)
{
    public long Id { get; } = id;
    public string? Email { get; } = email;
    public Guid Subscription { get; } = subscription;
    public long Balance { get; set; }
}

public sealed record CatalogueServer(Guid Id, string Name, string Protocol, string CountryCode, bool AutoEligible);

internal sealed class ServiceError(HttpStatusCode status, string code) : Exception(code)
{
    public HttpStatusCode Status { get; } = status;
}

public sealed class AccountStore
{
    private readonly Lock gate = new();
    private long lastUser = 1000;

    /// <summary>Raised with the identity and the code, which a real service would send to the user.</summary>
    public event Action<string, string>? CodeIssued;

    public Dictionary<string, AccountUser> Users { get; } = [];
    public Dictionary<string, string> Codes { get; } = [];
    public Dictionary<string, AccountUser> Tokens { get; } = [];
    public Dictionary<Guid, long> Payments { get; } = [];
    public List<CatalogueServer> Catalogue { get; } = [];
    public Dictionary<Guid, byte[]> Profiles { get; } = [];

    public AccountStore()
    {
        using var key = ECDsa.Create();
        using var exit = new CertificateRequest("CN=exit.aldemex.test", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        var certificate = exit.ExportCertificatePem();
        (string Name, string Country, string Transport)[] servers =
            [("Нидерланды", "NL", "h3"), ("Финляндия", "FI", "h2"), ("Франция", "FR", "h2")];
        foreach (var (name, country, transport) in servers)
        {
            var server = new CatalogueServer(Guid.NewGuid(), name, "Aldemex-Connect", country, true);
            Catalogue.Add(server);
            Profiles[server.Id] = JsonSerializer.SerializeToUtf8Bytes(new
            {
                origin = name,
                endpoint = $"127.0.0.1:{4430 + Catalogue.Count}",
                transport,
                addresses = new[] { "10.8.0.2/32" },
                mtu = 1280,
                dns = new[] { "10.8.0.1" },
                certificate,
            });
        }
    }

    private static string Key(bool telegram, string identity)
    {
        var valid = telegram
            ? long.TryParse(identity, out var id) && id > 0
            : MailAddress.TryCreate(identity, out var mail) && mail.Address == identity && mail.Host.Contains('.');
        return valid ? (telegram ? "telegram:" : "email:") + identity.ToLowerInvariant()
            : throw new ServiceError(HttpStatusCode.BadRequest, "identity_invalid");
    }

    public bool RequestCode(bool telegram, string identity)
    {
        var key = Key(telegram, identity);
        var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
        bool registration;
        lock (gate)
        {
            Codes[key] = code;
            registration = !Users.ContainsKey(key);
        }
        CodeIssued?.Invoke(identity, code);
        return registration;
    }

    public (string Token, AccountUser User) Login(bool telegram, string identity, string code)
    {
        var key = Key(telegram, identity);
        lock (gate)
        {
            if (!Codes.TryGetValue(key, out var issued) || issued != code.Trim())
                throw new ServiceError(HttpStatusCode.BadRequest, "code_invalid");
            Codes.Remove(key);
            if (!Users.TryGetValue(key, out var user))
                Users[key] = user = new AccountUser(++lastUser, telegram ? null : identity, Guid.NewGuid());
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            Tokens[token] = user;
            return (token, user);
        }
    }

    public AccountUser User(string? authorization)
    {
        lock (gate)
        {
            return authorization?.StartsWith("Bearer ") == true && Tokens.TryGetValue(authorization[7..], out var user)
                ? user : throw new ServiceError(HttpStatusCode.Unauthorized, "account_unauthorized");
        }
    }

    public void Logout(string? authorization)
    {
        User(authorization);
        lock (gate) Tokens.Remove(authorization![7..]);
    }

    public Guid Payment(long amount)
    {
        if (amount <= 0) throw new ServiceError(HttpStatusCode.BadRequest, "amount_invalid");
        var payment = Guid.NewGuid();
        lock (gate) Payments[payment] = amount;
        return payment;
    }

    public CatalogueServer[] Servers(Guid subscription)
    {
        lock (gate)
        {
            return Users.Values.Any(user => user.Subscription == subscription)
                ? [.. Catalogue] : throw new ServiceError(HttpStatusCode.NotFound, "subscription_unavailable");
        }
    }

    public byte[] Profile(Guid subscription, Guid server) =>
        Servers(subscription).Any(node => node.Id == server)
            ? Profiles[server] : throw new ServiceError(HttpStatusCode.NotFound, "server_not_found");
}

/// <summary>Serves the store over HTTP on the given prefix until disposed.</summary>
public sealed class AccountService : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener listener = new();
    private readonly AccountStore store;
    private readonly string prefix;

    public AccountService(AccountStore store, string prefix)
    {
        this.store = store;
        this.prefix = prefix;
        listener.Prefixes.Add(prefix);
        listener.Start();
        _ = Serve();
    }

    private async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var request = context.Request;
        object reply;
        try
        {
            var body = request.HasEntityBody ? await JsonNode.ParseAsync(request.InputStream) : null;
            reply = Route(request.HttpMethod, request.Url!.AbsolutePath.Trim('/').Split('/'), request.Headers["Authorization"], body);
            context.Response.StatusCode = 200;
        }
        catch (ServiceError error)
        {
            context.Response.StatusCode = (int)error.Status;
            reply = new { error = error.Message };
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or NullReferenceException)
        {
            context.Response.StatusCode = 400;
            reply = new { error = "invalid_request" };
        }
        var bytes = reply as byte[] ?? JsonSerializer.SerializeToUtf8Bytes(reply, Json);
        context.Response.ContentType = reply is byte[] ? "application/octet-stream" : "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private object Route(string method, string[] path, string? authorization, JsonNode? body)
    {
        switch (method, path)
        {
            case ("POST", ["auth", "code"]):
                return new { registration = store.RequestCode(body!["telegram"]!.GetValue<bool>(), body["identity"]!.GetValue<string>()) };
            case ("POST", ["auth", "login"]):
                var (token, user) = store.Login(body!["telegram"]!.GetValue<bool>(), body["identity"]!.GetValue<string>(),
                    body["code"]!.GetValue<string>());
                return new { token, account = Account(user) };
            case ("POST", ["auth", "logout"]):
                store.Logout(authorization);
                return new { };
            case ("POST", ["payments"]):
                store.User(authorization);
                return new { url = $"{prefix.TrimEnd('/')}/payments/{store.Payment(body!["amount"]!.GetValue<long>()):D}" };
            case ("GET", ["me"]):
                return Account(store.User(authorization));
            case ("GET", ["subscription"]):
                return new { id = store.User(authorization).Subscription };
            case ("GET", ["subscriptions", var subscription, "servers"]):
                return store.Servers(Guid.Parse(subscription));
            case ("GET", ["subscriptions", var subscription, "servers", var server, "profile"]):
                return store.Profile(Guid.Parse(subscription), Guid.Parse(server));
            default:
                throw new ServiceError(HttpStatusCode.NotFound, "not_found");
        }
    }

    private static JsonObject Account(AccountUser user) =>
        new() { ["main_user_id"] = user.Id, ["balance"] = user.Balance, ["email"] = user.Email };

    public void Dispose() => listener.Close();
}
