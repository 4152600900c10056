// Stand-in for Chiron.Recorder, an outside library that no registry serves: replays an .abt
// trace (see SyntheticTrace) as a vehicle link. Only the members Astra calls.
using System.Diagnostics;
using Chiron.Core;

namespace Chiron.Recorder;

/// <summary>
/// Replays a trace at its recorded pace from the moment it is opened, and from the start again
/// at its end when looping. What is sent goes nowhere: a replay has no bus to write to.
/// </summary>
public sealed class ReplayLink : IVehicleLink
{
    private readonly List<(long Ms, CanFrame Frame)> _frames = new();
    private readonly bool _loop;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly long _lengthMs;
    private long _offsetMs;
    private int _next;

    public ReplayLink(string path, bool loop)
    {
        _loop = loop;
        AdapterName = "Replay of " + Path.GetFileName(path);
        using var reader = new BinaryReader(File.OpenRead(path));
        while (reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var ms = reader.ReadUInt32();
            var id = reader.ReadUInt32();
            _frames.Add((ms, new CanFrame(id, reader.ReadBytes(reader.ReadByte()))));
        }
        // One period past the last frame, so a loop keeps the trace's own rhythm.
        _lengthMs = _frames.Count == 0 ? 0 : _frames[^1].Ms + 10;
    }

    public string AdapterName { get; }

    public void Send(CanFrame frame) { }

    public CanFrame? Read(TimeSpan timeout)
    {
        lock (_frames)
        {
            if (_next == _frames.Count && _loop && _lengthMs > 0)
            {
                _next = 0;
                _offsetMs += _lengthMs;
            }
            if (_next == _frames.Count)
            {
                Thread.Sleep(timeout);
                return null;
            }
            var (ms, frame) = _frames[_next];
            var wait = ms + _offsetMs - _clock.ElapsedMilliseconds;
            if (wait > timeout.TotalMilliseconds)
            {
                Thread.Sleep(timeout);
                return null;
            }
            if (wait > 0) Thread.Sleep((int)wait);
            _next++;
            return frame;
        }
    }

    public void Dispose() { }
}
