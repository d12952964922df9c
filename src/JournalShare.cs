/*
 * Saves the diagnostic journal through a save dialog that hands the chosen path to the core's
 * "export" call, and shares a journal exported to a temporary file through the system share sheet. Source binds a per-window
 * DataTransferManager obtained through COM interop, remembers the last file passed to Show, and
 * hands that file over when the system raises DataRequested.
 */
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using WinRtData = global::Windows.ApplicationModel.DataTransfer;
using WinRtStorage = global::Windows.Storage;
namespace Aldemex.Windows;

internal static class JournalShare
{
    /// <summary>
    /// Members are declared in the interop interface's vtable order, so reordering them would call
    /// the wrong slot.
    /// </summary>
    [ComImport, Guid("3A3DCD6C-3EAB-43DC-BCDE-45671CE800C8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDataTransferManagerInterop
    {
        nint GetForWindow(nint window, in Guid iid);
        void ShowShareUIForWindow(nint window);
    }

    /// <summary>
    /// Entries are keyed weakly by Window, so a stored Source does not keep its window alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Source> Sources = new();

    public static async Task Save(Window owner, CoreBridge core)
    {
        var dialog = new SaveFileDialog {
            Title = "Сохранить журнал Aldemex VPN", DefaultExt = ".jsonl",
            AddExtension = true, Filter = "Журнал JSONL|*.jsonl",
            FileName = $"Aldemex-{DateTime.Now:yyyy-MM-dd-HHmmss}.jsonl", OverwritePrompt = true
        };
        // Cancelling or closing the dialog returns false or null, and nothing is exported.
        if (dialog.ShowDialog(owner) == true)
        {
            await core.Call("export", dialog.FileName);
        }
    }

    /// <summary>
    /// Exports the journal through the core to a file in the temporary folder and offers that file
    /// through the window's share sheet.
    /// </summary>
    public static async Task Open(Window owner, CoreBridge core)
    {
        var path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"Aldemex-{DateTime.Now:yyyy-MM-dd-HHmmss}.jsonl");
        await core.Call("export", path);
        var file = await WinRtStorage.StorageFile.GetFileFromPathAsync(path);
        Sources.GetValue(owner, window => new Source(window)).Show(file);
    }

    private sealed class Source
    {
        private readonly IDataTransferManagerInterop interop;
        private readonly WinRtData.DataTransferManager manager;
        private readonly nint window;
        private WinRtStorage.StorageFile? latest;

        public Source(Window owner)
        {
            // The owner must already have a native window, since the handle is zero before the
            // window is created.
            window = new WindowInteropHelper(owner).Handle;
            interop = WinRtData.DataTransferManager
                .As<IDataTransferManagerInterop>();
            var iid = new Guid("A5CAEE9B-8708-49D1-8D36-67D25A8DA00C");
            var pointer = interop.GetForWindow(window, in iid);
            // The raw pointer from GetForWindow is released in finally even when wrapping it
            // throws.
            try { manager = WinRT.MarshalInterface<WinRtData.DataTransferManager>.FromAbi(pointer); }
            finally { Marshal.Release(pointer); }
            manager.DataRequested += Requested;
            // Unsubscribing on close stops the manager from calling into this Source after its
            // window is gone.
            owner.Closed += (_, _) => manager.DataRequested -= Requested;
        }

        public void Show(WinRtStorage.StorageFile item)
        {
            // The file must be stored before the share UI opens, because the resulting
            // DataRequested event reads it.
            latest = item;
            interop.ShowShareUIForWindow(window);
        }

        private void Requested(WinRtData.DataTransferManager sender, WinRtData.DataRequestedEventArgs e)
        {
            // Without a file, the share request fails with a visible message instead of sharing
            // empty data.
            if (latest is null) { e.Request.FailWithDisplayText("Журнал недоступен."); return; }
            e.Request.Data.Properties.Title = "Журнал Aldemex VPN";
            e.Request.Data.SetStorageItems([latest], true);
        }
    }
}
