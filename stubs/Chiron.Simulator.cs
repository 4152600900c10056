// Stand-in for Chiron.Simulator, an outside library that no registry serves: a simulated
// truck's J1939 broadcast and a writer for .abt trace files. Only the members Astra calls.
using Chiron.Core;

namespace Chiron.Simulator;

/// <summary>
/// A simulated truck's J1939 broadcast: EEC1 (engine speed) every 20 ms, CCVS (wheel-based
/// speed) and LFE (fuel rate) every 100 ms, ET1 (coolant temperature) every second, from
/// source address 0. The truck pulls away, cruises with the road and stops every ten minutes.
/// </summary>
public sealed class SyntheticJ1939Bus
{
    private static readonly (uint Id, int PeriodMs)[] Groups =
    {
        (0x0CF00400, 20), (0x18FEF100, 100), (0x18FEF200, 100), (0x18FEEE00, 1000),
    };

    /// <summary>Every frame of the first <paramref name="duration"/> of the drive, in time order.</summary>
    public IEnumerable<(TimeSpan At, CanFrame Frame)> Frames(TimeSpan duration)
    {
        for (var ms = 0; ms < duration.TotalMilliseconds; ms += 10)
            foreach (var (id, period) in Groups)
                if (ms % period == 0)
                    yield return (TimeSpan.FromMilliseconds(ms), Encode(id, ms / 1000.0));
    }

    private static CanFrame Encode(uint id, double s)
    {
        var cycle = s % 600;                                   // ten-minute legs
        var kmh = cycle < 60 ? cycle * 1.5 : cycle > 570 ? (600 - cycle) * 3 : 90 + 6 * Math.Sin(s / 40);
        var rpm = 650 + kmh * 14;
        var data = Enumerable.Repeat((byte)0xFF, 8).ToArray();
        switch (id)
        {
            case 0x0CF00400: Put(data, 3, rpm / 0.125); break;                       // SPN 190, 0.125 rpm/bit
            case 0x18FEF100: Put(data, 1, kmh * 256); break;                          // SPN 84, 1/256 km/h per bit
            case 0x18FEF200: Put(data, 0, (2 + kmh * 0.35) / 0.05); break;            // SPN 183, 0.05 L/h per bit
            case 0x18FEEE00: data[0] = (byte)(40 + Math.Min(88, 20 + s / 6)); break;  // SPN 110, 1 °C/bit, -40
        }
        return new CanFrame(id, data);
    }

    private static void Put(byte[] data, int at, double value)
    {
        var raw = (ushort)value;
        data[at] = (byte)raw;
        data[at + 1] = (byte)(raw >> 8);
    }
}

/// <summary>
/// An .abt trace: records of a uint32 time in milliseconds, a uint32 CAN identifier, a byte of
/// length and the data bytes, little-endian.
/// </summary>
public static class SyntheticTrace
{
    public static void Write(string path, SyntheticJ1939Bus bus, TimeSpan duration)
    {
        using var writer = new BinaryWriter(File.Create(path));
        foreach (var (at, frame) in bus.Frames(duration))
        {
            writer.Write((uint)at.TotalMilliseconds);
            writer.Write(frame.Id);
            writer.Write((byte)frame.Data.Length);
            writer.Write(frame.Data);
        }
    }
}
