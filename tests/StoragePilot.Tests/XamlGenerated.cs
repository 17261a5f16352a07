using Microsoft.UI.Xaml;

namespace StoragePilot.App;

// What the XAML compiler generates for App.xaml and MainWindow.xaml on Windows; nothing of it runs here.
public partial class App
{
    /// <summary>
    /// Loads no XAML and changes no state; calling it does nothing.
    /// </summary>
    public void InitializeComponent()
    {
    }
}

public sealed partial class MainWindow : Window
{
}
