using CommunityToolkit.Mvvm.ComponentModel;

namespace StoragePilot.App.ViewModels;

/// <summary>
/// Base ViewModel providing common properties for views.
/// </summary>
public abstract partial class BaseViewModel : ObservableObject
{
    /// <summary>
    /// Generates a public IsBusy property with change notification, so the class must stay partial.
    /// </summary>
    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string _title = string.Empty;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private int _progressPercentage;
}
