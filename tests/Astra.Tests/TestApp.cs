using Astra.Desktop;
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Astra.Tests.TestApp))]

namespace Astra.Tests;

/// <summary>The real App on the headless platform, and a way to let the UI thread run.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Lets the UI thread run its jobs and timers until the condition holds, for up to 8 s.</summary>
    public static async Task Until(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow.AddSeconds(8);
        while (!condition() && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.True(condition());
    }
}
