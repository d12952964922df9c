/*
 * Opens one of two support chat links through an injected process starter. Any of three known
 * launch failures becomes false instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Aldemex.Windows;

internal static class SupportLink
{
    public static bool TryOpen(Func<ProcessStartInfo, Process?> start, bool loginBot = false)
    {
        try
        {
            // The returned process, if any, is disposed right away, since only a successful launch
            // matters.
            using var process = start(new ProcessStartInfo(
                loginBot ? "https://t.me/sample_login_helper" : "https://t.me/sample_news_channel") { UseShellExecute = true });
            return true;
        }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }
}
