using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Astra.Desktop.ViewModels;
using Astra.Core;


namespace Astra.Desktop.Views;

public partial class MainWindow : Window
{

    /// <summary>
    /// Only logs; leaves e.Cancel untouched, so the window still closes.
    /// </summary>
    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        AppLogger.Log("ASTRA", "Main window closing.");
    }
}
