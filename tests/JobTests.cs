/*
 * One test per job of the window, through the client's own classes joined as the window joins
 * them: CoreBridge over the core stand-in, AccountApi over the account stand-in,
 * SubscriptionProfiles over the bridge.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Aldemex.Windows.Tests;

public sealed class JobTests
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options write the
    /// session into accountSave and read it back from accountRestore, so the round trip compares
    /// like with like.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task LoginWithCodeIsSavedThroughCore()
    {
        // Each test builds its own Host, with a fresh data folder, store and free port; await
        // using stops the bridge, disposes both services and deletes the folder even when an
        // assertion fails.
        await using var host = new Host();
        var bad = await Assert.ThrowsAsync<AccountProblem>(() => host.Api.RequestCode(false, "not-an-email", default));
        Assert.Equal("identity_invalid", bad.Code);
        // The call returns true here, and Host.Login passes this same result as the last argument
        // of Login; the true literals below stand for it.
        Assert.True(await host.Api.RequestCode(true, "123456789", default));
        var wrong = await Assert.ThrowsAsync<AccountProblem>(() => host.Api.Login(true, "123456789", "000000x", default, true));
        Assert.Equal(("code_invalid", 400), (wrong.Code, wrong.Status));

        // The real code is read straight from the store, under "telegram:" plus the id, since a
        // user would read it from the message.
        var session = await host.Api.Login(true, "123456789", host.Store.Codes["telegram:123456789"], default, true);
        Assert.True(host.Api.Accepts(session));
        // The login already carries the account it was issued for, so CachedAccount is set and
        // names the same user.
        Assert.Equal(session.UserId, session.CachedAccount!.UserId);
        // The core stores the raw serialized bytes; accountRestore hands back the same payload,
        // and the token alone is checked to prove it kept the session.
        await host.Bridge.Call("accountSave", payload: JsonSerializer.SerializeToUtf8Bytes(session, Json));
        var saved = (await host.Bridge.Call("accountRestore")).Payload!;
        Assert.Equal(session.Token, JsonSerializer.Deserialize<LoginSession>(saved, Json)!.Token);
    }

    [Fact]
    public async Task SavedSessionSurvivesRestartUntilLogout()
    {
        await using var host = new Host();
        var session = await host.Login();
        await host.Bridge.Call("accountSave", payload: JsonSerializer.SerializeToUtf8Bytes(session, Json));
        // Restart stops the bridge and starts a new CoreBridge over the same data folder, so
        // anything still restored came from disk, not from the old process.
        await host.Restart();
        var restored = JsonSerializer.Deserialize<LoginSession>((await host.Bridge.Call("accountRestore")).Payload!, Json)!;
        Assert.Equal(session.UserId, (await host.Api.Me(restored.Token, default)).UserId);

        // Logout ends the token at the account service, and accountClear drops the core's copy;
        // the two are separate steps, and each is checked below.
        await host.Api.Logout(restored.Token, default);
        await host.Bridge.Call("accountClear");
        Assert.Null((await host.Bridge.Call("accountRestore")).Payload);
        // The ended token is refused as account_unauthorized with 401, so a restored copy would be
        // useless even if it had survived.
        var ended = await Assert.ThrowsAsync<AccountProblem>(() => host.Api.Me(restored.Token, default));
        Assert.Equal(("account_unauthorized", 401), (ended.Code, ended.Status));
    }

    [Fact]
    public async Task BalanceAndCatalogue()
    {
        await using var host = new Host();
        var session = await host.Login();
        var account = await host.Api.Me(session.Token, default);
        Assert.Equal((session.UserId, 0L, "user@mail.test"), (account.UserId, account.Balance, account.Email));
        // Servers is keyed by the subscription id from SubscriptionId, not by the token.
        var servers = await host.Api.Servers(await host.Api.SubscriptionId(session.Token, default), default);
        Assert.Equal(host.Store.Catalogue.Select(server => server.Name), servers.Select(server => server.Name));
        // The catalogue yields three servers in store order; the third is not an automatic
        // candidate, which AutomaticChoiceTakesEligibleProbedServer relies on.
        Assert.Equal([true, true, false], servers.Select(server => server.AutomaticCandidate));
        var unknown = await Assert.ThrowsAsync<AccountProblem>(() => host.Api.Servers(Guid.NewGuid(), default));
        Assert.Equal(("subscription_unavailable", 404), (unknown.Code, unknown.Status));
    }

    [Fact]
    public async Task TopUpGivesPaymentPageAndLeavesBalanceUnpaid()
    {
        await using var host = new Host();
        var session = await host.Login();
        var page = await host.Api.Payment(session.Token, 300, default);
        // Payment returns only a page to open; asking for one pays nothing, so the balance read
        // next is still 0.
        Assert.True(page.IsAbsoluteUri);
        Assert.Equal(0, (await host.Api.Me(session.Token, default)).Balance);
        // An amount of 0 is refused as amount_invalid before any page is made.
        var bad = await Assert.ThrowsAsync<AccountProblem>(() => host.Api.Payment(session.Token, 0, default));
        Assert.Equal("amount_invalid", bad.Code);
    }

    [Fact]
    public async Task UnpaidBalanceRefusesConnect()
    {
        await using var host = new Host();
        var session = await host.Login();
        var account = await host.Api.Me(session.Token, default);
        // With balance 0, a saved session may not connect, and the check throws rather than
        // returning a flag.
        var refused = Assert.Throws<AccountProblem>(() => session.CheckSavedAccess(account));
        Assert.Equal("balance_nonpositive", refused.Code);
        var servers = await host.Api.Servers(await host.Api.SubscriptionId(session.Token, default), default);
        // Even with consent given and servers known, the button offers TopUp, so an unpaid account
        // never reaches Connect.
        Assert.Equal(ConnectionAction.TopUp,
            ConnectionControls.For(new CoreState(Consent: true), session, account, Guid.NewGuid(), servers).Action);
    }

    [Fact]
    public async Task ConnectAndDisconnectOnChosenServer()
    {
        await using var host = new Host();
        var session = await host.Login();
        // Pay sets the balance to 500 in the store, so the CheckSavedAccess call that follows
        // returns without throwing.
        host.Pay(session, 500);
        session.CheckSavedAccess(await host.Api.Me(session.Token, default));
        var sub = await host.Api.SubscriptionId(session.Token, default);
        // Index 1 is the second catalogue server, an automatic candidate by the pattern in
        // BalanceAndCatalogue.
        var server = (await host.Api.Servers(sub, default))[1];
        var profiles = new SubscriptionProfiles(host.Bridge);
        var owner = SubscriptionProfiles.Owner(session, sub);
        // Before any Ensure, the core holds no profile for this owner and server, so
        // managedConnect fails as missing_profile.
        var missing = await Assert.ThrowsAsync<CoreIssue>(() => host.Bridge.Call("managedConnect", owner: owner, server: server.Id.ToString("D")));
        Assert.Equal("missing_profile", missing.Message);

        await host.Bridge.Call("consent");
        // Ensure fetches the server's profile through the account API and stores it in the core
        // under the owner key; Connect below relies on it.
        await profiles.Ensure(host.Api, session, sub, server.Id, default);
        var fingerprint = await profiles.Connect(owner, server.Id, null, default);
        Assert.Equal(host.Store.Profiles[server.Id], fingerprint);
        var online = (await host.Bridge.Call("status")).State!;
        Assert.Equal(("online", "h2"), (online.Phase, online.Transport));
        await host.Bridge.Call("disconnect");
        Assert.Equal("offline", (await host.Bridge.Call("status")).State!.Phase);
        var phases = host.States.Select(state => state.Phase).ToArray();
        // Repeated states are collapsed by keeping the first and every phase that differs from the
        // one before, so offline, offline, dialing, online, online, stopping, offline becomes the
        // five phases listed.
        Assert.Equal(["offline", "dialing", "online", "stopping", "offline"], phases.Where((phase, at) => at == 0 || phases[at - 1] != phase));
    }

    [Fact]
    public async Task AutomaticChoiceTakesEligibleProbedServer()
    {
        await using var host = new Host();
        var session = await host.Login();
        host.Pay(session, 500);
        var sub = await host.Api.SubscriptionId(session.Token, default);
        var servers = await host.Api.Servers(sub, default);
        var profiles = new SubscriptionProfiles(host.Bridge);
        var owner = SubscriptionProfiles.Owner(session, sub);
        // Without stored profiles no server is eligible, and probing an empty list fails as
        // no_candidate.
        Assert.Empty(await profiles.Eligible(owner, servers, default));
        Assert.Equal("no_candidate", (await Assert.ThrowsAsync<CoreIssue>(() => profiles.Probe(owner, [], default))).Message);

        await host.Bridge.Call("consent");
        await profiles.Ensure(host.Api, session, sub, servers[1].Id, default);
        await profiles.Ensure(host.Api, session, sub, servers[2].Id, default);
        // Both servers 1 and 2 now have profiles, yet only server 1 is eligible: server 2 is not
        // an automatic candidate, and server 0 has no profile.
        var eligible = await profiles.Eligible(owner, servers, default);
        Assert.Equal([servers[1]], eligible);
        var chosen = await profiles.Probe(owner, eligible, default);
        // The extra name argument marks this as an automatic connect; status then reports the
        // chosen id in "D" form as AutoServer.
        await profiles.Connect(owner, chosen.Id, null, default, chosen.Name);
        Assert.Equal(servers[1].Id.ToString("D"), (await host.Bridge.Call("status")).State!.AutoServer);
    }

    [Fact]
    public async Task ImportNeedsEndpointAndCertificate()
    {
        await using var host = new Host();
        var file = Path.Combine(host.Data, "profile.in.json");
        // The file gives DNS and addresses but no endpoint and no certificate, so the preview
        // flags both as needed.
        File.WriteAllText(file, """{"origin":"Дом","transport":"h3","addresses":["10.0.0.2/32"],"dns":["10.0.0.1"]}""");
        var preview = (await host.Bridge.Call("preview", file)).Preview!;
        Assert.True(preview.NeedsEndpoint && preview.NeedsPem);
        // Import refuses while the endpoint is still missing, and the endpoint is reported before
        // the certificate.
        Assert.Equal("missing_endpoint", (await Assert.ThrowsAsync<CoreIssue>(() => host.Bridge.Call("import"))).Message);

        var pem = Path.Combine(host.Data, "exit.pem");
        // A throwaway self-signed EC certificate, valid for one day, is written as PEM for the
        // exit.
        using (var key = System.Security.Cryptography.ECDsa.Create())
            File.WriteAllText(pem, new System.Security.Cryptography.X509Certificates.CertificateRequest("CN=exit", key,
                System.Security.Cryptography.HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)).ExportCertificatePem());
        // The DNS list arrives as one comma-separated string and comes back as two entries with
        // the space removed.
        preview = (await host.Bridge.Call("preview", file, pem, "127.0.0.1:8443", "10.0.0.1, 10.0.0.53")).Preview!;
        Assert.Equal(["10.0.0.1", "10.0.0.53"], preview.Dns!);
        await host.Bridge.Call("import");
        await host.Bridge.Call("consent");
        await host.Bridge.Call("connect");
        var state = (await host.Bridge.Call("status")).State!;
        Assert.Equal(("online", "127.0.0.1:8443"), (state.Phase, state.Profile!.Endpoint));
    }

    [Fact]
    public async Task JournalKeepsAccountDiagnosticsAndExports()
    {
        await using var host = new Host();
        await host.Login();
        string[] lines = [];
        // Account diagnostics reach the journal through Bridge.LogAccountDiagnostic, not during
        // the login call, so the journal is polled up to 50 times, 20 ms apart, for about one
        // second.
        for (var wait = 0; wait < 50 && lines.Count(line => line.Contains("\"operation\":\"login\"")) == 0; wait++)
        {
            await Task.Delay(20);
            lines = (await host.Bridge.Call("journal")).Lines!;
        }
        Assert.Contains(lines, line => line.Contains("\"operation\":\"login\"") && line.Contains("\"result\":\"ok\""));
        var target = Path.Combine(host.Data, "journal.txt");
        // Export answers with the path it wrote, and the file must hold exactly the lines the
        // journal returned.
        Assert.Equal(target, (await host.Bridge.Call("export", target)).Path);
        Assert.Equal(lines, File.ReadAllLines(target));
    }

    [Fact]
    public async Task CoreClosesWithItsReason()
    {
        await using var host = new Host();
        var blocked = Path.Combine(host.Data, "not-a-folder");
        File.WriteAllText(blocked, "");
        // The data setting now names a plain file, so a new core cannot use it as a folder; the
        // host's own bridge, started earlier, is unaffected.
        Environment.SetEnvironmentVariable("ALDEMEX_CORE_DATA", blocked);
        var bridge = new CoreBridge();
        var closed = new TaskCompletionSource<string>();
        bridge.Closed += closed.SetResult;
        bridge.Start();
        // Closed carries the core's reason, here storage, and the wait is capped at ten seconds so
        // a silent core fails the test instead of hanging.
        Assert.Equal("storage", await closed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // After the core has closed, any call fails with the bridge issue.
        Assert.Equal("bridge", (await Assert.ThrowsAsync<CoreIssue>(() => bridge.Call("status"))).Message);
    }

    [Fact]
    public void SupportLinkReportsFailingStarter()
    {
        ProcessStartInfo? asked = null;
        // The starter is passed in, so no browser opens; returning null still counts as success.
        Assert.True(SupportLink.TryOpen(info => { asked = info; return null; }, loginBot: true));
        Assert.True(asked!.UseShellExecute);
        Assert.StartsWith("https://t.me/", asked.FileName);
        // A starter that throws Win32Exception makes TryOpen return false instead of letting the
        // exception escape.
        Assert.False(SupportLink.TryOpen(_ => throw new Win32Exception()));
    }
}
