/*
 * Runs the window's account work in one line. Queued commands wait their turn; IfIdle commands,
 * started by the user, are dropped while the line is busy; Refresh runs one background sync at a
 * time beside the line, since a sync queues its own steps in it and awaits them.
 */
namespace Aldemex.Windows;

internal sealed class AccountCommandQueue
{
    private readonly SemaphoreSlim line = new(1, 1);
    private readonly SemaphoreSlim refresh = new(1, 1);

    public async Task Run(AccountSchedule schedule, Func<Task> command)
    {
        var gate = schedule == AccountSchedule.Refresh ? refresh : line;
        if (schedule != AccountSchedule.IfIdle) await gate.WaitAsync();
        else if (!gate.Wait(0)) return;
        try
        {
            await command();
        }
        // A cancelled step must stop the sync that awaits it, so only Queued passes cancellation
        // on; cancelled user and background work just ends.
        catch (OperationCanceledException) when (schedule != AccountSchedule.Queued)
        {
        }
        finally
        {
            gate.Release();
        }
    }
}
