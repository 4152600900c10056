using Astra.Desktop.ViewModels;
using Avalonia.Controls;
using Avalonia.Input.Platform;

namespace Astra.Desktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Closing += OnWindowClosing;
    }

    protected override void OnOpened(System.EventArgs e)
    {
        base.OnOpened(e);
        // Bring the window entirely on-screen before the user sees it.
        Renbelia.Design.WindowFitting.FitToWorkingArea(this);
        // Keep the window chrome reachable so no edge stays hidden behind the taskbar.
        Renbelia.Design.WindowChrome.KeepChromeReachable(this);
        // Any other or missing DataContext skips the wiring, leaving CopyToClipboard unset.
        if (DataContext is MainViewModel vm)
        {
            // Wire the generic clipboard seam. It captures `this` (not Clipboard) so the
            // lookup is evaluated at call time.
            vm.CopyToClipboard = async text =>
            {
                // Clipboard is looked up on each copy, so a window with no clipboard makes the
                // copy a silent no-op rather than an exception.
                if (Clipboard is { } cb)
                {
                    await cb.SetTextAsync(text);
                }
            };
        }
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.Shutdown();
        }
        // Shutdown runs before the base handler, so it is called even if a Closing subscriber
        // cancels.
        base.OnClosing(e);
    }
}
