/*
 * Starts what the window starts, for one test: a real CoreBridge over the core stand-in beside
 * the test assembly, with its own data folder, and a real AccountApi pointed by its setting at an
 * account stand-in on a free port of this machine. Tests run one at a time, since both settings
 * are read from the process environment.
 */
using System.Net;
using System.Net.Sockets;
using Aldemex.AccountService;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Aldemex.Windows.Tests;

internal sealed class Host : IAsyncDisposable
{
    public string Data { get; } = Directory.CreateTempSubdirectory("aldemex-").FullName;
    public AccountStore Store { get; } = new();
    public List<CoreState> States { get; } = [];
    public CoreBridge Bridge { get; private set; } = new();
    public AccountApi Api { get; }
    private readonly AccountService.AccountService service;

    public Host()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var address = $"http://127.0.0.1:{port}/";
        service = new AccountService.AccountService(Store, address);
        Environment.SetEnvironmentVariable(AccountApi.Setting, address);
        Start();
        Api = AccountApi.Configured(Bridge.LogAccountDiagnostic, Bridge);
    }

    /// <summary>Starts a core over this host's data folder, as the window does on each start.</summary>
    public void Start()
    {
        Environment.SetEnvironmentVariable("ALDEMEX_CORE_DATA", Data);
        Bridge = new CoreBridge();
        Bridge.StateReceived += state => { lock (States) States.Add(state); };
        Bridge.Start();
    }

    public async Task Restart()
    {
        await Bridge.StopAsync();
        Start();
    }

    /// <summary>Logs in by e-mail with the code that the stand-in issued, as a user reads it.</summary>
    public async Task<LoginSession> Login(string email = "user@mail.test")
    {
        var registration = await Api.RequestCode(false, email, default);
        return await Api.Login(false, email, Store.Codes["email:" + email], default, registration);
    }

    /// <summary>Only tests pay: the stand-in itself leaves every balance unpaid.</summary>
    public void Pay(LoginSession session, long balance) =>
        Store.Users.Values.Single(user => user.Id == session.UserId).Balance = balance;

    public async ValueTask DisposeAsync()
    {
        await Bridge.StopAsync();
        Api.Dispose();
        service.Dispose();
        Directory.Delete(Data, true);
    }
}
