using WinRT.Interop;

namespace StoragePilot.App.Services;

/// <summary>
/// Windows folder-picker wrapper that lets the user choose any accessible folder.
/// </summary>
public sealed class FolderPickerService
{
    /// <summary>
    /// Shows the native Windows folder-picker dialog. Returns the selected
    /// folder's full path, or null if the user cancelled or no window is
    /// available.
    /// </summary>
    public async Task<string?> PickFolderAsync(
        global::Windows.Storage.Pickers.PickerLocationId startLocation = global::Windows.Storage.Pickers.PickerLocationId.ComputerFolder)
    {
        // Without a main window there is no owner for the dialog, so this returns null, the same
        // as a cancel.
        if (App.MainWindow == null)
        {
            return null;
        }

        var picker = new global::Windows.Storage.Pickers.FolderPicker
        {
            SuggestedStartLocation = startLocation,
            FileTypeFilter = { "*" }
        };

        // Required so the picker is owned by our top-level window.
        var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
        InitializeWithWindow.Initialize(picker, hwnd);

        var folder = await picker.PickSingleFolderAsync();
        // Null when the user cancels the dialog.
        return folder?.Path;
    }
}
