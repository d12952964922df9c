/*
 * The rules the jobs rest on: which action the primary button offers, how account commands are
 * scheduled, when a saved session may connect, which servers automatic choice may use, the choice
 * list, the core's error texts, and the stored-profile paths of SubscriptionProfiles.
 */
using Xunit;

namespace Aldemex.Windows.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// Base server that the rules accept; each candidate test below changes one field of it through
    /// with.
    /// </summary>
    private static readonly VpnServer Server = new(Guid.NewGuid(), "Нидерланды", "Aldemex-Connect", "NL");
    /// <summary>
    /// User id 7 matches Paid below, so the account checks pass unless a test changes one side.
    /// </summary>
    private static readonly LoginSession Session = new("token", 7, "http://account/");
    /// <summary>
    /// Balance 100 is positive, so Paid passes the balance rule; its last field is left null.
    /// </summary>
    private static readonly AccountInfo Paid = new(7, 100, null);

    [Fact]
    public void PrimaryActionFollowsStateSessionAndBalance()
    {
        (CoreState State, LoginSession? Session, AccountInfo? Account, Guid? Subscription, ConnectionAction Action, bool Enabled, bool Picker)[] cases =
        [
            (new CoreState(Phase: "stopping"), Session, Paid, Guid.Empty, ConnectionAction.Wait, false, false),
            (new CoreState(Phase: "online"), Session, Paid, Guid.Empty, ConnectionAction.Disconnect, true, true),
            (new CoreState(), null, null, null, ConnectionAction.Wait, false, false),
            (new CoreState(), Session, Paid with { Balance = 0 }, Guid.Empty, ConnectionAction.TopUp, true, false),
            (new CoreState(), Session with { UseFile = true }, null, null, ConnectionAction.ChooseServer, true, false),
            (new CoreState(HasProfile: true), Session with { UseFile = true }, Paid, null, ConnectionAction.Connect, true, true),
            (new CoreState(), Session with { Denied = true }, Paid, Guid.Empty, ConnectionAction.ChooseServer, true, false),
            (new CoreState(), Session, null, Guid.Empty, ConnectionAction.Connect, true, true),
            (new CoreState(), Session with { SelectedServer = Guid.NewGuid() }, Paid, Guid.Empty, ConnectionAction.ChooseServer, true, true),
        ];
        // Traced rows: stopping gives a disabled Wait; no session gives a disabled Wait; balance 0
        // gives TopUp; a selected server absent from the one-server list gives ChooseServer with
        // the picker; no account yet but a subscription still gives Connect.
        foreach (var (state, session, account, subscription, action, enabled, picker) in cases)
        {
            var controls = ConnectionControls.For(state, session, account, subscription, [Server]);
            Assert.Equal((action, enabled, picker), (controls.Action, controls.Enabled, controls.ShowServerPicker));
        }
    }

    [Fact]
    public void AutomaticStartFailsOnlyBeforeOnlineAndNotOnAdmission()
    {
        // The second argument is true once the connection has been online; a Result reported after
        // that is not a start failure, so the call returns null.
        Assert.Equal("timeout", ConnectionControls.AutomaticStartFailure(new CoreState(Result: "timeout"), false));
        Assert.Null(ConnectionControls.AutomaticStartFailure(new CoreState(Result: "timeout"), true));
        Assert.Equal("policy", ConnectionControls.AutomaticStartFailure(new CoreState(Phase: "blocked", Result: "policy"), false));
        // A blocked phase with admission as its result, and a backoff phase, are not start
        // failures; policy while blocked is.
        Assert.Null(ConnectionControls.AutomaticStartFailure(new CoreState(Phase: "blocked", Result: "admission"), false));
        Assert.Null(ConnectionControls.AutomaticStartFailure(new CoreState(Phase: "backoff", Result: "reset"), false));
    }

    [Fact]
    public async Task QueueDropsIdleWorkWhileBusyAndRunsRefreshBeside()
    {
        var queue = new AccountCommandQueue();
        var release = new TaskCompletionSource();
        var ran = new List<string>();
        // This first Queued command holds the queue until release is set, so everything after it
        // meets a busy queue.
        var busy = queue.Run(AccountSchedule.Queued, async () => { await release.Task; ran.Add("first"); });
        // IfIdle work meets a busy queue and is dropped: its Run completes at once and "idle"
        // never appears in ran.
        await queue.Run(AccountSchedule.IfIdle, () => { ran.Add("idle"); return Task.CompletedTask; });
        // A second Queued command waits behind the first rather than being dropped, so it runs
        // only after release.
        var queued = queue.Run(AccountSchedule.Queued, () => { ran.Add("queued"); return Task.CompletedTask; });
        // Refresh runs beside the busy command, so it finishes first even though it was started
        // last.
        await queue.Run(AccountSchedule.Refresh, () => { ran.Add("refresh"); return Task.CompletedTask; });
        release.SetResult();
        await Task.WhenAll(busy, queued);
        Assert.Equal(["refresh", "first", "queued"], ran);
    }

    [Fact]
    public async Task OnlyQueuedCommandsPassCancellationOn()
    {
        var queue = new AccountCommandQueue();
        // IfIdle and Refresh swallow the cancellation; only Queued passes it on to the caller.
        await queue.Run(AccountSchedule.IfIdle, () => throw new OperationCanceledException());
        await queue.Run(AccountSchedule.Refresh, () => throw new OperationCanceledException());
        await Assert.ThrowsAsync<OperationCanceledException>(() => queue.Run(AccountSchedule.Queued, () => throw new OperationCanceledException()));
        var ran = false;
        // After three cancelled commands, IfIdle still runs, so a cancelled command leaves the
        // queue idle again.
        await queue.Run(AccountSchedule.IfIdle, () => { ran = true; return Task.CompletedTask; });
        Assert.True(ran);
    }

    [Fact]
    public void SavedAccessChecksAccountThenBalanceThenDenial()
    {
        var denied = Session with { Denied = true, CachedAccount = Paid with { Balance = 0 } };
        // The account is checked first: user 9 is not the session's user 7, so
        // account_unauthorized wins over the cached zero balance and the denial.
        Assert.Equal("account_unauthorized", Assert.Throws<AccountProblem>(() => denied.CheckSavedAccess(Paid with { UserId = 9 })).Code);
        // With no fresh account, the cached one with balance 0 is used, giving
        // balance_nonpositive.
        Assert.Equal("balance_nonpositive", Assert.Throws<AccountProblem>(() => denied.CheckSavedAccess(null)).Code);
        // A matching paid account passes the first two checks, and Denied then gives
        // subscription_unavailable.
        Assert.Equal("subscription_unavailable", Assert.Throws<AccountProblem>(() => denied.CheckSavedAccess(Paid)).Code);
        (Session with { CachedAccount = Paid with { Balance = 0 } }).CheckSavedAccess(Paid);
    }

    [Fact]
    public void AutomaticCandidatesExcludeFranceOptOutsAndOtherProtocols()
    {
        Assert.True((Server with { CountryCode = null }).AutomaticCandidate);
        // " fra" still counts as France, so the country code is matched after trimming and without
        // regard to case.
        Assert.False((Server with { CountryCode = " fra" }).AutomaticCandidate);
        Assert.False((Server with { AutoEligible = false }).AutomaticCandidate);
        Assert.False((Server with { Protocol = "WireGuard" }).AutomaticCandidate);
        // An empty id is never a candidate, whatever the other fields hold.
        Assert.False((Server with { Id = Guid.Empty }).AutomaticCandidate);
    }

    [Fact]
    public void ChoicesStartAutomaticAndEndWithFile()
    {
        // The list always begins with Automatic, then each server under its name, and ends with
        // File only when the flag is true.
        Assert.Equal([ServerOption.Automatic, new ServerOption(Server.Name, Server), ServerOption.File], ServerOption.For([Server], true));
        Assert.Equal([ServerOption.Automatic], ServerOption.For([], false));
    }

    [Fact]
    public void CandidatesDropConflictingDuplicates()
    {
        var other = Server with { Id = Guid.NewGuid(), Name = "Финляндия" };
        // Server appears twice unchanged and is kept; other appears under two names with one id,
        // and that conflict drops every entry with its id.
        var json = System.Text.Encoding.UTF8.GetString(SubscriptionProfiles.Candidates([Server, other, other with { Name = "Другой" }, Server]));
        Assert.Contains(Server.Id.ToString("D"), json);
        Assert.DoesNotContain(other.Id.ToString("D"), json);
        // A list whose only server is French has no candidate left, so Candidates throws
        // no_candidate rather than returning an empty list.
        Assert.Equal("no_candidate", Assert.Throws<CoreIssue>(() => SubscriptionProfiles.Candidates([Server with { CountryCode = "FR" }])).Message);
    }

    [Fact]
    public void CoreIssueTextKnowsCodesAndFallsBack()
    {
        // auto_retry and no_candidate share one text; an unknown code falls back to the same text
        // as the empty code, while bridge has its own.
        Assert.Equal(new CoreIssue("auto_retry").Text, new CoreIssue("no_candidate").Text);
        Assert.Contains("PEM", new CoreIssue("missing_pem").Text);
        Assert.Equal(new CoreIssue("").Text, new CoreIssue("something_new").Text);
        Assert.NotEqual(new CoreIssue("").Text, new CoreIssue("bridge").Text);
    }

    [Fact]
    public async Task RejectedProfileIsForgottenInsteadOfReused()
    {
        await using var host = new Host();
        var session = await host.Login();
        var sub = await host.Api.SubscriptionId(session.Token, default);
        var server = host.Store.Catalogue[0].Id;
        var profiles = new SubscriptionProfiles(host.Bridge);
        var owner = SubscriptionProfiles.Owner(session, sub);
        await profiles.Ensure(host.Api, session, sub, server, default);
        // The restored catalogue is empty without a SelectedServer; with the server selected, its
        // stored profile comes back as the single entry.
        Assert.Empty(await profiles.RestoreCatalog(session with { LastSubscription = sub }));
        Assert.Single(await profiles.RestoreCatalog(session with { LastSubscription = sub, SelectedServer = server }));

        await Assert.ThrowsAsync<AccountProblem>(() => profiles.Connect(owner, server, host.Store.Profiles[server], default));
        Assert.Equal("missing_profile", (await Assert.ThrowsAsync<CoreIssue>(() => host.Bridge.Call("managedCheck", owner: owner, server: server.ToString("D")))).Message);
        // A forced Ensure under a subscription id other than the session's fails as
        // subscription_changed.
        var changed = await Assert.ThrowsAsync<AccountProblem>(() => profiles.Ensure(host.Api, session, Guid.NewGuid(), server, default, force: true));
        Assert.Equal("subscription_changed", changed.Code);
    }
}
