/*
 * Writes a log entry under the "ASTRA" tag as the main window closes.
 */
using Avalonia.Controls;
using Astra.Core;


namespace Astra.Desktop.Views;

public partial class MainWindow : Window
{

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Leaves e.Cancel unset, so the close goes ahead.
        AppLogger.Log("ASTRA", "Main window closing.");
    }
}
