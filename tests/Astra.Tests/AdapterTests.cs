using Astra.Desktop.ViewModels;
using Avalonia.Headless.XUnit;

namespace Astra.Tests;

public class AdapterTests
{
    [AvaloniaFact]
    public void Lists_the_rp1210_adapters_a_64_bit_process_can_drive_then_the_simulated_vehicle()
    {
        var windows = Directory.CreateTempSubdirectory("astra-windows-").FullName;
        Directory.CreateDirectory(Path.Combine(windows, "System32"));
        File.WriteAllText(Path.Combine(windows, "RP121032.INI"), "[RP1210Support]\nAPIImplementations=DGDPA5MA,OLDLINK\n");
        foreach (var (name, vendor) in new[] { ("DGDPA5MA", "DG Technologies"), ("OLDLINK", "Old Link Inc") })
            File.WriteAllText(Path.Combine(windows, name + ".INI"),
                $"[VendorInformation]\nName={vendor}\nRP1210=C\nDevices=1\n[DeviceInformation1]\nDeviceID=1\nDeviceDescription={name} USB\n");
        // A PE header whose machine field is x64 (0x8664), and one that is x86 (0x014C).
        File.WriteAllBytes(Path.Combine(windows, "System32", "dgdpa5ma.dll"), Pe(0x8664));
        File.WriteAllBytes(Path.Combine(windows, "System32", "OLDLINK.DLL"), Pe(0x014C));

        var before = Environment.GetEnvironmentVariable("WINDIR");
        Environment.SetEnvironmentVariable("WINDIR", windows);
        try
        {
            var vm = new MainViewModel();
            vm.RefreshAdaptersCommand.Execute(null);

            Assert.Equal(new[] { "DG Technologies", "Simulated vehicle" }, vm.Adapters.Select(a => a.Name));
            Assert.Equal("DGDPA5MA USB — RP1210C", vm.Adapters[0].Detail);
            vm.Shutdown();
        }
        finally
        {
            Environment.SetEnvironmentVariable("WINDIR", before);
        }
    }

    private static byte[] Pe(ushort machine)
    {
        var file = new byte[0x50];
        file[0] = (byte)'M';
        file[1] = (byte)'Z';
        file[0x3C] = 0x40;
        "PE\0\0"u8.CopyTo(file.AsSpan(0x40));
        BitConverter.GetBytes(machine).CopyTo(file, 0x44);
        return file;
    }
}
