/*
 * Immutable records hold the client's view of the Core: the phase, transport, ping, loaded
 * profile, and optional issues from a failed transport or adapter setup. CoreState.Active counts
 * five phases as a live or in-progress tunnel. CarrierIssue and SetupIssue turn a stage, an
 * address family and a Windows error code into one Russian sentence for the user. CarrierIssue
 * falls back to CoreIssue text for unknown stages and for TLS certificate or ECH results.
 */
namespace Aldemex.Windows;

/// <summary>CoreState — текущее состояние Core, собранное из входящих событий.</summary>
public sealed record CoreState(
    bool Consent = false,
    bool HasProfile = false,
    string Phase = "offline",
    string Transport = "",
    int PingMs = -2,
    ProfileInfo? Profile = null,
    string Result = "",
    SetupIssue? Setup = null,
    CarrierIssue? Carrier = null,
    string? AutoServer = null)
{
    /// <summary>
    /// Any other phase, including the default "offline", counts as inactive.
    /// </summary>
    public bool Active => Phase switch
    {
        "dialing" or "online" or "backoff" or "blocked" or "stopping" => true,
        _ => false,
    };
}

/// <summary>Сведения о загруженном профиле.</summary>
public sealed record ProfileInfo(
    string Origin = "",
    string Endpoint = "",
    string Transport = "",
    bool RequireECH = false,
    string[]? Addresses = null,
    int Mtu = 0,
    string[]? Dns = null,
    bool NeedsPem = false,
    bool NeedsEndpoint = false,
    bool EmbeddedCertificate = false);

/// <summary>Почему транспорт не дошёл до рукопожатия.</summary>
public sealed record CarrierIssue(
    string Transport,
    string Stage,
    string Family,
    string Result,
    uint WindowsError = 0,
    int HttpStatus = 0)
{
    public string Description()
    {
        // An unknown family adds nothing, so the sentence names no IP version.
        var via = Family switch { "ipv4" => " IPv4", "ipv6" => " IPv6", _ => "" };
        // Guarded arms must stay above their fallbacks; an "http_response" with HttpStatus 0 falls
        // through to CoreIssue(Result).Text.
        string reason = Stage switch
        {
            "uplink_select" => $"Windows не нашла подходящий маршрут{via} к серверу.",
            "socket_bind" => $"Не удалось привязать соединение{via} к сетевому адаптеру.",
            "udp_open" => $"Не удалось открыть UDP-сокет{via}.",
            "tcp_connect" => $"Не удалось установить TCP-соединение{via}.",
            "socket_write" => "Не удалось передать данные через сокет.",
            "socket_read" => "Не удалось получить данные через сокет.",
            "http_response" when HttpStatus > 0 => $"Сервер ответил HTTP {HttpStatus}.",
            "tls" when Result is "certificate" or "ech" => new CoreIssue(Result).Text,
            "tls" => "Не удалось согласовать защищённое соединение.",
            _ => new CoreIssue(Result).Text,
        };
        // Any transport other than "h3", including an empty one, is reported as HTTP/2.
        string protocol = Transport == "h3" ? "HTTP/3" : "HTTP/2";
        // A code of 5 gives " Код Windows 5."; only 10055 gets an explanation.
        var tail = WindowsError switch
        {
            0 => "",
            10055 => " Код Windows 10055 (не хватило сетевых ресурсов).",
            _ => $" Код Windows {WindowsError}.",
        };
        return $"{protocol}. {reason}{tail}";
    }
}

/// <summary>Какая часть настройки VPN-адаптера упала.</summary>
public sealed record SetupIssue(string Stage, string Family, uint WindowsError = 0)
{
    public string Description()
    {
        // Unlike CarrierIssue, any family other than "ipv6", even an empty one, is reported as
        // IPv4.
        var version = Family == "ipv6" ? "IPv6" : "IPv4";
        string what = Stage switch
        {
            "interface_wait" => $"получить параметры {version} для VPN-адаптера",
            "interface_set" => $"применить параметры {version} к VPN-адаптеру",
            "address_add" => $"назначить VPN-адаптеру адрес {version}",
            "dns_set" => $"задать DNS для {version} на VPN-адаптере",
            "route_add" => $"добавить маршрут {version} через VPN-адаптер",
            _ => "настроить VPN-адаптер",
        };
        // An error code of 0 means no code and is left out of the sentence.
        return $"Не удалось {what}." + (WindowsError == 0 ? "" : $" Код Windows {WindowsError}.");
    }
}
