using System.Net;
using System.Net.Sockets;
using Astra.Desktop.ViewModels;
using Avalonia.Headless.XUnit;

namespace Astra.Tests;

/// <summary>One view model shares the simulated vehicle over loopback and connects to itself.</summary>
public class SharingTests
{
    /// <summary>
    /// Port 0 asks the OS for any unused loopback port. The listener is stopped at once so the view
    /// model can bind that port.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Starts sharing on a fresh port so tests do not collide. It is loopback only unless network
    /// is true.
    /// </summary>
    internal static MainViewModel Sharing(bool network = false)
    {
        var vm = new MainViewModel { Port = FreePort(), ShareOnNetwork = network };
        vm.ToggleSharingCommand.Execute(null);
        Assert.True(vm.IsSharing);
        return vm;
    }

    internal static void Connect(MainViewModel vm, int port, string code)
    {
        vm.RemoteTarget = $"127.0.0.1:{port}";
        vm.RemoteCode = code;
        vm.ConnectCommand.Execute(null);
    }

    [AvaloniaFact]
    public async Task Shares_connects_measures_and_drops()
    {
        var vm = Sharing();
        Assert.Matches("^[0-9A-Z]{4}  [0-9A-Z]{4}$", vm.SessionCodeDisplay);
        Assert.Equal("Sharing Simulated vehicle with this machine only", vm.StatusText);

        // The code is sent in lowercase with a space between its halves, so the display form must
        // be accepted as entered.
        Connect(vm, vm.Port, vm.SessionCode[..4].ToLowerInvariant() + " " + vm.SessionCode[4..].ToLowerInvariant());

        Assert.Equal("", vm.ConnectError);
        var row = Assert.Single(vm.Links);
        Assert.Equal("Synthetic J1939 truck — no hardware needed", row.AdapterName);
        Assert.Equal($"127.0.0.1:{vm.Port}", row.Address);
        Assert.Equal("1 / 3", vm.LinkCountText);
        // The sharing side counts the incoming link after the connect returns, so this waits
        // instead of asserting at once.
        await TestApp.Until(() => vm.IncomingCount == 1);
        Assert.Equal("One machine is using this adapter.", vm.IncomingText);
        await TestApp.Until(() => row.RttMs is not null);
        Assert.True(row.IsGood);

        vm.DisconnectLinkCommand.Execute(row);

        Assert.Empty(vm.Links);
        await TestApp.Until(() => vm.IncomingCount == 0);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Refuses_wrong_and_retired_codes_closed_ports_and_a_fourth_link()
    {
        var vm = Sharing();
        var first = vm.SessionCode;
        Connect(vm, vm.Port, first);
        var open = Assert.Single(vm.Links);

        // A wrong code, and later the retired first code, are both refused, while the link opened
        // with the first code stays the same object.
        Connect(vm, vm.Port, "WRONG123");
        Assert.Contains("not valid", vm.ConnectError);
        vm.NewCodeCommand.Execute(null);
        Assert.NotEqual(first, vm.SessionCode);
        Connect(vm, vm.Port, first);
        Assert.Contains("not valid", vm.ConnectError);
        Assert.Same(open, Assert.Single(vm.Links));

        // A port that was just freed has nobody listening, which gives a different error than a
        // bad code.
        Connect(vm, FreePort(), vm.SessionCode);
        Assert.Contains("Nothing is listening", vm.ConnectError);

        Connect(vm, vm.Port, vm.SessionCode);
        Connect(vm, vm.Port, vm.SessionCode);
        Assert.Equal("3 / 3", vm.LinkCountText);
        // The limit is three outgoing links. The fourth attempt is refused and the list keeps
        // three.
        Connect(vm, vm.Port, vm.SessionCode);
        Assert.Contains("Drop one first", vm.ConnectError);
        Assert.Equal(3, vm.Links.Count);
        await TestApp.Until(() => vm.IncomingCount == 3);
        Assert.Equal("3 machines are using this adapter.", vm.IncomingText);
        vm.Shutdown();
    }

    [AvaloniaFact]
    public async Task Stopping_the_share_drops_the_link_on_the_next_latency_pass()
    {
        var vm = Sharing(network: true);
        Assert.Equal("Sharing Simulated vehicle on the network", vm.StatusText);
        Connect(vm, vm.Port, vm.SessionCode);
        Assert.Single(vm.Links);

        vm.ToggleSharingCommand.Execute(null);

        Assert.False(vm.IsSharing);
        Assert.False(vm.HasSessionCode);
        Assert.Equal(0, vm.IncomingCount);
        // Stopping the share does not remove the link at once. It goes on a later latency pass, so
        // this waits.
        await TestApp.Until(() => vm.Links.Count == 0);
        Assert.Contains(vm.Activity, line => line.EndsWith($"Link to 127.0.0.1:{vm.Port} dropped."));
        // With sharing off the port is closed, so any code fails as unreachable.
        Connect(vm, vm.Port, "ABCD1234");
        Assert.Contains("Nothing is listening", vm.ConnectError);
        vm.Shutdown();
    }

    [AvaloniaTheory]
    [InlineData("", "ABCD1234", "Enter the machine ID")]
    [InlineData("hd-7k4m-2qx9", "ABCD1234", "Hyperdiag relay")]
    [InlineData("bench", " ", "Enter the connection code")]
    public void Checks_the_address_and_code_before_connecting(string target, string code, string error)
    {
        // The address and code are checked before any connection is tried, so no sharing or port
        // is needed.
        var vm = new MainViewModel { RemoteTarget = target, RemoteCode = code };

        vm.ConnectCommand.Execute(null);

        Assert.Contains(error, vm.ConnectError);
        Assert.Empty(vm.Links);
        vm.Shutdown();
    }
}
