/*
 * Runs the real main window on the headless platform and checks what it shows, what it copies and
 * what closing it does. Each test opens a MainWindow and takes its MainViewModel from DataContext.
 * Where a result lands later on the UI thread, the test waits with TestApp.Until before asserting.
 * The closing test also starts a sharer from SharingTests and counts log lines around the close.
 */
using Astra.Core;
using Astra.Desktop.ViewModels;
using Astra.Desktop.Views;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.VisualTree;

namespace Astra.Tests;

public class WindowTests
{
    /// <summary>
    /// Only effectively visible blocks count, so text inside hidden parts of the window stays out
    /// of the list.
    /// </summary>
    private static List<string?> VisibleTexts(Window window) =>
        window.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text).ToList();

    [AvaloniaFact]
    public async Task Opens_on_its_view_model_with_the_bound_values()
    {
        var window = new MainWindow();
        window.Show();
        var vm = Assert.IsType<MainViewModel>(window.DataContext);
        // Waits for a known bound text so the checks below don't read the window before it has
        // filled in.
        await TestApp.Until(() => VisibleTexts(window).Contains("Simulated vehicle"));

        var texts = VisibleTexts(window);
        Assert.Contains(texts, t => t!.EndsWith("  Astra ready."));
        Assert.Contains(vm.MachineId, texts);
        Assert.Contains("—", texts);
        Assert.Contains("A code appears once this machine starts sharing.", texts);
        Assert.DoesNotContain(vm.SessionCodeDisplay, texts);
        Assert.Contains(window.GetVisualDescendants().OfType<TextBox>(), box => box.Text == "47800");
        window.Close();
    }

    [AvaloniaFact]
    public async Task Copies_the_machine_id_to_the_clipboard()
    {
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;

        await vm.CopyMachineIdCommand.ExecuteAsync(null);

        Assert.Equal(vm.MachineId, await window.Clipboard!.TryGetTextAsync());
        window.Close();
    }

    [AvaloniaFact]
    public async Task Closing_drops_every_link_and_is_logged()
    {
        var sharer = SharingTests.Sharing();
        var window = new MainWindow();
        window.Show();
        var vm = (MainViewModel)window.DataContext!;
        SharingTests.Connect(vm, sharer.Port, sharer.SessionCode);
        await TestApp.Until(() => sharer.IncomingCount == 1);
        // Counts existing log lines first so the final check sees only what closing adds; with no
        // log file yet, the count starts at 0.
        var logged = File.Exists(AppLogger.LogPath) ? File.ReadLines(AppLogger.LogPath).Count() : 0;

        window.Close();

        // The sharer's incoming count must fall from 1 to 0, and Assert.Single demands exactly one
        // new log line.
        await TestApp.Until(() => sharer.IncomingCount == 0);
        Assert.EndsWith("[ASTRA] Main window closing.", Assert.Single(File.ReadLines(AppLogger.LogPath).Skip(logged)));
        sharer.Shutdown();
    }
}
