// Stand-in for Renbelia.Design, an outside library that no registry serves: keeps a window
// inside the working area of its screen. Only the members Astra calls.
using Avalonia;
using Avalonia.Controls;

namespace Renbelia.Design;

public static class WindowFitting
{
    /// <summary>Shrinks the window to its screen's working area, then moves it inside.</summary>
    public static void FitToWorkingArea(Window window)
    {
        if (WorkingArea(window) is not { } area)
            return;
        var scale = window.DesktopScaling;
        window.Width = Math.Min(window.Width, area.Width / scale);
        window.Height = Math.Min(window.Height, area.Height / scale);
        Clamp(window, area, (int)(window.Height * scale));
    }

    internal static PixelRect? WorkingArea(Window window) =>
        (window.Screens.ScreenFromWindow(window) ?? window.Screens.Primary)?.WorkingArea;

    /// <summary>Moves the window so that its top <paramref name="keepHeight"/> pixels lie inside the area.</summary>
    internal static void Clamp(Window window, PixelRect area, int keepHeight)
    {
        var width = (int)(window.Width * window.DesktopScaling);
        var x = Math.Max(area.X, Math.Min(window.Position.X, area.Right - width));
        var y = Math.Max(area.Y, Math.Min(window.Position.Y, area.Bottom - keepHeight));
        if (x != window.Position.X || y != window.Position.Y)
            window.Position = new PixelPoint(x, y);
    }
}

public static class WindowChrome
{
    /// <summary>Whenever the window moves, brings its title bar back inside the working area.</summary>
    public static void KeepChromeReachable(Window window)
    {
        window.PositionChanged += (_, _) =>
        {
            if (WindowFitting.WorkingArea(window) is not { } area)
                return;
            var title = window.ExtendClientAreaTitleBarHeightHint > 0 ? window.ExtendClientAreaTitleBarHeightHint : 32;
            WindowFitting.Clamp(window, area, (int)(title * window.DesktopScaling));
        };
    }
}
