/*
 * Runs the main VPN window. It talks to a local core process through `CoreBridge` calls such as
 * "status", "connect", "disconnect" and "accountSave", and to `AccountApi` for login, balance,
 * subscription and server catalog. User-started account work goes through `RunAccount` and
 * background refreshes through `RefreshInBackground`. Both submit to one `AccountCommandQueue`,
 * and each re-checks the window state when its turn comes. Core state events are marshalled to the
 * dispatcher and handled by `HandleState`. `HandleState` repaints through `Apply`, follows server
 * switches in automatic mode, reports automatic start failures and starts key recovery when a
 * managed server blocks admission. The saved session is restored once, after privacy consent, and
 * every later change is persisted through `SetSession` before it is kept in memory.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Mail;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Aldemex.Windows;

public partial class Dashboard : Window {
    static readonly JsonSerializerOptions AccountStorage = new() {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
    AccountApi? api;
    /// <summary>
    /// Created on first use and wired to the bridge's diagnostic log. `ForgetSession` and
    /// `OnClosing` use the nullable field so that a client is never built just to be ended or
    /// disposed.
    /// </summary>
    AccountApi Api => api ??= AccountApi.Configured(bridge.LogAccountDiagnostic, bridge);
    /// <summary>
    /// Cancelled once in `OnClosing`. `Ct` exposes its token, and the catalog and background-sync
    /// sources are linked to it, so closing aborts all pending account and delay work.
    /// </summary>
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Ticks hourly once `RestoreAccount` has attached the refresh handler. The `restoreStarted`
    /// guard there keeps the handler from being attached twice.
    /// </summary>
    readonly DispatcherTimer accountTimer = new() { Interval = TimeSpan.FromHours(1) };
    readonly AccountCommandQueue accountCommands = new();
    readonly CoreBridge bridge = new();
    readonly SubscriptionProfiles profiles;
    /// <summary>
    /// Holds the last core state passed to `Apply`. It starts in the offline phase so controls can
    /// be computed before the first status reply arrives.
    /// </summary>
    CoreState state = new();
    LoginSession? session;
    AccountInfo? account;
    Guid? subscription;
    VpnServer[] currentServers = Array.Empty<VpnServer>();
    /// <summary>
    /// Server id of the managed connection currently attempted or running. It is null for file
    /// profiles and after a disconnect. In automatic mode `HandleState` moves it to whichever
    /// candidate the core actually switched to.
    /// </summary>
    Guid? attemptServer;
    /// <summary>
    /// Allows one key recovery per connect. `ConnectAccount` clears it, and a second admission
    /// block for the same attempt makes `Recover` give up with an error.
    /// </summary>
    bool triedRecovery;
    /// <summary>
    /// True from the moment `HandleState` starts `Recover` until `Recover` finishes. While set,
    /// further blocked states and automatic-failure checks do not start new work.
    /// </summary>
    bool recovering;
    /// <summary>
    /// Set while `SetChoices` replaces the items and selection, so `OnServerSelected` ignores
    /// changes it did not get from the user.
    /// </summary>
    bool settingServers;
    bool restoreStarted;
    /// <summary>
    /// Captured when a code is requested, so `OnLogin` sends the channel and registration flag of
    /// that request even if the user switches method afterwards.
    /// </summary>
    bool codeTelegram;
    bool codeRegistration;
    bool? loginViaTelegram;
    /// <summary>
    /// Identity the last code was sent to. It is null until a request succeeds and is cleared when
    /// the login method changes.
    /// </summary>
    string? codeIdentity;
    /// <summary>
    /// Value returned by `profiles.Connect` for the current attempt. Recovery passes it back on
    /// reconnect, and it is dropped when the automatic server changes.
    /// </summary>
    byte[]? attemptFingerprint;
    CancellationTokenSource? catalogFetch;
    CancellationTokenSource? backgroundSync;
    /// <summary>
    /// Non-null while an automatic connect is in progress. `Active` counts this as connected, and
    /// the primary button turns into a cancel button.
    /// </summary>
    CancellationTokenSource? automaticRequest;
    /// <summary>
    /// Set when an automatic start failed with "no_candidate". It shows the Retry text and the
    /// manual-choice button, and it is cleared when the selection mode changes or the user picks a
    /// server.
    /// </summary>
    bool autoFailed;
    /// <summary>
    /// Records that the current automatic connection has reached "online". Until then, a backoff
    /// phase is shown as still connecting.
    /// </summary>
    bool autoOnline;
    string autoProgress = "";
    /// <summary>
    /// `closing` is set once exit is confirmed. `canClose` lets the final `Close` call in
    /// `OnClosing` through instead of cancelling it again.
    /// </summary>
    bool closing;
    bool canClose;
    /// <summary>
    /// While set, `RunAccount` ignores new work and account controls stay disabled, because the
    /// import dialog is open.
    /// </summary>
    bool importOpen;
    /// <summary>
    /// True while a queued account command runs. It disables account controls and changes the
    /// balance text to "checking".
    /// </summary>
    bool commandPending;
    /// <summary>
    /// Set by `Unavailable` and never cleared here. After that, core state events are ignored and
    /// most of the account UI stays hidden.
    /// </summary>
    bool helperLost;
    /// <summary>
    /// `Apply` stores this in `Servers.Tag`: whether a connection is active, the ping/transport
    /// text and, in automatic mode, the server actually in use.
    /// </summary>
    sealed record ServerDisplay(bool Active, string Metrics, VpnServer? Actual);
    CancellationToken Ct => lifetime.Token;
    /// <summary>
    /// `profiles` must exist before `InitializeComponent` because it shares the bridge. Bridge
    /// events arrive off the UI thread, so they are posted to the dispatcher. `closing` and
    /// `helperLost` are checked when the posted action runs, because events can still be queued
    /// after shutdown began.
    /// </summary>
    public Dashboard() {
        profiles = new SubscriptionProfiles(bridge);
        InitializeComponent();
        Application.Current.Activated += OnActivated;
        bridge.StateReceived += value => Dispatcher.BeginInvoke(new Action(() => {
            if (!closing && !helperLost) HandleState(value);
        }));
        bridge.Closed += code => Dispatcher.BeginInvoke(new Action(() => {
            if (!closing) Unavailable(code);
        }));
    }
    /// <summary>
    /// Starts the bridge and applies the first status. A reply without `State` counts as a bridge
    /// failure. A saved account is restored only if consent was already given; otherwise restore
    /// waits for the consent step in `OnRequestCode`. If `Closed` already reported the failure, it
    /// is not reported again.
    /// </summary>
    async void OnLoaded(object sender, RoutedEventArgs e) {
        try {
            bridge.Start();
            var current = (await bridge.Call("status")).State
                ?? throw new CoreIssue("bridge");
            Apply(current);
            if (current.Consent) await RunAccount(RestoreAccount);
        } catch (Exception issue) when (issue is CoreIssue or IOException) {
            if (!helperLost) Unavailable("bridge");
        }
    }
    /// <summary>
    /// The conditions are checked twice: before queueing, and again when the queue runs the
    /// command, because an import, close or core loss may have happened while waiting.
    /// `commandPending` disables controls for the duration. The `finally` re-enables them even when
    /// `Guard` reports a failure.
    /// </summary>
    async Task RunAccount(
        Func<Task> action,
        AccountSchedule schedule = AccountSchedule.IfIdle
    ) {
        if (closing || helperLost || importOpen) return;
        await accountCommands.Run(schedule, async () => {
            if (closing || helperLost || importOpen) return;
            commandPending = true;
            try {
                UpdateAccountControls();
                await Guard(action, true);
            } finally {
                commandPending = false;
                if (!closing && !helperLost) UpdateAccountControls();
            }
        });
    }
    /// <summary>
    /// One-shot. It attaches the hourly refresh, then loads the session saved by the core. A null
    /// payload means nothing was saved. A session the API does not accept, with user id 0 or with a
    /// blank token, is wiped through `ForgetSession` instead of being used.
    /// </summary>
    async Task RestoreAccount() {
        if (restoreStarted) return;
        restoreStarted = true;
        accountTimer.Tick += async (_, _) => await RefreshInBackground();
        accountTimer.Start();
        var reply = await bridge.Call("accountRestore");
        if (reply.Payload is null) return;
        session = JsonSerializer.Deserialize<LoginSession>(reply.Payload)
            ?? throw new JsonException();
        if (!Api.Accepts(session) || session.UserId == 0 ||
            string.IsNullOrWhiteSpace(session.Token)) {
            await ForgetSession();
            return;
        }
        // The cached balance is trusted only for the same user. For example, a cache for user 7
        // inside a session for user 9 leaves `account` null until the refresh finishes.
        account = session.CachedAccount?.UserId == session.UserId
            ? session.CachedAccount : null;
        // A denied subscription starts with no subscription id, so connect actions stay
        // unavailable until a refresh confirms access.
        subscription = session.Denied ? null : session.LastSubscription;
        var restored = await profiles.RestoreCatalog(session);
        SetChoices(restored, session.SelectedServer);
        UpdateAccountControls();
        // Not awaited, so the restored catalog shows at once while balance and catalog update in
        // the background.
        _ = RefreshInBackground();
    }
    /// <summary>
    /// Recomputes every account-related control from the fields. It returns early until
    /// `InitializeComponent` has created the controls. The login panel stays disabled after consent
    /// until restore has started, so a login cannot overlap restoring a saved session.
    /// </summary>
    void UpdateAccountControls() {
        if (LoginPanel is null) return;
        var signedIn = session is not null;
        var enabled = !commandPending && !importOpen && !closing && !helperLost;
        LoginPanel.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        LoginPanel.IsEnabled = enabled && (!state.Consent || restoreStarted);
        AccountPanel.Visibility = Card.Visibility =
            signedIn ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.IsEnabled = enabled;
        ProfileTab.IsEnabled = signedIn;
        Navigation.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        HeaderHelp.Visibility = signedIn ? Visibility.Collapsed : Visibility.Visible;
        JournalPanel.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        if (!signedIn) ProfileTab.IsChecked = false;
        if (signedIn) {
            AccountKind.Text = loginViaTelegram switch {
                true => "Аккаунт Telegram",
                false => "Аккаунт email",
                _ => "Аккаунт"
            };
            AccountLabel.Text = account?.Email ?? $"ID {session!.UserId}";
            BalanceLabel.Text = account is not null
                ? $"{account.Balance:N0} ₽"
                : commandPending ? "Проверяем баланс…" : "Баланс пока неизвестен";
        }
        var controls = Controls;
        ServerPicker.Visibility = controls.ShowServerPicker
            ? Visibility.Visible : Visibility.Collapsed;
        var automaticFailure = autoFailed && session?.Automatic == true
            && controls.Action == ConnectionAction.Connect;
        // During an automatic request the button cancels it and stays enabled even while other
        // commands are pending. After a "no_candidate" failure it offers a retry instead of the
        // normal action.
        Primary.Content = automaticRequest is not null ? "Отменить"
            : automaticFailure ? "Повторить" : controls.ButtonText;
        Primary.IsEnabled = automaticRequest is not null
            ? !closing && !helperLost : enabled && controls.Enabled;
        ChooseManual.Visibility = automaticFailure ? Visibility.Visible : Visibility.Collapsed;
        ChooseManual.IsEnabled = enabled;
        // An unknown balance counts as positive here, so the picker is usable before the first
        // balance reply. A known zero or negative balance, an active connection or a denied
        // subscription disables it.
        Servers.IsEnabled = enabled && !Active && (account?.Balance ?? 1) > 0
            && session?.Denied != true;
        // The menu shows when signed in and not connected, or when connected through an imported
        // file profile.
        MenuButton.Visibility = signedIn && (!Active || (state.HasProfile && session!.UseFile))
            ? Visibility.Visible : Visibility.Collapsed;
        MenuButton.IsEnabled = enabled;
        ImportButton.Visibility = signedIn ? Visibility.Visible : Visibility.Collapsed;
        ImportButton.IsEnabled = enabled && !Active;
    }
    /// <summary>
    /// Persists through the core before replacing the in-memory session, so a failed save leaves
    /// the old session in place. A file-mode session passes `Guid.Empty` as the selection, which no
    /// catalog server matches.
    /// </summary>
    async Task SetSession(LoginSession value) {
        if (session?.SelectionMode != value.SelectionMode) autoFailed = false;
        await bridge.Call("accountSave",
            payload: JsonSerializer.SerializeToUtf8Bytes(value, AccountStorage));
        session = value;
        SetChoices(currentServers, value.UseFile ? Guid.Empty : value.SelectedServer);
        UpdateAccountControls();
    }
    /// <summary>
    /// Cancels in-flight automatic, sync and catalog work and clears local state and UI before the
    /// bridge calls. The window then shows signed-out even if `accountClear` or `StopTunnel`
    /// throws.
    /// </summary>
    async Task ForgetSession() {
        automaticRequest?.Cancel();
        autoFailed = false;
        attemptServer = null;
        attemptFingerprint = null;
        backgroundSync?.Cancel();
        catalogFetch?.Cancel();
        session = null;
        account = null;
        subscription = null;
        api?.EndSession();
        ChooseLogin(null);
        SetChoices(Array.Empty<VpnServer>(), null);
        UpdateAccountControls();
        await bridge.Call("accountClear");
        await StopTunnel();
        AccountNotice.Text = "";
    }
    /// <summary>
    /// Sends one disconnect and then polls every 100 ms, up to 200 times (about 20 seconds), before
    /// failing with "busy". The delay uses the window token, so closing aborts the wait.
    /// </summary>
    async Task StopTunnel() {
        var status = await bridge.Call("status");
        if (status.State?.Phase == "offline") return;
        await bridge.Call("disconnect");
        for (var attempt = 0; attempt < 200; attempt++) {
            status = await bridge.Call("status");
            if (status.State?.Phase == "offline") return;
            await Task.Delay(100, Ct);
        }
        throw new CoreIssue("busy");
    }
    void OnEmailChoice(object sender, RoutedEventArgs e) => ChooseLogin(false);
    void OnTelegramChoice(object sender, RoutedEventArgs e) => ChooseLogin(true);
    /// <summary>
    /// Any method switch, including back to none, discards a requested code and the typed identity,
    /// so a code cannot be reused for another channel.
    /// </summary>
    void ChooseLogin(bool? telegram) {
        loginViaTelegram = telegram;
        codeIdentity = null;
        Code.Clear();
        CodePanel.Visibility = Visibility.Collapsed;
        Identity.Clear();
        IdentityPanel.Visibility = telegram is null ? Visibility.Collapsed : Visibility.Visible;
        LoginBot.Visibility = LoginBotInfo.Visibility =
            telegram == true ? Visibility.Visible : Visibility.Collapsed;
        if (telegram is not null) {
            IdentityLabel.Text = telegram.Value
                ? "Telegram ID" : "Адрес электронной почты";
            Identity.Focus();
        }
    }
    /// <summary>
    /// If the bot link cannot be opened, the user is told the bot name to search for instead.
    /// </summary>
    void OnLoginBot(object sender, RoutedEventArgs e) {
        if (!SupportLink.TryOpen(Process.Start, true))
            Dialogs.Warn(this, "Откройте в Telegram бота @demo_login_bot.");
    }
    async void OnRequestCode(object sender, RoutedEventArgs e) =>
        await RunAccount(async () => {
            var identity = Identity.Text.Trim();
            if (loginViaTelegram is not { } telegram) return;
            if (!telegram && !(MailAddress.TryCreate(identity, out var mailAddress)
                && mailAddress.Address == identity)) throw new AccountProblem
                    ("Введите адрес электронной почты.");
            // The first code request asks for consent, records it with the core and restores any
            // saved account. If that restore signs the user in, no code is requested.
            if (!state.Consent) {
                if (!Dialogs.ConfirmPrivacy(this)) return;
                await bridge.Call("consent");
                await RestoreAccount();
                if (session is not null) return;
            }
            // Cleared before the request, so a failed request leaves no identity that `OnLogin`
            // would accept.
            codeIdentity = null;
            codeRegistration = await Api.RequestCode(telegram, identity, Ct);
            codeIdentity = identity;
            codeTelegram = telegram;
            Code.Clear();
            CodePanel.Visibility = Visibility.Visible;
            // Focus is posted at background priority so it runs after the now-visible code panel
            // has been laid out.
            _ = Dispatcher.InvokeAsync(() => Code.Focus(), DispatcherPriority.Background);
        });
    async void OnLogin(object sender, RoutedEventArgs e) => await RunAccount(async () => {
        // The identity must still match the one the code was sent to. Editing the address after
        // requesting a code forces a new request.
        if (codeIdentity is null || codeIdentity != Identity.Text.Trim()
            || Code.Text.Trim().Length == 0)
            throw new AccountProblem
                ("Проверьте получателя и введите код из сообщения.");
        var value = await Api.Login(codeTelegram, codeIdentity, Code.Text.Trim(),
            Ct, codeRegistration);
        await SetSession(value);
        account = session?.CachedAccount;
        Code.Clear();
        _ = RefreshInBackground();
    });
    /// <summary>
    /// The token is captured before `ForgetSession` clears the session. The local sign-out happens
    /// first, and an "account_unauthorized" reply is ignored because that token is already invalid
    /// server-side.
    /// </summary>
    async void OnLogout(object sender, RoutedEventArgs e) => await RunAccount(async () => {
        if (session is null) return;
        var token = session.Token;
        await ForgetSession();
        try {
            await Api.Logout(token, Ct);
        } catch (AccountProblem problem) when (problem.Code == "account_unauthorized") { }
    });
    async void OnTopUp(object sender, RoutedEventArgs e) => await RunAccount(TopUp);
    /// <summary>
    /// A null result from the amount dialog means the user cancelled. The payment page opens in the
    /// default browser. The balance is not changed here but on the next refresh, for example when
    /// the window is activated again.
    /// </summary>
    async Task TopUp() {
        if (session is null || Dialogs.TopUp(this) is not { } amount) return;
        var response = await Api.Payment(session.Token, amount, Ct);
        try {
            Process.Start(new ProcessStartInfo(response.AbsoluteUri)
                { UseShellExecute = true });
        } catch (Win32Exception) {
            throw new AccountProblem("Не удалось открыть браузер для оплаты.");
        }
        AccountNotice.Text = "После возврата из браузера баланс обновится. "
                           + "Платёж также можно проверить кнопкой «Обновить».";
    }
    /// <summary>
    /// Returning to the app, for example from the payment page, triggers a background refresh once
    /// restore has run and a user is signed in.
    /// </summary>
    async void OnActivated(object? sender, EventArgs e) {
        if (!restoreStarted || session is null) return;
        await RefreshInBackground();
    }
    async void OnRefresh(object sender, RoutedEventArgs e) => await RefreshInBackground();
    /// <summary>
    /// The selection is chosen in this order: the file option when the session uses a file, then
    /// the automatic option, then the catalog entry with the given id. No match leaves nothing
    /// selected. The flag is reset in `finally` so a throwing builder cannot leave user selections
    /// ignored.
    /// </summary>
    void SetChoices(VpnServer[] list, Guid? selected) {
        currentServers = list;
        settingServers = true;
        try {
            var choices = ServerOption.For(list,
                state.HasProfile && session?.UseFile == true);
            Servers.ItemsSource = choices;
            Servers.SelectedItem = session?.UseFile == true ? ServerOption.File
                : session?.Automatic == true ? ServerOption.Automatic
                : choices.FirstOrDefault(item => item.Server?.Id == selected);
        } finally {
            settingServers = false;
        }
    }
    /// <summary>
    /// Programmatic changes and changes while connected are ignored. A user pick clears the
    /// automatic failure and attempt, saves the new choice and re-renders with the current core
    /// state.
    /// </summary>
    async void OnServerSelected(object sender, SelectionChangedEventArgs e) {
        if (settingServers || session is null || Active
            || Servers.SelectedItem is not ServerOption selected) return;
        await RunAccount(async () => {
            autoFailed = false;
            attemptServer = null;
            await SetSession(session with {
                SelectedServer = selected.Server?.Id, UseFile = selected.Imported
            });
            Apply(state);
        });
    }
    /// <summary>
    /// Cancels the background sync first so its older result cannot overwrite this one. If the
    /// session's token changed during the call, the result is discarded as "cancelled". A reply for
    /// another user id forces a new sign-in.
    /// </summary>
    async Task ReadBalance(CancellationToken? request = null) {
        if (session is null) return;
        var login = session;
        backgroundSync?.Cancel();
        var me = await Api.Me(login.Token, request ?? Ct);
        request?.ThrowIfCancellationRequested();
        if (session?.Token != login.Token) throw new CoreIssue("cancelled");
        if (me.UserId != login.UserId) throw new AccountProblem
            ("Учётная запись изменилась. Войдите заново.", "account_unauthorized");
        await ApplyBalance(me);
    }
    /// <summary>
    /// Cancels the running background sync unless it produced this result. Foreground callers pass
    /// the default token, which never equals a linked source's token, so their results always
    /// cancel it.
    /// </summary>
    void InvalidateOlderRefresh(CancellationToken source) {
        var sync = backgroundSync;
        if (sync is not null && sync.Token != source) sync.Cancel();
    }
    /// <summary>
    /// A zero or negative balance restricts access and asks for a top-up. The saved catalog ends up
    /// empty in every case, and an already empty array is kept as is. A positive balance is saved
    /// only when it differs from the cached one.
    /// </summary>
    async Task ApplyBalance(AccountInfo me, CancellationToken source = default) {
        if (session is null) return;
        InvalidateOlderRefresh(source);
        account = me;
        if (me.Balance <= 0) {
            await RestrictAccess(session with {
                CachedAccount = me,
                Catalog = session.Catalog?.Length == 0 ? session.Catalog : Array.Empty<VpnServer>()
            });
            AccountNotice.Text = "Для подключения пополните баланс.";
        }
        else if (session.CachedAccount != me) await SetSession(session with { CachedAccount = me });
        UpdateAccountControls();
    }
    /// <summary>
    /// Applies the restricted session in memory and on screen first, then saves it only if it
    /// differs from the current one. The nested `finally` blocks ensure the tunnel is stopped even
    /// when saving fails, and that stored profiles are cleared even when stopping times out.
    /// </summary>
    async Task RestrictAccess(LoginSession restricted) {
        automaticRequest?.Cancel();
        catalogFetch?.Cancel();
        attemptServer = null;
        subscription = null;
        var created = session != restricted;
        session = restricted;
        SetChoices(Array.Empty<VpnServer>(), null);
        UpdateAccountControls();
        try {
            if (created) await SetSession(restricted);
        } finally {
            try {
                await StopTunnel();
            } finally {
                await profiles.Clear();
            }
        }
    }
    /// <summary>
    /// Commit function for foreground callers that already run inside the queue: it applies each
    /// change immediately.
    /// </summary>
    static Task Direct(Func<Task> action) => action();
    /// <summary>
    /// Runs a sync for the session captured now. The linked source is published in `backgroundSync`
    /// so foreground actions can cancel it. Every state change is queued separately and first
    /// checks that this sync is still current; otherwise it throws cancellation instead of applying
    /// stale data. Known account/network errors are reported only if still current. Other
    /// exceptions, including cancellation, are not caught here.
    /// </summary>
    Task RefreshInBackground() {
        var login = session;
        return login is null || closing || helperLost ? Task.CompletedTask
            : accountCommands.Run(AccountSchedule.Refresh, async () => {
                var request = CancellationTokenSource.CreateLinkedTokenSource(Ct);
                bool Current() => !request.IsCancellationRequested
                    && session?.Token == login.Token;
                backgroundSync = request;
                try {
                    if (session?.Token != login.Token) return;
                    await SyncAccount(login, request.Token, change =>
                        accountCommands.Run(AccountSchedule.Queued, async () => {
                            if (!Current())
                                throw new OperationCanceledException(request.Token);
                            commandPending = true;
                            try {
                                UpdateAccountControls();
                                await change();
                            } finally {
                                commandPending = false;
                                if (!closing) UpdateAccountControls();
                            }
                        }));
                } catch (Exception issue) when (
                    issue is AccountProblem or CoreIssue or HttpRequestException or TimeoutException) {
                    await accountCommands.Run(AccountSchedule.Queued, async () => {
                        if (Current()) await Guard(() => Task.FromException(issue), true);
                    });
                } finally {
                    // A newer refresh may already have replaced the field, so only this sync's own
                    // source is cleared.
                    if (ReferenceEquals(backgroundSync, request)) backgroundSync = null;
                    request.Dispose();
                }
            });
    }
    /// <summary>
    /// Foreground variant that cancels any background sync and applies each step directly.
    /// </summary>
    async Task RefreshAccount() {
        if (session is null) return;
        backgroundSync?.Cancel();
        await SyncAccount(session, Ct, Direct);
    }
    /// <summary>
    /// Order matters: the balance is applied before the subscription is fetched. A non-positive
    /// balance has already restricted access in `ApplyBalance`, so the catalog is skipped.
    /// </summary>
    async Task SyncAccount(
        LoginSession login, CancellationToken token, Func<Func<Task>, Task> commit) {
        var me = await Api.Me(login.Token, token);
        if (me.UserId != login.UserId) throw new AccountProblem
            ("Учётная запись изменилась. Войдите заново.", "account_unauthorized");
        await commit(() => ApplyBalance(me, token));
        if (me.Balance > 0) {
            var sub = await Api.SubscriptionId(login.Token, token);
            await RefreshCatalog(sub, token, commit);
        }
    }
    /// <summary>
    /// Marks the subscription denied and empties the catalog, which also stops the tunnel and
    /// clears profiles through `RestrictAccess`.
    /// </summary>
    async Task DenySubscription(CancellationToken source = default) {
        InvalidateOlderRefresh(source);
        if (session is not null)
            await RestrictAccess(session with { Denied = true, Catalog = Array.Empty<VpnServer>() });
    }
    Task RefreshCatalog(Guid sub) => RefreshCatalog(sub, Ct, Direct);
    /// <summary>
    /// First drops the selection, file choice and catalog left from another subscription. For
    /// example, a saved last subscription A and a fetched B restricts and records B, while a null
    /// last subscription changes nothing. Two 404 codes get special handling before being rethrown
    /// for the caller's error reporting: an unconfirmed catalog lets profiles notify the user, with
    /// an option to open support, and an unavailable subscription denies access.
    /// </summary>
    async Task RefreshCatalog(Guid sub, CancellationToken token, Func<Func<Task>, Task> commit) {
        void Reject(string message) {
            if (closing || helperLost) return;
            if (Dialogs.CatalogUnavailable(this, message)) OpenSupport();
        }
        Task DenyCatalog() => DenySubscription(token);
        async Task ReplaceForeignCatalog() {
            if (session?.LastSubscription is { } last && last != sub)
                await RestrictAccess(session with {
                    SelectedServer = null,
                    LastSubscription = sub,
                    Catalog = Array.Empty<VpnServer>(),
                    UseFile = false
                });
        }
        async Task ReportUnconfirmedCatalog() {
            if (session is null || closing || helperLost) return;
            await profiles.NotifyCatalogUnavailable(
                session, sub, currentServers, state.HasProfile, SetSession, Reject);
        }
        await commit(ReplaceForeignCatalog);
        VpnServer[] servers;
        try {
            servers = await Api.Servers(sub, token);
        } catch (AccountProblem problem) when (problem is
            { Status: 404, Code: "catalog_unconfirmed" }) {
            await commit(ReportUnconfirmedCatalog);
            throw;
        } catch (AccountProblem problem) when (problem is
            { Status: 404, Code: "subscription_unavailable" }) {
            await commit(DenyCatalog);
            throw;
        }
        await commit(() => ApplyCatalog(sub, servers));
    }
    /// <summary>
    /// Cancels the previous catalog preparation, and cancels an automatic connect if the server
    /// list changed. A selected server missing from the new list has its stored profile forgotten.
    /// `WithCatalog` returning the same instance means nothing needs saving.
    /// </summary>
    async Task ApplyCatalog(Guid sub, VpnServer[] servers) {
        if (session is null) return;
        catalogFetch?.Cancel();
        AccountNotice.Text = "";
        subscription = sub;
        var selected = session.SelectedServer;
        if (automaticRequest is not null
            && !currentServers.SequenceEqual(servers)) automaticRequest.Cancel();
        if (selected is { } old && servers.All(item => item.Id != old))
            await profiles.Forget(SubscriptionProfiles.Owner(session, sub), old);
        var updated = session.WithCatalog(sub, servers, selected);
        if (!ReferenceEquals(updated, session)) await SetSession(updated);
        // `currentServers` still holds the previous list here. The tunnel is stopped unless the
        // new list holds the attempted server and, in automatic mode, that entry is a candidate
        // that also appears in the previous list.
        if (Active && attemptServer is { } attempted && servers.All(item => item.Id != attempted
            || (session.Automatic && (!item.AutomaticCandidate || !currentServers.Contains(item)))))
        {
            attemptServer = null;
            await StopTunnel();
        }
        SetChoices(servers, session.UseFile ? Guid.Empty : selected);
        if (servers.Length == 0)
            AccountNotice.Text = "Доступных серверов пока нет.";
        else {
            if (selected is not null && !session.UseFile
                && servers.All(item => item.Id != selected))
                AccountNotice.Text = "Сервер исчез из каталога. Выберите другой сервер.";
            // Catalog preparation runs only for a non-empty list. Its source is linked to the
            // window lifetime and cancelled by the next catalog or by recovery.
            catalogFetch = CancellationTokenSource.CreateLinkedTokenSource(Ct);
            _ = PrepareCatalog(session, sub, servers, catalogFetch);
        }
        UpdateAccountControls();
    }
    /// <summary>
    /// Clears recovery state for a fresh attempt. File mode connects without a server. Managed mode
    /// needs a subscription and a selected server in the current catalog. If the stored profile is
    /// missing or invalid, balance and subscription are re-checked: a non-positive balance returns
    /// quietly after access is restricted, and a changed subscription refreshes the catalog and
    /// asks for a new choice. Otherwise the profile is fetched and connect is retried once.
    /// </summary>
    async Task ConnectAccount() {
        if (session is null) return;
        session.CheckSavedAccess(account);
        triedRecovery = false;
        attemptFingerprint = null;
        if (session.UseFile) {
            attemptServer = null;
            await bridge.Call("connect");
            return;
        }
        if (subscription is null || session.SelectedServer is not { } server
            || currentServers.All(node => node.Id != server))
            throw new AccountProblem("Обновите список и выберите сервер.");
        attemptServer = server;
        var owner = OwnerKey();
        try {
            attemptFingerprint = await profiles.Connect(owner, server, null, Ct);
        } catch (CoreIssue issue) when (issue.Message is
            "missing_profile" or "invalid_profile") {
            backgroundSync?.Cancel();
            await ReadBalance();
            if (account is not { Balance: > 0 }) return;
            var current = await Api.SubscriptionId(session.Token, Ct);
            if (subscription != current) {
                await RefreshCatalog(current);
                throw new AccountProblem
                    ("Подписка изменилась. Выберите сервер из обновлённого каталога.");
            }
            await EnsureProfile(server, subscription.Value);
            attemptFingerprint = await profiles.Connect(owner, server, null, Ct);
        }
    }
    /// <summary>
    /// `subscription!.Value` throws when no subscription is set, so callers check it first.
    /// </summary>
    string OwnerKey() => SubscriptionProfiles.Owner(session!, subscription!.Value);
    /// <summary>
    /// Never matches in file mode. In automatic mode the id must be the current attempt and a
    /// candidate in the current catalog; in manual mode it must be the selected server.
    /// </summary>
    bool MatchesSelection(Guid id) => session is { UseFile: false } &&
        (session.Automatic ? attemptServer == id && currentServers
            .Any(node => node.Id == id && node.AutomaticCandidate)
         : session.SelectedServer == id);
    /// <summary>
    /// Refuses to fetch a key unless balance, subscription and selection still match. A changed
    /// subscription or a vanished server triggers a full refresh, and an unavailable subscription
    /// triggers a denial and a balance re-read. The error is rethrown after each.
    /// </summary>
    async Task EnsureProfile(Guid server, Guid sub, bool force = false) {
        if (session is null || account is not { Balance: > 0 }
            || subscription != sub || !MatchesSelection(server))
            throw new AccountProblem
                ("Подписка изменилась. Выберите сервер из обновлённого каталога.");
        try {
            await profiles.Ensure(Api, session, sub, server, Ct, force);
        } catch (AccountProblem problem) when (problem is { Code: "subscription_changed" }
            or {
                Code: "server_not_found",
                Status: 404
            }) {
            await RefreshAccount();
            throw;
        } catch (AccountProblem problem) when (problem is
            { Code: "subscription_unavailable", Status: 404 }) {
            await DenySubscription();
            await ReadBalance();
            throw;
        }
    }
    void HandleState(CoreState value) {
        // The core reports the automatic server it actually uses as a "D"-format GUID. An empty or
        // unparsable value skips this block. A switch to a non-candidate is stopped. A switch to a
        // candidate is followed, and the old fingerprint is dropped because it belonged to the
        // previous server.
        if (session?.Automatic == true && attemptServer is Guid attempted
            && value.Active && Guid.TryParseExact(value.AutoServer, "D", out var actual)
            && actual != attempted) {
            if (currentServers.All(node => node.Id != actual || !node.AutomaticCandidate)) {
                automaticRequest?.Cancel();
                attemptServer = null;
                _ = Guard(StopTunnel, true);
                return;
            }
            attemptServer = actual;
            attemptFingerprint = null;
        }
        if (value.Phase == "online") autoOnline = true;
        Apply(value);
        // Automatic start failures stop the tunnel and are reported as core issues. Only
        // "no_candidate" enables the retry and manual-choice buttons.
        if (!recovering && session?.Automatic == true && attemptServer is not null
            && ConnectionControls.AutomaticStartFailure(value, autoOnline) is { } failure) {
            attemptServer = null;
            autoFailed = failure == "no_candidate";
            _ = Guard(async () => {
                await StopTunnel();
                throw new CoreIssue(failure);
            }, true);
            return;
        }
        // Recovery starts only for a managed attempt blocked with an "admission" result.
        // `recovering` is set synchronously so state events that arrive meanwhile cannot start a
        // second one.
        if (recovering || value.Phase != "blocked" || attemptServer is not { } node
            || session?.UseFile != false || value.Result != "admission") return;
        recovering = true;
        _ = Recover(node);
    }
    /// <summary>
    /// Queued behind running account work, so every condition is re-checked when it runs. It stops
    /// the tunnel, records the fingerprint in manual mode and forgets the rejected key. On the
    /// first try it re-checks balance and subscription, fetches a fresh key, probes the node in
    /// automatic mode and reconnects. A second block for the same attempt gives up with an error.
    /// </summary>
    async Task Recover(Guid server) {
        var reconnected = false;
        try {
            await RunAccount(async () => {
                if (attemptServer != server || !MatchesSelection(server)
                    || subscription is null
                    || state.Phase != "blocked") return;
                await StopTunnel();
                catalogFetch?.Cancel();
                if (attemptFingerprint is null && !session!.Automatic)
                    attemptFingerprint = (await bridge.Call("managedCheck",
                        owner: OwnerKey(),
                        server: server.ToString("D"))).Payload;
                await profiles.Forget(OwnerKey(), server);
                if (triedRecovery) {
                    attemptServer = null;
                    throw new AccountProblem
                        ("Сервер отклонил обновлённый ключ. Проверьте подписку.");
                }
                triedRecovery = true;
                backgroundSync?.Cancel();
                await ReadBalance();
                if (account!.Balance <= 0) return;
                var sub = await Api.SubscriptionId(session!.Token, Ct);
                if (sub != subscription) {
                    await RefreshCatalog(sub);
                    return;
                }
                await EnsureProfile(server, sub);
                var node = session.Automatic ? (await profiles.Probe(OwnerKey(),
                    new[] { currentServers.Single(item => item.Id == server) }, Ct)).Name : null;
                if (session.Automatic) autoOnline = false;
                attemptFingerprint = await profiles.Connect(OwnerKey(), server, attemptFingerprint, Ct, node);
                reconnected = true;
            }, AccountSchedule.Queued);
        } finally {
            recovering = false;
            // Blocked states that arrived while recovering were skipped. If the reconnect is still
            // blocked, the state is evaluated again, and with `triedRecovery` set the next pass
            // reports the rejected key.
            if (reconnected && !closing && attemptServer == server
                && state.Phase == "blocked") HandleState(state);
        }
    }
    /// <summary>
    /// Also true before the core connects when an automatic request is running, so selection and
    /// import stay locked during it.
    /// </summary>
    bool Active => state.Active || automaticRequest is not null;
    ConnectionControls Controls => ConnectionControls.For(
        state, session, account, subscription, currentServers);
    /// <summary>
    /// The error text prefers the setup description, otherwise the text for the result code. When
    /// blocked, a "limit" result shows that error; otherwise the carrier description is used,
    /// falling back to the error. During an automatic request, or in backoff on an automatic server
    /// that has not yet been online, the view shows "connecting" with the progress text instead of
    /// the core phase.
    /// </summary>
    void Apply(CoreState s) {
        state = s;
        HomePanel.Visibility = Visibility.Visible;
        var error = string.IsNullOrEmpty(s.Result) ? ""
            : s.Setup?.Description() ?? new CoreIssue(s.Result).Text;
        var blockedHint = s.Result == "limit" ? error : s.Carrier?.Description() ?? error;
        var (title, hint) = s.Phase switch {
            "online" => ("VPN подключён", ""),
            "dialing" => ("Подключение", ""),
            "backoff" => ("Восстановление", ""),
            "stopping" => ("Отключение", ""),
            "blocked" => ("Доступ приостановлен", blockedHint.Length > 0
                ? blockedHint : "Проверьте сеть и настройки профиля."),
            _ when error.Length > 0 => ("Ошибка соединения", error),
            _ => ("VPN отключён", session?.UseFile == true
                ? "Будет использован выбранный файл профиля." : "")
        };
        var actual = session?.Automatic == true && Active
            ? currentServers.FirstOrDefault(node => node.Id == attemptServer) : null;
        if ((automaticRequest is not null && !s.Active)
            || (actual is not null && s.Phase == "backoff" && !autoOnline)) {
            title = "Подключение";
            hint = autoProgress;
            Primary.Show("dialing", true, title);
        } else {
            Primary.Show(s.Phase, s.Active, title);
        }
        Servers.Tag = new ServerDisplay(Active, InlineMetrics(s), actual);
        StatusTitle.Text = title;
        // The title line is shown only when disconnected with an error. The primary button carries
        // the title otherwise.
        StatusTitle.Visibility = !s.Active && error.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
        Hint.Text = hint;
        Hint.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        UpdateAccountControls();
    }
    /// <summary>
    /// Builds the ping and transport suffix shown only while online. For example, ping 0 with "h3"
    /// gives " • &lt;1мс • http/3", ping 42 gives " • 42мс", and a negative ping with "h2" gives "
    /// • http/2". An unknown transport adds nothing.
    /// </summary>
    static string InlineMetrics(CoreState state) {
        if (state.Phase != "online") return "";
        var ping = state.PingMs >= 0
            ? " • " + (state.PingMs == 0 ? "<1" : state.PingMs.ToString()) + "мс"
            : "";
        var transport = state.Transport switch {
            "h2" => "http/2",
            "h3" => "http/3",
            "h3-h2" => "http/3 / http/2",
            _ => ""
        };
        return transport.Length != 0 ? ping + " • " + transport : ping;
    }
    /// <summary>
    /// Terminal for this window. It cancels any automatic request, hides account UI and shows the
    /// core error. Handlers check `helperLost` afterwards, and nothing here clears it.
    /// </summary>
    void Unavailable(string code = "bridge") {
        automaticRequest?.Cancel();
        helperLost = true;
        HomePanel.Visibility = Visibility.Visible;
        LoginPanel.Visibility = AccountPanel.Visibility = Card.Visibility =
            JournalPanel.Visibility = Visibility.Collapsed;
        MenuButton.Visibility = ImportButton.Visibility = Visibility.Collapsed;
        ProfileTab.IsChecked = false;
        ProfileTab.IsEnabled = false;
        Navigation.Visibility = Visibility.Collapsed;
        HeaderHelp.Visibility = Visibility.Visible;
        ServiceError.Text = "Ядро недоступно. " + new CoreIssue(code).Text;
        ServiceError.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Does nothing once the core is lost or closing, so the core error stays visible. An empty
    /// message hides the line.
    /// </summary>
    void ShowAccountError(string message) {
        if (helperLost || closing || ServiceError.Text == message) return;
        ServiceError.Text = message;
        ServiceError.Visibility = message.Length == 0
            ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// The one place where failures reach the user: inline in the window for account work, in a
    /// message box otherwise. An ended session signs out, and a lost core makes the window
    /// unavailable.
    /// </summary>
    async Task Guard(Func<Task> action, bool inline) {
        string message;
        try {
            await action();
            if (inline) ShowAccountError("");
            return;
        } catch (AccountProblem problem) {
            message = problem.Message;
            if (problem.Code == "account_unauthorized" && session is not null) {
                try {
                    await ForgetSession();
                } catch (CoreIssue issue) {
                    message = issue.Text;
                }
            }
        } catch (CoreIssue issue) when (issue.Message == "bridge" && !closing) {
            if (!helperLost) Unavailable();
            return;
        } catch (CoreIssue issue) {
            message = issue.Text;
        } catch (HttpRequestException) {
            message = "Сервис аккаунта недоступен. Проверьте подключение к сети.";
        } catch (TimeoutException) {
            message = "Сервис аккаунта не ответил вовремя. Повторите попытку позже.";
        }
        if (closing) return;
        if (inline) ShowAccountError(message);
        else Dialogs.Warn(this, message);
    }
    /// <summary>
    /// Saves ahead the keys of the servers that automatic choice may use and of the selected
    /// server, so that connecting needs no download. It stops quietly at the first failure, since
    /// connecting fetches a missing key itself.
    /// </summary>
    async Task PrepareCatalog(LoginSession login, Guid sub, VpnServer[] servers,
        CancellationTokenSource source) {
        try {
            foreach (var node in servers.Where(node =>
                         node.AutomaticCandidate || node.Id == login.SelectedServer))
                await profiles.Ensure(Api, login, sub, node.Id, source.Token);
        } catch (Exception issue) when (issue is AccountProblem or CoreIssue
            or HttpRequestException or TimeoutException or OperationCanceledException) {
        } finally {
            if (ReferenceEquals(catalogFetch, source)) catalogFetch = null;
            source.Dispose();
        }
    }
    /// <summary>
    /// Lets the core choose among the catalogue's candidates that have a saved key: it probes
    /// them and connects to the one that answers first. The primary button cancels the request
    /// meanwhile. No candidate leaves the retry and the manual choice.
    /// </summary>
    async Task ConnectAutomatic() {
        if (session is null || subscription is not { } sub) return;
        session.CheckSavedAccess(account);
        using var request = CancellationTokenSource.CreateLinkedTokenSource(Ct);
        automaticRequest = request;
        autoFailed = autoOnline = triedRecovery = false;
        attemptFingerprint = null;
        var owner = SubscriptionProfiles.Owner(session, sub);
        try {
            autoProgress = "Проверяем серверы…";
            Apply(state);
            var eligible = await profiles.Eligible(owner, currentServers, request.Token);
            autoProgress = "Выбираем сервер…";
            Apply(state);
            var chosen = await profiles.Probe(owner, eligible, request.Token);
            attemptServer = chosen.Id;
            autoProgress = chosen.Name;
            Apply(state);
            attemptFingerprint = await profiles.Connect(owner, chosen.Id, null, request.Token, chosen.Name);
        } catch (CoreIssue issue) when (issue.Message == "no_candidate") {
            attemptServer = null;
            autoFailed = true;
            throw;
        } catch (OperationCanceledException) when (request.IsCancellationRequested) {
            attemptServer = null;
            if (!closing) await StopTunnel();
        } finally {
            automaticRequest = null;
            autoProgress = "";
            if (!closing && !helperLost) Apply(state);
        }
    }
    /// <summary>
    /// While an automatic request runs, the button only cancels it. An automatic connect goes
    /// through `Guard` directly instead of the account queue. Other actions read `Controls.Action`
    /// again inside the queue because it may have changed while waiting.
    /// </summary>
    async void OnPrimary(object sender, RoutedEventArgs e) {
        if (automaticRequest is not null) {
            automaticRequest.Cancel();
            return;
        }
        if (Controls.Action == ConnectionAction.Connect && session?.Automatic == true) {
            await Guard(ConnectAutomatic, true);
            return;
        }
        var openPicker = false;
        await RunAccount(async () => {
            switch (Controls.Action) {
                case ConnectionAction.TopUp:
                    await TopUp();
                    break;
                case ConnectionAction.Connect:
                    await ConnectAccount();
                    break;
                case ConnectionAction.Disconnect:
                    attemptServer = null;
                    await StopTunnel();
                    break;
                case ConnectionAction.ChooseServer:
                    // An empty list is refreshed first, and the picker opens only if servers
                    // arrived and the session is not in file mode.
                    if (currentServers.Length == 0) await RefreshAccount();
                    openPicker = currentServers.Length != 0 && session is { UseFile: false };
                    break;
            }
        });
        // Opened after the queued command finished, because `OnChooseManual` needs the combo box
        // enabled and it is disabled while `commandPending` is set.
        if (openPicker) OnChooseManual(sender, e);
    }
    /// <summary>
    /// Reveals the picker even when the controls would hide it, but only if the combo box is
    /// enabled and has items.
    /// </summary>
    void OnChooseManual(object sender, RoutedEventArgs e) {
        if (!Servers.IsEnabled || Servers.Items.Count == 0) return;
        ServerPicker.Visibility = Visibility.Visible;
        Servers.Focus();
        Servers.IsDropDownOpen = true;
    }
    void OnSupport(object sender, RoutedEventArgs e) => OpenSupport();
    void OpenSupport() {
        if (!SupportLink.TryOpen(Process.Start, false))
            Dialogs.Warn(this, "Не удалось открыть поддержку. Откройте Telegram и найдите @demo_support.");
    }
    void OnHelp(object sender, RoutedEventArgs e) {
        switch (Dialogs.Help(this, !helperLost)) {
            case Dialogs.HelpChoice.Support:
                OnSupport(sender, e);
                break;
            case Dialogs.HelpChoice.Instructions:
                Dialogs.Instructions(this);
                break;
            case Dialogs.HelpChoice.Journal:
                OnJournal(sender, e);
                break;
            case Dialogs.HelpChoice.Share:
                OnShare(sender, e);
                break;
            case Dialogs.HelpChoice.Downloads:
                try {
                    Process.Start(new ProcessStartInfo("https://downloads.example/aldemex/")
                        { UseShellExecute = true });
                } catch (Exception issue) when (
                    issue is Win32Exception or InvalidOperationException) {
                    Dialogs.Warn(this, "Не удалось открыть страницу загрузок Aldemex.");
                }
                break;
        }
    }
    async void OnJournal(object sender, RoutedEventArgs e) =>
        await Guard(() => Dialogs.Journal(this, bridge), false);
    async void OnShare(object sender, RoutedEventArgs e) =>
        await Guard(() => JournalShare.Open(this, bridge), false);
    void OnProfileOpened(object? sender, EventArgs e) => ProfileCloseButton.Focus();
    /// <summary>
    /// Unchecking the tab closes the popup through its `IsOpen` binding, and focus returns to the
    /// tab.
    /// </summary>
    void OnProfileClose(object sender, RoutedEventArgs e) {
        ProfileTab.IsChecked = false;
        ProfileTab.Focus();
    }
    void OnProfileKey(object sender, KeyEventArgs e) {
        if (e.Key != Key.Escape) return;
        OnProfileClose(sender, e);
        e.Handled = true;
    }
    /// <summary>
    /// Rebuilt on every click from the current state, so it offers only actions valid right now.
    /// The queued actions check again when they run, since the state can change before an item is
    /// clicked.
    /// </summary>
    void OnProfileMenu(object sender, RoutedEventArgs e) {
        if (session is null) return;
        var menu = new ContextMenu {
            PlacementTarget = MenuButton, Placement = PlacementMode.Bottom
        };
        void AddItem(string title, RoutedEventHandler click) {
            var item = new MenuItem { Header = title };
            item.Click += click;
            menu.Items.Add(item);
        }
        if (!Active && !session.UseFile && subscription is { } sub
            && session.SelectedServer is { } server)
            AddItem("Обновить профиль сервера", async (_, _) => await RunAccount(async () => {
                await ReadBalance();
                if (account?.Balance > 0) await EnsureProfile(server, sub, true);
            }));
        if (!Active && !session.UseFile && state.HasProfile)
            AddItem("Использовать сохранённый файл", async (_, _) =>
                await RunAccount(() => SetSession(session! with { UseFile = true })));
        if (session.UseFile && state.Profile is { } profile)
            AddItem("Сведения о профиле", (_, _) => Dialogs.Details(this, profile));
        if (!Active) AddItem("Импортировать профиль", OnImport);
        if (!Active && session.UseFile && state.HasProfile)
            AddItem("Удалить профиль", async (_, _) => await RunAccount(async () => {
                if (session is null || !session.UseFile || Active) return;
                if (MessageBox.Show(this,
                        "Профиль будет удалён с этого устройства. Позднее можно запросить ключ у сервера или импортировать файл.",
                        "Удалить профиль?", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes) return;
                await bridge.Call("delete");
                await SetSession(session with { UseFile = false });
            }));
        MenuButton.ContextMenu = menu;
        menu.IsOpen = true;
    }
    /// <summary>
    /// `importOpen` is set inside the queued command and applied at once, so account controls lock
    /// while the dialog is open. A file the core cannot preview is reported as an invalid profile.
    /// The session switches to file mode only when the import dialog confirms. The `finally`
    /// unlocks even if the dialog or bridge fails.
    /// </summary>
    async void OnImport(object sender, RoutedEventArgs e) {
        if (session is null || importOpen || Active || helperLost || commandPending) return;
        await RunAccount(async () => {
            if (session is null || Active) return;
            importOpen = true;
            Apply(state);
            try {
                var picker = new OpenFileDialog {
                    Title = "Выберите профиль Aldemex",
                    Filter = "Профиль JSON|*.json|Все файлы|*.*"
                };
                if (picker.ShowDialog(this) != true) return;
                var preview = (await bridge.Call("preview", picker.FileName)).Preview
                    ?? throw new CoreIssue("invalid_profile");
                if (Dialogs.Import(this, bridge, picker.FileName, preview))
                    await SetSession(session with { UseFile = true });
            } finally {
                importOpen = false;
                if (!helperLost && !closing) Apply(state);
            }
        });
    }
    /// <summary>
    /// The first close request is always cancelled. A confirmed exit cancels all work, disables the
    /// window and, if connected, shows "stopping". `Task.Yield` lets that repaint before the bridge
    /// shuts down. `canClose` then lets the repeated `Close` pass, even if stopping the bridge
    /// failed. Close requests made while closing are ignored.
    /// </summary>
    async void OnClosing(object? sender, CancelEventArgs e) {
        if (canClose) return;
        e.Cancel = true;
        if (closing) return;
        if (Active && !helperLost && MessageBox.Show(this,
                "При выходе VPN отключится. Выйти из приложения?", "Aldemex VPN",
                MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
        closing = true;
        Application.Current.Activated -= OnActivated;
        accountTimer.Stop();
        lifetime.Cancel();
        api?.Dispose();
        IsEnabled = false;
        if (Active) {
            Primary.Show("stopping", true, "Отключение");
            Hint.Visibility = Visibility.Collapsed;
        }
        await Task.Yield();
        try {
            await bridge.StopAsync();
        } finally {
            canClose = true;
            Close();
        }
    }
}
