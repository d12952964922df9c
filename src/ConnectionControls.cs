/*
 * Decides what the primary button of the window offers for the core state, the session, the
 * account, the subscription and its catalogue, and which core results end an automatic start
 * before it was ever online.
 */
namespace Aldemex.Windows;

internal sealed record ConnectionControls(
    ConnectionAction Action, string ButtonText, bool Enabled, bool ShowServerPicker)
{
    public static ConnectionControls For(CoreState state, LoginSession? session, AccountInfo? account,
        Guid? subscription, VpnServer[] servers)
    {
        if (state.Phase == "stopping")
            return new(ConnectionAction.Wait, "Отключение", false, false);
        if (state.Active)
            return new(ConnectionAction.Disconnect, "Отключить VPN", true, session is { UseFile: false });
        if (session is null)
            return new(ConnectionAction.Wait, "Подключить VPN", false, false);
        // An unknown balance is not refused here; connecting checks it again.
        if (account is { Balance: <= 0 })
            return new(ConnectionAction.TopUp, "Пополнить баланс", true, false);
        if (session.UseFile)
            return state.HasProfile
                ? new(ConnectionAction.Connect, "Подключить VPN", true, true)
                : new(ConnectionAction.ChooseServer, "Выбрать сервер", true, false);
        if (session.Denied || subscription is null || servers.Length == 0)
            return new(ConnectionAction.ChooseServer, "Обновить список серверов", true, false);
        if (session.Automatic || servers.Any(node => node.Id == session.SelectedServer))
            return new(ConnectionAction.Connect, "Подключить VPN", true, true);
        return new(ConnectionAction.ChooseServer, "Выбрать сервер", true, true);
    }

    /// <summary>
    /// The core code that ends an automatic start: a result while offline, or a block other than
    /// admission, which key recovery handles. Once the connection has been online, or while it
    /// only backs off, there is no start failure.
    /// </summary>
    public static string? AutomaticStartFailure(CoreState state, bool autoOnline) =>
        autoOnline || state.Result.Length == 0 ? null : state.Phase switch
        {
            "offline" => state.Result,
            "blocked" when state.Result != "admission" => state.Result,
            _ => null,
        };
}
