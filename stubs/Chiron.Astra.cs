// Stand-in for Chiron.Astra, an outside library that no registry serves: shares one vehicle link
// with other machines over TCP and connects to theirs. Only the members Astra calls, doing the
// real work. The wire is UTF-8 text lines:
//   consumer: HELLO <code> <protocol> <baud> <channel>
//   sharer:   OK <machine id> <adapter detail>  or  NO <reason>
//   then, either way: F <id hex> <data hex> (a frame), PING <n> / PONG <n> (a round trip).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Chiron.Core;

namespace Chiron.Astra;

public enum ConsumerKind { Benchrig }

/// <summary>This machine's secret, made on the first start and kept in the user's application data.</summary>
public sealed class AstraIdentity
{
    private AstraIdentity(byte[] secret) => Secret = secret;

    internal byte[] Secret { get; }

    public static AstraIdentity LoadOrCreate()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Astra");
        var path = Path.Combine(folder, "identity.key");
        if (File.Exists(path))
            return new AstraIdentity(File.ReadAllBytes(path));
        Directory.CreateDirectory(folder);
        var secret = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, secret);
        return new AstraIdentity(secret);
    }
}

public sealed class AstraPeerIdentity
{
    /// <summary>Digits and upper-case letters without I, L, O and U, which read as others.</summary>
    internal const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public AstraPeerIdentity(AstraIdentity identity)
    {
        var id = new string(SHA256.HashData(identity.Secret).Take(8).Select(b => Alphabet[b % 32]).ToArray());
        MachineId = $"HD-{id[..4]}-{id[4..]}";
    }

    /// <summary>Shown as "HD-7K4M-2QX9".</summary>
    public string MachineId { get; }

    /// <summary>The 8 bare characters of a machine ID typed in any form, or "" for anything else.</summary>
    public static string ParseId(string text)
    {
        var bare = Bare(text);
        if (bare.Length == 10 && bare.StartsWith("HD"))
            bare = bare[2..];
        return bare.Length == 8 && bare.All(Alphabet.Contains) ? bare : "";
    }

    /// <summary>Upper case, without spaces or dashes.</summary>
    internal static string Bare(string text) =>
        new string(text.Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

    internal static string NewCode() =>
        new string(Enumerable.Range(0, 8).Select(_ => Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)]).ToArray());
}

public sealed class ActiveLink(string machineId, IVehicleLink link)
{
    public string MachineId { get; } = machineId;
    public IVehicleLink Link { get; } = link;
    public int? RttMs { get; internal set; }
}

public sealed record ConnectResult(bool Succeeded, string Message, ActiveLink? Link);

/// <summary>
/// One machine's end: shares one adapter with consumers that present the current code, and
/// holds the links it opened to other machines. Events may be raised from any thread.
/// </summary>
public sealed class AstraPeer : IDisposable
{
    private readonly AstraPeerIdentity _identity;
    private readonly Func<string, string, IVehicleLink> _openRemote;
    private readonly List<Wire> _incoming = new();
    private readonly List<ActiveLink> _links = new();
    private TcpListener? _listener;
    private Func<IVehicleLink>? _open;
    private string _detail = "";
    private string _code = "";

    /// <param name="relay">The Hyperdiag relay's address; null while the relay is not live.</param>
    public AstraPeer(AstraPeerIdentity identity, Func<string, string, IVehicleLink> openRemote, ConsumerKind consumer, string? relay)
    {
        _identity = identity;
        _openRemote = openRemote;
        Consumer = consumer;
    }

    public ConsumerKind Consumer { get; }
    public int MaxConcurrentLinks { get; init; } = 1;

    public event Action<string>? Log;
    public event Action<int>? IncomingCountChanged;

    public IReadOnlyList<ActiveLink> ActiveLinks
    {
        get { lock (_links) return _links.ToArray(); }
    }

    /// <summary>Listens on the port, on loopback only unless on the network; returns the session code.</summary>
    public string StartSharing(Func<IVehicleLink> open, string detail, bool network, int port)
    {
        var listener = new TcpListener(network ? IPAddress.Any : IPAddress.Loopback, port);
        listener.Start();
        lock (_incoming)
            (_listener, _open, _detail, _code) = (listener, open, detail, AstraPeerIdentity.NewCode());
        Wire.Run(() => Accept(listener));
        return _code;
    }

    public void StopSharing()
    {
        Wire[] open;
        lock (_incoming)
        {
            _listener?.Stop();
            (_listener, _open, _code) = (null, null, "");
            open = _incoming.ToArray();
        }
        foreach (var wire in open)
            wire.Dispose();
    }

    /// <summary>Retires the current code; links already open stay.</summary>
    public string ReissueSessionCode()
    {
        lock (_incoming)
            return _code = AstraPeerIdentity.NewCode();
    }

    private void Accept(TcpListener listener)
    {
        while (true)
        {
            TcpClient tcp;
            try { tcp = listener.AcceptTcpClient(); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or InvalidOperationException) { return; }
            Wire.Run(() => Serve(new Wire(tcp), tcp.Client.RemoteEndPoint?.ToString() ?? "a consumer"));
        }
    }

    private void Serve(Wire wire, string who)
    {
        using var closed = new CancellationTokenSource();
        var accepted = false;
        try
        {
            var hello = (wire.Receive() ?? "").Split(' ');
            Func<IVehicleLink>? open;
            string detail;
            lock (_incoming)
                (open, detail) = hello.Length == 5 && hello[0] == "HELLO" && AstraPeerIdentity.Bare(hello[1]) == _code ? (_open, _detail) : (null, "");
            if (open is null)
            {
                wire.TrySend("NO The connection code is not valid. Ask for the code shown on that machine now.");
                Log?.Invoke($"Refused {who}: the connection code did not match.");
                return;
            }

            IVehicleLink link;
            try { link = open(); }
            catch (Exception ex)
            {
                wire.TrySend("NO The shared adapter could not be opened: " + ex.Message);
                Log?.Invoke($"Refused {who}: the adapter could not be opened ({ex.Message}).");
                return;
            }
            wire.TrySend($"OK {_identity.MachineId} {detail}");
            int count;
            lock (_incoming)
            {
                _incoming.Add(wire);
                count = _incoming.Count;
            }
            accepted = true;
            Log?.Invoke($"{who} connected ({hello[2]}, {hello[3]} kbps, channel {hello[4]}).");
            IncomingCountChanged?.Invoke(count);

            Wire.Run(() =>
            {
                using (link)
                    while (!closed.IsCancellationRequested)
                        if (link.Read(TimeSpan.FromMilliseconds(200)) is { } frame && !wire.TrySend(Wire.Format(frame)))
                            wire.Dispose();
            });
            for (string? line; (line = wire.Receive()) is not null;)
            {
                if (line.StartsWith("F "))
                    link.Send(Wire.Parse(line));
                else if (line.StartsWith("PING "))
                    wire.TrySend("PONG " + line[5..]);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or FormatException)
        {
        }
        finally
        {
            closed.Cancel();
            wire.Dispose();
            if (accepted)
            {
                int count;
                lock (_incoming)
                {
                    _incoming.Remove(wire);
                    count = _incoming.Count;
                }
                Log?.Invoke($"{who} disconnected.");
                IncomingCountChanged?.Invoke(count);
            }
        }
    }

    /// <summary>Opens a link to a shared adapter; any failure comes back as the result.</summary>
    public ConnectResult Connect(string host, string code, string address)
    {
        lock (_links)
            if (_links.Count >= MaxConcurrentLinks)
                return new ConnectResult(false, $"Already using {MaxConcurrentLinks} remote adapters. Drop one first.", null);
        try
        {
            var link = _openRemote(address, code);
            var active = new ActiveLink((link as AstraClient)?.MachineId ?? host, link);
            lock (_links)
                _links.Add(active);
            return new ConnectResult(true, "Connected.", active);
        }
        catch (Exception ex)
        {
            return new ConnectResult(false, ex.Message, null);
        }
    }

    public void Disconnect(string machineId)
    {
        ActiveLink? link;
        lock (_links)
        {
            link = _links.FirstOrDefault(l => l.MachineId == machineId);
            if (link is not null)
                _links.Remove(link);
        }
        link?.Link.Dispose();
    }

    /// <summary>Pings every link; one that fails or does not answer within a second is closed and removed.</summary>
    public void MeasureLinks()
    {
        foreach (var link in ActiveLinks)
        {
            if (link.Link is AstraClient client && client.Ping(TimeSpan.FromSeconds(1)) is { } ms)
            {
                link.RttMs = ms;
                continue;
            }
            lock (_links)
                _links.Remove(link);
            link.Link.Dispose();
        }
    }

    public void Dispose()
    {
        StopSharing();
        ActiveLink[] links;
        lock (_links)
        {
            links = _links.ToArray();
            _links.Clear();
        }
        foreach (var link in links)
            link.Link.Dispose();
    }
}

/// <summary>The consumer's end of a shared adapter, as a vehicle link.</summary>
public sealed class AstraClient(string host, int port, string machineId, string code) : IVehicleLink
{
    private readonly BlockingCollection<CanFrame> _frames = new(boundedCapacity: 2000);
    private readonly BlockingCollection<string> _pongs = new();
    private Wire? _wire;
    private int _pings;

    /// <summary>The remote machine's ID, once connected.</summary>
    public string MachineId { get; private set; } = "";

    /// <summary>The detail the sharing side gave for its adapter.</summary>
    public string AdapterName { get; private set; } = "";

    /// <summary>Connects and presents the code; throws with the sharing side's reason when refused.</summary>
    public void Connect(VehicleProtocol protocol, LinkOptions options)
    {
        TcpClient tcp;
        try { tcp = new TcpClient(host, port); }
        catch (SocketException ex) { throw new IOException($"Nothing is listening at {host}:{port} ({ex.Message}).", ex); }
        tcp.ReceiveTimeout = 10_000;
        var wire = new Wire(tcp);
        wire.TrySend($"HELLO {AstraPeerIdentity.Bare(code)} {protocol} {options.BaudKbps} {options.Channel}");
        var reply = wire.Receive() ?? "NO The other machine closed the connection.";
        var ok = reply.Split(' ', 3);
        string? reason = null;
        if (ok[0] != "OK" || ok.Length < 3)
            reason = reply.StartsWith("NO ") ? reply[3..] : "The other machine did not answer.";
        else if (machineId.Length > 0 && AstraPeerIdentity.ParseId(machineId) != AstraPeerIdentity.ParseId(ok[1]))
            reason = $"{host} is {ok[1]}, not {machineId}.";
        if (reason is not null)
        {
            wire.Dispose();
            throw new InvalidOperationException(reason);
        }
        (MachineId, AdapterName, _wire) = (ok[1], ok[2], wire);
        tcp.ReceiveTimeout = 0;
        Wire.Run(() =>
        {
            try
            {
                for (string? line; (line = wire.Receive()) is not null;)
                {
                    if (line.StartsWith("F "))
                        for (var frame = Wire.Parse(line); !_frames.TryAdd(frame);)
                            _frames.TryTake(out _);                 // a full buffer drops its oldest frame
                    else if (line.StartsWith("PONG "))
                        _pongs.Add(line[5..]);
                }
            }
            catch (FormatException) { }
            finally
            {
                wire.Dispose();
                _frames.CompleteAdding();
                _pongs.CompleteAdding();
            }
        });
    }

    public void Send(CanFrame frame)
    {
        if (_wire is null || !_wire.TrySend(Wire.Format(frame)))
            throw new IOException("The link to " + host + " is closed.");
    }

    public CanFrame? Read(TimeSpan timeout) => _frames.TryTake(out var frame, timeout) ? frame : null;

    /// <summary>The round trip in milliseconds, or null when the link is closed or silent.</summary>
    internal int? Ping(TimeSpan timeout)
    {
        var n = Interlocked.Increment(ref _pings).ToString();
        var clock = Stopwatch.StartNew();
        if (_wire is null || !_wire.TrySend("PING " + n))
            return null;
        while (_pongs.TryTake(out var pong, clock.Elapsed < timeout ? timeout - clock.Elapsed : TimeSpan.Zero))
            if (pong == n)
                return (int)clock.ElapsedMilliseconds;
        return null;
    }

    public void Dispose() => _wire?.Dispose();
}

/// <summary>One TCP connection as text lines.</summary>
internal sealed class Wire : IDisposable
{
    private readonly TcpClient _tcp;
    private readonly StreamReader _in;
    private readonly StreamWriter _out;

    public Wire(TcpClient tcp)
    {
        _tcp = tcp;
        var stream = tcp.GetStream();
        _in = new StreamReader(stream, Encoding.UTF8);
        _out = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
    }

    /// <summary>The next line, or null once the connection is closed.</summary>
    public string? Receive()
    {
        try { return _in.ReadLine(); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { return null; }
    }

    public bool TrySend(string line)
    {
        try
        {
            lock (_out)
                _out.WriteLine(line);
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException) { return false; }
    }

    public static string Format(CanFrame frame) => $"F {frame.Id:X8} {Convert.ToHexString(frame.Data)}";

    public static CanFrame Parse(string line)
    {
        var parts = line.Split(' ');
        return new CanFrame(Convert.ToUInt32(parts[1], 16), Convert.FromHexString(parts.Length > 2 ? parts[2] : ""));
    }

    public static void Run(Action work) => new Thread(() => work()) { IsBackground = true }.Start();

    public void Dispose() => _tcp.Dispose();
}
