// Stand-in for Chiron.Core, an outside library that no registry serves: the vehicle-link
// contract that adapters, replays and remote links share. Only the members Astra calls.
namespace Chiron.Core;

/// <summary>One CAN frame: a 29-bit identifier and its data bytes.</summary>
public sealed record CanFrame(uint Id, byte[] Data);

/// <summary>An open connection to a vehicle bus.</summary>
public interface IVehicleLink : IDisposable
{
    string AdapterName { get; }

    void Send(CanFrame frame);

    /// <summary>The next frame from the bus, or null when none arrives within the timeout.</summary>
    CanFrame? Read(TimeSpan timeout);
}

public enum VehicleProtocol { J1939 }

public sealed class LinkOptions
{
    public int BaudKbps { get; init; }
    public int Channel { get; init; }
}
