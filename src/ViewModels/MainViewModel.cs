using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Chiron.Astra;
using Chiron.Core;
using Chiron.Recorder;
using Chiron.Simulator;
using Chiron.Transport.Rp1210;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Astra.Desktop.ViewModels;

/// <summary>
/// One machine sharing one adapter with explicitly named, explicitly limited
/// consumers. This is the whole product: choose an adapter, say who may reach
/// it, hand over one code.
/// </summary>
public sealed partial class MainViewModel : ObservableObject
{
    private readonly AstraIdentity _identity = AstraIdentity.LoadOrCreate();
    private readonly AstraPeerIdentity _peerIdentity;
    private readonly AstraPeer _peer;
    private readonly DispatcherTimer _latencyTimer;

    public ObservableCollection<ShareableAdapter> Adapters { get; } = new();

    /// <summary>Every other machine this one is connected to, each to its own adapter.</summary>
    public ObservableCollection<LinkRow> Links { get; } = new();

    public ObservableCollection<string> Activity { get; } = new();

    [ObservableProperty]
    private ShareableAdapter? selectedAdapter;

    [ObservableProperty]
    private bool isSharing;

    [ObservableProperty]
    private bool shareOnNetwork;

    [ObservableProperty]
    private int port = 47800;

    [ObservableProperty]
    private int incomingCount;

    /// <summary>
    /// The derived properties are not generated, so they are raised by hand whenever the count
    /// changes.
    /// </summary>
    partial void OnIncomingCountChanged(int value)
    {
        OnPropertyChanged(nameof(HasIncoming));
        OnPropertyChanged(nameof(IncomingText));
    }

    [ObservableProperty]
    private string sessionCode = "";

    partial void OnSessionCodeChanged(string value)
    {
        Notify();
    }

    [ObservableProperty]
    private string remoteTarget = "";

    [ObservableProperty]
    private string remoteCode = "";

    [ObservableProperty]
    private string connectError = "";

    [ObservableProperty]
    private bool isConnecting;

    [ObservableProperty]
    private string statusText = "Ready";

    public string MachineId => _peerIdentity.MachineId;

    /// <summary>
    /// The 8-character code is shown as two groups of four, e.g. "ABCD1234" becomes "ABCD  1234";
    /// any other length shows the placeholder.
    /// </summary>
    public string SessionCodeDisplay => SessionCode.Length == 8
        ? SessionCode[..4] + "  " + SessionCode[4..]
        : "————  ————";

    public bool HasSessionCode => SessionCode.Length == 8;

    public bool HasNoLinks => Links.Count == 0;
    public string LinkCountText => $"{Links.Count} / {_peer.MaxConcurrentLinks}";

    public bool HasIncoming => IncomingCount > 0;

    public string IncomingText => IncomingCount switch
    {
        0 => "Nobody is using this adapter.",
        1 => "One machine is using this adapter.",
        _ => $"{IncomingCount} machines are using this adapter.",
    };

    /// <summary>Only a benchrig takes many links at once; a serial driver does not.</summary>
    public bool SupportsMultipleLinks => _peer.Consumer == ConsumerKind.Benchrig;

    public MainViewModel()
    {
        _peerIdentity = new AstraPeerIdentity(_identity);
        // Up to three outgoing links at once; LinkCountText reads this limit back.
        _peer = new AstraPeer(_peerIdentity, OpenRemote, ConsumerKind.Benchrig, null)
        {
            MaxConcurrentLinks = 3,
        };
        // Peer events may arrive off the UI thread, so they are posted to it before touching bound
        // collections or properties.
        _peer.Log += line => Dispatcher.UIThread.Post(() => Log(line));
        _peer.IncomingCountChanged += n => Dispatcher.UIThread.Post(() => IncomingCount = n);

        // Tests latency while anyone is connected, and notices when a
        // link drops — a network stack does not report that, it just stops.
        _latencyTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _latencyTimer.Tick += (_, _) => RefreshLatency();
        _latencyTimer.Start();

        RefreshAdapters();
        Log("Astra ready.");
    }

    [RelayCommand]
    private void RefreshAdapters()
    {
        // The list is rebuilt from scratch on every refresh; a discovery failure still leaves the
        // simulated vehicle in it.
        Adapters.Clear();

        try
        {
            foreach (var adapter in Rp1210Registry.Enumerate())
            {
                var device = adapter.Devices.FirstOrDefault();
                // Adapters with no device, no DLL path or no 64-bit DLL are skipped.
                if (device is null || adapter.DllPath is null || !adapter.Has64BitDll)
                    continue;                                // nothing a 64-bit process can drive

                // The factory runs later, when the adapter is opened, with this iteration's
                // adapter and device.
                Adapters.Add(new ShareableAdapter(
                    adapter.VendorName,
                    $"{device.Description} — RP1210{adapter.RpVersion}",
                    () => new Rp1210Link(adapter, device)));
            }
        }
        catch (Exception ex)
        {
            Log("Adapter discovery failed: " + ex.Message);
        }

        // A simulated vehicle is always there, so the core flow can be
        // exercised with nothing plugged in.
        Adapters.Add(new ShareableAdapter(
            "Simulated vehicle",
            "Synthetic J1939 truck — no hardware needed",
            () =>
            {
                // Each open writes a fresh 30-minute synthetic trace under a unique name, so
                // concurrent opens never share a file; the replay reads it whole, loops it, and the
                // file is deleted once read.
                var path = Path.Combine(Path.GetTempPath(), $"astra-demo-{Guid.NewGuid():N}.abt");
                SyntheticTrace.Write(path, new SyntheticJ1939Bus(), TimeSpan.FromMinutes(30));
                try { return new ReplayLink(path, loop: true); }
                finally { File.Delete(path); }
            }));

        // A previous selection is kept; only an empty selection falls to the first entry.
        SelectedAdapter ??= Adapters.FirstOrDefault();
    }

    [RelayCommand]
    private void ToggleSharing()
    {
        if (IsSharing) StopSharing();
        else StartSharing();
    }

    private void StartSharing()
    {
        if (SelectedAdapter is null) return;

        try
        {
            // StartSharing receives the factory, not an open link, so the adapter is opened by the
            // peer, not here.
            SessionCode = _peer.StartSharing(
                SelectedAdapter.Open, SelectedAdapter.Detail, ShareOnNetwork, Port);
            IsSharing = true;
            StatusText = ShareOnNetwork
                ? $"Sharing {SelectedAdapter.Name} on the network"
                : $"Sharing {SelectedAdapter.Name} with this machine only";

            Log(StatusText);
            Log(ShareOnNetwork
                ? $"Give {MachineId} and the code to whoever is connecting."
                : "Loopback only. Turn on network sharing to let another machine reach this adapter.");
        }
        catch (Exception ex)
        {
            Log("Could not start sharing: " + ex.Message);
            StatusText = "Could not share: " + ex.Message;
            // On failure the code is cleared so HasSessionCode turns false and no stale code stays
            // on screen.
            SessionCode = "";
            IsSharing = false;
        }

        Notify();
    }

    private void StopSharing()
    {
        _peer.StopSharing();

        IsSharing = false;
        // The peer's incoming links end with sharing, so the count is reset here rather than
        // waiting for an event.
        IncomingCount = 0;
        SessionCode = "";
        StatusText = "Ready";
        Log("Stopped sharing. Nobody can reach this machine's adapter.");
        Notify();
    }

    [RelayCommand]
    private void NewCode()
    {
        // A code exists only while sharing, so there is nothing to reissue otherwise.
        if (!IsSharing) return;
        SessionCode = _peer.ReissueSessionCode();
        Log("New connection code. The previous one no longer works; open links are unaffected.");
        Notify();
    }

    /// <summary>Injected by the view, which owns the Avalonia clipboard.</summary>
    public Func<string, Task>? CopyToClipboard { get; set; }

    [RelayCommand]
    private async Task CopyMachineId()
    {
        if (CopyToClipboard is null) return;
        await CopyToClipboard(MachineId);
        Log("Machine ID copied to the clipboard: " + MachineId);
    }

    [RelayCommand]
    private void Connect()
    {
        ConnectError = "";

        // Hyperdiag takes precedence: an 8-character machine ID is not a
        // valid IP, so it is never attempted as one.
        var target = RemoteTarget.Trim();
        if (target.Length == 0)
        {
            ConnectError = "Enter the machine ID or address you were given.";
            return;
        }

        if (LooksLikeMachineId(target))
        {
            ConnectError =
                "Connecting by machine ID needs the Hyperdiag relay, which is not live yet. " +
                "On the same network, enter the other machine's name or IP address instead.";
            return;
        }

        if (RemoteCode.Trim().Length == 0)
        {
            ConnectError = "Enter the connection code shown on the other machine.";
            return;
        }

        var (host, port) = SplitAddress(target);

        IsConnecting = true;
        // Connect blocks the UI thread until it returns, so IsConnecting never shows a distinct
        // state to bindings between these two lines.
        var result = _peer.Connect(host, RemoteCode.Trim(), $"{host}:{port}");
        IsConnecting = false;

        if (!result.Succeeded)
        {
            ConnectError = result.Message;
            Log("Could not connect to " + host + ": " + result.Message);
            return;
        }

        Links.Add(new LinkRow
        {
            MachineId = result.Link!.MachineId,
            Address = $"{host}:{port}",
            AdapterName = result.Link.Link.AdapterName,
        });
        // Clearing the code forces a new one to be entered for the next link.
        RemoteCode = "";   // one link, one code — never reused silently
        Log("Connected to " + host + ". Its adapter is now available to diagnostic software here.");
        Notify();
    }

    [RelayCommand]
    private void DisconnectLink(LinkRow? row)
    {
        if (row is null) return;
        // The peer is told first, then the row goes, so the next latency pass does not report this
        // link as dropped.
        _peer.Disconnect(row.MachineId);
        Links.Remove(row);
        Log("Disconnected from " + row.Address + ".");
        Notify();
    }

    /// <summary>Opens the link a consumer asked for, from this machine out to a remote one.</summary>
    private IVehicleLink OpenRemote(string address, string code)
    {
        var (host, port) = SplitAddress(address);
        // The remote end authenticates by the session code alone; the third argument is passed
        // empty.
        var client = new AstraClient(host, port, "", code);

        // The outgoing link is always opened as J1939 at 250 kbps on channel 1.
        client.Connect(VehicleProtocol.J1939, new LinkOptions
        {
            BaudKbps = 250,
            Channel = 1,
        });

        return client;
    }

    /// <summary>An 8-character machine ID, as opposed to an IP or a hostname.</summary>
    private static bool LooksLikeMachineId(string input)
    {
        // Anything with a dot or colon is treated as an IP or host:port before the ID parser is
        // consulted.
        if (input.Contains('.') || input.Contains(':'))
            return false;
        // Only an input whose parsed form is exactly 8 characters counts as a machine ID;
        // everything else is tried as a host name.
        return AstraPeerIdentity.ParseId(input).Length == 8;
    }

    private static (string Host, int Port) SplitAddress(string input)
    {
        // "host:port" is optional — a bare host uses the standard port.
        var parts = input.Split(':', 2);
        // A missing or non-numeric port falls back to 47800; "bench:abc" becomes ("bench", 47800),
        // and "bench:47900" becomes ("bench", 47900).
        var port = parts.Length > 1 && int.TryParse(parts[1], out var p) ? p : 47800;
        return (parts[0].Trim(), port);
    }

    /// <summary>
    /// Measures round-trip time while anyone is connected, and drops a row
    /// whose transport has quietly gone away.
    /// </summary>
    private void RefreshLatency()
    {
        // With no rows there is nothing to measure or prune, so the timer does no work until a
        // link exists.
        if (Links.Count == 0)
            return;

        _peer.MeasureLinks();

        foreach (var live in _peer.ActiveLinks)
        {
            // Rows are matched to live links by machine ID, so two rows with the same ID would
            // only ever have the first updated.
            var row = Links.FirstOrDefault(r => r.MachineId == live.MachineId);
            if (row is not null)
                row.RttMs = live.RttMs;
        }

        // A TCP connection that nobody has closed is still in the collection;
        // one whose peer stopped answering is gone and has to say so.
        foreach (var row in Links.ToList())
        {
            // A row whose machine ID is no longer among the peer's active links is removed; this
            // is how a silently dropped link leaves the list.
            if (!_peer.ActiveLinks.Any(l => l.MachineId == row.MachineId))
            {
                Links.Remove(row);
                Log("Link to " + row.Address + " dropped.");
            }
        }

        Notify();
    }

    /// <summary>Raises change notifications for properties whose text is derived.</summary>
    private void Notify()
    {
        OnPropertyChanged(nameof(SessionCodeDisplay));
        OnPropertyChanged(nameof(HasSessionCode));   // drives whether the code is displayed
        OnPropertyChanged(nameof(HasNoLinks));
        OnPropertyChanged(nameof(LinkCountText));
    }

    private void Log(string line)
    {
        Activity.Insert(0, $"{DateTime.Now:HH:mm:ss}  {line}");
        // The newest line is inserted at the top and the oldest are trimmed, so at most 200 lines
        // are kept.
        while (Activity.Count > 200)          // a log is a window, not a record
            Activity.RemoveAt(Activity.Count - 1);
    }

    public void Shutdown()
    {
        // The timer stops first so no latency tick runs against a disposed peer.
        _latencyTimer.Stop();
        // Drops every link's transport.
        _peer.Dispose();
    }
}
